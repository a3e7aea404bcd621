/*
 * Stores authors in a SQLite table named by the caller, keeping alias and web page lists as JSON
 * text. Init drops and recreates the table, so it must run before InsertRows, and it wipes any
 * earlier rows. InsertRows writes authors one at a time as the caller enumerates it. An author
 * without an Iid is first looked up by exact Name through FindByName, and FindBestMatch chooses
 * when several rows share that Name. A match with equal birth and death dates reuses that row's
 * Iid and merges its lists instead of adding a new author.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal;
using IxvoNo.Internal.Extensions;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Gutenberg
{
    public class AuthorTable
    {
        public const string IidCol = "Iid";
        public const string NameCol = "Name";
        public const string AliasesCol = "Aliases";
        public const string BirthDateCol = "BirthDate";
        public const string DeathDateCol = "DeathDate";
        public const string WebPagesCol = "WebPages";

        private readonly SqliteConnection _conn;
        private readonly string _tableName;

        private static readonly string[] Columns = new[]
        {
            IidCol, NameCol, AliasesCol, BirthDateCol, DeathDateCol, WebPagesCol
        };

        public AuthorTable(SqliteConnection conn, string tableName)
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
                    $"\"{NameCol}\" TEXT, " +
                    $"\"{AliasesCol}\" TEXT, " +
                    $"\"{BirthDateCol}\" TEXT, " +
                    $"\"{DeathDateCol}\" TEXT, " +
                    $"\"{WebPagesCol}\" TEXT)");
        }

        // ------------------------------------------------------------
        // INSERT / UPDATE AUTHOR ROWS
        // ------------------------------------------------------------
        public IEnumerable<int> InsertRows(IEnumerable<AuthorEntity>? authors)
        {
            // The method is an iterator, so no row is read or written until the caller enumerates
            // the result. Each author is stored before the next one is looked up. A null sequence
            // yields no ids.
            if (authors is null) yield break;

            foreach (var author in authors)
            {
                // A nonzero Iid skips the lookup below and replaces that row outright, without
                // merging its aliases or web pages.
                int iid = author.Iid;

                // Attempt to find existing author by Name (and match extra fields)
                if (iid == 0)
                {
                    var candidates = FindByName(author.Name);

                    AuthorEntity? candidate = null;
                    if (candidates.Count == 1)
                    {
                        candidate = candidates[0];
                    }
                    else if (candidates.Count > 1)
                    {
                        candidate = FindBestMatch(author, candidates);
                    }

                    // Dates must match exactly, and null equals only null. Otherwise, or when no
                    // row has this Name, iid stays 0 and a new row is added.
                    if (candidate is not null &&
                        candidate.BirthDate == author.BirthDate &&
                        candidate.DeathDate == author.DeathDate)
                    {
                        iid = candidate.Iid;

                        // Merge aliases
                        var mergedAliases = new List<string>(candidate.Aliases ?? new List<string>());
                        if (author.Aliases is not null)
                            mergedAliases.AddRange(author.Aliases);
                        // Distinct keeps the first occurrence, so the stored row's entries come
                        // first and new ones follow in input order.
                        author.Aliases = mergedAliases.Distinct().ToList();

                        // Merge webpages
                        var mergedPages = new List<string>(candidate.WebPages ?? new List<string>());
                        if (author.WebPages is not null)
                            mergedPages.AddRange(author.WebPages);
                        author.WebPages = mergedPages.Distinct().ToList();

                        // If everything matches, nothing changed → skip insert
                        if (author.Aliases!.All(a => candidate.Aliases?.Contains(a) == true) &&
                            author.WebPages!.All(w => candidate.WebPages?.Contains(w) == true))
                        {
                            yield return iid;
                            continue;
                        }
                    }
                }

                // Actual insert/update
                SqliteHelper.Execute(_conn,
                    $"INSERT OR REPLACE INTO \"{_tableName}\" " +
                    $"(\"{IidCol}\",\"{NameCol}\",\"{AliasesCol}\",\"{BirthDateCol}\",\"{DeathDateCol}\",\"{WebPagesCol}\") " +
                    "VALUES (@Iid, @Name, @Aliases, @BirthDate, @DeathDate, @WebPages)",
                    (IidCol, iid == 0 ? null : (object)iid),
                    (NameCol, author.Name ?? (object)DBNull.Value),
                    (AliasesCol, JsonUtils.Serialize(author.Aliases) ?? (object)DBNull.Value),
                    (BirthDateCol, author.BirthDate ?? (object)DBNull.Value),
                    (DeathDateCol, author.DeathDate ?? (object)DBNull.Value),
                    (WebPagesCol, JsonUtils.Serialize(author.WebPages) ?? (object)DBNull.Value));

                // Retrieve new Iid if inserted
                yield return iid != 0 ? iid :
                    SqliteHelper.QueryScalar<int>(_conn, "SELECT last_insert_rowid()");
            }
        }

        // ------------------------------------------------------------
        // BEST MATCH SELECTION
        // ------------------------------------------------------------
        private AuthorEntity FindBestMatch(AuthorEntity author, IReadOnlyList<AuthorEntity> candidates)
        {
            // Each candidate scores one point for a case-insensitive name match and one each for
            // equal birth and death dates. The strict > keeps the first of tied candidates, so
            // scores 2, 3, 3 pick the second. Starting at -1 means the first candidate is taken
            // even with score 0, so best is non-null for any non-empty list. InsertRows calls this
            // only for two or more rows.
            int bestScore = -1;
            AuthorEntity? best = null;

            foreach (var c in candidates)
            {
                int score = 0;
                if (c.Name.EqualsNoCase(author.Name)) score++;
                if (c.BirthDate == author.BirthDate) score++;
                if (c.DeathDate == author.DeathDate) score++;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }

            return best!;
        }

        // ------------------------------------------------------------
        // FIND AUTHOR(S) BY NAME
        // ------------------------------------------------------------
        private IReadOnlyList<AuthorEntity> FindByName(string name)
        {
            // This is an exact, parameterized match on Name. A null name binds as SQL NULL, and
            // Name = NULL matches no row, so an unnamed author without an Iid always gets a new
            // row.
            return SqliteHelper.Query<AuthorEntity>(_conn,
                $"SELECT \"{IidCol}\",\"{NameCol}\",\"{AliasesCol}\",\"{BirthDateCol}\",\"{DeathDateCol}\",\"{WebPagesCol}\" " +
                $"FROM \"{_tableName}\" WHERE \"{NameCol}\" = @Name",
                r => new AuthorEntity
                {
                    Iid = r.GetInt32(0),
                    Name = r.IsDBNull(1) ? null : r.GetString(1),
                    Aliases = JsonUtils.Deserialize<List<string>>(r.IsDBNull(2) ? null : r.GetString(2)),
                    BirthDate = r.IsDBNull(3) ? null : r.GetString(3),
                    DeathDate = r.IsDBNull(4) ? null : r.GetString(4),
                    WebPages = JsonUtils.Deserialize<List<string>>(r.IsDBNull(5) ? null : r.GetString(5))
                },
                (NameCol, name ?? (object)DBNull.Value));
        }
    }
}
