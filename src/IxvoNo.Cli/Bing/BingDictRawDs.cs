/*
 * Stores raw Bing dictionary entries in an SQLite table "Entries" and reads them back as
 * BingDictRawEntity objects. A Factory resolves a file path, makes sure its folder exists and
 * opens the connection, and the store owns that connection until Dispose. InitTable must run on a
 * new file before the other methods, because every query and insert targets "Entries". Writes go
 * through SetParameters and reads through ReadEntity, and each of these two depends on the column
 * order in Columns and SelectCols.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;

public class BingDictRawDs : IBingDictRawDs
{
    /// <summary>
    /// Nullable because Dispose sets it to null, after which any call that goes through Conn throws
    /// InvalidOperationException.
    /// </summary>
    private Microsoft.Data.Sqlite.SqliteConnection? _conn;
    /// <summary>
    /// CreateInsertCommand gets these names and SetParameters looks each one up as "@" plus the
    /// name. rowid is left out, so SQLite assigns it on insert.
    /// </summary>
    private static readonly string[] Columns = [@"Word", @"Headword", @"PhoneticUs", @"PhoneticUk", @"PosDefs", @"Inflections", @"Synonyms", @"Antonyms", @"Colls", @"EcAuthDef", @"EcPmDefs", @"EePmDefs", @"WebDefs", @"Similars", @"Examples"];
    /// <summary>
    /// This order fixes the ordinals that ReadEntity reads: rowid is 0, Word is 1 and so on up to
    /// Examples at 15. Adding a column means changing this string, Columns, SetParameters and
    /// ReadEntity together.
    /// </summary>
    private const string SelectCols = "rowid, \"Word\", \"Headword\", \"PhoneticUs\", \"PhoneticUk\", \"PosDefs\", \"Inflections\", \"Synonyms\", \"Antonyms\", \"Colls\", \"EcAuthDef\", \"EcPmDefs\", \"EePmDefs\", \"WebDefs\", \"Similars\", \"Examples\"";

    public BingDictRawDs(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        _conn = conn;
    }

    private Microsoft.Data.Sqlite.SqliteConnection Conn
    {
        get => _conn ?? throw new InvalidOperationException("Db not open");
    }

    public int Count()
    {
        return SqliteHelper.QueryScalar<int>(Conn, @"SELECT COUNT(*) FROM ""Entries""");
    }

    public IEnumerable<BingDictRawEntity> FindAll()
    {
        return SqliteHelper.Query(Conn, $@"SELECT {SelectCols} FROM ""Entries""", ReadEntity);
    }

    public BingDictRawEntity? FindOneByWord(string word)
    {
        // COLLATE NOCASE matches the unique index, so a search for "Apple" finds a row stored as
        // "apple". The method returns null when no row matches.
        return SqliteHelper.QuerySingle(Conn, $@"SELECT {SelectCols} FROM ""Entries"" WHERE ""Word"" = @p COLLATE NOCASE LIMIT 1", ReadEntity, ("p", word));
    }

    public BingDictRawEntity? FindByIid(long iid)
    {
        // rowid here is the same value that ReadEntity puts into Iid.
        return SqliteHelper.QuerySingle(Conn, $@"SELECT {SelectCols} FROM ""Entries"" WHERE rowid = @iid LIMIT 1", ReadEntity, ("iid", iid));
    }

    public void InitTable()
    {
        // The columns have no declared types. The unique index on Word with NOCASE means two words
        // that differ only in letter case can't both be stored as separate rows. The Headword
        // index is not unique. IF NOT EXISTS makes repeated calls do nothing.
        SqliteHelper.ExecuteAll(Conn, @"CREATE TABLE IF NOT EXISTS ""Entries"" (""Word"", ""Headword"", ""PhoneticUs"", ""PhoneticUk"", ""PosDefs"", ""Inflections"", ""Synonyms"", ""Antonyms"", ""Colls"", ""EcAuthDef"", ""EcPmDefs"", ""EePmDefs"", ""WebDefs"", ""Similars"", ""Examples"");CREATE UNIQUE INDEX IF NOT EXISTS ""idx_Entries_Word"" ON ""Entries"" (""Word"" COLLATE NOCASE);CREATE INDEX IF NOT EXISTS ""idx_Entries_Headword"" ON ""Entries"" (""Headword"" COLLATE NOCASE)");
    }

    public BingDictRawEntity CreateOrUpdate(BingDictRawEntity entity)
    {
        SqliteHelper.RunInTransaction(Conn, conn =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", Columns);
            SetParameters(cmd, entity);
            cmd.ExecuteNonQuery();
        });
        // The entity is returned as it was passed in, and its Iid is not set to the new rowid.
        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<BingDictRawEntity> entities)
    {
        SqliteHelper.RunInTransaction(Conn, conn =>
        {
            // One command is built once and its parameters are rebound for each entity, so every
            // row goes through a single transaction. An empty sequence writes nothing.
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", Columns);
            foreach (var entity in entities)
            {
                SetParameters(cmd, entity);
                cmd.ExecuteNonQuery();
            }
        });
        // The method returns true whenever no exception escapes.
        return true;
    }

    public void Vacuum()
    {
        // VACUUM rebuilds the database file. SQLite rejects it while a transaction is open on the
        // connection.
        SqliteHelper.ExecuteAll(Conn, "VACUUM");
    }

    /// <summary>
    /// Each name in Columns must exist in cmd.Parameters for the indexer lookups to succeed.
    /// </summary>
    private static void SetParameters(Microsoft.Data.Sqlite.SqliteCommand cmd, BingDictRawEntity entity)
    {
        cmd.Parameters[@"@Word"].Value = entity.Word ?? (object)DBNull.Value;
        cmd.Parameters[@"@Headword"].Value = entity.Headword ?? (object)DBNull.Value;
        cmd.Parameters[@"@PhoneticUs"].Value = entity.PhoneticUs ?? (object)DBNull.Value;
        cmd.Parameters[@"@PhoneticUk"].Value = entity.PhoneticUk ?? (object)DBNull.Value;
        cmd.Parameters[@"@PosDefs"].Value = entity.PosDefs ?? (object)DBNull.Value;
        cmd.Parameters[@"@Inflections"].Value = entity.Inflections ?? (object)DBNull.Value;
        cmd.Parameters[@"@Synonyms"].Value = entity.Synonyms ?? (object)DBNull.Value;
        cmd.Parameters[@"@Antonyms"].Value = entity.Antonyms ?? (object)DBNull.Value;
        cmd.Parameters[@"@Colls"].Value = entity.Colls ?? (object)DBNull.Value;
        cmd.Parameters[@"@EcAuthDef"].Value = entity.EcAuthDef ?? (object)DBNull.Value;
        // The EcPmDefs and EePmDefs columns are fed from the EcDefs and EeDefs properties.
        // ReadEntity reads them back into the same properties at ordinals 11 and 12.
        cmd.Parameters[@"@EcPmDefs"].Value = entity.EcDefs ?? (object)DBNull.Value;
        cmd.Parameters[@"@EePmDefs"].Value = entity.EeDefs ?? (object)DBNull.Value;
        cmd.Parameters[@"@WebDefs"].Value = entity.WebDefs ?? (object)DBNull.Value;
        cmd.Parameters[@"@Similars"].Value = entity.Similars ?? (object)DBNull.Value;
        cmd.Parameters[@"@Examples"].Value = entity.Examples ?? (object)DBNull.Value;
    }

    private static BingDictRawEntity ReadEntity(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        // A NULL column stays null on the builder instead of becoming an empty string or zero.
        var b = new BingDictRawEntity.Builder();
        b.Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        b.Word = reader.IsDBNull(1) ? null : reader.GetString(1);
        b.Headword = reader.IsDBNull(2) ? null : reader.GetString(2);
        b.PhoneticUs = reader.IsDBNull(3) ? null : reader.GetString(3);
        b.PhoneticUk = reader.IsDBNull(4) ? null : reader.GetString(4);
        b.PosDefs = reader.IsDBNull(5) ? null : reader.GetString(5);
        b.Inflections = reader.IsDBNull(6) ? null : reader.GetString(6);
        b.Synonyms = reader.IsDBNull(7) ? null : reader.GetString(7);
        b.Antonyms = reader.IsDBNull(8) ? null : reader.GetString(8);
        b.Colls = reader.IsDBNull(9) ? null : reader.GetString(9);
        b.EcAuthDef = reader.IsDBNull(10) ? null : reader.GetString(10);
        b.EcDefs = reader.IsDBNull(11) ? null : reader.GetString(11);
        b.EeDefs = reader.IsDBNull(12) ? null : reader.GetString(12);
        b.WebDefs = reader.IsDBNull(13) ? null : reader.GetString(13);
        b.Similars = reader.IsDBNull(14) ? null : reader.GetString(14);
        b.Examples = reader.IsDBNull(15) ? null : reader.GetString(15);
        return b.Build();
    }

    public void Dispose()
    {
        // A second call finds _conn already null and does nothing.
        _conn?.Dispose();
        _conn = null;
    }
    public class Factory : IBingDictRawDsFactory
    {
        private readonly IFileStore _fileStore;

        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<IFileStore>();
        }

        public IBingDictRawDs CreateDs(string dbFilePath)
        {
            // GetDirectoryName returns null for a root path, and in that case no folder is created
            // before the file is opened.
            var nativePath = _fileStore.NativePath(dbFilePath);
            var folder = System.IO.Path.GetDirectoryName(nativePath);
            if (folder != null)
            {
                _fileStore.EnsureFolderExists(folder);
            }
            // The new store owns the opened connection and closes it on Dispose.
            return new BingDictRawDs(SqliteHelper.Open(nativePath, false));
        }
    }
}
