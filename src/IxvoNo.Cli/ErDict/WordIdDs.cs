/*
 * Stores word rows in an SQLite table named Entries, keyed by an explicit iid column and holding
 * text columns id, Lw, RefId and RefLw plus a real FreqRatio. The nested Factory maps a store path
 * to a native path, creates its folder and opens a connection that the WordIdDs instance owns
 * until Dispose. On a new file, InitTable must create the table and its indexes before the other
 * queries and writes work. After Dispose the connection field is null, so lookups return empty or
 * null, writes do nothing, and only InitTable throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.Sqlite;
using SysPath = System.IO.Path;

namespace IxvoNo.Cli.ErDict;

/// <summary>
/// Generated implementation for WordIdDs.
/// Backing store: SQLite.
/// </summary>
public class WordIdDs : IWordIdDs
{
    private SqliteConnection? _conn;
    /// <summary>
    /// Ordinals follow this list (iid 0, id 1, Lw 2, RefId 3, RefLw 4, FreqRatio 5), matching
    /// ReadEntity.
    /// </summary>
    private const string SelectColumns =
        "iid, id, \"Lw\", \"RefId\", \"RefLw\", \"FreqRatio\"";
    internal WordIdDs(SqliteConnection conn)
    {
        _conn = conn;
    }

    public int Count()
    {
        if (_conn == null) return 0;
        return SqliteHelper.QueryScalar<int>(_conn, "SELECT COUNT(*) FROM \"Entries\"");
    }

    public IEnumerable<WordIdEntity> FindAll()
    {
        if (_conn == null) return [];
        return SqliteHelper.Query<WordIdEntity>(_conn, $"SELECT {SelectColumns} FROM \"Entries\"", ReadEntity);
    }

    /// <summary>
    /// Lw has an ordinary, non-unique index, so several rows may match and LIMIT 1 without ORDER BY
    /// returns one of them with no fixed choice; a NULL Lw never matches SQL equality.
    /// </summary>
    public WordIdEntity? FindOneByLw(string? lw)
    {
        if (_conn == null) return null;
        return SqliteHelper.QuerySingle<WordIdEntity>(_conn, 
            $"SELECT {SelectColumns} FROM \"Entries\" WHERE \"Lw\" = @lw LIMIT 1",
            ReadEntity,
            ("lw", lw));
    }

    /// <summary>
    /// Because iid is declared INTEGER PRIMARY KEY it aliases the rowid, so this lookup goes
    /// through the table key and the value stays fixed across VACUUM.
    /// </summary>
    public WordIdEntity? FindByIid(long iid)
    {
        if (_conn == null) return null;
        return SqliteHelper.QuerySingle<WordIdEntity>(_conn, 
            $"SELECT {SelectColumns} FROM \"Entries\" WHERE iid = @iid LIMIT 1",
            ReadEntity,
            ("iid", iid));
    }

    public void InitTable()
    {
        if (_conn == null) throw new InvalidOperationException("Db not open");
        // Only iid is unique; every other column gets an ordinary index, so duplicate id, Lw,
        // RefId and RefLw values are allowed. FreqRatio defaults to 0 when an insert leaves it
        // out.
        SqliteHelper.ExecuteAll(_conn,
            "CREATE TABLE IF NOT EXISTS \"Entries\" (iid INTEGER PRIMARY KEY, id TEXT, \"Lw\" TEXT, \"RefId\" TEXT, \"RefLw\" TEXT, \"FreqRatio\" REAL DEFAULT 0);" +
            "CREATE INDEX IF NOT EXISTS idx_entries_id ON \"Entries\"(id);" +
            "CREATE INDEX IF NOT EXISTS idx_entries_lw ON \"Entries\"(\"Lw\");" +
            "CREATE INDEX IF NOT EXISTS idx_entries_refid ON \"Entries\"(\"RefId\");" +
            "CREATE INDEX IF NOT EXISTS idx_entries_reflw ON \"Entries\"(\"RefLw\");" +
            "");
    }

    /// <summary>
    /// Conflicts can arise only on iid: a null Iid inserts a new row under a key SQLite assigns,
    /// while an existing Iid such as 7 replaces row 7 entirely. The entity's Obid goes into the id
    /// column, and the argument is returned as given, so a newly assigned iid is not reported back.
    /// </summary>
    public WordIdEntity? CreateOrUpdate(WordIdEntity entity)
    {
        if (_conn == null) return null;
        SqliteHelper.Execute(_conn, 
            "INSERT OR REPLACE INTO \"Entries\" (iid, id, \"Lw\", \"RefId\", \"RefLw\", \"FreqRatio\") VALUES (@iid, @id, @lw, @refId, @refLw, @freqRatio)",
            ("iid", entity.Iid != null ? (object)entity.Iid : DBNull.Value),
            ("id", entity.Obid ?? (object)DBNull.Value),
            ("lw", entity.Lw ?? (object)DBNull.Value),
            ("refId", entity.RefId ?? (object)DBNull.Value),
            ("refLw", entity.RefLw ?? (object)DBNull.Value),
            ("freqRatio", entity.FreqRatio));
        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<WordIdEntity> entities)
    {
        if (_conn == null) return false;
        SqliteHelper.RunInTransaction(_conn, conn =>
        {
            // Unlike IflDs, iid is bound here too, so an entity carrying an Iid addresses that key
            // and a null Iid lets SQLite assign one; how a repeated key is handled depends on the
            // statement CreateInsertCommand builds.
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", 
                "iid", "id", "Lw", "RefId", "RefLw", "FreqRatio");
            // The prepared command is reused for each entity; parameter names are the column names
            // given above with an @ prefix, including the lowercase @iid and @id.
            foreach (var entity in entities)
            {
                cmd.Parameters["@iid"].Value = entity.Iid != null ? (object)entity.Iid : DBNull.Value;
                cmd.Parameters["@id"].Value = (object?)entity.Obid ?? DBNull.Value;
                cmd.Parameters["@Lw"].Value = (object?)entity.Lw ?? DBNull.Value;
                cmd.Parameters["@RefId"].Value = (object?)entity.RefId ?? DBNull.Value;
                cmd.Parameters["@RefLw"].Value = (object?)entity.RefLw ?? DBNull.Value;
                cmd.Parameters["@FreqRatio"].Value = entity.FreqRatio;
                cmd.ExecuteNonQuery();
            }
        });
        // Returns true once the callback completes; a failing row propagates its exception
        // instead.
        return true;
    }

    public void Vacuum()
    {
        if (_conn == null) return;
        // Rebuilds the file; iid values survive because iid is the table's INTEGER PRIMARY KEY.
        SqliteHelper.ExecuteAll(_conn, "VACUUM");
    }

    public void Dispose()
    {
        // Clearing the field after disposal sends later calls down their closed-connection paths.
        _conn?.Dispose();
        _conn = null;
    }

    /// <summary>
    /// A NULL FreqRatio reads as 0.0, the same value the column default supplies, so callers never
    /// see a missing ratio.
    /// </summary>
    private static WordIdEntity ReadEntity(SqliteDataReader reader) => new WordIdEntity.Builder
    {
        Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
        Obid = reader.IsDBNull(1) ? null : reader.GetString(1),
        Lw = reader.IsDBNull(2) ? null : reader.GetString(2),
        RefId = reader.IsDBNull(3) ? null : reader.GetString(3),
        RefLw = reader.IsDBNull(4) ? null : reader.GetString(4),
        FreqRatio = reader.IsDBNull(5) ? 0.0 : reader.GetDouble(5)
    }.Build();

    /// <summary>
    /// Factory for WordIdDs using SQLite backing store.
    /// </summary>
    public class Factory : IWordIdDsFactory
    {
        private readonly Internal.File.IFileStore _fileStore;

        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<Internal.File.IFileStore>();
        }

        public IWordIdDs CreateDs(string dbFilePath)
        {
            // The store path is translated to an OS path before folder creation and opening, which
            // both need the native form.
            var nativePath = _fileStore.NativePath(dbFilePath);
            var directory = SysPath.GetDirectoryName(nativePath);
            // Skipped when GetDirectoryName returns null, as it does for a root path.
            if (directory != null)
                _fileStore.EnsureFolderExists(directory);
            // The instance takes ownership of the connection; InitTable still has to run before
            // first use on a new file.
            return new WordIdDs(SqliteHelper.Open(nativePath, false));
        }
    }
}
