using System.Runtime.CompilerServices;
using IxvoNo.Internal.File;
using Microsoft.Data.Sqlite;

namespace IxvoNo.Internal.Sqlite;

/// <summary>
/// SQL over a <see cref="SqliteConnection"/>. Parameters are <c>(name, value)</c> pairs, names without <c>@</c>;
/// a null value binds as NULL. Every command comes from <c>conn.CreateCommand()</c>, so it joins the open
/// transaction.
/// </summary>
public static class SqliteHelper
{
    static readonly ConditionalWeakTable<SqliteConnection, SqliteTransaction> Transactions = new();

    /// <summary>Opens the database file, creating it and its folder unless <paramref name="read_only"/>.</summary>
    public static SqliteConnection Open(string path, bool read_only = false)
    {
        string fullPath = Path.GetFullPath(path);
        if (!read_only)
        {
            FileEx.EnsureFolderExists(Path.GetDirectoryName(fullPath)!);
        }

        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = read_only ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Runs <paramref name="action"/> in a transaction: commits when it returns, rolls back and rethrows when it
    /// throws. Inside another RunInTransaction on the same connection it joins the outer transaction.
    /// </summary>
    public static void RunInTransaction(this SqliteConnection conn, Action<SqliteConnection> action)
    {
        if (Transactions.TryGetValue(conn, out _))
        {
            action(conn);
            return;
        }

        using var transaction = conn.BeginTransaction();
        Transactions.Add(conn, transaction);
        try
        {
            action(conn);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            Transactions.Remove(conn);
        }
    }

    static SqliteCommand CreateCommand(SqliteConnection conn, string sql, (string Name, object? Value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
        }

        return cmd;
    }

    /// <summary>Runs one statement; returns the number of rows it changed.</summary>
    public static int Execute(this SqliteConnection conn, string sql, params (string Name, object? Value)[] parameters)
    {
        using var cmd = CreateCommand(conn, sql, parameters);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Runs a script of statements separated by semicolons.</summary>
    public static void ExecuteAll(this SqliteConnection conn, string sql)
    {
        using var cmd = CreateCommand(conn, sql, []);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The first column of the first row, converted to <typeparamref name="T"/>.</summary>
    public static T QueryScalar<T>(this SqliteConnection conn, string sql, params (string Name, object? Value)[] parameters)
    {
        using var cmd = CreateCommand(conn, sql, parameters);
        object? value = cmd.ExecuteScalar();
        if (value is null or DBNull) return default!;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(value, type);
    }

    /// <summary>Every row, read by <paramref name="read"/>.</summary>
    public static List<T> Query<T>(this SqliteConnection conn, string sql, Func<SqliteDataReader, T> read,
        params (string Name, object? Value)[] parameters)
    {
        using var cmd = CreateCommand(conn, sql, parameters);
        using var reader = cmd.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(read(reader));
        }

        return rows;
    }

    /// <summary>The first row read by <paramref name="read"/>, or default when there is none.</summary>
    public static T? QuerySingle<T>(this SqliteConnection conn, string sql, Func<SqliteDataReader, T> read,
        params (string Name, object? Value)[] parameters)
    {
        using var cmd = CreateCommand(conn, sql, parameters);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? read(reader) : default;
    }

    /// <summary>
    /// An <c>INSERT OR REPLACE</c> into <paramref name="table"/> with one parameter <c>@column</c> per column,
    /// to be set by the caller before each ExecuteNonQuery.
    /// </summary>
    public static SqliteCommand CreateInsertCommand(this SqliteConnection conn, string table, params string[] columns)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT OR REPLACE INTO \"{table}\" ({string.Join(", ", columns.Select(c => $"\"{c}\""))})"
            + $" VALUES ({string.Join(", ", columns.Select(c => "@" + c))})";
        foreach (string column in columns)
        {
            cmd.Parameters.Add(new SqliteParameter("@" + column, DBNull.Value));
        }

        return cmd;
    }
}
