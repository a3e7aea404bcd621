/*
 * Stores ebook metadata in a SQLite table named by the caller. Init drops and recreates the table.
 * InsertRow takes its values from a mapping object rather than from the entity directly, and
 * QueryRows reads every row back through a mapper supplied by the caller.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Gutenberg
{
    public class EbookTable
    {
        public const string IidCol = "Iid";
        public const string TitleCol = "Title";
        public const string AltTitlesCol = "AltTitles";
        public const string CategoryCol = "Category";
        public const string PublisherCol = "Publisher";
        public const string ReleaseDateCol = "ReleaseDate";
        public const string DownloadsCol = "Downloads";
        public const string LanguageCol = "Language";
        public const string LanguagesCol = "Languages";
        public const string TableOfContentsCol = "TableOfContents";
        public const string LoCNoCol = "LoCNo";
        public const string CopyrightCol = "Copyright";
        public const string NotesCol = "Notes";

        private readonly SqliteConnection _conn;
        private readonly string _tableName;

        /// <summary>
        /// Fixes the column order for both InsertRow and QueryRows and matches the CREATE TABLE
        /// order. A mapper passed to QueryRows reads by this order, so index 0 is Iid and index 10
        /// is Downloads.
        /// </summary>
        private static readonly string[] Columns = new[]
        {
            IidCol, TitleCol, AltTitlesCol, LanguageCol, LanguagesCol,
            TableOfContentsCol, LoCNoCol, CategoryCol, PublisherCol,
            ReleaseDateCol, DownloadsCol, CopyrightCol, NotesCol
        };

        public EbookTable(SqliteConnection conn, string tableName)
        {
            _conn = conn;
            _tableName = tableName;
        }

        // ------------------------------------------------------------
        // TABLE INITIALIZATION
        // ------------------------------------------------------------
        public void Init()
        {
            // Languages holds text that EbooklistCreator parses as a JSON string array, and
            // Downloads is the only INTEGER column besides the key.
            SqliteHelper.ExecuteAll(_conn,
                $"DROP TABLE IF EXISTS \"{_tableName}\";" +
                $"CREATE TABLE \"{_tableName}\" (" +
                $"\"{IidCol}\" INTEGER PRIMARY KEY, " +
                $"\"{TitleCol}\" TEXT, " +
                $"\"{AltTitlesCol}\" TEXT, " +
                $"\"{LanguageCol}\" TEXT, " +
                $"\"{LanguagesCol}\" TEXT, " +
                $"\"{TableOfContentsCol}\" TEXT, " +
                $"\"{LoCNoCol}\" TEXT, " +
                $"\"{CategoryCol}\" TEXT, " +
                $"\"{PublisherCol}\" TEXT, " +
                $"\"{ReleaseDateCol}\" TEXT, " +
                $"\"{DownloadsCol}\" INTEGER, " +
                $"\"{CopyrightCol}\" TEXT, " +
                $"\"{NotesCol}\" TEXT)");
        }

        // ------------------------------------------------------------
        // INSERT ROW
        // ------------------------------------------------------------
        public int InsertRow(PgEbookEntity entity, GpEbookTableGpEbookEntityMapping mapping)
        {
            // The statement names one parameter per column, from @Iid to @Notes, so the values
            // returned here have to supply each of them.
            var values = mapping.GetValues(entity);

            // INSERT OR REPLACE overwrites any row with the same Iid, so inserting an ebook again
            // replaces its row rather than failing.
            SqliteHelper.Execute(_conn,
            $"INSERT OR REPLACE INTO \"{_tableName}\" " +
            $"({string.Join(",", Columns.Select(c => $"\"{c}\""))}) VALUES " +
            $"({string.Join(",", Columns.Select(c => $"@{c}"))})",
            values);

            // An entity without an Iid gets the rowid SQLite recorded for this insert. A nonzero
            // Iid is returned as given, so 1342 yields 1342.
            if (entity.Iid == 0)
                return SqliteHelper.QueryScalar<int>(_conn, "SELECT last_insert_rowid()");

            return entity.Iid;
        }

        // ------------------------------------------------------------
        // QUERY ROWS
        // ------------------------------------------------------------
        public List<T> QueryRows<T>(Func<SqliteDataReader, T> mapper)
            => SqliteHelper.Query<T>(_conn,
                $"SELECT {string.Join(",", Columns.Select(c => $"\"{c}\""))} FROM \"{_tableName}\"",
                mapper);
    }
}
