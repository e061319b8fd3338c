/*
 * Finds the repository root by walking up from the test binaries to the first folder that holds
 * stubs, and from there reads the installation's web.config and the Azurite account file. Test
 * parallelization is turned off because every test shares one database, one Azurite account and
 * fixed temporary folders.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DorreRia.Backuplib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in installation (stubs/dorreria) on the SQL Server stand-in, and Azurite's account; tests/run.sh starts both.
static class StandIn
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string WebConfigPath = Path.Combine(Root, "stubs", "dorreria", "web.config");
    public static string ConnectionString => new WebConfig(WebConfigPath).GetDBConnectionString();

    public static string Azurite(string name) => File.ReadAllLines(Path.Combine(Root, "stubs", "azurite", "account.env"))
        .First(line => line.StartsWith(name + "=")).Substring(name.Length + 1);

    /// <summary>
    /// Trailing slashes are trimmed first so that GetDirectoryName moves up a level instead of only
    /// dropping the slash.
    /// </summary>
    static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    public static SqlConnection Open()
    {
        var conn = new SqlConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    public static void Seed()
    {
        using (var conn = Open())
            SqlExecutor.SqlExecutor.ExecuteSQLFile(conn, Path.Combine(Root, "stubs", "dorreria", "seed.sql"));
    }

    public static object Scalar(string sql)
    {
        using (var conn = Open())
            return new SqlCommand(sql, conn).ExecuteScalar();
    }
}
