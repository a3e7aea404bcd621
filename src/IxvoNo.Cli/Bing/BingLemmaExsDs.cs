/*
 * Keeps lemma-to-example links in a SQLite table named LemmaExs, where each row pairs a Lemma with
 * an ExsId and an Ord value, and one lemma may have many rows. Setup matches the examples store:
 * Factory.CreateDs opens the file, InitTable creates the table and its Lemma index, and Dispose
 * closes the connection, after which the Conn property throws. Writes go through SetParameters
 * inside a transaction, and reads map the rowid and three columns through ReadEntity.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;

public class BingLemmaExsDs: IBingLemmaExsDs {
    public class Factory: IBingLemmaExsDsFactory {
        private readonly IFileStore _fileStore;

        public Factory(IServiceProvider ioC) {
            _fileStore = ioC.GetRequiredService<IFileStore>();
        }

        public IBingLemmaExsDs CreateDs(string dbFilePath) {
            string path = _fileStore.NativePath(dbFilePath);
            string? dirName = Path.GetDirectoryName(path);
            if (dirName != null) {
                _fileStore.EnsureFolderExists(dirName);
            }
            SqliteConnection conn = SqliteHelper.Open(path, false);
            return new BingLemmaExsDs(conn);
        }
    }

    private SqliteConnection? _conn;

    public BingLemmaExsDs(SqliteConnection conn) {
        _conn = conn;
    }

    private SqliteConnection Conn => _conn ?? throw new InvalidOperationException("Db not open");

    public int Count() => SqliteHelper.QueryScalar<int>(Conn, $"SELECT COUNT(*) FROM \"LemmaExs\"");

    public IEnumerable<BingLemmaExsEntity> FindAll() => SqliteHelper.Query(Conn, $"SELECT {SelectCols} FROM \"LemmaExs\"", ReadEntity);

    /// <summary>
    /// There is no ORDER BY, so when a lemma has several rows, SQL does not fix which one is
    /// returned.
    /// </summary>
    public BingLemmaExsEntity? FindOneByLemma(string lemma) => SqliteHelper.QuerySingle(Conn, $"SELECT {SelectCols} FROM \"LemmaExs\" WHERE \"Lemma\" = @p LIMIT 1", ReadEntity, ("p", lemma));

    /// <summary>
    /// Returns every row for the lemma in no guaranteed order; callers that need the Ord sequence
    /// must sort by Ordinal themselves.
    /// </summary>
    public IEnumerable<BingLemmaExsEntity>? FindByLemma(string lemma) => SqliteHelper.Query(Conn, $"SELECT {SelectCols} FROM \"LemmaExs\" WHERE \"Lemma\" = @p", ReadEntity, ("p", lemma));

    public BingLemmaExsEntity? FindByIid(long iid) => SqliteHelper.QuerySingle(Conn, $"SELECT {SelectCols} FROM \"LemmaExs\" WHERE rowid = @iid LIMIT 1", ReadEntity, ("iid", iid));

    public void InitTable() {
        // The Lemma index is not unique, so repeated inserts for the same lemma add rows rather
        // than conflicting.
        SqliteHelper.ExecuteAll(Conn,
            $"CREATE TABLE IF NOT EXISTS \"LemmaExs\" (\"Lemma\" NOT NULL DEFAULT '', \"ExsId\" INTEGER, \"Ord\" INTEGER);CREATE INDEX IF NOT EXISTS \"idx_LemmaExs_Lemma\" ON \"LemmaExs\" (\"Lemma\")");
    }

    public BingLemmaExsEntity CreateOrUpdate(BingLemmaExsEntity entity) {
        SqliteHelper.RunInTransaction(Conn, c => {
            using SqliteCommand cmd = SqliteHelper.CreateInsertCommand(c, "LemmaExs", Columns);
            SetParameters(cmd, entity);
            cmd.ExecuteNonQuery();
        });
        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<BingLemmaExsEntity> entities) {
        SqliteHelper.RunInTransaction(Conn, c => {
            using SqliteCommand cmd = SqliteHelper.CreateInsertCommand(c, "LemmaExs", Columns);
            foreach (BingLemmaExsEntity entity in entities) {
                SetParameters(cmd, entity);
                cmd.ExecuteNonQuery();
            }
        });
        return true;
    }

    public void Vacuum() => SqliteHelper.ExecuteAll(Conn, "VACUUM");

    private static void SetParameters(SqliteCommand cmd, BingLemmaExsEntity entity) {
        cmd.Parameters["@Lemma"].Value = (object?)entity.Lemma ?? DBNull.Value;
        // ExsId and Ordinal are plain ints, so they are always stored as numbers and never as
        // NULL; the Ordinal property maps to the Ord column.
        cmd.Parameters["@ExsId"].Value = entity.ExsId;
        cmd.Parameters["@Ord"].Value = entity.Ordinal;
    }

    private static BingLemmaExsEntity ReadEntity(SqliteDataReader reader) {
        BingLemmaExsEntity.Builder b = new();
        b.Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        b.Lemma = reader.IsDBNull(1) ? null : reader.GetString(1);
        // A NULL ExsId or Ord reads back as 0, so a NULL and a stored 0 cannot be told apart.
        b.ExsId = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
        b.Ordinal = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
        return b.Build();
    }

    public void Dispose() {
        // Setting the field to null makes a second Dispose do nothing and turns later queries into
        // InvalidOperationException.
        _conn?.Dispose();
        _conn = null;
    }

    private static readonly string[] Columns = ["Lemma", "ExsId", "Ord"];
    private const string SelectCols = "rowid, \"Lemma\", \"ExsId\", \"Ord\"";
}
