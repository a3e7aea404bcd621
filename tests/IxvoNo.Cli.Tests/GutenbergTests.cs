/*
 * Tests the Gp catalog jobs. It builds a SQLite catalog from per-book RDF files given as a folder
 * or a zip, and writes one JSON ebook list per bookshelf. It also checks the RDF parser's
 * publisher, rights and subject handling, and how AuthorTable merges authors. Rdf, Agent and Value
 * assemble the RDF/XML fragments. BuildCatalogDb writes three books, runs the Gp BuildCatalogDb
 * command and returns the database that later tests query or extend. Each test uses its own temp
 * dir, so tests share no files.
 */
using System.IO.Compression;
using System.Text.Json;
using IxvoNo.Cli.Gutenberg;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Tests;

public class GutenbergTests
{
    /// <summary>
    /// Wraps a body in an ebook element whose rdf:about ends in the iid, declaring every prefix the
    /// fragments use.
    /// </summary>
    static string Rdf(int iid, string body) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns:pgterms="http://www.gutenberg.org/2009/pgterms/"
          xmlns:dcterms="http://purl.org/dc/terms/" xmlns:marcrel="http://id.loc.gov/vocabulary/relators/"
          xmlns:dcam="http://purl.org/dc/dcam/"><pgterms:ebook rdf:about="ebooks/{iid}">{body}</pgterms:ebook></rdf:RDF>
        """;

    /// <summary>
    /// An agent element under a role tag. The optional more argument adds child elements such as a
    /// birth date or web page.
    /// </summary>
    static string Agent(string role, string name, string more = "") =>
        $"<{role}><pgterms:agent><pgterms:name>{name}</pgterms:name>{more}</pgterms:agent></{role}>";

    /// <summary>
    /// A property holding an rdf:Description value, with an optional dcam:memberOf naming its
    /// scheme.
    /// </summary>
    static string Value(string property, string value, string memberOf = "") =>
        $"<{property}><rdf:Description>" + (memberOf == "" ? "" : $"<dcam:memberOf rdf:resource=\"{memberOf}\"/>")
        + $"<rdf:value>{value}</rdf:value></rdf:Description></{property}>";

    const string CarrollBirthDate = "<pgterms:birthdate>1832</pgterms:birthdate>";

    /// <summary>Three books: two by one author, one in two languages, one on two shelves, one not Text.</summary>
    static string BuildCatalogDb(string dir, bool zip)
    {
        string rdfDir = Path.Combine(dir, "rdf");
        // pg12 sits in a subfolder, and the three output items show the input is searched below
        // its top level.
        Directory.CreateDirectory(Path.Combine(rdfDir, "12"));
        // Book 11: a creator plus a translator, English, Text, 100 downloads, and the shelves
        // Children and Best.
        File.WriteAllText(Path.Combine(rdfDir, "pg11.rdf"), Rdf(11, "<dcterms:title>Alice</dcterms:title>"
            + Agent("dcterms:creator", "Carroll, Lewis", CarrollBirthDate) + Agent("marcrel:trl", "Doe, Jane")
            + Value("dcterms:language", "en") + Value("dcterms:type", "Text") + "<pgterms:downloads>100</pgterms:downloads>"
            + Value("pgterms:bookshelf", "Children") + Value("pgterms:bookshelf", "Best")));
        // Book 12: the same creator name and birth date plus a web page, two languages, and 300
        // downloads.
        File.WriteAllText(Path.Combine(rdfDir, "12", "pg12.rdf"), Rdf(12, "<dcterms:title>Looking-Glass</dcterms:title>"
            + Agent("dcterms:creator", "Carroll, Lewis", CarrollBirthDate + "<pgterms:webpage rdf:resource=\"w\"/>")
            + Value("dcterms:language", "en") + Value("dcterms:language", "fr") + Value("dcterms:type", "Text")
            + "<pgterms:downloads>300</pgterms:downloads>" + Value("pgterms:bookshelf", "Children")));
        // Book 13: no language, type Sound, and creator, aui and edt roles.
        File.WriteAllText(Path.Combine(rdfDir, "pg13.rdf"), Rdf(13, "<dcterms:title>Poems</dcterms:title>"
            + Agent("dcterms:creator", "Rossetti, Christina") + Agent("marcrel:aui", "Bell, M.")
            + Agent("marcrel:edt", "Rossetti, William") + Value("dcterms:type", "Sound")
            + Value("pgterms:bookshelf", "Children")));
        string input = rdfDir;
        if (zip)
        {
            input = Path.Combine(dir, "rdf.zip");
            // Zipping the same folder lets both inputs be checked against equal expectations.
            ZipFile.CreateFromDirectory(rdfDir, input);
        }

        string db = Path.Combine(dir, "GpCatalog.db3");
        var (exitCode, output) = Cli.Run("Gp", "BuildCatalogDb", "--inFile", input, "--outFile", db);
        Assert.Equal(0, exitCode);
        // All three books are output, the Sound one included.
        Assert.Contains("3 output items", output);
        return db;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BuildCatalogDb_fills_the_tables_from_a_folder_or_a_zip(bool zip)
    {
        string db = BuildCatalogDb(Cli.TempDir(), zip);

        using var conn = SqliteHelper.Open(db, read_only: true);
        // Languages are stored as a JSON array.
        Assert.Equal("[\"en\",\"fr\"]", conn.QueryScalar<string>("SELECT Languages FROM Ebooks WHERE Iid = 12"));
        // Carroll appears once, because the second creator with the same name and birth date is
        // merged.
        Assert.Equal("Carroll, Lewis|Doe, Jane|Rossetti, Christina|Bell, M.|Rossetti, William",
            conn.QueryScalar<string>("SELECT group_concat(Name, '|') FROM (SELECT Name FROM Authors ORDER BY Iid)"));
        // dcterms:creator is stored as role crt, while marcrel roles keep their own suffix.
        Assert.Equal(["11 crt Carroll, Lewis", "11 trl Doe, Jane", "12 crt Carroll, Lewis", "13 aui Bell, M.",
                "13 crt Rossetti, Christina", "13 edt Rossetti, William"],
            conn.Query("SELECT Iid1, Role, Name FROM Ebooks_Authors JOIN Authors ON Iid = Iid2 ORDER BY Iid1, Role",
                r => $"{r.GetInt32(0)} {r.GetString(1)} {r.GetString(2)}"));
        // Children counts all three books, the Sound one included.
        Assert.Equal(["Children 3", "Best 1"],
            conn.Query("SELECT Title, ItemCount FROM Bookshelves ORDER BY Iid", r => $"{r.GetString(0)} {r.GetInt32(1)}"));
    }

    [Fact]
    public void CreateEbooklists_writes_each_shelf_s_text_ebooks_by_downloads_each_name_once()
    {
        string dir = Cli.TempDir();
        string db = BuildCatalogDb(dir, false);
        string outDir = Path.Combine(dir, "lists");
        using (var conn = SqliteHelper.Open(db))
        {
            // By the Authors order checked in the test above, this adds Christina Rossetti (iid 3)
            // as a creator and William Rossetti (iid 5) as a translator of book 11.
            conn.ExecuteAll("INSERT INTO Ebooks_Authors VALUES (11, 3, 'crt'), (11, 5, 'trl')");
        }

        var (exitCode, output) = Cli.Run("Gp", "CreateEbooklists", "--inFile", db, "--outDir", outDir);

        Assert.Equal(0, exitCode);
        // One list per bookshelf.
        Assert.Contains("2 output items", output);
        using var children = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "ebooklist-1.json")));
        Assert.Equal("pg-bookshelf-1", children.RootElement.GetProperty("Id").GetString());
        var items = children.RootElement.GetProperty("Items");
        // Only Text ebooks are listed, most downloads first: 12 with 300 comes before 11 with 100.
        // Names given as 'Last, First' become 'First Last', and Translators is omitted when a book
        // has none.
        Assert.Equal("""[{"Iid":12,"Title":"Looking-Glass","Languages":["en","fr"],"Authors":["Lewis Carroll"]},"""
            + """{"Iid":11,"Title":"Alice","Languages":["en"],"Authors":["Lewis Carroll","Christina Rossetti"],"Translators":["Jane Doe","William Rossetti"]}]""",
            JsonSerializer.Serialize(items));
        Assert.True(File.Exists(Path.Combine(outDir, "ebooklist-2.json")));
    }

    [Theory]
    [InlineData("Project Gutenberg", "Public domain in the USA.", null, null)]
    [InlineData("Macmillan", "Copyrighted.", "Macmillan", "Copyrighted.")]
    public void Parser_drops_the_default_publisher_and_rights(string publisher, string rights,
        string? expectedPublisher, string? expectedCopyright)
    {
        var ebook = new GpEbookRdfFileParser().Parse(Rdf(5,
            $"<dcterms:publisher>{publisher}</dcterms:publisher><dcterms:rights>{rights}</dcterms:rights>"));

        Assert.Equal(expectedPublisher, ebook!.Publisher);
        Assert.Equal(expectedCopyright, ebook.Copyright);
    }

    [Fact]
    public void Parser_names_the_LCSH_and_LCC_schemes_and_keeps_other_subject_schemes()
    {
        var ebook = new GpEbookRdfFileParser().Parse(Rdf(5,
            Value("dcterms:subject", "Fantasy", "http://purl.org/dc/terms/LCSH")
            + Value("dcterms:subject", "PR", "http://purl.org/dc/terms/LCC")
            + Value("dcterms:subject", "Verse", "http://x/scheme") + Value("dcterms:subject", "Plain")));

        // LCSH and LCC scheme URIs shorten to their names, and other schemes keep the full URI. A
        // subject without memberOf shows nothing after the space.
        Assert.Equal(["Fantasy LCSH", "PR LCC", "Verse http://x/scheme", "Plain "],
            ebook!.Subjects!.Select(s => $"{s.Name} {s.MemberOf}"));
    }

    [Theory]
    [InlineData("1832", 1)]
    [InlineData("1833", 2)]
    public void AuthorTable_merges_an_author_of_the_same_name_and_dates(string birthDate, int authorCount)
    {
        using var conn = SqliteHelper.Open(Path.Combine(Cli.TempDir(), "a.db3"));
        var table = new AuthorTable(conn, "Authors");
        table.Init();
        // Enumerating the returned ids with ToList makes the first insert complete before the
        // second.
        table.InsertRows([new AuthorEntity { Name = "Carroll, Lewis", BirthDate = "1832", Aliases = ["Dodgson"] }]).ToList();

        // With birth date 1832, the second row matches and merges into the first, keeping its
        // Aliases and adding WebPages. With 1833, a second row is made with no Aliases. Single
        // takes the iid this insert reports.
        int iid = table.InsertRows([new AuthorEntity
            { Name = "Carroll, Lewis", BirthDate = birthDate, WebPages = ["w"] }]).Single();

        Assert.Equal(authorCount, conn.QueryScalar<int>("SELECT COUNT(*) FROM Authors"));
        Assert.Equal(authorCount == 1 ? "[\"Dodgson\"]|[\"w\"]" : "|[\"w\"]", conn.QueryScalar<string>(
            "SELECT ifnull(Aliases, '') || '|' || WebPages FROM Authors WHERE Iid = @Iid", ("Iid", iid)));
    }
}
