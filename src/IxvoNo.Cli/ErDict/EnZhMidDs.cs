/*
 * Stores dictionary entries in one SQLite table, "Entries", and reads them back, keeping
 * list-valued properties as JSON text columns. The nested factory maps the store path to a native
 * path, creates its folder and opens a connection, which the data source owns until Dispose.
 * InitTable must run first so that the table and its indexes exist. Writes fill one insert command
 * from a fixed field list through SetEntityParams, and reads select SelectColumns and map them by
 * position in ReadEntity. Once disposed, each method returns 0, empty, null or false, except
 * InitTable, which throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Cli.Bing;
using IxvoNo.Internal;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Lexicon;
using System.Text.Json;

namespace IxvoNo.Cli.ErDict
{
    /// <summary>
    /// ED dict middle data source with SQLite backend. NOTE: queries that yield multiple values (multiple sub-queries)
    /// are non-thread-safe, so lock them yourself, otherwise crashes.
    /// </summary>
    public class EnZhMidDs : IEnZhMidDs, IDisposable
    {
        #region Nested class: Factory

        /// <summary>
        /// Factory for creating blank data stores
        /// </summary>
        public class Factory : IEnZhMidDsFactory
        {
            /// <summary>
            /// Used to turn the caller's path into a native one and to create the database folder.
            /// </summary>
            private readonly IFileStore _fileStore;

            /// <summary>
            /// CTor
            /// </summary>
            public Factory(IServiceProvider ioC)
            {
                _fileStore = ioC.GetRequiredService<IFileStore>();
            }

            /// <inheritdoc cref="IEnZhMidDsFactory.CreateDs"/>
            public IEnZhMidDs CreateDs(string dbFilePath)
            {
                string path = _fileStore.NativePath(dbFilePath);
                string folder = System.IO.Path.GetDirectoryName(path);
                // GetDirectoryName gives null for a root path, so no folder is created in that
                // case.
                if (folder != null)
                {
                    _fileStore.EnsureFolderExists(folder);
                }

                // The data source takes ownership of this connection and disposes it in Dispose;
                // the table still has to be created by InitTable.
                var conn = SqliteHelper.Open(path);
                return new EnZhMidDs(conn);
            }
        }

        #endregion

        #region Fields and CTors

        /// <summary>
        /// Becomes null only in Dispose; every method checks it first instead of letting the
        /// disposed connection throw.
        /// </summary>
        private SqliteConnection? _conn;

        /// <summary>
        /// The SELECT column list for MidEntity queries.
        /// Column aliases map directly to MidEntity property names - no manual mapping needed in reader.
        /// </summary>
        private const string SelectColumns = "rowid, id, \"Lw\", \"Hw\", \"RefId\", \"Ph\", \"AltPh\", ratio, ccDefs, \"Mm\", \"Exses\", \"Ifls\", \"Synonyms\", \"Antonyms\", \"Collocates\", \"Simulars\", \"SlDefs\", \"TlDefs\", \"TlWebDefs\", \"TlAuthDefs\", \"SlWnDefs\", \"TlWnDefs\"";

        /// <summary>
        /// CTor
        /// </summary>
        internal EnZhMidDs(SqliteConnection conn)
        {
            _conn = conn;
        }

        #endregion

        #region Retrieval methods

        /// <inheritdoc cref="IEnZhMidDs.Count"/>
        public int Count()
        {
            // A disposed store reports 0 rather than throwing.
            if (_conn == null) return 0;
            return SqliteHelper.QueryScalar<int>(_conn, "SELECT COUNT(*) FROM \"Entries\"");
        }

        /// <inheritdoc cref="IEnZhMidDs.FindAll"/>
        public IEnumerable<EnZhMidEntity> FindAll()
        {
            if (_conn == null) return [];
            // ReadEntity maps by ordinal, so the select must use SelectColumns unchanged; for
            // example, ordinal 7 must be ratio for FreqRatio to read it.
            return SqliteHelper.Query(_conn, $"SELECT {SelectColumns} FROM \"Entries\"", reader => ReadEntity(reader));
        }

        /// <inheritdoc cref="IEnZhMidDs.FindOneByLw"/>
        public EnZhMidEntity? FindOneByLw(string lw)
        {
            if (_conn == null) return null;
            // Lw is indexed but not unique, so with duplicate Lw values LIMIT 1 returns whichever
            // matching row SQLite meets first, because there is no ORDER BY.
            return SqliteHelper.QuerySingle(_conn,
                $"SELECT {SelectColumns} FROM \"Entries\" WHERE \"Lw\" = @lw LIMIT 1",
                reader => ReadEntity(reader),
                ("lw", lw));
        }

        /// <inheritdoc cref="IEnZhMidDs.FindByIid"/>
        public EnZhMidEntity? FindByIid(long iid)
        {
            if (_conn == null) return null;
            // rowid is SQLite's built-in integer key and maps to Iid; the text column id is a
            // separate value (Obid).
            return SqliteHelper.QuerySingle(_conn,
                $"SELECT {SelectColumns} FROM \"Entries\" WHERE rowid = @iid LIMIT 1",
                reader => ReadEntity(reader),
                ("iid", iid));
        }

        /// <summary>
        /// Initializes tables/indexes in the database, opened before. CALL THIS BEFORE USING DATA SOURCE!
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void InitTable()
        {
            if (_conn == null) throw new InvalidOperationException("Db not open");
            
            // IF NOT EXISTS makes repeated calls harmless on an existing file, and the four
            // indexes back lookups by id, Lw, Hw and RefId.
            SqliteHelper.ExecuteAll(_conn,
                """
                CREATE TABLE IF NOT EXISTS "Entries" (id TEXT, "Lw" TEXT, "Hw" TEXT, "RefId" TEXT, "Ph" TEXT,
                    "AltPh" TEXT, ratio REAL DEFAULT 0, ccDefs TEXT, "Mm" TEXT, "Exses" TEXT, "Ifls" TEXT,
                    "Synonyms" TEXT, "Antonyms" TEXT, "Collocates" TEXT, "Simulars" TEXT, "SlDefs" TEXT,
                    "TlDefs" TEXT, "TlWebDefs" TEXT, "TlAuthDefs" TEXT, "SlWnDefs" TEXT, "TlWnDefs" TEXT);
                CREATE INDEX IF NOT EXISTS idx_entries_id ON "Entries"(id);
                CREATE INDEX IF NOT EXISTS idx_entries_lw ON "Entries"("Lw");
                CREATE INDEX IF NOT EXISTS idx_entries_hw ON "Entries"("Hw");
                CREATE INDEX IF NOT EXISTS idx_entries_refid ON "Entries"("RefId");
                """);
        }

        #endregion

        #region Manipulation methods

        /// <inheritdoc cref="IEnZhMidDs.CreateOrUpdate"/>
        public EnZhMidEntity? CreateOrUpdate(EnZhMidEntity entity)
        {
            if (_conn == null) return null;

            const string dictTableName = "Entries";
            // SetEntityParams fetches a parameter named "@" plus each of these names, so this list
            // and that method must stay in step; rowid is included so that an entity's Iid is
            // written too.
            var fields = new[] { "rowid", "id", "Lw", "Hw", "RefId", "Ph", "AltPh", "ratio", "ccDefs",
                "Mm", "Exses", "Ifls", "Synonyms", "Antonyms", "Collocates", "Simulars",
                "SlDefs", "TlDefs", "TlWebDefs", "TlAuthDefs", "SlWnDefs", "TlWnDefs" };

            using var cmd = SqliteHelper.CreateInsertCommand(_conn, dictTableName, fields);
            SetEntityParams(cmd, entity);
            cmd.ExecuteNonQuery();
            // The entity is returned as passed; a rowid that the database assigns is not read back
            // into Iid.
            return entity;
        }

        /// <inheritdoc cref="IEnZhMidDs.CreateOrUpdateAll"/>
        public bool CreateOrUpdateAll(IEnumerable<EnZhMidEntity> entities)
        {
            if (_conn == null) return false;

            const string dictTableName = "Entries";
            var fields = new[] { "rowid", "id", "Lw", "Hw", "RefId", "Ph", "AltPh", "ratio", "ccDefs",
                "Mm", "Exses", "Ifls", "Synonyms", "Antonyms", "Collocates", "Simulars",
                "SlDefs", "TlDefs", "TlWebDefs", "TlAuthDefs", "SlWnDefs", "TlWnDefs" };

            // One command is prepared and reused for all entities, with only its parameter values
            // reset each time, and the whole batch runs in one transaction; a lazily produced
            // sequence is enumerated while that transaction is open.
            SqliteHelper.RunInTransaction(_conn, conn =>
            {
                using var cmd = SqliteHelper.CreateInsertCommand(conn, dictTableName, fields);
                foreach (var entity in entities)
                {
                    SetEntityParams(cmd, entity);
                    cmd.ExecuteNonQuery();
                }
            });

            // True for any open connection, even when the sequence is empty; the number of rows
            // written is not reported.
            return true;
        }

        /// <inheritdoc cref="IEnZhMidDs.Vacuum"/>
        public void Vacuum()
        {
            if (_conn == null) return;
            // VACUUM rebuilds the database file to reclaim free space; SQLite rejects it while a
            // transaction is open on the connection.
            SqliteHelper.ExecuteAll(_conn, "VACUUM");
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// The empty check only matches objects that implement ICollection&lt;object&gt;, so a
        /// List&lt;string&gt; is not caught by it, because generic interfaces are not variant over
        /// element type; here it serves the single-object TlAuthDefs.
        /// </summary>
        static string? SerializeOrNull<T>(T? obj) where T : class
        {
            if (obj == null) return null;
            if (obj is ICollection<object> coll && coll.Count == 0) return null;
            return JsonSerializer.Serialize(obj, JsonSerializerOptionsEx.Default);
        }

        static string? SerializeListOrNull<T>(List<T>? list)
        {
            // Null and empty lists both store NULL, so an empty list written here comes back as
            // null from ReadEntity.
            if (list == null || list.Count == 0) return null;
            return JsonSerializer.Serialize(list, JsonSerializerOptionsEx.Default);
        }

        /// <summary>
        /// Assigns all MidEntity properties to SqliteCommand parameters.
        /// </summary>
        static void SetEntityParams(SqliteCommand cmd, EnZhMidEntity entity)
        {
            // A null Iid is passed as DBNull so that SQLite can pick the rowid itself.
            cmd.Parameters["@rowid"].Value = entity.Iid.HasValue ? (object)entity.Iid.Value : DBNull.Value;
            cmd.Parameters["@id"].Value = (object?)entity.Obid ?? DBNull.Value;
            cmd.Parameters["@Lw"].Value = (object?)entity.Lw ?? DBNull.Value;
            cmd.Parameters["@Hw"].Value = (object?)entity.Hw ?? DBNull.Value;
            cmd.Parameters["@RefId"].Value = (object?)entity.RefId ?? DBNull.Value;
            cmd.Parameters["@Ph"].Value = (object?)entity.Ph ?? DBNull.Value;
            cmd.Parameters["@AltPh"].Value = (object?)entity.AltPh ?? DBNull.Value;
            // FreqRatio is a non-null number and is written as is.
            cmd.Parameters["@ratio"].Value = entity.FreqRatio;
            // The ccDefs column holds ConciseDefs.
            cmd.Parameters["@ccDefs"].Value = (object?)SerializeListOrNull(entity.ConciseDefs) ?? DBNull.Value;
            cmd.Parameters["@Mm"].Value = (object?)entity.Mm ?? DBNull.Value;
            cmd.Parameters["@Exses"].Value = (object?)SerializeListOrNull(entity.Exses) ?? DBNull.Value;
            cmd.Parameters["@Ifls"].Value = (object?)SerializeListOrNull(entity.Ifls) ?? DBNull.Value;
            cmd.Parameters["@Synonyms"].Value = (object?)SerializeListOrNull(entity.Synonyms) ?? DBNull.Value;
            cmd.Parameters["@Antonyms"].Value = (object?)SerializeListOrNull(entity.Antonyms) ?? DBNull.Value;
            cmd.Parameters["@Collocates"].Value = (object?)SerializeListOrNull(entity.Collocates) ?? DBNull.Value;
            cmd.Parameters["@Simulars"].Value = (object?)SerializeListOrNull(entity.Simulars) ?? DBNull.Value;
            cmd.Parameters["@SlDefs"].Value = (object?)SerializeListOrNull(entity.SlDefs) ?? DBNull.Value;
            cmd.Parameters["@TlDefs"].Value = (object?)SerializeListOrNull(entity.TlDefs) ?? DBNull.Value;
            cmd.Parameters["@TlWebDefs"].Value = (object?)SerializeListOrNull(entity.TlWebDefs) ?? DBNull.Value;
            // TlAuthDefs is a single object, not a list, hence SerializeOrNull.
            cmd.Parameters["@TlAuthDefs"].Value = (object?)SerializeOrNull(entity.TlAuthDefs) ?? DBNull.Value;
            cmd.Parameters["@SlWnDefs"].Value = (object?)SerializeListOrNull(entity.SlWnDefs) ?? DBNull.Value;
            cmd.Parameters["@TlWnDefs"].Value = (object?)SerializeListOrNull(entity.TlWnDefs) ?? DBNull.Value;
        }

        /// <summary>
        /// Creates a MidEntity from a data reader using Builder. Column order must match SelectColumns.
        /// </summary>
        static EnZhMidEntity ReadEntity(SqliteDataReader reader)
        {
            // Ordinals follow SelectColumns; a NULL ratio reads as 0, matching the column's
            // DEFAULT 0, and each JSON column is parsed back to the type it was serialized from.
            return new EnZhMidEntity.Builder
            {
                Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
                Obid = reader.IsDBNull(1) ? null : reader.GetString(1),
                Lw = reader.IsDBNull(2) ? null : reader.GetString(2),
                Hw = reader.IsDBNull(3) ? null : reader.GetString(3),
                RefId = reader.IsDBNull(4) ? null : reader.GetString(4),
                Ph = reader.IsDBNull(5) ? null : reader.GetString(5),
                AltPh = reader.IsDBNull(6) ? null : reader.GetString(6),
                FreqRatio = reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
                ConciseDefs = DeserializeOrNull<List<PosDef>>(reader, 8),
                Mm = reader.IsDBNull(9) ? null : reader.GetString(9),
                Exses = DeserializeOrNull<List<ExsEntity>>(reader, 10),
                Ifls = DeserializeOrNull<List<Inflection>>(reader, 11),
                Synonyms = DeserializeOrNull<List<RelativeWords>>(reader, 12),
                Antonyms = DeserializeOrNull<List<RelativeWords>>(reader, 13),
                Collocates = DeserializeOrNull<List<RelativeWords>>(reader, 14),
                Simulars = DeserializeOrNull<List<string>>(reader, 15),
                SlDefs = DeserializeOrNull<List<PosMultipleDef>>(reader, 16),
                TlDefs = DeserializeOrNull<List<PosMultipleDef>>(reader, 17),
                TlWebDefs = DeserializeOrNull<List<WebDef>>(reader, 18),
                TlAuthDefs = DeserializeOrNull<AuthDef>(reader, 19),
                SlWnDefs = DeserializeOrNull<List<PosMultipleDef>>(reader, 20),
                TlWnDefs = DeserializeOrNull<List<PosMultipleDef>>(reader, 21),
            }.Build();
        }

        /// <summary>
        /// Whitespace-only text counts as absent, as NULL does; malformed JSON makes JsonSerializer
        /// throw a JsonException.
        /// </summary>
        private static T? DeserializeOrNull<T>(SqliteDataReader reader, int ordinal) where T : class
        {
            if (reader.IsDBNull(ordinal)) return null;
            var json = reader.GetString(ordinal);
            if (string.IsNullOrWhiteSpace(json)) return null;

            return JsonSerializer.Deserialize<T>(json, JsonSerializerOptionsEx.Default);
        }
        #endregion

        /// <inheritdoc cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing and makes later calls take the
            // disposed path.
            _conn?.Dispose();
            _conn = null;
        }
    }
}
