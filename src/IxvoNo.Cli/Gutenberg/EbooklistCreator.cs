/*
 * Builds one JSON ebook list per bookshelf from a SQLite database filled by the table classes.
 * Create reads every bookshelf and queries its text ebooks together with their creators,
 * translators and editors. CreateEbooklistItem turns each row into an item, and the list is
 * written through the file store as ebooklist-{Iid}.json. OutputItemCount counts the files written
 * and drives the optional limit.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxvoNo.Internal;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Gutenberg
{
    public class EbooklistCreator
    {
        private readonly IFileStore _fileStore;
        private readonly string _dbFilePath;

        // ------------------------------------------------------------
        // CONSTRUCTOR
        // ------------------------------------------------------------
        public EbooklistCreator(IFileStore fileStore, string dbFilePath)
        {
            _fileStore = fileStore;
            _dbFilePath = dbFilePath;
        }

        /// <summary>
        /// Counts lists written, not ebooks. Create does not reset it, so a second call continues
        /// from the earlier total.
        /// </summary>
        public int OutputItemCount { get; private set; } = 0;

        // ------------------------------------------------------------
        // MAIN CREATION ROUTINE
        // ------------------------------------------------------------
        public void Create(string outDir, int limit = -1, CancellationToken ct = default)
        {
            using var conn = SqliteHelper.Open(_dbFilePath, true);

            // Load list of bookshelves
            var bookshelfList = SqliteHelper.Query<(int, string)>(conn,
                "SELECT Iid, Title FROM Bookshelves",
                r => (r.GetInt32(0), r.GetString(1)));

            foreach (var (bookshelfIid, bookshelfTitle) in bookshelfList)
            {
                // A negative limit means no limit. With limit 2 the loop stops before the third
                // shelf, and limit 0 writes nothing.
                if (limit >= 0 && OutputItemCount >= limit)
                    break;

                var list = CreateEbooklist(bookshelfIid, bookshelfTitle);

                // Each role gets its own join, so an ebook with two creators and two translators
                // yields four joined rows, and group_concat repeats each name twice.
                // CreateEbooklistItem removes these repeats. Only ebooks with Category 'Text' are
                // kept, most downloaded first.
                string sql = $@"SELECT Ebooks.Iid, Ebooks.Title, Ebooks.Language, Ebooks.Languages,
                    group_concat(Creators.Name, '; ') AS Authors,
                    group_concat(Translators.Name, '; ') AS Translator,
                    group_concat(Editors.Name, '; ') AS Editors
                FROM Ebooks_Bookshelves
                INNER JOIN Ebooks ON Ebooks.Iid = Ebooks_Bookshelves.Iid1
                LEFT JOIN (SELECT * FROM Ebooks_Authors WHERE Role='crt') AS Ebooks_Creators
                    ON Ebooks.Iid = Ebooks_Creators.Iid1
                LEFT JOIN (SELECT * FROM Ebooks_Authors WHERE Role='trl') AS Ebooks_Translators
                    ON Ebooks.Iid = Ebooks_Translators.Iid1
                LEFT JOIN (SELECT * FROM Ebooks_Authors WHERE Role='edt') AS Ebooks_Editors
                    ON Ebooks.Iid = Ebooks_Editors.Iid1
                LEFT JOIN Authors AS Creators ON Creators.Iid = Ebooks_Creators.Iid2
                LEFT JOIN Authors AS Translators ON Translators.Iid = Ebooks_Translators.Iid2
                LEFT JOIN Authors AS Editors ON Editors.Iid = Ebooks_Editors.Iid2
                LEFT JOIN Bookshelves ON Bookshelves.Iid = Ebooks_Bookshelves.Iid2
                WHERE Bookshelves.Iid = @BookshelfIid AND Ebooks.Category = 'Text'
                GROUP BY Ebooks.Iid
                ORDER BY Ebooks.Downloads DESC";

                var items = SqliteHelper.Query<EbooklistItem>(conn, sql,
                    r => CreateEbooklistItem(
                        r.GetInt32(0),
                        r.GetString(1),
                        r.IsDBNull(2) ? null : r.GetString(2),
                        r.IsDBNull(3) ? null : r.GetString(3),
                        r.IsDBNull(4) ? null : r.GetString(4),
                        r.IsDBNull(5) ? null : r.GetString(5),
                        r.IsDBNull(6) ? null : r.GetString(6)),
                    ("BookshelfIid", bookshelfIid));

                list.Items.AddRange(items);

                // Null properties are left out, so items without translators or editors have no
                // such keys in the JSON.
                string json = JsonSerializer.Serialize(list, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });

                string outFilePath = PathExt.Combine(outDir, $"ebooklist-{list.Iid}.json");
                _fileStore.WriteText(outFilePath, json);

                // Cancellation is checked only after the file is written, so the current shelf's
                // file exists but is not counted.
                if (ct.IsCancellationRequested)
                    break;

                OutputItemCount++;
            }
        }

        // ------------------------------------------------------------
        // HELPER: CREATE Ebooklist OBJECT
        // ------------------------------------------------------------
        private Ebooklist CreateEbooklist(int iid, string title)
        {
            // Items get no Id, CoverUrl or Url here; the templates are stored in the list for
            // Ebooklist.ApplyTemplates. For Iid 12 that would give Id pg12 and an epub path ending
            // /12/pg12-images.epub.
            return new Ebooklist
            {
                Iid = iid,
                Id = $"pg-bookshelf-{iid}",
                Title = title,
                BaseUrls = new List<string>
                {
                    "http://aleph.gutenberg.org/cache/epub"
                },
                IdTmpl = "pg{iid}",
                CoverUrlTmpl = "{baseUrl}/{iid}/{id}.cover.medium.jpg",
                UrlTmpl = "{baseUrl}/{iid}/{id}-images.epub"
            };
        }

        // ------------------------------------------------------------
        // HELPER: CREATE EbooklistItem OBJECT
        // ------------------------------------------------------------
        private EbooklistItem CreateEbooklistItem(
            int iid,
            string title,
            string? language,
            string? languagesJson,
            string? authorsStr,
            string? translatorsStr,
            string? editorsStr)
        {
            List<string>? languageList = null;
            // A JSON array in Languages takes precedence. Otherwise the single Language becomes a
            // one-element list. With neither, the list stays null and is omitted from the JSON.
            if (!string.IsNullOrEmpty(languagesJson))
            {
                languageList = JsonSerializer.Deserialize<List<string>>(languagesJson, JsonSerializerOptionsEx.Default);
            }
            else if (!string.IsNullOrEmpty(language))
            {
                languageList = new List<string> { language };
            }

            // The concatenation uses "; ", so every name after the first starts with a space.
            // MakeFriendlyName trims it, and Distinct then drops the repeats caused by the joins.
            List<string>? authors = authorsStr?
                .Split(";")
                .Select(x => MakeFriendlyName(x))
                .Distinct()
                .ToList();

            List<string>? translators = translatorsStr?
                .Split(";")
                .Select(x => MakeFriendlyName(x))
                .Distinct()
                .ToList();

            List<string>? editors = editorsStr?
                .Split(";")
                .Select(x => MakeFriendlyName(x))
                .Distinct()
                .ToList();

            return new EbooklistItem
            {
                Iid = iid,
                Title = title,
                Languages = languageList,
                Authors = authors,
                Translators = translators,
                Editors = editors
            };
        }

        // ------------------------------------------------------------
        // HELPER: MAKE FRIENDLY NAME
        // ------------------------------------------------------------
        private static string MakeFriendlyName(string name)
        {
            // Reverses the comma-separated parts and joins them with spaces: "Austen, Jane"
            // becomes "Jane Austen", "Homer" stays "Homer", and "A, B, C" becomes "C B A".
            var ss = name.Split(",").Select(x => x.Trim()).Reverse().ToList();
            return ss.Count == 1 ? ss[0] : string.Join(' ', ss);
        }
    }
}
