/*
 * Stores and looks up rows of three text columns in an SQLite table named Entries, addressed by
 * SQLite's implicit rowid. The nested Factory turns a store path into a native file path, makes
 * sure its folder exists and opens a connection that the IflDs instance then owns until Dispose.
 * On a new file, InitTable must create the table and its indexes before the queries and writes can
 * succeed. Every member checks the nullable connection field first, so after Dispose lookups
 * return empty or null, writes do nothing, and only InitTable throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

using IxvoNo.Internal.Sqlite;

using SysPath = System.IO.Path;

namespace IxvoNo.Cli.ErDict;

/// <summary>
/// Generated implementation for IflDs.
/// Backing store: SQLite.
/// </summary>
public class IflDs : IIflDs
{
    private SqliteConnection? _conn;
    /// <summary>
    /// Column order here fixes the ordinals ReadEntity uses (rowid 0, RefLw 1, IflLw 2, Ifl 3), so
    /// reordering one means changing the other.
    /// </summary>
    private const string SelectColumns =
        "rowid, \"RefLw\", \"IflLw\", \"Ifl\"";
    internal IflDs(SqliteConnection conn)
    {
        _conn = conn;
    }

    public int Count()
    {
        if (_conn == null) return 0;
        return SqliteHelper.QueryScalar<int>(_conn, "SELECT COUNT(*) FROM \"Entries\"");
    }

    public IEnumerable<IflEntity> FindAll()
    {
        if (_conn == null) return [];
        return SqliteHelper.Query<IflEntity>(_conn, $"SELECT {SelectColumns} FROM \"Entries\"", ReadEntity);
    }

    /// <summary>
    /// SQL equality never matches a NULL column, so rows whose IflLw is NULL cannot be found here;
    /// when several rows match, LIMIT 1 without ORDER BY returns whichever one SQLite reads first.
    /// </summary>
    public IflEntity? FindOneByIflLw(string? iflLw)
    {
        if (_conn == null) return null;
        return SqliteHelper.QuerySingle<IflEntity>(_conn, 
            $"SELECT {SelectColumns} FROM \"Entries\" WHERE \"IflLw\" = @iflLw LIMIT 1",
            ReadEntity,
            ("iflLw", iflLw));
    }

    public IEnumerable<IflEntity> FindByRefLw(string? refLw)
    {
        if (_conn == null) return [];
        return SqliteHelper.Query<IflEntity>(_conn, 
            $"SELECT {SelectColumns} FROM \"Entries\" WHERE \"RefLw\" = @refLw",
            ReadEntity,
            ("refLw", refLw));
    }

    public IEnumerable<IflEntity> FindByIflLw(string? iflLw)
    {
        if (_conn == null) return [];
        return SqliteHelper.Query<IflEntity>(_conn, 
            $"SELECT {SelectColumns} FROM \"Entries\" WHERE \"IflLw\" = @iflLw",
            ReadEntity,
            ("iflLw", iflLw));
    }

    /// <summary>
    /// The table has no INTEGER PRIMARY KEY, so rowid is implicit and SQLite may renumber it during
    /// VACUUM; an Iid kept from before Vacuum can then point at a different row or at none.
    /// </summary>
    public IflEntity? FindByIid(long iid)
    {
        if (_conn == null) return null;
        return SqliteHelper.QuerySingle<IflEntity>(_conn, 
            $"SELECT {SelectColumns} FROM \"Entries\" WHERE rowid = @iid LIMIT 1",
            ReadEntity,
            ("iid", iid));
    }

    public void InitTable()
    {
        if (_conn == null) throw new InvalidOperationException("Db not open");
        // The composite unique index turns a repeated (RefLw, IflLw, Ifl) triple into a conflict,
        // but SQLite treats NULLs as distinct in unique indexes, so a triple containing a NULL
        // never conflicts. Every statement uses IF NOT EXISTS, so repeating the call on an
        // existing file changes nothing.
        SqliteHelper.ExecuteAll(_conn,
            "CREATE TABLE IF NOT EXISTS \"Entries\" (\"RefLw\" TEXT, \"IflLw\" TEXT, \"Ifl\" TEXT);" +
            "CREATE INDEX IF NOT EXISTS idx_entries_reflw ON \"Entries\"(\"RefLw\");" +
            "CREATE INDEX IF NOT EXISTS idx_entries_ifllw ON \"Entries\"(\"IflLw\");" +
            "CREATE UNIQUE INDEX IF NOT EXISTS idx_entries_composite ON \"Entries\"(\"RefLw\", \"IflLw\", \"Ifl\");" +
            "");
    }

    /// <summary>
    /// INSERT OR REPLACE settles conflicts on rowid and on the composite index by deleting the old
    /// row. For example, with (a, b, c) stored under rowid 5, a null Iid with that triple removes
    /// row 5 and inserts a row under a rowid SQLite assigns, while Iid 5 overwrites row 5. The
    /// argument is returned unchanged, so a null Iid is not filled in.
    /// </summary>
    public IflEntity? CreateOrUpdate(IflEntity entity)
    {
        if (_conn == null) return null;
        SqliteHelper.Execute(_conn, 
            "INSERT OR REPLACE INTO \"Entries\" (rowid, \"RefLw\", \"IflLw\", \"Ifl\") VALUES (@iid, @refLw, @iflLw, @ifl)",
            ("iid", entity.Iid != null ? (object)entity.Iid : DBNull.Value),
            ("refLw", entity.RefLw ?? (object)DBNull.Value),
            ("iflLw", entity.IflLw ?? (object)DBNull.Value),
            ("ifl", entity.Ifl ?? (object)DBNull.Value));
        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<IflEntity> entities)
    {
        if (_conn == null) return false;
        // Only the three data columns are bound, so no rowid is taken from the entities; the
        // sequence is enumerated inside the callback, once, while the transaction is open.
        SqliteHelper.RunInTransaction(_conn, conn =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", 
                "RefLw", "IflLw", "Ifl");
            // One prepared command is reused for every entity, with only its parameter values
            // replaced per row; the parameter names are the column names with an @ prefix.
            foreach (var entity in entities)
            {
                cmd.Parameters["@RefLw"].Value = (object?)entity.RefLw ?? DBNull.Value;
                cmd.Parameters["@IflLw"].Value = (object?)entity.IflLw ?? DBNull.Value;
                cmd.Parameters["@Ifl"].Value = (object?)entity.Ifl ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        });
        // True only means the callback finished; an exception from any row leaves the method
        // without returning.
        return true;
    }

    public void Vacuum()
    {
        if (_conn == null) return;
        // VACUUM rebuilds the database file and may renumber the implicit rowids that serve as
        // Iid.
        SqliteHelper.ExecuteAll(_conn, "VACUUM");
    }

    public void Dispose()
    {
        // Clearing the field after disposal sends later calls down their closed-connection paths
        // instead of using a disposed connection.
        _conn?.Dispose();
        _conn = null;
    }

    /// <summary>
    /// Reads by ordinal in SelectColumns order and maps each SQL NULL to a null property.
    /// </summary>
    private static IflEntity ReadEntity(SqliteDataReader reader) => new IflEntity.Builder
    {
        Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
        RefLw = reader.IsDBNull(1) ? null : reader.GetString(1),
        IflLw = reader.IsDBNull(2) ? null : reader.GetString(2),
        Ifl = reader.IsDBNull(3) ? null : reader.GetString(3)
    }.Build();

    /// <summary>
    /// Factory for IflDs using SQLite backing store.
    /// </summary>
    public class Factory : IIflDsFactory
    {
        private readonly Internal.File.IFileStore _fileStore;

        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<Internal.File.IFileStore>();
        }

        public IIflDs CreateDs(string dbFilePath)
        {
            // The store path is first translated to an OS path, because folder creation and
            // SqliteHelper.Open both work on that native form.
            var nativePath = _fileStore.NativePath(dbFilePath);
            var directory = SysPath.GetDirectoryName(nativePath);
            // GetDirectoryName returns null for a root path, and then no folder is created.
            if (directory != null)
                _fileStore.EnsureFolderExists(directory);
            // The new instance owns the opened connection and closes it in Dispose; the table is
            // not created here, so callers run InitTable next on a new file.
            return new IflDs(SqliteHelper.Open(nativePath, false));
        }
    }
}
