/*
 * Two SQLite stores: ExsDs holds example rows and LemmaExsesDs maps lemmas to lists of example
 * Iids. Each store is made by its Factory, which opens the given file through
 * IFileStore.NativePath. InitTable must run before the first write, since CreateOrUpdateAll
 * assumes the table exists. CreateOrUpdateAll writes a whole batch in one transaction through one
 * reused INSERT OR REPLACE command, and Vacuum compacts the file.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Lexicon;

/// <summary>
/// <see cref="ExsEntity"/> rows in the SQLite table "Exses", Iid as rowid (kept by VACUUM, as
/// <see cref="LemmaExsesEntity.ExsIds"/> refer to it); writes replace a row of the same Iid.
/// </summary>
public class ExsDs(SqliteConnection conn) : SqliteDs(conn)
{
    /// <summary>
    /// Every CreateDs call opens a separate connection, which the returned store holds.
    /// </summary>
    public class Factory(IServiceProvider ioC)
    {
        private readonly IFileStore _fileStore = ioC.GetRequiredService<IFileStore>();

        public ExsDs CreateDs(string dbFilePath) => new(SqliteHelper.Open(_fileStore.NativePath(dbFilePath)));
    }

    public bool InitTable()
    {
        // IF NOT EXISTS lets InitTable run on every start without error. "Iid INTEGER PRIMARY KEY"
        // makes Iid the SQLite rowid.
        Conn.ExecuteAll(
            """
            CREATE TABLE IF NOT EXISTS "Exses" ("Iid" INTEGER PRIMARY KEY, "Id" TEXT, "Text" TEXT, "Trans" TEXT, "Src" TEXT);
            CREATE INDEX IF NOT EXISTS idx_exses_id ON "Exses"("Id");
            """);
        return true;
    }

    /// <summary>
    /// Null columns come back as null properties. An unknown Iid gives null rather than throwing.
    /// </summary>
    public ExsEntity? FindByIid(long iid) =>
        Conn.QuerySingle("SELECT \"Iid\", \"Id\", \"Text\", \"Trans\", \"Src\" FROM \"Exses\" WHERE \"Iid\" = @iid",
            reader => new ExsEntity.Builder
            {
                Iid = reader.GetInt64(0),
                Id = reader.IsDBNull(1) ? null : reader.GetString(1),
                Text = reader.IsDBNull(2) ? null : reader.GetString(2),
                Trans = reader.IsDBNull(3) ? null : reader.GetString(3),
                Src = reader.IsDBNull(4) ? null : reader.GetString(4),
            }.Build(), ("iid", iid));

    public bool CreateOrUpdateAll(IEnumerable<ExsEntity> entities)
    {
        // A failure on any entity rolls back the whole batch. The entities sequence is enumerated
        // inside the transaction.
        Conn.RunInTransaction(conn =>
        {
            // The command is built once and its parameters are overwritten for each entity.
            using var cmd = conn.CreateInsertCommand("Exses", "Iid", "Id", "Text", "Trans", "Src");
            foreach (var entity in entities)
            {
                // A null Iid binds NULL, which makes SQLite assign the next rowid for a new row.
                cmd.Parameters["@Iid"].Value = (object?)entity.Iid ?? DBNull.Value;
                cmd.Parameters["@Id"].Value = (object?)entity.Id ?? DBNull.Value;
                cmd.Parameters["@Text"].Value = (object?)entity.Text ?? DBNull.Value;
                cmd.Parameters["@Trans"].Value = (object?)entity.Trans ?? DBNull.Value;
                cmd.Parameters["@Src"].Value = (object?)entity.Src ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        });
        return true;
    }

    /// <summary>
    /// SQLite rejects VACUUM inside a transaction, so call this outside RunInTransaction.
    /// </summary>
    public void Vacuum() => Conn.ExecuteAll("VACUUM");
}

/// <summary>
/// <see cref="LemmaExsesEntity"/> rows in the SQLite table "LemmaExses", beside <see cref="ExsDs"/>'s table in the
/// same file; Iid as rowid, ExsIds as a JSON array; writes replace a row of the same Iid.
/// </summary>
public class LemmaExsesDs(SqliteConnection conn) : SqliteDs(conn)
{
    public class Factory(IServiceProvider ioC)
    {
        private readonly IFileStore _fileStore = ioC.GetRequiredService<IFileStore>();

        public LemmaExsesDs CreateDs(string dbFilePath) => new(SqliteHelper.Open(_fileStore.NativePath(dbFilePath)));
    }

    /// <summary>
    /// Safe to repeat for the same reason as ExsDs.InitTable. The index covers the Lemma column.
    /// </summary>
    public bool InitTable()
    {
        Conn.ExecuteAll(
            """
            CREATE TABLE IF NOT EXISTS "LemmaExses" ("Iid" INTEGER PRIMARY KEY, "Lemma" TEXT, "ExsIds" TEXT);
            CREATE INDEX IF NOT EXISTS idx_lemmaexses_lemma ON "LemmaExses"("Lemma");
            """);
        return true;
    }

    public bool CreateOrUpdateAll(IEnumerable<LemmaExsesEntity> entities)
    {
        Conn.RunInTransaction(conn =>
        {
            using var cmd = conn.CreateInsertCommand("LemmaExses", "Iid", "Lemma", "ExsIds");
            foreach (var entity in entities)
            {
                // As in ExsDs, a null Iid lets SQLite pick the rowid.
                cmd.Parameters["@Iid"].Value = (object?)entity.Iid ?? DBNull.Value;
                cmd.Parameters["@Lemma"].Value = (object?)entity.Lemma ?? DBNull.Value;
                // ExsIds is stored as JSON text through JsonUtils. A null list serializes to null
                // and is stored as NULL.
                cmd.Parameters["@ExsIds"].Value = (object?)JsonUtils.Serialize(entity.ExsIds) ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        });
        return true;
    }

    /// <summary>
    /// Needs the same outside-a-transaction call as ExsDs.Vacuum. It compacts the whole file,
    /// including any other tables in it.
    /// </summary>
    public void Vacuum() => Conn.ExecuteAll("VACUUM");
}
