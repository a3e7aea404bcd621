/*
 * Reads and writes LiteLemmaEntity rows in one SQLite file. The factory opens the connection,
 * InitTable creates the Entries table and its Key and Id indexes if missing, the Find methods map
 * each row back through ReadEntity, and CreateOrUpdateAll inserts a batch in one transaction. The
 * Columns array fixes one order shared by the SELECT list, the insert parameters and the column
 * ordinals that ReadEntity reads.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Lexicon;

/// <summary>
/// <see cref="LiteLemmaEntity"/> rows in the SQLite table "Entries", Iid as rowid; writes replace a row of the same Iid.
/// </summary>
public class LiteLemmaDs(SqliteConnection conn) : SqliteDs(conn)
{
    /// <summary>
    /// Resolves IFileStore once from the container, and GetRequiredService throws if none is
    /// registered. CreateDs only opens the connection, so InitTable must run before a new file is
    /// read or written.
    /// </summary>
    public class Factory(IServiceProvider ioC)
    {
        private readonly IFileStore _fileStore = ioC.GetRequiredService<IFileStore>();

        public LiteLemmaDs CreateDs(string dbFilePath) => new(SqliteHelper.Open(_fileStore.NativePath(dbFilePath)));
    }

    /// <summary>
    /// ReadEntity reads by position, so this order must match its ordinals 0 to 10. Moving a column
    /// here without changing ReadEntity shifts every field it reads.
    /// </summary>
    private static readonly string[] Columns =
        ["Iid", "Id", "RefId", "FromLangTag", "ToLangTag", "Key", "Title", "PhoneticA", "PhoneticB", "FreqRank", "Def"];

    private static readonly string SelectColumns = string.Join(", ", Columns.Select(c => $"\"{c}\""));

    public void InitTable()
    {
        Conn.ExecuteAll(
            """
            CREATE TABLE IF NOT EXISTS "Entries" ("Iid" INTEGER PRIMARY KEY, "Id" TEXT, "RefId" TEXT,
                "FromLangTag" TEXT, "ToLangTag" TEXT, "Key" TEXT, "Title" TEXT, "PhoneticA" TEXT, "PhoneticB" TEXT,
                "FreqRank" INTEGER DEFAULT 0, "Def" TEXT);
            CREATE INDEX IF NOT EXISTS idx_entries_key ON "Entries"("Key");
            CREATE INDEX IF NOT EXISTS idx_entries_id ON "Entries"("Id");
            """);
    }

    public IEnumerable<LiteLemmaEntity> FindAll() =>
        Conn.Query($"SELECT {SelectColumns} FROM \"Entries\" ORDER BY \"Iid\"", ReadEntity);

    public IEnumerable<LiteLemmaEntity> FindByKey(string key) =>
        Conn.Query($"SELECT {SelectColumns} FROM \"Entries\" WHERE \"Key\" = @key ORDER BY \"Iid\"", ReadEntity,
            ("key", key));

    /// <summary>
    /// Returns the row with the lowest Iid among those with this key, or null when none match.
    /// </summary>
    public LiteLemmaEntity? FindOneByKey(string? key) =>
        Conn.QuerySingle($"SELECT {SelectColumns} FROM \"Entries\" WHERE \"Key\" = @key ORDER BY \"Iid\" LIMIT 1",
            ReadEntity, ("key", key));

    public bool CreateOrUpdateAll(IEnumerable<LiteLemmaEntity> entities)
    {
        Conn.RunInTransaction(conn =>
        {
            using var cmd = conn.CreateInsertCommand("Entries", Columns);
            foreach (var entity in entities)
            {
                // A null Iid is written as NULL. Since Iid is the INTEGER PRIMARY KEY rowid alias,
                // SQLite then assigns a new rowid instead of replacing a row.
                cmd.Parameters["@Iid"].Value = (object?)entity.Iid ?? DBNull.Value;
                cmd.Parameters["@Id"].Value = (object?)entity.Id ?? DBNull.Value;
                cmd.Parameters["@RefId"].Value = (object?)entity.RefId ?? DBNull.Value;
                cmd.Parameters["@FromLangTag"].Value = (object?)entity.FromLangTag ?? DBNull.Value;
                cmd.Parameters["@ToLangTag"].Value = (object?)entity.ToLangTag ?? DBNull.Value;
                cmd.Parameters["@Key"].Value = (object?)entity.Key ?? DBNull.Value;
                cmd.Parameters["@Title"].Value = (object?)entity.Title ?? DBNull.Value;
                cmd.Parameters["@PhoneticA"].Value = (object?)entity.PhoneticA ?? DBNull.Value;
                cmd.Parameters["@PhoneticB"].Value = (object?)entity.PhoneticB ?? DBNull.Value;
                cmd.Parameters["@FreqRank"].Value = entity.FreqRank;
                cmd.Parameters["@Def"].Value = (object?)entity.Def ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        });
        // The result is always true, and an empty sequence writes nothing and still returns true.
        return true;
    }

    private static LiteLemmaEntity ReadEntity(SqliteDataReader reader) => new LiteLemmaEntity.Builder
    {
        Iid = reader.GetInt64(0),
        Id = reader.IsDBNull(1) ? null : reader.GetString(1),
        RefId = reader.IsDBNull(2) ? null : reader.GetString(2),
        FromLangTag = reader.IsDBNull(3) ? null : reader.GetString(3),
        ToLangTag = reader.IsDBNull(4) ? null : reader.GetString(4),
        Key = reader.IsDBNull(5) ? null : reader.GetString(5),
        Title = reader.IsDBNull(6) ? null : reader.GetString(6),
        PhoneticA = reader.IsDBNull(7) ? null : reader.GetString(7),
        PhoneticB = reader.IsDBNull(8) ? null : reader.GetString(8),
        FreqRank = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
        Def = reader.IsDBNull(10) ? null : reader.GetString(10),
    }.Build();
}
