/*
 * Assigns bookshelf ids in memory and later writes them to a SQLite table named by the caller. Add
 * numbers each new title from 1 upward and returns the ids for the titles given. Save writes every
 * title collected so far with a count from the caller, so titles added after Save are written only
 * by a later Save. Init drops the table, so it has to precede Save.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Gutenberg
{
    public class BookshelfTable
    {
        public const string IidCol = "Iid";
        public const string TitleCol = "Title";
        public const string ItemCountCol = "ItemCount";

        private int _currentIid = 0;
        private readonly SqliteConnection _conn;
        private readonly string _tableName;
        /// <summary>
        /// Maps each title to its id. Keys compare with the default ordinal, case-sensitive rule,
        /// so titles that differ only in case get separate ids.
        /// </summary>
        private readonly Dictionary<string, int> _iidsByKey = new();

        public BookshelfTable(SqliteConnection conn, string tableName)
        {
            _conn = conn;
            _tableName = tableName;
        }

        // ------------------------------------------------------------
        // TABLE INITIALIZATION
        // ------------------------------------------------------------
        public void Init()
        {
            SqliteHelper.ExecuteAll(_conn,
                $"DROP TABLE IF EXISTS \"{_tableName}\";" +
                $"CREATE TABLE \"{_tableName}\" (" +
                    $"\"{IidCol}\" INTEGER PRIMARY KEY, " +
                    $"\"{TitleCol}\" TEXT, " +
                    $"\"{ItemCountCol}\" INTEGER)");
        }

        // ------------------------------------------------------------
        // ADD TITLES → ASSIGN IIDs
        // ------------------------------------------------------------
        public IReadOnlyList<int> Add(IReadOnlyList<string> bookshelfTitles)
        {
            List<int> result = new();
            // Duplicates are dropped first, so the result holds one id per distinct title in
            // first-seen order. For example, ["A","B","A"] gives [1,2], and a later ["B","C"]
            // gives [2,3].
            foreach (var title in bookshelfTitles.Distinct())
            {
                int iid;
                if (!_iidsByKey.TryGetValue(title, out iid))
                {
                    iid = ++_currentIid;
                    _iidsByKey.Add(title, iid);
                }
                result.Add(iid);
            }
            return result;
        }

        // ------------------------------------------------------------
        // SAVE TO DATABASE
        // ------------------------------------------------------------
        public void Save(Func<int, int>? itemCountFunc)
        {
            foreach (var kv in _iidsByKey)
            {
                // Without a count function, every shelf is saved with ItemCount 0.
                int itemCount = itemCountFunc is not null
                    ? itemCountFunc.Invoke(kv.Value)
                    : 0;

                var entity = new BookshelfEntity(kv.Value, kv.Key)
                {
                    ItemCount = itemCount
                };

                // The Iid is written explicitly, so calling Save again overwrites the same rows
                // instead of adding new ones.
                SqliteHelper.Execute(_conn,
                    $"INSERT OR REPLACE INTO \"{_tableName}\" (\"{IidCol}\",\"{TitleCol}\",\"{ItemCountCol}\") " +
                    "VALUES (@Iid, @Title, @ItemCount)",
                    (IidCol, entity.Iid),
                    (TitleCol, entity.Title),
                    (ItemCountCol, entity.ItemCount)
                );
            }
        }
    }
}
