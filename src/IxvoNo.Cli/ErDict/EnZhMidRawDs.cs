/*
 * Stores and reads raw English-Chinese dictionary entries in a single SQLite table named Entries,
 * through one connection that the nested Factory opens from a file-store path. Reads go through
 * the shared SelectColumns list and ReadEntity, and writes go through a named-column insert
 * command filled by SetEntityParams, so those three lists must stay in the same order and use the
 * same names. Call InitTable before the first write on a new file. Once the connection is null
 * (never opened, or after Dispose), reads return 0, empty or null and writes return null or false;
 * InitTable is the only method that throws in that state.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;

public class EnZhMidRawDs : IEnZhMidRawDs
{
    /// <summary>
    /// Null means closed: every public method checks this first, and Dispose sets it back to null
    /// so that later calls take the closed path instead of using a disposed connection.
    /// </summary>
    private SqliteConnection? _conn;

    internal EnZhMidRawDs(SqliteConnection? conn)
    {
        _conn = conn;
    }

    /// <summary>
    /// Column order here fixes the ordinals that ReadEntity reads, so rowid is 0, id is 1 and
    /// TlWnDefs is 21; adding or moving a column means changing both places.
    /// </summary>
    const string SelectColumns = @"rowid, id, ""Lw"", ""Hw"", ""RefId"", ""Ph"", ""AltPh"", ratio, ccDefs, ""Mm"", ""Exses"", ""Ifls"", ""Synonyms"", ""Antonyms"", ""Collocates"", ""Simulars"", ""SlDefs"", ""TlDefs"", ""TlWebDefs"", ""TlAuthDefs"", ""SlWnDefs"", ""TlWnDefs""";

    public int Count()
    {
        if (_conn == null)
            return 0;
        return SqliteHelper.QueryScalar<int>(_conn, @"SELECT COUNT(*) FROM ""Entries""");
    }

    public IEnumerable<EnZhMidRawEntity> FindAll()
    {
        if (_conn == null)
            return [];
        var sql = $@"SELECT {SelectColumns} FROM ""Entries""";
        return SqliteHelper.Query(_conn, sql, ReadEntity);
    }

    public EnZhMidRawEntity? FindOneByLw(string lw)
    {
        if (_conn == null)
            return null;
        // Can be const because SelectColumns is itself a const string. The Lw index is not unique
        // and there is no ORDER BY, so with duplicate Lw values, which matching row comes back is
        // not fixed.
        const string sql = $@"SELECT {SelectColumns} FROM ""Entries"" WHERE ""Lw"" = @lw LIMIT 1";
        return SqliteHelper.QuerySingle(_conn, sql, ReadEntity,
            ("lw", lw));
    }

    public EnZhMidRawEntity? FindByIid(long iid)
    {
        if (_conn == null)
            return null;
        // Looks up by SQLite's implicit rowid, which ReadEntity exposes as Iid.
        const string sql = $@"SELECT {SelectColumns} FROM ""Entries"" WHERE rowid = @iid LIMIT 1";
        return SqliteHelper.QuerySingle(_conn, sql, ReadEntity,
            ("iid", iid));
    }

    public void InitTable()
    {
        if (_conn == null)
            throw new InvalidOperationException("Db not open");

        // Every statement uses IF NOT EXISTS, so calling this on an existing database leaves its
        // data and indexes as they are. ratio defaults to 0, which matches the 0 that ReadEntity
        // uses for a null ratio.
        const string sql = @"CREATE TABLE IF NOT EXISTS ""Entries"" (id TEXT, ""Lw"" TEXT, ""Hw"" TEXT, ""RefId"" TEXT, ""Ph"" TEXT, ""AltPh"" TEXT, ratio REAL DEFAULT 0, ccDefs TEXT, ""Mm"" TEXT, ""Exses"" TEXT, ""Ifls"" TEXT, ""Synonyms"" TEXT, ""Antonyms"" TEXT, ""Collocates"" TEXT, ""Simulars"" TEXT, ""SlDefs"" TEXT, ""TlDefs"" TEXT, ""TlWebDefs"" TEXT, ""TlAuthDefs"" TEXT, ""SlWnDefs"" TEXT, ""TlWnDefs"" TEXT);CREATE INDEX IF NOT EXISTS idx_entries_id ON ""Entries""(id);CREATE INDEX IF NOT EXISTS idx_entries_lw ON ""Entries""(""Lw"");CREATE INDEX IF NOT EXISTS idx_entries_hw ON ""Entries""(""Hw"");CREATE INDEX IF NOT EXISTS idx_entries_refid ON ""Entries""(""RefId"");";
        SqliteHelper.ExecuteAll(_conn, sql);
    }

    public EnZhMidRawEntity? CreateOrUpdate(EnZhMidRawEntity entity)
    {
        if (_conn == null)
            return null;

        // These names must match the "@name" keys that SetEntityParams looks up, including the
        // lowercase rowid, id, ratio and ccDefs.
        var columns = new[] { "rowid", "id", "Lw", "Hw", "RefId", "Ph", "AltPh", "ratio", "ccDefs", "Mm", "Exses", "Ifls",
            "Synonyms", "Antonyms", "Collocates", "Simulars", "SlDefs", "TlDefs", "TlWebDefs", "TlAuthDefs", "SlWnDefs", "TlWnDefs" };
        using var cmd = SqliteHelper.CreateInsertCommand(_conn, "Entries", columns);
        SetEntityParams(cmd, entity);
        cmd.ExecuteNonQuery();
        // Returns the same object that was passed in, not one re-read from the table, so an entity
        // inserted with a null Iid still has a null Iid afterwards.
        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<EnZhMidRawEntity> entities)
    {
        if (_conn == null)
            return false;

        // One command is built and its parameters are reset for each entity, so the whole batch
        // runs on a single prepared insert inside the helper's transaction.
        SqliteHelper.RunInTransaction(_conn, conn =>
        {
            var columns = new[] { "rowid", "id", "Lw", "Hw", "RefId", "Ph", "AltPh", "ratio", "ccDefs", "Mm", "Exses", "Ifls",
            "Synonyms", "Antonyms", "Collocates", "Simulars", "SlDefs", "TlDefs", "TlWebDefs", "TlAuthDefs", "SlWnDefs", "TlWnDefs" };
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", columns);
            foreach (var entity in entities)
            {
                SetEntityParams(cmd, entity);
                cmd.ExecuteNonQuery();
            }
        });
        // Returns true once the batch call comes back; it does not report how many rows were
        // written.
        return true;
    }

    public void Vacuum()
    {
        // Uses the same closed-connection guard as the other methods, so vacuuming a closed
        // instance does nothing.
        if (_conn == null) return;
        SqliteHelper.ExecuteAll(_conn, "VACUUM");
    }

    public void Dispose()
    {
        _conn?.Dispose();
        _conn = null;
    }

    private static void SetEntityParams(SqliteCommand cmd, EnZhMidRawEntity entity)
    {
        // A null Iid sends NULL for rowid, and SQLite then assigns a new rowid itself; a set Iid
        // writes that exact rowid.
        cmd.Parameters["@rowid"].Value = entity.Iid.HasValue ? entity.Iid.Value : DBNull.Value;
        cmd.Parameters["@id"].Value = entity.Obid ?? (object)DBNull.Value;
        cmd.Parameters["@Lw"].Value = entity.Lw ?? (object)DBNull.Value;
        cmd.Parameters["@Hw"].Value = entity.Hw ?? (object)DBNull.Value;
        cmd.Parameters["@RefId"].Value = entity.RefId ?? (object)DBNull.Value;
        cmd.Parameters["@Ph"].Value = entity.Ph ?? (object)DBNull.Value;
        cmd.Parameters["@AltPh"].Value = entity.AltPh ?? (object)DBNull.Value;
        // FreqRatio is written as it is, with no null fallback, so ratio is always stored as a
        // number.
        cmd.Parameters["@ratio"].Value = entity.FreqRatio;
        cmd.Parameters["@ccDefs"].Value = entity.ConciseDefs ?? (object)DBNull.Value;
        cmd.Parameters["@Mm"].Value = entity.Mm ?? (object)DBNull.Value;
        cmd.Parameters["@Exses"].Value = entity.Exses ?? (object)DBNull.Value;
        cmd.Parameters["@Ifls"].Value = entity.Ifls ?? (object)DBNull.Value;
        cmd.Parameters["@Synonyms"].Value = entity.Synonyms ?? (object)DBNull.Value;
        cmd.Parameters["@Antonyms"].Value = entity.Antonyms ?? (object)DBNull.Value;
        cmd.Parameters["@Collocates"].Value = entity.Collocates ?? (object)DBNull.Value;
        cmd.Parameters["@Simulars"].Value = entity.Simulars ?? (object)DBNull.Value;
        cmd.Parameters["@SlDefs"].Value = entity.SlDefs ?? (object)DBNull.Value;
        cmd.Parameters["@TlDefs"].Value = entity.TlDefs ?? (object)DBNull.Value;
        cmd.Parameters["@TlWebDefs"].Value = entity.TlWebDefs ?? (object)DBNull.Value;
        cmd.Parameters["@TlAuthDefs"].Value = entity.TlAuthDefs ?? (object)DBNull.Value;
        cmd.Parameters["@SlWnDefs"].Value = entity.SlWnDefs ?? (object)DBNull.Value;
        cmd.Parameters["@TlWnDefs"].Value = entity.TlWnDefs ?? (object)DBNull.Value;
    }

    /// <summary>
    /// Each nullable column is checked with IsDBNull before its typed getter, so NULL text columns
    /// become null properties instead of failing on GetString.
    /// </summary>
    private static EnZhMidRawEntity ReadEntity(SqliteDataReader reader)
    {
        var builder = new EnZhMidRawEntity.Builder
        {
            Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
            Obid = reader.IsDBNull(1) ? null : reader.GetString(1),
            Lw = reader.IsDBNull(2) ? null : reader.GetString(2),
            Hw = reader.IsDBNull(3) ? null : reader.GetString(3),
            RefId = reader.IsDBNull(4) ? null : reader.GetString(4),
            Ph = reader.IsDBNull(5) ? null : reader.GetString(5),
            AltPh = reader.IsDBNull(6) ? null : reader.GetString(6),
            FreqRatio = reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
            ConciseDefs = reader.IsDBNull(8) ? null : reader.GetString(8),
            Mm = reader.IsDBNull(9) ? null : reader.GetString(9),
            Exses = reader.IsDBNull(10) ? null : reader.GetString(10),
            Ifls = reader.IsDBNull(11) ? null : reader.GetString(11),
            Synonyms = reader.IsDBNull(12) ? null : reader.GetString(12),
            Antonyms = reader.IsDBNull(13) ? null : reader.GetString(13),
            Collocates = reader.IsDBNull(14) ? null : reader.GetString(14),
            Simulars = reader.IsDBNull(15) ? null : reader.GetString(15),
            SlDefs = reader.IsDBNull(16) ? null : reader.GetString(16),
            TlDefs = reader.IsDBNull(17) ? null : reader.GetString(17),
            TlWebDefs = reader.IsDBNull(18) ? null : reader.GetString(18),
            TlAuthDefs = reader.IsDBNull(19) ? null : reader.GetString(19),
            SlWnDefs = reader.IsDBNull(20) ? null : reader.GetString(20),
            TlWnDefs = reader.IsDBNull(21) ? null : reader.GetString(21),
        };
        return builder.Build();
    }

    #region IEnZhMidRawDsFactory implementation

    public class Factory : IEnZhMidRawDsFactory
    {
        private readonly IFileStore _fileStore;
        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<IFileStore>();
        }

        public IEnZhMidRawDs CreateDs(string dbFilePath)
        {
            // The given path is resolved through the file store, and its parent folder is created
            // when needed, before SQLite opens the file.
            var absolutePath = _fileStore.NativePath(dbFilePath);
            var folder = Path.GetDirectoryName(absolutePath);
            if (folder != null)
                _fileStore.EnsureFolderExists(folder);
            var conn = SqliteHelper.Open(absolutePath);
            // The new data source owns this connection and closes it on Dispose.
            return new EnZhMidRawDs(conn);
        }
    }
    #endregion IEnZhMidRawDsFactory implementation
}
