/*
 * Checks the SqliteHelper extension methods against a new database in its own temporary subfolder,
 * created by OpenNew with two tables. Each test opens its own connection, so no rows are shared
 * between tests.
 */
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Tests;

public class SqliteHelperTests
{
    static Microsoft.Data.Sqlite.SqliteConnection OpenNew()
    {
        // The sub folder does not exist yet, and the test relies on Open to create it.
        var conn = SqliteHelper.Open(Path.Combine(Cli.TempDir(), "sub", "t.db3"));
        conn.ExecuteAll("CREATE TABLE T(Id INTEGER PRIMARY KEY, Name TEXT); CREATE TABLE U(X INTEGER);");
        return conn;
    }

    [Fact]
    public void Nested_transactions_commit_together_and_a_failure_rolls_all_back()
    {
        using var conn = OpenNew();
        conn.RunInTransaction(c =>
        {
            c.Execute("INSERT INTO T(Id, Name) VALUES (@id, @name)", ("id", 1), ("name", "a"));
            // The inner call joins the outer transaction, so both inserts commit together.
            c.RunInTransaction(inner => inner.Execute("INSERT INTO U VALUES (1)"));
        });

        // The inner insert of 2 has already returned when the outer body throws. The rollback must
        // still undo it, and the exception must reach the caller.
        Assert.Throws<InvalidOperationException>(() => conn.RunInTransaction(c =>
        {
            c.RunInTransaction(inner => inner.Execute("INSERT INTO U VALUES (2)"));
            throw new InvalidOperationException();
        }));

        Assert.Equal(1, conn.QueryScalar<int>("SELECT COUNT(*) FROM T"));
        // Only the row from the first transaction remains in U.
        Assert.Equal([1L], conn.Query("SELECT X FROM U", r => r.GetInt64(0)));
    }

    [Fact]
    public void Null_binds_as_NULL_and_insert_command_replaces_by_key()
    {
        using var conn = OpenNew();
        conn.Execute("INSERT INTO T(Id, Name) VALUES (@id, @name)", ("id", 1), ("name", null));
        Assert.Null(conn.QuerySingle("SELECT Name FROM T WHERE Id = 1", r => r.IsDBNull(0) ? null : r.GetString(0)));

        conn.RunInTransaction(c =>
        {
            // The parameters are named @ plus each column name. Inserting Id 1 twice replaces the
            // row, so only the last name, c, remains.
            var cmd = c.CreateInsertCommand("T", "Id", "Name");
            foreach (string name in new[] { "b", "c" })
            {
                cmd.Parameters["@Id"].Value = 1;
                cmd.Parameters["@Name"].Value = name;
                cmd.ExecuteNonQuery();
            }
        });

        Assert.Equal(["c"], conn.Query("SELECT Name FROM T", r => r.GetString(0)));
        // QuerySingle returns null when no row matches instead of throwing.
        Assert.Null(conn.QuerySingle("SELECT Name FROM T WHERE Id = 9", r => r.GetString(0)));
    }

    [Fact]
    public void Scalar_converts_the_Int64_sqlite_returns()
    {
        using var conn = OpenNew();
        conn.Execute("INSERT INTO U VALUES (5)");
        // SQLite returns last_insert_rowid as Int64, and QueryScalar must narrow it to int. The
        // INTEGER value in X must likewise convert to double.
        Assert.Equal(1, conn.QueryScalar<int>("SELECT last_insert_rowid()"));
        Assert.Equal(5.0, conn.QueryScalar<double>("SELECT X FROM U"));
    }
}
