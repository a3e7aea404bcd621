/*
 * Tests for the BingDict command-line jobs, run in-process through Cli.Run on sample pages copied
 * out of the Bing folder, plus direct checks of BingDictHtmlParser and PosMultipleDef. Each test
 * gets its own temp folder with mid and working subfolders. The constructor points the
 * ErData_mid_dir and ErData_working_dir environment variables at them, so jobs called without
 * paths read and write there. The jobs form a chain: BuildDict puts BingDict.db3 in mid and
 * NewExsIds seeds ExsId.db3, and then BuildAuthExs, BuildWebExs and ExtractIds read those files.
 * Rows flattens query results into pipe-joined strings so whole tables can be compared in one
 * assert.
 */
using IxvoNo.Cli.Bing;
using IxvoNo.Internal;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.Tests;

/// <summary>The BingDict jobs on the pages in Bing/: save (inflections, authoritative examples), hello, and
/// hellp (a "did you mean" page without headword); web example pages save_2 and hello_1.</summary>
public class BingTests : IDisposable
{
    /// <summary>
    /// Sample pages deployed beside the test assembly. The parse tests read them in place, while
    /// the job tests work on copies made by CopyPages.
    /// </summary>
    static readonly string Pages = Path.Combine(AppContext.BaseDirectory, "Bing");

    /// <summary>
    /// xUnit creates a new instance for each test case, so every test gets a fresh folder.
    /// </summary>
    readonly string _dir = Cli.TempDir();
    readonly string _mid, _working;

    public BingTests()
    {
        _mid = Directory.CreateDirectory(Path.Combine(_dir, "mid")).FullName;
        _working = Directory.CreateDirectory(Path.Combine(_dir, "working")).FullName;
        // These variables are process-wide, which is one reason Cli.cs turns off parallel test
        // runs.
        Environment.SetEnvironmentVariable("ErData_mid_dir", _mid);
        Environment.SetEnvironmentVariable("ErData_working_dir", _working);
    }

    public void Dispose()
    {
        // Setting null removes the variables, so tests run afterwards don't pick up this
        // instance's folders.
        Environment.SetEnvironmentVariable("ErData_mid_dir", null);
        Environment.SetEnvironmentVariable("ErData_working_dir", null);
    }

    /// <summary>
    /// Creates the subfolder if it is missing and copies the named pages into it. File.Copy does
    /// not overwrite, so copying the same name into the same folder twice throws.
    /// </summary>
    string CopyPages(string folder, params string[] names)
    {
        string dir = Directory.CreateDirectory(Path.Combine(_dir, folder)).FullName;
        foreach (var name in names)
        {
            File.Copy(Path.Combine(Pages, name), Path.Combine(dir, name));
        }

        return dir;
    }

    /// <summary>
    /// Each row becomes its fields joined by "|", with NULL shown as an empty string; for example
    /// Word "save" and Headword "save" give "save|save".
    /// </summary>
    static List<string> Rows(string db, string sql)
    {
        using var conn = SqliteHelper.Open(db, read_only: true);
        return conn.Query(sql, r => string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : r.GetValue(i).ToString())));
    }

    /// <summary>BingDict.db3 from the word pages, in Mid.</summary>
    string BuildDict()
    {
        // The file is placed in mid because BuildAuthExs and ExtractIds are run without paths and
        // find it there.
        string db = Path.Combine(_mid, "BingDict.db3");
        // hellp.html is included so the build also meets a page without a headword, which it
        // skips.
        Cli.Run("BingDict", "BuildSqliteDict", CopyPages("pages", "save.html", "hello.html", "hellp.html"), db);
        return db;
    }

    /// <summary>
    /// Each argument is a raw SQL value list: "'Save it.', 'known-id'" becomes INSERT INTO ExsIds
    /// VALUES ('Save it.', 'known-id');. With no arguments the table is created empty.
    /// </summary>
    string NewExsIds(params string[] rows)
    {
        string db = Path.Combine(_mid, "ExsId.db3");
        using var conn = SqliteHelper.Open(db);
        conn.ExecuteAll("CREATE TABLE ExsIds(Text TEXT NOT NULL DEFAULT '', id TEXT);"
            + string.Concat(rows.Select(r => $"INSERT INTO ExsIds VALUES ({r});")));
        return db;
    }

    /// <summary>
    /// Exit code 0 is expected even for hellp.html, where the job prints the "No input word found"
    /// warning instead of JSON.
    /// </summary>
    [Theory]
    [InlineData("ParseHtml", "save.html", "\"Headword\": \"save\"")]
    [InlineData("ExtractHtml", "hello.html", "Hello\nhello\n")]
    [InlineData("ParseHtml", "hellp.html", "No input word found")]
    [InlineData("ParseHtmlForExamples", "hello_1.html", "\"Page\": 1")]
    [InlineData("ParseHtmlForExamples", "hellp.html", "No input word found")]
    public void Parse_jobs_print_a_page_as_json_or_warn(string action, string page, string expected)
    {
        var (exitCode, output) = Cli.Run("BingDict", action, Path.Combine(Pages, page));

        Assert.Equal(0, exitCode);
        // Carriage returns are stripped so the expected "\n" endings match on either platform.
        Assert.Contains(expected, output.Replace("\r", ""));
    }

    [Fact]
    public void ParseHtml_reads_every_section_of_a_word_page()
    {
        // ParseHtml returns a nullable entry; the ! asserts that save.html yields one.
        var e = new BingDictHtmlParser().ParseHtml(File.ReadAllText(Path.Combine(Pages, "save.html")))!;

        // The phonetics keep the no-break space (U+00A0) between the region and the bracket.
        Assert.Equal(("save", "US\u00A0[seɪv]", "UK\u00A0[seɪv]"), (e.Headword, e.PhoneticUs, e.PhoneticUk));
        // A PosMultipleDef prints as pos, a tab, then the senses joined with the full-width
        // semicolon.
        Assert.Equal(["v.\t保存；节省；救", "prep.\t除…之外", "Web\t保存；储存"], e.PosDefs.Select(d => d.ToString()));
        // The Type text already ends in a full-width colon, so it is concatenated directly with
        // the inflected form.
        Assert.Equal(["Past tense：saved", "Present participle：saving", "Simple present：saves"],
            e.Inflections.Select(i => i.Type + i.Headword));
        Assert.Equal(["v.:rescue,keep", "v.:waste", "v.+n.:save money"],
            e.Synonyms.Concat(e.Antonyms).Concat(e.Colls).Select(r => $"{r.Pos}:{string.Join(",", r.Words)}"));
        Assert.Equal(["v.\t保存；节省", "v.\tkeep safe"], e.EcDefs.Concat(e.EeDefs).Select(d => d.ToString()));
        Assert.Equal(("保存", "sage"), (Assert.Single(e.WebDefs).Def, Assert.Single(e.Similars)));

        // Sense counts here are two examples for the first sense and one for the second; with the
        // single idiom example they add up to the four rows BuildAuthExs stores.
        var pos = Assert.Single(e.EcAuthDef.PosVerboseDefs!);
        Assert.Equal(["救；救助|to keep sb/sth safe from harm:2", "储蓄|to keep money for later:1"],
            pos.VerboseDefs!.Select(d => $"{d.Def!.TargetText}|{d.Def.SourceText}:{d.BlExamples.Count}"));
        var idiom = Assert.Single(pos.IdiomDefs!);
        Assert.Equal(("save your breath", "别白费口舌了，她不会听的。"), (idiom.Idiom, Assert.Single(idiom.Examples).TargetText));

        var example = Assert.Single(e.Examples);
        Assert.Equal(("example.com", "https://example.com/a"), (example.Href.Title, example.Href.Url));
        // The ids end in a trailing comma because the last IdWord has an empty or null Id, which
        // string.Join renders as nothing.
        Assert.Equal(["en:Save your work.:1,2,3,", "cn:保存你的工作。:1,2,3,"],
            example.Examples.Select(x => $"{x.Language}:{x.ToSentence()}:{string.Join(",", x.IdWords.Select(w => w.Id))}"));
    }

    [Theory]
    [InlineData("save_2.html", "save", 2)]
    [InlineData("hello.html", "hello", 1)]
    [InlineData("ice_cream_13.htm", "ice_cream", 13)]
    public void ParseHtmlForExamples_takes_word_and_page_from_the_file_name(string fileName, string word, int page)
    {
        // Page content is always save_2.html and only fileName varies. "ice_cream_13.htm" gives
        // word "ice_cream" and page 13, and a name with no number ("hello.html") gives page 1.
        var e = new BingDictHtmlParser().ParseHtmlForExamples(File.ReadAllText(Path.Combine(Pages, "save_2.html")), fileName)!;

        Assert.Equal((word, page, 3), (e.Word, e.Page, e.Examples.Count));
    }

    [Theory]
    [InlineData("n.\t保存；节省", "n.", new[] { "保存", "节省" })]
    [InlineData("\tkeep safe", null, new[] { "keep safe" })]
    public void PosMultipleDef_text_form_round_trips(string line, string? pos, string[] defs)
    {
        // The trailing blank line ends the block. A line that starts with a tab parses to a null
        // Pos, and ToString rebuilds the exact line either way.
        var parsed = Assert.Single(PosMultipleDef.ParseList($"{line}\n\n"));

        Assert.Equal(pos, parsed.Pos);
        Assert.Equal(defs, parsed.Defs);
        Assert.Equal(line, parsed.ToString());
    }

    [Fact]
    public void ImportFilesToDb_stores_each_page_by_its_path_from_a_relative_folder()
    {
        string db = Path.Combine(_dir, "Files.db3"), cwd = Directory.GetCurrentDirectory();
        CopyPages("pages", "save.html", "hello.html");

        // The stored path begins with the folder argument as passed, so the test switches into
        // _dir to pass the relative "pages". The finally restores the directory because it is
        // process-wide.
        Directory.SetCurrentDirectory(_dir);
        try
        {
            Cli.Run("BingDict", "ImportFilesToDb", "pages", db);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }

        Assert.Equal(["pages/hello.html", "pages/save.html"], Rows(db, "SELECT FilePath FROM Files ORDER BY 1"));
        // Saving an existing record through TextFileDs updates it in place, so the count stays at
        // 2.
        using var ds = new TextFileDs.Factory(new Startup().Services).CreateDs(db);
        ds.CreateOrUpdate(ds.FindAll().First());
        Assert.Equal(2, ds.Count());
    }

    [Theory]
    [InlineData("dir")]
    [InlineData("zip")]
    [InlineData("db")]
    public void BuildSqliteDict_reads_a_folder_zip_or_files_db_and_skips_pages_without_headword(string source)
    {
        string pages = CopyPages("pages", "save.html", "hello.html", "hellp.html"), input = pages;
        if (source == "zip")
        {
            input = pages + ".zip";
            // CreateFromDirectory stores the pages at the zip's root, without the folder name.
            System.IO.Compression.ZipFile.CreateFromDirectory(pages, input);
        }
        else if (source == "db")
        {
            input = Path.Combine(_dir, "Files.db3");
            // For the db source, the pages are first loaded into a Files table by ImportFilesToDb.
            Cli.Run("BingDict", "ImportFilesToDb", pages, input);
        }

        string db = Path.Combine(_dir, "BingDict.db3");
        Assert.Equal(0, Cli.Run("BingDict", "BuildSqliteDict", input, db).ExitCode);

        // hellp.html is skipped, leaving two entries. "Hello" sorts first because uppercase
        // letters come before lowercase in SQLite's default binary ordering.
        Assert.Equal(["Hello|hello", "save|save"], Rows(db, "SELECT Word, Headword FROM Entries ORDER BY 1"));
        // Inflections are stored as JSON, in the parser's order, so index 1 is the present
        // participle.
        var inflections = JsonUtils.Deserialize<List<Inflection>>(Rows(db, "SELECT Inflections FROM Entries WHERE Word = 'save'")[0])!;
        Assert.Equal("saving", inflections[1].Headword);
        if (source == "db")
        {
            string cancelled = Path.Combine(_dir, "Cancelled.db3");
            // The token is already cancelled, so the job stops early. Fewer than two entries shows
            // it did not finish every page.
            Cli.Run(new CancellationToken(true), "BingDict", "BuildSqliteDict", input, cancelled);
            Assert.True(Rows(cancelled, "SELECT Word FROM Entries").Count < 2);
        }
    }

    [Fact]
    public void BuildMidWebExsDb_stores_the_examples_of_each_page_of_a_folder_or_a_bare_file_name()
    {
        string db = Path.Combine(_mid, "BingMidWebExs.db3"), bare = Path.Combine(_dir, "Bare.db3"), cwd = Directory.GetCurrentDirectory();

        // The folder also holds hellp.html, which adds no row.
        Cli.Run("BingDict", "BuildMidWebExsDb", CopyPages("exs", "save_2.html", "hello_1.html", "hellp.html"), db);
        Directory.SetCurrentDirectory(Path.Combine(_dir, "exs"));
        try
        {
            // A bare file name is resolved against the current directory, hence the switch into
            // the exs folder.
            Cli.Run("BingDict", "BuildMidWebExsDb", "save_2.html", bare);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }

        Assert.Equal(["hello|1", "save|2"], Rows(db, "SELECT Word, Page FROM Entries ORDER BY 1"));
        Assert.Equal(["save|2"], Rows(bare, "SELECT Word, Page FROM Entries"));
    }

    [Fact]
    public void BuildWebExs_links_translated_sentences_to_lemmas_and_adds_new_ids()
    {
        string exs = CopyPages("exs", "save_2.html", "hello_1.html");
        // keep_1.html repeats save_2's content under another name. Because the word comes from the
        // file name, the same sentences also get linked to the lemma keep.
        File.Copy(Path.Combine(exs, "save_2.html"), Path.Combine(exs, "keep_1.html"));
        Cli.Run("BingDict", "BuildMidWebExsDb", exs, Path.Combine(_mid, "BingMidWebExs.db3"));
        // One sentence is given an existing id. BuildWebExs must reuse it and add new ids only for
        // the rest.
        string exsIds = NewExsIds("'Save it.', 'known-id'");

        var (exitCode, output) = Cli.Run("BingDict", "BuildWebExs");

        Assert.Equal(0, exitCode);
        // Three distinct sentences minus the one already known gives two added. ExsIds grows from
        // 1 row to 3.
        Assert.Contains("2 items added", output);
        string db = Path.Combine(_working, "BingWebExs.db3");
        // Four pages produce only three Exses rows because the keep copy brings no new text.
        // Trans1 is filled only for "Say hello.".
        Assert.Equal(["Save it.|把它保存。||example.com", "Save your work.|保存你的工作。||example.org", "Say hello.|说你好。|shuō nǐ hǎo|example.com"],
            Rows(db, "SELECT Text, Trans, Trans1, Src FROM Exses ORDER BY 1"));
        Assert.Equal("known-id", Rows(db, "SELECT id FROM Exses WHERE Text = 'Save it.'")[0]);
        // The same two sentences get Ord 1 and 2 under keep (page 1) but 11 and 12 under save
        // (page 2), so Ord depends on the page number taken from the file name.
        Assert.Equal(["hello|1", "keep|1", "keep|2", "save|11", "save|12"], Rows(db, "SELECT Lemma, Ord FROM LemmaExs ORDER BY 1, 2"));
        Assert.Equal(3, Rows(exsIds, "SELECT id FROM ExsIds").Count);
    }

    [Fact]
    public void BuildAuthExs_takes_the_sense_and_idiom_examples()
    {
        BuildDict();
        // BuildAuthExs reads an ExsId.db3 from mid; here it is created empty.
        NewExsIds();

        var (exitCode, output) = Cli.Run("BingDict", "BuildAuthExs");

        Assert.Equal(0, exitCode);
        // Only save has authoritative senses, so a single AuthEc item results.
        Assert.Contains("1 AuthEc items", output);
        string db = Path.Combine(_working, "BingAuthExs.db3");
        // The join ties LemmaExs.ExsId to Exses.rowid. Ord runs 1 to 4 over the sense examples
        // first, then the idiom example.
        Assert.Equal(["save|1|She saved his life.", "save|2|We saved the house.", "save|3|Save your money.", "save|4|Save your breath, she won't listen."],
            Rows(db, "SELECT Lemma, Ord, Text FROM LemmaExs JOIN Exses ON Exses.rowid = ExsId ORDER BY Ord"));
    }

    [Fact]
    public void ExtractIds_adds_the_sentences_not_yet_known()
    {
        BuildDict();
        NewExsIds();
        Cli.Run("BingDict", "BuildAuthExs");
        string exsIds = Path.Combine(_working, "ExsId.db3");

        // The first run writes the ids. The second run's output is the one checked, and it reports
        // all four sentences as found; the id table then matches Exses pair for pair.
        Cli.Run("BingDict", "ExtractIds");
        var (_, output) = Cli.Run("BingDict", "ExtractIds");

        Assert.Contains("Found: 4", output);
        Assert.Equal(Rows(Path.Combine(_working, "BingAuthExs.db3"), "SELECT Text, id FROM Exses ORDER BY 1"),
            Rows(exsIds, "SELECT Text, id FROM ExsIds ORDER BY 1"));
    }
}
