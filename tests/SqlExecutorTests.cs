/*
 * Checks how SqlExecutor splits scripts into batches and reports errors, using a shared connection
 * and a table t that each test's constructor drops and recreates. Batching is observed indirectly.
 * The server answers each skipped procedural batch with one info message. The expected error texts
 * name the line where the failing batch ends.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;
using Executor = SqlExecutor.SqlExecutor;

public class SqlExecutorTests : IDisposable
{
    readonly SqlConnection conn = StandIn.Open();

    public SqlExecutorTests() => Executor.ExecuteSQL(conn, "drop table if exists t;\ncreate table t (id integer primary key, name text);");

    public void Dispose() => conn.Dispose();

    [Fact]
    public void ScriptSplitAtSemicolonsAndGoLands()
    {
        StandIn.Seed();
        Assert.Equal("2", StandIn.Scalar("select count(*) from user_account"));
        Assert.Equal("5", StandIn.Scalar("select count(*) from settings"));
        Executor.ExecuteSQL(conn, "insert into t (id, name) values (1, 'a');\ninsert into t (id, name)\n  values (2, 'b')\ngo\ninsert into t (id, name) values (3, 'c')");
        Assert.Equal("3", StandIn.Scalar("select count(*) from t"));
        // ExecuteSqlCmd is expected to return the affected row count: here one, for the row with
        // id 2.
        Assert.Equal(1, Executor.ExecuteSqlCmd(conn, "update t set name = 'z' where id = 2"));
    }

    [Fact]
    public void WhileAndIfBlocksAreSentWhole()
    {
        var infos = new List<string>();
        conn.InfoMessage += (s, e) => infos.Add(e.Message);
        Executor.ExecuteSQL(conn, "while exists (select 1 from t)\nbegin\n    delete from t;\nend\ngo\n" +
            "if 1 = 1\nbegin\n    insert into t (id) values (9);\nend\ngo\ninsert into t (id, name) values (1, 'a');");
        // One info message per block shows that the while block and the if block each went as a
        // single batch; only the final insert runs, leaving one row.
        Assert.Equal(2, infos.Count);
        Assert.Equal("1", StandIn.Scalar("select count(*) from t"));
    }

    [Fact]
    public void FailingStatementNamesItsLine()
    {
        var e = Assert.Throws<Executor.SqlException>(() =>
            Executor.ExecuteSQL(conn, "insert into t (id) values (1);\ninsert into nope values (1);\ninsert into t (id) values (2);"));
        Assert.StartsWith("SQL error (line 2): ", e.Message);
        Assert.Contains("no such table: nope", e.Message);
    }

    [Fact]
    public void IdentityInsertGroupIsSentWhole()
    {
        var e = Assert.Throws<Executor.SqlException>(() =>
            Executor.ExecuteSQL(conn, "set identity_insert t on\ninsert into nope values (1);\ninsert into t (id) values (1);\nset identity_insert t off;"));
        Assert.StartsWith("SQL error (line 4): ", e.Message);
    }

    [Fact]
    public void SimpleSplitsAtGoOnly()
    {
        var path = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(path, "insert into t (id) values (1);\ninsert into t (id) values (2);\ngo\ninsert into t (id) values (3);");
        Executor.ExecuteSQLFileSimple(conn, path);
        System.IO.File.WriteAllText(path, "insert into t (id) values (7);\ninsert into nope values (1);\ninsert into t (id) values (8);\ngo\n");
        var e = Assert.Throws<Executor.SqlException>(() => Executor.ExecuteSQLFileSimple(conn, path));
        Assert.StartsWith("SQL error (line 4): ", e.Message);
        // Four rows: 1, 2 and 3 from the first file, plus 7, which ran before the missing table
        // stopped the second file's single batch; 8 never ran.
        Assert.Equal("4", StandIn.Scalar("select count(*) from t"));
    }
}
