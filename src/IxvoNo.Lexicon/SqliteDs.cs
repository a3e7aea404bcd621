using Microsoft.Data.Sqlite;

namespace IxvoNo.Lexicon;

/// <summary>A data store over one open SQLite connection, closed by <see cref="Dispose"/>.</summary>
public abstract class SqliteDs(SqliteConnection conn) : IDisposable
{
    private SqliteConnection? _conn = conn;

    protected SqliteConnection Conn => _conn ?? throw new InvalidOperationException("Db not open");

    public void Dispose()
    {
        _conn?.Dispose();
        _conn = null;
    }
}
