/*
 * Stores Bing example rows in a SQLite table named Exses, with at most one row per text, and reads
 * them back as BingExsEntity objects. Factory.CreateDs maps the path, creates its folder and opens
 * the connection, and InitTable must then run before any query or write on a new file. Reads map
 * the rowid plus five columns through ReadEntity. Writes bind five parameters through
 * SetParameters inside a transaction.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;

public class BingExsDs: IBingExsDs {
    public class Factory: IBingExsDsFactory {
        private readonly IFileStore _fileStore;

        public Factory(IServiceProvider ioC) {
            _fileStore = ioC.GetRequiredService<IFileStore>();
        }

        public IBingExsDs CreateDs(string dbFilePath) {
            string path = _fileStore.NativePath(dbFilePath);
            // GetDirectoryName returns null for a root or null path; in that case no folder is
            // created and the open is attempted as is.
            string? dirName = Path.GetDirectoryName(path);
            if (dirName != null) {
                _fileStore.EnsureFolderExists(dirName);
            }
            SqliteConnection conn = SqliteHelper.Open(path, false);
            return new BingExsDs(conn);
        }
    }

    private SqliteConnection? _conn;

    public BingExsDs(SqliteConnection conn) {
        _conn = conn;
    }

    /// <summary>
    /// Every query goes through this property, so any call after Dispose fails with
    /// InvalidOperationException instead of touching a disposed connection.
    /// </summary>
    private SqliteConnection Conn => _conn ?? throw new InvalidOperationException("Db not open");

    public int Count() => SqliteHelper.QueryScalar<int>(Conn, $"SELECT COUNT(*) FROM \"Exses\"");

    public IEnumerable<BingExsEntity> FindAll() => SqliteHelper.Query(Conn, $"SELECT {SelectCols} FROM \"Exses\"", ReadEntity);

    public BingExsEntity? FindOneByText(string text) => SqliteHelper.QuerySingle(Conn, $"SELECT {SelectCols} FROM \"Exses\" WHERE \"Text\" = @p LIMIT 1", ReadEntity, ("p", text));

    public BingExsEntity? FindByIid(long iid) => SqliteHelper.QuerySingle(Conn, $"SELECT {SelectCols} FROM \"Exses\" WHERE rowid = @iid LIMIT 1", ReadEntity, ("iid", iid));

    public void InitTable() {
        // The unique index on Text allows at most one row per text, so FindOneByText can match no
        // more than one row; Src gets its own plain index.
        SqliteHelper.ExecuteAll(Conn,
            $"CREATE TABLE IF NOT EXISTS \"Exses\" (\"Text\" NOT NULL DEFAULT '', \"Trans\", \"Trans1\", \"Src\", \"id\");CREATE UNIQUE INDEX IF NOT EXISTS \"idx_Exses_Text\" ON \"Exses\" (\"Text\");CREATE INDEX IF NOT EXISTS \"idx_Exses_Src\" ON \"Exses\" (\"Src\")");
    }

    /// <summary>
    /// The entity is returned exactly as it was passed in; the rowid SQLite assigns is not read
    /// back, so its Iid only appears through a later read.
    /// </summary>
    public BingExsEntity CreateOrUpdate(BingExsEntity entity) {
        SqliteHelper.RunInTransaction(Conn, c => {
            using SqliteCommand cmd = SqliteHelper.CreateInsertCommand(c, "Exses", Columns);
            SetParameters(cmd, entity);
            cmd.ExecuteNonQuery();
        });
        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<BingExsEntity> entities) {
        // One insert command is prepared and reused, with its parameters overwritten for each
        // entity, and the whole sequence runs in a single transaction; true is returned whenever
        // RunInTransaction completes without throwing.
        SqliteHelper.RunInTransaction(Conn, c => {
            using SqliteCommand cmd = SqliteHelper.CreateInsertCommand(c, "Exses", Columns);
            foreach (BingExsEntity entity in entities) {
                SetParameters(cmd, entity);
                cmd.ExecuteNonQuery();
            }
        });
        return true;
    }

    public void Vacuum() => SqliteHelper.ExecuteAll(Conn, "VACUUM");

    private static void SetParameters(SqliteCommand cmd, BingExsEntity entity) {
        cmd.Parameters["@Text"].Value = (object?)entity.Text ?? DBNull.Value;
        cmd.Parameters["@Trans"].Value = (object?)entity.Trans ?? DBNull.Value;
        cmd.Parameters["@Trans1"].Value = (object?)entity.Trans1 ?? DBNull.Value;
        cmd.Parameters["@Src"].Value = (object?)entity.Src ?? DBNull.Value;
        cmd.Parameters["@id"].Value = (object?)entity.Id ?? DBNull.Value;
    }

    /// <summary>
    /// Ordinals follow SelectCols: 0 is the rowid, which goes into Iid, followed by Text, Trans,
    /// Trans1, Src and id; any NULL column becomes null.
    /// </summary>
    private static BingExsEntity ReadEntity(SqliteDataReader reader) {
        BingExsEntity.Builder b = new();
        b.Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        b.Text = reader.IsDBNull(1) ? null : reader.GetString(1);
        b.Trans = reader.IsDBNull(2) ? null : reader.GetString(2);
        b.Trans1 = reader.IsDBNull(3) ? null : reader.GetString(3);
        b.Src = reader.IsDBNull(4) ? null : reader.GetString(4);
        b.Id = reader.IsDBNull(5) ? null : reader.GetString(5);
        return b.Build();
    }

    public void Dispose() {
        _conn?.Dispose();
        _conn = null;
    }

    private static readonly string[] Columns = ["Text", "Trans", "Trans1", "Src", "id"];
    private const string SelectCols = "rowid, \"Text\", \"Trans\", \"Trans1\", \"Src\", \"id\"";
}
