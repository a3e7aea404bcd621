/*
 * Stores each word's page of scraped examples in a SQLite table named Entries, with the example
 * list held as JSON text in one column. The nested Factory turns the given path into a native
 * path, makes sure its folder exists and opens the connection. The data store then owns that
 * connection until Dispose closes and clears it, after which every call fails through Conn. Writes
 * bind entity values onto a command built from Columns in SetParameters, and reads map each row
 * back through ReadEntity, whose column positions follow SelectCols.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;

public class BingMidWebExsDs : IBingMidWebExsDs
{
    /// <summary>
    /// SetParameters looks up parameters named after these columns, so renaming a column means
    /// changing both places.
    /// </summary>
    private static readonly string[] Columns = ["Word", "Page", "Examples"];
    /// <summary>
    /// rowid comes first so ReadEntity reads it at ordinal 0 as the Iid, with Word, Page and
    /// Examples at ordinals 1 to 3.
    /// </summary>
    private const string SelectCols =
        "rowid, \"Word\", \"Page\", \"Examples\"";

    private SqliteConnection? _conn;

    public class Factory : IBingMidWebExsDsFactory
    {
        private readonly IFileStore _fileStore;
        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<IFileStore>();
       }

        public IBingMidWebExsDs CreateDs(string dbFilePath)
        {
            string localPath = _fileStore.NativePath(dbFilePath);
            var folder = Path.GetDirectoryName(localPath);
            if (folder != null) _fileStore.EnsureFolderExists(folder);
            var conn = SqliteHelper.Open(localPath);
            return new BingMidWebExsDs(conn);
        }
    }

    public BingMidWebExsDs(SqliteConnection conn)
    {
        _conn = conn;
    }

    private SqliteConnection Conn => _conn ?? throw new InvalidOperationException("Db not open");

    public int Count()
    {
        return SqliteHelper.QueryScalar<int>(Conn, $"SELECT COUNT(*) FROM \"Entries\"");
    }

    public IEnumerable<BingMidWebExsEntity> FindAll()
    {
        return SqliteHelper.Query(Conn, $"SELECT {SelectCols} FROM \"Entries\"", ReadEntity);
    }

    public BingMidWebExsEntity? FindOneByWord(string word)
    {
        // The comparison uses the column's default binary collation, so case matters here, and
        // LIMIT 1 returns only the first row when several share the word.
        const string sql = $"SELECT {SelectCols} FROM \"Entries\" WHERE \"Word\" = @p LIMIT 1";
        return SqliteHelper.QuerySingle(Conn, sql, ReadEntity, ("p", word));
    }

    public BingMidWebExsEntity? FindByIid(long iid)
    {
        const string sql = $"SELECT {SelectCols} FROM \"Entries\" WHERE rowid = @iid LIMIT 1";
        return SqliteHelper.QuerySingle(Conn, sql, ReadEntity, ("iid", iid));
    }

    public void InitTable()
    {
        // Word and Examples have no declared type, so SQLite keeps whatever type is bound; IF NOT
        // EXISTS lets this run again on an existing file without error.
        SqliteHelper.ExecuteAll(Conn,
            $"CREATE TABLE IF NOT EXISTS \"Entries\" (\"Word\", \"Page\" INTEGER, \"Examples\");" +
            $"CREATE INDEX IF NOT EXISTS \"idx_Entries_Word\" ON \"Entries\" (\"Word\" COLLATE NOCASE)");
    }

    public BingMidWebExsEntity CreateOrUpdate(BingMidWebExsEntity entity)
    {
        // Even a single write runs inside RunInTransaction, so it commits as one unit.
        SqliteHelper.RunInTransaction(Conn, conn =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", Columns);
            SetParameters(cmd, entity);
            cmd.ExecuteNonQuery();
        });

        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<BingMidWebExsEntity> entities)
    {
        // One command is prepared and reused for every entity, and the whole sequence runs in one
        // transaction; the method returns true whenever no exception escapes.
        SqliteHelper.RunInTransaction(Conn, conn =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries", Columns);
            foreach (var entity in entities)
            {
                SetParameters(cmd, entity);
                cmd.ExecuteNonQuery();
            }
        });

        return true;
    }

    public void Vacuum()
    {
        SqliteHelper.ExecuteAll(Conn, $"VACUUM");
    }

    private static void SetParameters(SqliteCommand cmd, BingMidWebExsEntity entity)
    {
        cmd.Parameters["@Word"].Value = entity.Word ?? (object)DBNull.Value;
        cmd.Parameters["@Page"].Value = entity.Page;
        // A null list becomes SQL NULL rather than the JSON text "null".
        cmd.Parameters["@Examples"].Value = entity.Examples == null ? DBNull.Value : JsonSerializer.Serialize(entity.Examples, JsonSerializerOptionsEx.Default);
    }

    private static BingMidWebExsEntity ReadEntity(SqliteDataReader reader)
    {
        var b = new BingMidWebExsEntity.Builder
        {
            Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
            Word = reader.IsDBNull(1) ? null : reader.GetString(1),
            Page = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
            Examples = reader.IsDBNull(3) ? [] : JsonSerializer.Deserialize<List<HrefIdWordsExample>>(reader.GetString(3), JsonSerializerOptionsEx.Default)
        };
        return b.Build();
    }

    public void Dispose()
    {
        // Clearing the field makes later calls throw through Conn and makes a second Dispose do
        // nothing.
        _conn?.Dispose();
        _conn = null;
    }
}
