/*
 * Stores dictionary entries in a SQLite table named "Entries" and reads them back as
 * BingDictEntryEntity objects. The nested Factory resolves a database path, creates its folder and
 * opens the connection, which the data source then owns until Dispose. Writes go through
 * SetParameters, which stores the four text fields as they are and serializes the others to JSON
 * with the shared JsonOpts. Reads go through ReadEntity, which reverses that by column position.
 * InitTable has to run before the first query or write on a new database, since nothing else
 * creates the table.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing
{
    public class BingDictEntryDs : IBingDictEntryDs, IDisposable
    {
        /// <summary>
        /// Owned connection, set to null by Dispose so that any later call through Conn fails
        /// instead of using a disposed connection.
        /// </summary>
        private SqliteConnection? _conn;

        private static readonly string[] Columns =
        [
            "Word",
            "Headword",
            "PhoneticUs",
            "PhoneticUk",
            "PosDefs",
            "Inflections",
            "Synonyms",
            "Antonyms",
            "Colls",
            "EcAuthDef",
            "EcPmDefs",
            "EePmDefs",
            "WebDefs",
            "Similars",
            "Examples"
        ];

        /// <summary>
        /// Ordinal layout that ReadEntity depends on: rowid is ordinal 0, Word is 1, and so on up
        /// to Examples at 15, so reordering this string means renumbering ReadEntity.
        /// </summary>
        private const string SelectCols =
            "rowid, \"Word\", \"Headword\", \"PhoneticUs\", \"PhoneticUk\", \"PosDefs\", \"Inflections\", \"Synonyms\", \"Antonyms\", \"Colls\", \"EcAuthDef\", \"EcPmDefs\", \"EePmDefs\", \"WebDefs\", \"Similars\", \"Examples\"";

        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = JsonSerializerOptionsEx.Default;

        public class Factory : IBingDictEntryDsFactory
        {
            private readonly Internal.File.IFileStore _fileStore;

            public Factory(IServiceProvider ioC)
            {
                _fileStore = ioC.GetRequiredService<Internal.File.IFileStore>();
            }

            /// <summary>
            /// Converts the store path to a native path and creates its parent folder before
            /// opening. GetDirectoryName returns null for a root path, so the folder step is
            /// skipped there.
            /// </summary>
            public IBingDictEntryDs CreateDs(string dbFilePath)
            {
                var nativePath = _fileStore.NativePath(dbFilePath);

                var folder = System.IO.Path.GetDirectoryName(nativePath);
                if (folder != null)
                    _fileStore.EnsureFolderExists(folder);

                var conn = SqliteHelper.Open(nativePath, false);
                return new BingDictEntryDs(conn);
            }
        }

        public BingDictEntryDs(SqliteConnection conn)
        {
            _conn = conn;
        }

        private SqliteConnection Conn => _conn ?? throw new InvalidOperationException("Db not open");

        public int Count()
        {
            // Counts every row, including rows whose Word is NULL.
            return SqliteHelper.QueryScalar<int>(Conn, "SELECT COUNT(*) FROM \"Entries\"");
        }

        public IEnumerable<BingDictEntryEntity> FindAll()
        {
            return SqliteHelper.Query(Conn, $"SELECT {SelectCols} FROM \"Entries\"", ReadEntity);
        }

        public BingDictEntryEntity? FindOneByWord(string word)
        {
            // NOCASE makes the match case-insensitive for ASCII letters, so "Apple" finds a row
            // stored as "apple". The unique NOCASE index on Word allows at most one such row, and
            // LIMIT 1 caps the result anyway.
            return SqliteHelper.QuerySingle(Conn,
                $"SELECT {SelectCols} FROM \"Entries\" WHERE \"Word\" = @p COLLATE NOCASE LIMIT 1",
                ReadEntity,
                [("p", word)]);
        }

        public BingDictEntryEntity? FindByIid(long iid)
        {
            // Looks up by SQLite's implicit rowid, the same value ReadEntity puts into Iid, so an
            // Iid from an earlier read round-trips here.
            return SqliteHelper.QuerySingle(Conn,
                $"SELECT {SelectCols} FROM \"Entries\" WHERE rowid = @iid LIMIT 1",
                ReadEntity,
                [("iid", iid)]);
        }

        public void InitTable()
        {
            // The columns have no declared types, so SQLite keeps each value with the type it was
            // bound with, either text or NULL here. Because of IF NOT EXISTS, repeated calls leave
            // an existing table and its indexes untouched. The unique index on Word compares
            // case-insensitively, so two entries whose words differ only in case clash.
            SqliteHelper.ExecuteAll(Conn,
                "CREATE TABLE IF NOT EXISTS \"Entries\" (\"Word\", \"Headword\", \"PhoneticUs\", \"PhoneticUk\", \"PosDefs\", \"Inflections\", \"Synonyms\", \"Antonyms\", \"Colls\", \"EcAuthDef\", \"EcPmDefs\", \"EePmDefs\", \"WebDefs\", \"Similars\", \"Examples\");"
                + "CREATE UNIQUE INDEX IF NOT EXISTS \"idx_Entries_Word\" ON \"Entries\" (\"Word\" COLLATE NOCASE);"
                + "CREATE INDEX IF NOT EXISTS \"idx_Entries_Headword\" ON \"Entries\" (\"Headword\" COLLATE NOCASE)");
        }

        public BingDictEntryEntity CreateOrUpdate(BingDictEntryEntity entity)
        {
            // Only one row is written, but it still runs through the same transaction helper as
            // the batch path.
            SqliteHelper.RunInTransaction(Conn, conn =>
            {
                using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", Columns);
                SetParameters(cmd, entity);
                cmd.ExecuteNonQuery();
            });
            // Returns the argument unchanged, and its Iid is not filled in from the new row's
            // rowid.
            return entity;
        }

        public bool CreateOrUpdateAll(IEnumerable<BingDictEntryEntity> entities)
        {
            SqliteHelper.RunInTransaction(Conn, conn =>
            {
                // One command is built and reused for the whole batch. SetParameters overwrites
                // every parameter for each entity, so no value carries over from the previous row.
                using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", Columns);
                foreach (var entity in entities)
                {
                    SetParameters(cmd, entity);
                    cmd.ExecuteNonQuery();
                }
            });
            // Returns true whenever the transaction helper returns; it reports nothing per row.
            return true;
        }

        public void Vacuum()
        {
            // VACUUM rebuilds the database file to reclaim free space. SQLite rejects it inside an
            // open transaction, so it must not be called from within RunInTransaction.
            SqliteHelper.ExecuteAll(Conn, "VACUUM");
        }

        private static void SetParameters(SqliteCommand cmd, BingDictEntryEntity entity)
        {
            // A null field is bound as DBNull so that the column holds SQL NULL, which ReadEntity
            // turns back into null. JSON-encoding a null would instead store the text "null".
            cmd.Parameters["@Word"].Value = (object?)entity.Word ?? DBNull.Value;
            cmd.Parameters["@Headword"].Value = (object?)entity.Headword ?? DBNull.Value;
            cmd.Parameters["@PhoneticUs"].Value = (object?)entity.PhoneticUs ?? DBNull.Value;
            cmd.Parameters["@PhoneticUk"].Value = (object?)entity.PhoneticUk ?? DBNull.Value;
            cmd.Parameters["@PosDefs"].Value = entity.PosDefs is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.PosDefs, JsonOpts);
            cmd.Parameters["@Inflections"].Value = entity.Inflections is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.Inflections, JsonOpts);
            cmd.Parameters["@Synonyms"].Value = entity.Synonyms is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.Synonyms, JsonOpts);
            cmd.Parameters["@Antonyms"].Value = entity.Antonyms is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.Antonyms, JsonOpts);
            cmd.Parameters["@Colls"].Value = entity.Colls is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.Colls, JsonOpts);
            cmd.Parameters["@EcAuthDef"].Value = entity.EcAuthDef is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.EcAuthDef, JsonOpts);
            // The entity property EcDefs goes to the column EcPmDefs, and EeDefs goes to EePmDefs,
            // so property names and column names differ here.
            cmd.Parameters["@EcPmDefs"].Value = entity.EcDefs is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.EcDefs, JsonOpts);
            cmd.Parameters["@EePmDefs"].Value = entity.EeDefs is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.EeDefs, JsonOpts);
            cmd.Parameters["@WebDefs"].Value = entity.WebDefs is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.WebDefs, JsonOpts);
            cmd.Parameters["@Similars"].Value = entity.Similars is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.Similars, JsonOpts);
            cmd.Parameters["@Examples"].Value = entity.Examples is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(entity.Examples, JsonOpts);
        }

        private static BingDictEntryEntity ReadEntity(SqliteDataReader reader)
        {
            // Each ordinal is checked with IsDBNull before it is read, because the Get methods
            // cannot return NULL. The JSON columns are deserialized into the same types that
            // SetParameters serialized, using the same JsonOpts.
            return new BingDictEntryEntity.Builder
            {
                Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
                Word = reader.IsDBNull(1) ? null : reader.GetString(1),
                Headword = reader.IsDBNull(2) ? null : reader.GetString(2),
                PhoneticUs = reader.IsDBNull(3) ? null : reader.GetString(3),
                PhoneticUk = reader.IsDBNull(4) ? null : reader.GetString(4),
                PosDefs = reader.IsDBNull(5) ? null : System.Text.Json.JsonSerializer.Deserialize<List<PosDef>>(reader.GetString(5), JsonOpts),
                Inflections = reader.IsDBNull(6) ? null : System.Text.Json.JsonSerializer.Deserialize<List<IxvoNo.Lexicon.Inflection>>(reader.GetString(6), JsonOpts),
                Synonyms = reader.IsDBNull(7) ? null : System.Text.Json.JsonSerializer.Deserialize<List<IxvoNo.Lexicon.RelativeWords>>(reader.GetString(7), JsonOpts),
                Antonyms = reader.IsDBNull(8) ? null : System.Text.Json.JsonSerializer.Deserialize<List<IxvoNo.Lexicon.RelativeWords>>(reader.GetString(8), JsonOpts),
                Colls = reader.IsDBNull(9) ? null : System.Text.Json.JsonSerializer.Deserialize<List<IxvoNo.Lexicon.RelativeWords>>(reader.GetString(9), JsonOpts),
                EcAuthDef = reader.IsDBNull(10) ? null : System.Text.Json.JsonSerializer.Deserialize<IxvoNo.Lexicon.AuthDef>(reader.GetString(10), JsonOpts),
                EcDefs = reader.IsDBNull(11) ? null : System.Text.Json.JsonSerializer.Deserialize<List<IxvoNo.Lexicon.PosMultipleDef>>(reader.GetString(11), JsonOpts),
                EeDefs = reader.IsDBNull(12) ? null : System.Text.Json.JsonSerializer.Deserialize<List<IxvoNo.Lexicon.PosMultipleDef>>(reader.GetString(12), JsonOpts),
                WebDefs = reader.IsDBNull(13) ? null : System.Text.Json.JsonSerializer.Deserialize<List<IxvoNo.Lexicon.WebDef>>(reader.GetString(13), JsonOpts),
                Similars = reader.IsDBNull(14) ? null : System.Text.Json.JsonSerializer.Deserialize<List<string>>(reader.GetString(14), JsonOpts),
                Examples = reader.IsDBNull(15) ? null : System.Text.Json.JsonSerializer.Deserialize<List<HrefIdWordsExample>>(reader.GetString(15), JsonOpts),
            }.Build();
        }

        public void Dispose()
        {
            // Safe to call more than once. After the first call _conn is null, so the
            // null-conditional dispose does nothing and Conn throws "Db not open".
            _conn?.Dispose();
            _conn = null;
        }
    }
}
