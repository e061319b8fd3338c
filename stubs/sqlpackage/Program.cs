// Stand-in for sqlpackage.exe, Microsoft's database export/import tool, which needs a real SQL Server.
// It takes the arguments that Backup passes: /a:Export /scs:<connection> /tf:<file> and
// /a:Import /tcs:<connection> /sf:<file>. Export writes each table's definition (the SQL Server
// stand-in serves SQLite's sqlite_master) and its rows as a script into the file; Import runs that script.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

static class SqlPackage
{
    const string Separator = "\ngo\n";

    static int Main(string[] args)
    {
        var options = args.Where(a => a.StartsWith("/") && a.Contains(':'))
            .ToDictionary(a => a.Substring(1, a.IndexOf(':') - 1).ToLowerInvariant(), a => a.Substring(a.IndexOf(':') + 1));
        try
        {
            string action;
            options.TryGetValue("a", out action);
            if (action == "Export")
                Export(options["scs"], options["tf"]);
            else if (action == "Import")
                Import(options["tcs"], options["sf"]);
            else
                throw new ArgumentException("usage: sqlpackage /a:Export /scs:<connection> /tf:<file> | /a:Import /tcs:<connection> /sf:<file>");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("*** " + e.Message);
            return 1;
        }
    }

    static void Export(string connectionString, string file)
    {
        using (var conn = new SqlConnection(connectionString))
        {
            conn.Open();
            var tables = new List<string[]>();
            // Only tables are written; views and other objects are left out, whereas sqlpackage's
            // export carries the whole schema.
            using (var reader = new SqlCommand("SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'", conn).ExecuteReader())
                while (reader.Read())
                    tables.Add(new[] { reader.GetString(0), reader.GetString(1) });
            var script = new StringBuilder();
            foreach (var table in tables)
            {
                Console.WriteLine("Exporting table " + table[0]);
                script.Append(table[1]).Append(Separator);
                var name = "[" + table[0].Replace("]", "]]") + "]";
                using (var reader = new SqlCommand("SELECT * FROM " + name, conn).ExecuteReader())
                    while (reader.Read())
                        script.Append("INSERT INTO " + name + " VALUES (" + string.Join(", ", Enumerable.Range(0, reader.FieldCount)
                            .Select(i => reader.IsDBNull(i) ? "NULL" : "'" + reader.GetString(i).Replace("'", "''") + "'")) + ")").Append(Separator);
            }
            File.WriteAllText(file, script.ToString());
        }
    }

    static void Import(string connectionString, string file)
    {
        using (var conn = new SqlConnection(connectionString))
        {
            conn.Open();
            foreach (var sql in File.ReadAllText(file).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!sql.StartsWith("INSERT"))
                    Console.WriteLine("Importing: " + sql.Split('\n')[0]);
                // Statements run straight into the target database; sqlpackage refuses to import
                // into a database that already holds user objects.
                new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }
    }
}
