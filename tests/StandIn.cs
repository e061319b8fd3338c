using System;
using System.Data.SqlClient;
using System.IO;
using DorreRia.Backuplib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in installation (stubs/dorreria) on the SQL Server stand-in that tests/run.sh starts.
static class StandIn
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string WebConfigPath = Path.Combine(Root, "stubs", "dorreria", "web.config");
    public static string ConnectionString => new WebConfig(WebConfigPath).GetDBConnectionString();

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
