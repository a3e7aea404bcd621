/*
 * Stores links between two id columns with a role in a SQLite table named by the caller.
 * EbooklistCreator joins Iid1 to Ebooks and Iid2 to Authors, and reads the roles 'crt', 'trl' and
 * 'edt'. Init drops and recreates the table, so it runs before any InsertRow.
 */
namespace IxvoNo.Cli.Gutenberg
{
    using Microsoft.Data.Sqlite;
    using IxvoNo.Internal.Sqlite;

    // ------------------------------------------------------------
    // EBOOK ↔ AUTHOR RELATION TABLE
    // ------------------------------------------------------------
    public class EbookAuthorRsTable
    {
        public const string Iid1Col = "Iid1";
        public const string Iid2Col = "Iid2";
        public const string RoleCol = "Role";

        private readonly SqliteConnection _conn;
        private readonly string _tableName;

        public EbookAuthorRsTable(SqliteConnection conn, string tableName)
        {
            _conn = conn;
            _tableName = tableName;
        }


        // ------------------------------------------------------------
        // TABLE INITIALIZATION
        // ------------------------------------------------------------
        public void Init()
        {
            // The table has no primary key. The unique index over all three columns makes INSERT
            // OR REPLACE drop an identical earlier triple instead of storing it twice, while one
            // pair can still appear under several roles.
            SqliteHelper.ExecuteAll(_conn,
                $"DROP TABLE IF EXISTS \"{_tableName}\";" +

                $"CREATE TABLE \"{_tableName}\" (" +
                $"\"{Iid1Col}\" INTEGER, \"{Iid2Col}\" INTEGER, \"{RoleCol}\" TEXT);" +

                $"CREATE UNIQUE INDEX \"{_tableName}_{Iid1Col}_{Iid2Col}_{RoleCol}\" " +
                $"ON \"{_tableName}\"(\"{Iid1Col}\",\"{Iid2Col}\",\"{RoleCol}\")"
            );
        }

        // ------------------------------------------------------------
        // INSERT RELATION
        // ------------------------------------------------------------
        public int InsertRow((int, int, string) entity)
        {
            SqliteHelper.Execute(_conn,
                $"INSERT OR REPLACE INTO \"{_tableName}\" (\"{Iid1Col}\",\"{Iid2Col}\",\"{RoleCol}\") " +
                "VALUES (@Iid1, @Iid2, @Role)",
                (Iid1Col, entity.Item1),
                (Iid2Col, entity.Item2),
                (RoleCol, entity.Item3)
            );

            // Returns SQLite's implicit rowid of the inserted row, not either Iid.
            return SqliteHelper.QueryScalar<int>(_conn, "SELECT last_insert_rowid()");
        }
    }
}
