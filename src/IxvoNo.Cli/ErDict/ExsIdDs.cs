/*
 * Stores ExsId rows, each a text with an optional id, in an SQLite table named ExsIds, using
 * SQLite's rowid as the entity's Iid. The nested Factory resolves the path through the file store,
 * creates the containing folder and opens the connection that the store then owns. After Dispose
 * clears the connection, reads return 0, an empty sequence or null and writes return null or
 * false. InitTable then throws, and Vacuum does nothing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;

/// <summary>
/// SQLite implementation of IExsIdDs.
/// </summary>
public class ExsIdDs : IExsIdDs
{
    /// <summary>
    /// The column order here must match the ordinals 0, 1 and 2 that ReadEntity reads.
    /// </summary>
    private const string SelectColumns = "rowid, \"Text\", id";

    private SqliteConnection? _conn;

    internal ExsIdDs(SqliteConnection conn)
    {
        _conn = conn;
    }

    public int Count()
    {
        if (_conn == null) return 0;
        return SqliteHelper.QueryScalar<int>(_conn, "SELECT COUNT(*) FROM \"ExsIds\"");
    }

    public IEnumerable<ExsIdEntity> FindAll()
    {
        if (_conn == null) return Array.Empty<ExsIdEntity>();
        return SqliteHelper.Query(_conn,
            $"SELECT {SelectColumns} FROM \"ExsIds\"",
            ReadEntity);
    }

    public ExsIdEntity? FindOneByText(string text)
    {
        if (_conn == null) return null;
        return SqliteHelper.QuerySingle(_conn,
            $"SELECT {SelectColumns} FROM \"ExsIds\" WHERE \"Text\" = @text LIMIT 1",
            ReadEntity, ("text", text));
    }

    public ExsIdEntity? FindByIid(long iid)
    {
        if (_conn == null) return null;
        return SqliteHelper.QuerySingle(_conn,
            $"SELECT {SelectColumns} FROM \"ExsIds\" WHERE rowid = @iid LIMIT 1",
            ReadEntity, ("iid", iid));
    }

    public void InitTable()
    {
        // The index on Text serves FindOneByText, and IF NOT EXISTS lets InitTable run again on an
        // existing file.
        if (_conn == null) throw new InvalidOperationException("Db not open");
        SqliteHelper.ExecuteAll(_conn,
            """
            CREATE TABLE IF NOT EXISTS "ExsIds" ("Text" TEXT NOT NULL DEFAULT '', id TEXT);
            CREATE INDEX IF NOT EXISTS idx_exsids_text ON "ExsIds"("Text");
            """);
    }

    public ExsIdEntity? CreateOrUpdate(ExsIdEntity entity)
    {
        if (_conn == null) return null;

        // A null Iid inserts NULL into rowid, so SQLite assigns a new rowid, which is then read
        // back with last_insert_rowid. A given Iid replaces any row that has that rowid.
        SqliteHelper.Execute(_conn,
            "INSERT OR REPLACE INTO \"ExsIds\" (rowid, \"Text\", id) " +
            "VALUES (@iid, @text, @id)",
            ("iid", entity.Iid.HasValue ? (object)entity.Iid.Value : DBNull.Value),
            ("text", entity.Text ?? (object)DBNull.Value),
            ("id", entity.Id ?? (object)DBNull.Value));
        return new ExsIdEntity.Builder
        {
            Iid = entity.Iid ?? SqliteHelper.QueryScalar<long>(_conn, "SELECT last_insert_rowid()"),
            Text = entity.Text,
            Id = entity.Id
        }.Build();
    }

    public bool CreateOrUpdateAll(IEnumerable<ExsIdEntity> entities)
    {
        if (_conn == null) return false;

        // All rows go through one reused insert command inside one transaction, and the parameter
        // names must match the column names given to CreateInsertCommand. The result is true even
        // for an empty sequence.
        SqliteHelper.RunInTransaction(_conn, conn =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "ExsIds",
                "rowid", "Text", "id");

            foreach (var e in entities)
            {
                cmd.Parameters["@rowid"].Value = e.Iid.HasValue ? (object)e.Iid.Value : DBNull.Value;
                cmd.Parameters["@Text"].Value = e.Text ?? (object)DBNull.Value;
                cmd.Parameters["@id"].Value = e.Id ?? (object)DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        });
        return true;
    }

    public void Vacuum()
    {
        if (_conn == null) return;
        SqliteHelper.ExecuteAll(_conn, "VACUUM");
    }

    public void Dispose()
    {
        // Nulling the field makes later calls take the closed-connection paths and makes a second
        // Dispose do nothing.
        _conn?.Dispose();
        _conn = null;
    }

    private static ExsIdEntity ReadEntity(SqliteDataReader reader)
    {
        return new ExsIdEntity.Builder
        {
            Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
            Text = reader.IsDBNull(1) ? null : reader.GetString(1),
            Id = reader.IsDBNull(2) ? null : reader.GetString(2)
        }.Build();
    }

    public class Factory : IExsIdDsFactory
    {
        private readonly IFileStore _fileStore;

        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<IFileStore>();
        }

        public IExsIdDs CreateDs(string dbFilePath)
        {
            // GetDirectoryName returns null for a root path, and in that case no folder is
            // created.
            var nativePath = _fileStore.NativePath(dbFilePath);
            var dir = Path.GetDirectoryName(nativePath);
            if (dir != null)
                _fileStore.EnsureFolderExists(dir);
            var conn = SqliteHelper.Open(nativePath);
            return new ExsIdDs(conn);
        }
    }
}
