/*
 * Runs the MidDict, ErDict and DistDict command-line jobs end to end against small SQLite and text
 * inputs built under a temporary data root, then checks the tables and files they write.
 * ErDataTests points the ErData_dir and ErData_local_working_dir environment variables at that
 * root and clears them on Dispose. Sources go into mid or local/lexicons, and outputs are read
 * back from working or lexicons. Each test first writes the databases its job reads, using Sql or
 * WriteSources, then calls Run, which fails the test on a nonzero exit code and returns the
 * printed output for Contains checks. Rows flattens query results into pipe-joined strings, so a
 * whole table compares as one list.
 */
using IxvoNo.Cli.ErDict;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Tests;

/// <summary>
/// A data root for the MidDict, ErDict and DistDict jobs (ErData_dir, ErData_local_working_dir), with small
/// inputs: WordFreq, ErDict Kitems, BingDict, OMW lexicons, a previous WordId and Lw2RefLw.
/// </summary>
public abstract class ErDataTests : IDisposable
{
    /// <summary>
    /// Kitem note HTML. The notes_mmethod block is expected to become the Mm text "sa(安全)\n+ve",
    /// with the label dropped and &lt;br&gt; turned into a newline. The two notes_samples items
    /// become usage examples, and the second one carries a class, bold markup and an &amp;amp;
    /// entity.
    /// </summary>
    protected const string Notes = "<div id=\"notes_mmethod\"><p>【记】<br>sa(安全)<br>+ve</p></div>"
        + "<div id=\"notes_samples\"><p>【例】</p><ul><li><p>Save your work.</p><p>保存工作。</p><p>Collins</p></li>"
        + "<li><p class=\"en\">She <b>saved</b> money &amp; time.</p><p>她省了钱和时间。</p><p>Oxford</p></li></ul></div>";

    /// <summary>
    /// Word frequency ratios. 'saved' has a ratio here but an empty PosDefs in BingDict and no
    /// kitem. 'Hello' is capitalized, while BingDict gives its headword as 'hello'.
    /// </summary>
    protected const string WordFreq = """
        CREATE TABLE Entries (lw TEXT, ratio REAL, cocaRatio REAL, cohaRatio REAL, nowRatio REAL, glowbeRatio REAL, wikiRatio REAL);
        INSERT INTO Entries(lw, ratio) VALUES ('save',120.5),('saved',60.1),('saving',30.2),('savings',25.0),('including',400.0),('Hello',80.0);
        """;

    /// <summary>
    /// Three kitems whose Id values match WordId rows. The 'save' kitem embeds Notes through
    /// interpolation. The savings kitem has an R that differs from its Id and equals the id of
    /// 'saving' in WordId.
    /// </summary>
    protected static readonly string Kitems = $"""
        CREATE TABLE Kitems (Iid INTEGER PRIMARY KEY, Id TEXT, R TEXT, Q TEXT, P TEXT, A TEXT, N TEXT);
        INSERT INTO Kitems VALUES (1,'4f900ebc7e021e5b5100f82b','4f900ebc7e021e5b5100f82b','save','seɪv','v. 保存','{Notes}'),
         (2,'4f900eb57e021e5b51009ef1','4f900eb57e021e5b51009ef1','including','','prep. 包括',''),
         (3,'4f900ebc7e021e5b5100f831','4f900ebc7e021e5b5100f82f','savings','','n. 储蓄','');
        """;

    /// <summary>
    /// The Replace calls put a no-break space between the US/UK label and the bracket in the
    /// phonetic columns, and the lite build is expected to read 'seɪv' out of that form. The
    /// 'saved' row has a differing Headword, and 'Hello' differs from its headword only in case.
    /// </summary>
    protected static readonly string BingDict = """
        CREATE TABLE Entries (Word,Headword,PhoneticUs,PhoneticUk,PosDefs,Inflections,Synonyms,Antonyms,Colls,EcAuthDef,EcPmDefs,EePmDefs,WebDefs,Similars,Examples);
        INSERT INTO Entries VALUES ('save','save','US [seɪv]','UK [seɪv]','[{"pos":"v.","def":"保存；救"}]',
         '[{"Type":"Past tense：","Headword":"saved"},{"Type":"Present participle：","Headword":"saving"},{"Type":"Simple present：","Headword":"saves"}]',
         '[{"Pos":"v.","Words":["rescue"]}]','[]','[]','{"PosVerboseDefs":[{"Pos":"v."}]}','[{"Pos":"v.","Defs":["保存","节省"]}]',
         '[{"Pos":"v.","Defs":["keep safe"]}]','[{"Def":"保存"}]','[]','[]'),
         ('saving','saving',NULL,NULL,'[{"pos":"n.","def":"节约"}]','[{"Type":"Plural form：","Headword":"savings"}]','[]','[]','[]',NULL,'[]','[]','[]','[]','[]'),
         ('saved','save',NULL,NULL,'[]','[]','[]','[]','[]',NULL,'[]','[]','[]','[]','[]'),
         ('Hello','hello',NULL,NULL,'[{"pos":"int.","def":"你好"}]','[]','[]','[]','[]',NULL,'[]','[]','[]','[]','[]');
        """.Replace("S [", "S\u00A0[").Replace("K [", "K\u00A0[");

    /// <summary>
    /// Previous WordId state: four ids, with savings already referring to saving. New words from
    /// WordFreq must be added beside these rows.
    /// </summary>
    protected const string WordId = """
        CREATE TABLE Entries (iid INTEGER PRIMARY KEY, id TEXT, Lw TEXT, RefId TEXT, RefLw TEXT, FreqRatio REAL DEFAULT 0);
        INSERT INTO Entries(id,Lw,RefId,RefLw) VALUES ('4f900eb57e021e5b51009ef1','including',NULL,NULL),
         ('4f900ebc7e021e5b5100f82b','save',NULL,NULL), ('4f900ebc7e021e5b5100f82f','saving',NULL,NULL),
         ('4f900ebc7e021e5b5100f831','savings','4f900ebc7e021e5b5100f82f','saving');
        """;

    /// <summary>
    /// Minimal tab files, each with a header line and then synset-id, lemma-type and lemma columns.
    /// The shared synset ids link save/preserve and savings to their cmn lemmas.
    /// </summary>
    const string EngTab = "# eng\twn-data-eng\thttp://wordnet.princeton.edu/\twordnet\n02203362-v\teng:lemma\tsave\n"
        + "02203362-v\teng:lemma\tpreserve\n13403643-n\teng:lemma\tsavings\n";

    const string CmnTab = "# cmn\twn-data-cmn\thttp://compling.hss.ntu.edu.sg/cow/\twordnet\n02203362-v\tcmn:lemma\t保存\n"
        + "13403643-n\tcmn:lemma\t储蓄\n";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own fresh temp root.
    /// </summary>
    protected readonly string Root = Cli.TempDir();

    /// <summary>
    /// Environment variables are process-wide, which is why Dispose clears them again.
    /// </summary>
    protected ErDataTests()
    {
        Environment.SetEnvironmentVariable("ErData_dir", Root);
        Environment.SetEnvironmentVariable("ErData_local_working_dir", Path.Combine(Root, "local"));
        // Mid and Working sit directly under Root, while Lex sits under the local working dir set
        // just above.
        Directory.CreateDirectory(Mid);
        Directory.CreateDirectory(Working);
        Directory.CreateDirectory(Lex);
    }

    public void Dispose()
    {
        // Clearing both variables keeps a later test from inheriting this root.
        Environment.SetEnvironmentVariable("ErData_dir", null);
        Environment.SetEnvironmentVariable("ErData_local_working_dir", null);
    }

    protected string Mid => Path.Combine(Root, "mid");
    protected string Working => Path.Combine(Root, "working");
    /// <summary>
    /// ErDict reads its sources from this directory and writes its db files into it.
    /// </summary>
    protected string Lex => Path.Combine(Root, "local", "lexicons");

    protected static void Sql(string db, string sql)
    {
        using var conn = SqliteHelper.Open(db);
        // ExecuteAll runs the whole script, so one string can create a table and insert its rows.
        conn.ExecuteAll(sql);
    }

    /// <summary>The rows of a query, each as its columns joined by '|' (NULL as empty).</summary>
    protected static List<string> Rows(string db, string sql)
    {
        using var conn = SqliteHelper.Open(db, read_only: true);
        return conn.Query(sql, r => string.Join("|",
            Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : r.GetValue(i).ToString())));
    }

    protected static string Run(params string[] args)
    {
        // The captured output becomes the assertion message when the exit code is nonzero.
        var (exitCode, output) = Cli.Run(args);
        Assert.True(exitCode == 0, output);
        return output;
    }

    /// <summary>WordFreq, ErDict (Kitems), BingDict and the eng/cmn OMW lexicons in <paramref name="dir"/>.</summary>
    protected static void WriteSources(string dir, string engOmw, string cmnOmw)
    {
        Sql(Path.Combine(dir, "WordFreq.db3"), WordFreq);
        Sql(Path.Combine(dir, "ErDict.db3"), Kitems);
        Sql(Path.Combine(dir, "BingDict.db3"), BingDict);
        // Each lexicon is built by running the Omw BuildLexicon job on a .tab file written beside
        // the target .omw path, so the lexicons come from the same CLI job.
        foreach (var (tab, omw) in new[] { (EngTab, engOmw), (CmnTab, cmnOmw) })
        {
            string tabFile = Path.ChangeExtension(omw, ".tab");
            // The target folder, such as dist/wns/eng, may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(omw)!);
            File.WriteAllText(tabFile, tab);
            Run("Omw", "BuildLexicon", tabFile, omw);
        }
    }
}

public class MidDictTests : ErDataTests
{
    [Fact]
    public void BuildInflectionDb_links_each_inflection_and_a_word_to_a_differing_headword()
    {
        Sql(Path.Combine(Mid, "BingDict.db3"), BingDict);

        // All four BingDict rows are read.
        Assert.Contains("4 input items", Run("MidDict", "BuildInflectionDb"));

        // Expected rows are RefLw|IflLw|Ifl. 'saved' under headword 'save' gets an empty Ifl. Each
        // inflection label gets a code: Past tense → ps, Present participle → prp, Simple present
        // → spr, Plural form → pl. Hello/hello gives no row, so a difference in case alone does
        // not count as a differing headword.
        Assert.Equal(["save|saved|", "save|saved|ps", "save|saves|spr", "save|saving|prp", "saving|savings|pl"],
            Rows(Path.Combine(Working, "Inflection.db3"), "SELECT * FROM Entries ORDER BY RefLw, IflLw, Ifl"));
    }

    [Theory]
    [InlineData("Past participle：", "psp")]
    [InlineData("Comparative degree：", "com")]
    [InlineData("Superlative", "sup")]
    [InlineData("Singular：", "sl")]
    [InlineData("Adjective：", "adj")]
    [InlineData("", "udf")]
    [InlineData("Noun：", "noun")]
    public void BuildInflectionDb_codes_Bing_labels(string label, string code)
    {
        // Keeps only the CREATE TABLE part of BingDict and adds one row whose single inflection
        // carries the label under test. The doubled braces are literal braces in the interpolated
        // string.
        Sql(Path.Combine(Mid, "BingDict.db3"), BingDict.Split("INSERT")[0]
            + $"INSERT INTO Entries(Word, Inflections) VALUES ('x', '[{{\"Type\":\"{label}\",\"Headword\":\"y\"}}]');");

        Run("MidDict", "BuildInflectionDb");

        // An empty label maps to udf. Labels are coded whether or not they end in the full-width
        // colon, as Superlative shows.
        Assert.Equal([$"x|y|{code}"], Rows(Path.Combine(Working, "Inflection.db3"), "SELECT * FROM Entries"));
    }

    [Fact]
    public void BuildWordIdDb_keeps_previous_ids_adds_new_words_and_passes_verification()
    {
        Sql(Path.Combine(Mid, "WordFreq.db3"), WordFreq);
        Sql(Path.Combine(Mid, "WordId.db3"), WordId);
        // Inflections given in the working form RefLw, IflLw, Ifl, the same layout
        // BuildInflectionDb writes.
        Sql(Path.Combine(Mid, "Inflection.db3"), "CREATE TABLE Entries (RefLw TEXT, IflLw TEXT, Ifl TEXT);"
            + "INSERT INTO Entries VALUES ('save','saved','ps'),('save','saving','prp'),('saving','savings','pl');");
        // A self-mapping for 'including'.
        File.WriteAllText(Path.Combine(Mid, "Lw2RefLw.txt"), "including\tincluding\n");

        string output = Run("MidDict", "BuildWordIdDb");

        Assert.Contains("Verification passed.", output);
        var rows = Rows(Path.Combine(Working, "WordId.db3"), "SELECT Lw, RefLw, FreqRatio FROM Entries ORDER BY Lw");
        // Worked numbers: save 210.8 = 120.5 + 60.1 + 30.2 (save, saved, saving), and saving 55.2
        // = 30.2 + 25.0 (saving, savings). So a word's ratio adds its inflections' ratios, yet
        // saving keeps no RefLw because it heads its own inflection. hello shows 0 even though
        // WordFreq lists 'Hello' at 80, and the self-mapping leaves including's RefLw empty.
        Assert.Equal(["hello||0", "including||400", "save||210.8", "saved|save|60.1", "saving||55.2", "savings|saving|25"],
            rows);
        // The .new.md report must mention saved, a word the previous WordId lacks.
        Assert.Contains("saved", File.ReadAllText(Path.Combine(Working, "WordId.db3.new.md")));
    }

    /// <summary>
    /// Each case gives inflection rows as 'RefLw,IflLw,Ifl' joined by ';', the Lw2RefLw file, the
    /// word checked and its expected RefLw. A word heading its own inflections keeps no RefLw
    /// (saving). A self-mapping cancels an inflection link (saved). Lw2RefLw alone can set a link
    /// (data → datum). axes is listed under both axe and axis, while axis is itself listed under
    /// axi, and it resolves to axe.
    /// </summary>
    [Theory]
    [InlineData("saving,savings,pl", "", "savings", "saving")]
    [InlineData("save,saving,prp;saving,savings,pl", "", "saving", "")]
    [InlineData("save,saved,ps", "saved\tsaved", "saved", "")]
    [InlineData("", "data\tdatum", "data", "datum")]
    [InlineData("axe,axes,pl;axis,axes,pl;axi,axis,ps", "", "axes", "axe")]
    public void BuildWordIdDb_resolves_the_reference_word(string inflections, string lw2RefLw, string lw, string refLw)
    {
        // WordFreq holds only the word under test, with no ratio, and WordId is empty, so no
        // previous id affects the result.
        Sql(Path.Combine(Mid, "WordFreq.db3"), WordFreq.Split("INSERT")[0] + $"INSERT INTO Entries(lw) VALUES ('{lw}');");
        Sql(Path.Combine(Mid, "WordId.db3"), WordId.Split("INSERT")[0]);
        // Each 'a,b,c' entry becomes VALUES ('a','b','c'). An empty inflections string leaves only
        // the CREATE TABLE.
        Sql(Path.Combine(Mid, "Inflection.db3"), "CREATE TABLE Entries (RefLw TEXT, IflLw TEXT, Ifl TEXT);"
            + string.Concat(inflections.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(r => $"INSERT INTO Entries VALUES ('{r.Replace(",", "','")}');")));
        File.WriteAllText(Path.Combine(Mid, "Lw2RefLw.txt"), lw2RefLw);

        Run("MidDict", "BuildWordIdDb");

        string db = Path.Combine(Working, "WordId.db3");
        Assert.Equal([refLw], Rows(db, $"SELECT RefLw FROM Entries WHERE Lw = '{lw}'"));
        // When a reference word is set, RefId must equal the id the same run gave that word.
        if (refLw != "")
        {
            Assert.Equal(Rows(db, $"SELECT id FROM Entries WHERE Lw = '{refLw}'"),
                Rows(db, $"SELECT RefId FROM Entries WHERE Lw = '{lw}'"));
        }
    }

    [Fact]
    public void BuildEnZhMidDb_joins_word_ids_with_ErDict_notes_BingDict_and_WordNet()
    {
        // Sources go under mid, while the two lexicons are written under dist/wns.
        WriteSources(Mid, Path.Combine(Root, "dist", "wns", "eng", "wn-data-eng.omw"),
            Path.Combine(Root, "dist", "wns", "cow", "wn-data-cmn.omw"));
        Sql(Path.Combine(Mid, "WordId.db3"), WordId);

        // One item per WordId row.
        Assert.Contains("4 items saved", Run("MidDict", "BuildEnZhMidDb"));

        string db = Path.Combine(Working, "EnZhMid.db3");
        // save gets Ph seɪv, and Mm from the note with its label dropped and <br> as a newline.
        // TlWnDefs comes from the cmn lexicon with pos 'v', and both sample sentences appear in
        // Exses.
        Assert.Equal(["save|seɪv|sa(安全)\n+ve|[{\"Pos\":\"v\",\"Defs\":[\"保存\"]}]"],
            Rows(db, "SELECT Lw, Ph, Mm, TlWnDefs FROM Entries WHERE Exses LIKE '%Save your work.%saved money%'"));
        // including, which has no BingDict row, gets a ccDefs entry with pos 'xer' and its text
        // JSON-escaped. saving takes BingDict's PosDefs, and savings gets no ccDefs.
        Assert.Equal(["including|[{\"pos\":\"xer\",\"def\":\"prep. \\u5305\\u62EC\"}]", "saving|[{\"pos\":\"n.\",\"def\":\"节约\"}]",
            "savings|"], Rows(db, "SELECT Lw, ccDefs FROM Entries WHERE Lw <> 'save' ORDER BY Lw"));
    }

    /// <summary>
    /// Expected strings join Text|Trans|Src for each example, separated by ';'. Markup is stripped
    /// and entities are decoded. An item with an empty first paragraph is skipped, and a
    /// one-paragraph item keeps an empty Trans and Src. An item with four paragraphs yields
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("<li><p>A b.</p><p>甲乙。</p><p>Src</p></li>", "A b.|甲乙。|Src")]
    [InlineData("<li><p class=\"x\">A <b>b</b> &amp; c.</p><p>甲</p></li>", "A b & c.|甲|")]
    [InlineData("<li><p></p><p>甲</p></li><li><p>B.</p></li>", "B.||")]
    [InlineData("<li><p>A.</p><p>甲</p><p>S</p><p>extra</p></li>", "")]
    public void Usage_examples_come_from_the_notes_samples_list(string items, string expected)
    {
        var exses = EnZhMidDbBuilder.ParseUsageExamples($"<div id=\"notes_samples\"><p>【例】</p><ul>{items}</ul></div>");

        Assert.Equal(expected, string.Join(";", exses.Select(e => $"{e.Text}|{e.Trans}|{e.Src}")));
    }
}

public class ErDictTests : ErDataTests
{
    /// <summary>lexicons/eng_cmn_source.db3 made by ErDict BuildEngCmnSourceDbFile.</summary>
    string Source()
    {
        // Sources and lexicons go into the working lexicon dir, where BuildEngCmnSourceDbFile
        // reads them.
        WriteSources(Lex, Path.Combine(Lex, "Omw.lexicon", "wn-data-eng.omw"), Path.Combine(Lex, "Omw.lexicon", "wn-data-cmn.omw"));
        Run("ErDict", "BuildEngCmnSourceDbFile");
        return Path.Combine(Lex, "eng_cmn_source.db3");
    }

    [Fact]
    public void BuildEngCmnSourceDbFile_keeps_every_word_with_a_definition_and_its_frequency_ratio()
    {
        // Before any source exists, the job reports the missing file. Cli.Run is called directly
        // because the exit code is not asserted here.
        Assert.Contains("doesn't exist", Cli.Run("ErDict", "BuildEngCmnSourceDbFile").Output);

        string db = Source(), distDb = Path.Combine(Lex, "dist.db3");
        // DistDict takes the output path as an argument and must produce the same rows.
        Run("DistDict", "BuildEngCmnSourceDbFile", distDb);

        foreach (var file in new[] { db, distDb })
        {
            // Rows follow WordFreq's order, with saved left out because no source defines it.
            // hello keeps Hw 'Hello' and ratio 80, and only save has an Mm.
            Assert.Equal(["save||120.5|sa(安全)\n+ve", "saving||30.2|", "savings||25|", "including||400|", "hello|Hello|80|"],
                Rows(file, "SELECT Lw, Hw, ratio, Mm FROM Entries ORDER BY rowid"));
            // savings gets its definition from the eng lexicon: its own lemma under pos 'n'.
            Assert.Equal(["[{\"Pos\":\"n\",\"Defs\":[\"savings\"]}]"],
                Rows(file, "SELECT SlWnDefs FROM Entries WHERE Lw = 'savings'"));
        }
    }

    [Fact]
    public void BuildEngCmnLiteDbFile_writes_concise_or_WordNet_definitions_with_phonetics_and_rank()
    {
        Source();

        Run("ErDict", "BuildEngCmnLiteDbFile");

        // save takes its Def from BingDict's PosDefs and its PhoneticA from the no-break-space
        // phonetic form. savings has no definition in BingDict, so its Def comes from the cmn
        // lexicon with pos 'n', and its RefId equals the kitem's R. The LIKE matches savings but
        // not saving.
        Assert.Equal(["save|4f900ebc7e021e5b5100f82b||seɪv|14|v.\t保存；救", "savings|4f900ebc7e021e5b5100f831|4f900ebc7e021e5b5100f82f||16|n\t储蓄"],
            Rows(Path.Combine(Lex, "er_eng_cmn_lite.db3"),
                "SELECT Key, Id, RefId, PhoneticA, FreqRank, Def FROM Entries WHERE Key LIKE 'sav%s' OR Key = 'save'"));
    }

    /// <summary>
    /// Each case names the action, its file, the row count and the start of save's Def. That start
    /// shows which source column the file holds: EcPmDefs joined with '；', EePmDefs, WebDefs,
    /// EcAuthDef, synonyms with an empty antonym list as null, inflections, the note's Mm, or the
    /// parsed examples. Only the inflection file holds two words.
    /// </summary>
    [Theory]
    [InlineData("BuildEngCmnDbFile", "er_eng_cmn.db3", 1, "v.\t保存；节省")]
    [InlineData("BuildEngEngDbFile", "er_eng_eng.db3", 1, "v.\tkeep safe")]
    [InlineData("BuildEngCmnSeDbFile", "er_eng_cmn_se.db3", 1, "[{\"Def\":\"保存\"}]")]
    [InlineData("BuildEngCmnAuthDbFile", "er_eng_cmn_auth.db3", 1, "{\"PosVerboseDefs\":[{\"Pos\":\"v.\"")]
    [InlineData("BuildEngRelativeDbFile", "er_eng_relative.db3", 1, "{\"Synonyms\":[{\"Pos\":\"v.\",\"Words\":[\"rescue\"]}],\"Antonyms\":null")]
    [InlineData("BuildEngInflectionDbFile", "er_eng_inflection.db3", 2, "[{\"Type\":\"Past tense：\",\"Headword\":\"saved\"}")]
    [InlineData("BuildEngCmnMmDbFile", "er_eng_cmn_mm.db3", 1, "sa(安全)\n+ve")]
    [InlineData("BuildEngCmnExampleDbFile", "er_eng_cmn_example.db3", 1, "[{\"Iid\":null,\"Id\":null,\"Text\":\"Save your work.\"")]
    public void A_dist_db_file_holds_one_definition_kind_of_the_words_that_have_it(string action, string file, int count, string saveDef)
    {
        Source();

        foreach (var controller in new[] { "ErDict", "DistDict" })
        {
            // The controller name prefixes the file name, so the ErDict and DistDict outputs sit
            // side by side.
            string db = Path.Combine(Lex, controller + file);
            Run(controller, action, "--outputFilePath", db);

            var rows = Rows(db, "SELECT Key, Def FROM Entries");
            Assert.Equal(count, rows.Count);
            Assert.StartsWith("save|" + saveDef, rows[0]);
        }

        // With the working dir unset and no --outputFilePath, DistDict reports it and still exits
        // with 0.
        Environment.SetEnvironmentVariable("ErData_local_working_dir", null);
        Assert.Contains("workingLexiconDir not set.", Run("DistDict", action));
    }

    [Fact]
    public void BuildAllFromSourceDbFile_builds_every_dist_db_file()
    {
        // The source db is copied into mid as EnZhMid.db3.
        File.Copy(Source(), Path.Combine(Mid, "EnZhMid.db3"));

        Run("ErDict", "BuildAllFromSourceDbFile");
        // ErDict's batch writes 9 er_eng_* files. DistDict's batch adds 8 more, making 17, and
        // writes EnZhCcDict with one key per source row.
        Assert.Equal(9, Directory.GetFiles(Lex, "er_eng_*.db3").Length);
        Run("DistDict", "BuildAllFromSourceDbFile");

        Assert.Equal(17, Directory.GetFiles(Lex, "er_eng_*.db3").Length);
        Assert.Equal(5, Rows(Path.Combine(Working, "EnZhCcDict.db3"), "SELECT Key FROM Entries").Count);
    }

    /// <summary>
    /// Sentences 1 to 3 by rowid, plus lemma links with an order. save lists ids 1, 9 and 2 by Ord,
    /// and id 9 has no sentence. Sentence 2 is linked to save, saving and hello.
    /// </summary>
    const string BingExses = """
        CREATE TABLE Exses (Text NOT NULL DEFAULT '', Trans, Trans1, Src, id);
        CREATE TABLE LemmaExs (Lemma NOT NULL DEFAULT '', ExsId INTEGER, Ord INTEGER);
        INSERT INTO Exses(rowid, Text, Trans, Src, id) VALUES (1, 'Save it.', '保存。', 'bing', 'e1'), (2, 'She saved.', '她存了。', 'bing', 'e2'),
         (3, 'Hello!', '你好！', 'bing', 'e3');
        INSERT INTO LemmaExs VALUES ('save', 2, 3), ('save', 1, 1), ('save', 9, 2), ('saving', 2, 1), ('hello', 3, 1), ('hello', 2, 2);
        """;

    [Fact]
    public void BuildEnZhWebExsDb_copies_the_first_found_sentences_of_each_frequent_enough_word()
    {
        string source = Source();
        Sql(Path.Combine(Mid, "BingWebExs.db3"), BingExses);

        foreach (var controller in new[] { "ErDict", "DistDict" })
        {
            string web = Path.Combine(Working, controller + ".db3");
            // Options: the source db, the output db, a rank limit of 15 and at most 2 sentences
            // per word.
            string output = Run(controller, "BuildEnZhWebExsDb", "--engCmgSourceFile", source, "--outFile", web,
                "--maxFreqRank", "15", "--maxExsesPerItem", "2");

            // Id 9 is reported as missing. Sentence 2 is the one shared, by save and hello.
            Assert.Contains("Exs(9) not found", output);
            Assert.Contains("1 sentences shared in two or more words", output);
            // Ids follow Ord (1 then 2, with 9 dropped), and saving is not listed. The first
            // column matches the word's row position in the source: save is 1 and hello is 5.
            Assert.Equal(["1|save|[1,2]", "5|hello|[3,2]"], Rows(web, "SELECT * FROM LemmaExses"));
            Assert.Equal(["1|e1|Save it.|保存。|bing", "2|e2|She saved.|她存了。|bing", "3|e3|Hello!|你好！|bing"],
                Rows(web, "SELECT * FROM Exses"));
        }
    }

    [Fact]
    public void BuildEnZhAuthExsDb_copies_all_sentences_and_each_lemma_s_found_ones()
    {
        Sql(Path.Combine(Mid, "BingAuthExs.db3"), BingExses);

        foreach (var controller in new[] { "ErDict", "DistDict" })
        {
            string auth = Path.Combine(Working, controller + ".db3");
            Run(controller, "BuildEnZhAuthExsDb", "--outFile", auth);

            // No rank filter applies here, so saving keeps [2]. Ids still follow Ord, and the
            // lemmas come out in alphabetical order.
            Assert.Equal(["hello|[3,2]", "save|[1,2]", "saving|[2]"], Rows(auth, "SELECT Lemma, ExsIds FROM LemmaExses"));
            Assert.Equal(3, Rows(auth, "SELECT * FROM Exses").Count);
        }
    }

    [Fact]
    public void BuildKbook_writes_the_kitems_as_a_text_lexicon()
    {
        Sql(Path.Combine(Mid, "ErDict.db3"), Kitems);

        foreach (var controller in new[] { "ErDict", "DistDict" })
        {
            string lexicon = Path.Combine(Working, controller + ".lex");
            Run(controller, "BuildKbook", "ErDict.db3", lexicon, "--discardNote");

            var lines = File.ReadAllLines(lexicon);
            // Three kitems give four lines, with including's line second as JSON whose Contents
            // start with its id.
            Assert.Equal(4, lines.Length);
            Assert.StartsWith("{\"Key\":\"including\",\"Contents\":[\"4f900eb57e021e5b51009ef1\"", lines[1]);
        }
    }

    [Fact]
    public void ExtractRootWords_merges_the_root_words_of_the_language_s_dictionaries()
    {
        // Small Hunspell dictionaries. The .aff sets UTF-8 and an S suffix, and each .dic starts
        // with its word count, followed by words with optional /flags.
        string dicts = Path.Combine(Root, "resources", "3rdparty", "wooorm_dictionaries", "dictionaries");
        foreach (var (lang, dic) in new[] { ("en", "3\nsave/S\ninclude\nword/S\n"), ("en-GB", "2\ncolour\nsave\n"), ("fr", "1\nmot\n") })
        {
            Directory.CreateDirectory(Path.Combine(dicts, lang));
            File.WriteAllText(Path.Combine(dicts, lang, "index.aff"), "SET UTF-8\nSFX S Y 1\nSFX S 0 s .\n");
            File.WriteAllText(Path.Combine(dicts, lang, "index.dic"), dic);
        }

        Run("DistDict", "ExtractRootWords");

        // Both English dictionaries are merged, sorted and de-duplicated, with flags removed and
        // no suffix expanded (no 'saves'). The fr dictionary is ignored.
        Assert.Equal(["colour", "include", "save", "word"], File.ReadAllLines(Path.Combine(Working, "cc_dict_en.txt")));
    }

    /// <summary>
    /// Five entries. savings refers to save by RefId and has ratio 0. new york has a capitalized
    /// Hw, rock’n’roll uses curly apostrophes, and 3d starts with a digit. Definitions sit in
    /// ccDefs, TlWnDefs or SlWnDefs.
    /// </summary>
    const string EnZhMid = """
        CREATE TABLE Entries (id, Lw, Hw, RefId, Ph, AltPh, ratio, ccDefs, Mm, Exses, Ifls, Synonyms, Antonyms, Collocates,
         Simulars, SlDefs, TlDefs, TlWebDefs, TlAuthDefs, SlWnDefs, TlWnDefs);
        INSERT INTO Entries(id, Lw, Hw, RefId, Ph, ratio, ccDefs, TlWnDefs, SlWnDefs) VALUES
         ('a1', 'save', NULL, NULL, 'seɪv', 200, '[{"pos":"v.","def":"保存"}]', NULL, NULL),
         ('a2', 'savings', NULL, 'a1', NULL, 0, NULL, '[{"Pos":"n","Defs":["储蓄"]}]', NULL),
         ('a3', 'new york', 'New York', NULL, NULL, 1, NULL, NULL, '[{"Pos":"n","Defs":["NYC"]}]'),
         ('a4', 'rock’n’roll', NULL, NULL, NULL, 1, NULL, NULL, NULL), ('a5', '3d', NULL, NULL, NULL, 1, NULL, NULL, NULL);
        """;

    [Fact]
    public void GenWordList_splits_the_words_into_valid_and_invalid_lists()
    {
        Sql(Path.Combine(Mid, "EnZhMid.db3"), EnZhMid);

        Run("DistDict", "GenWordList");

        // Valid words are sorted, with curly apostrophes turned into ASCII ones. The invalid list
        // holds 3d and New York, the latter under its Hw.
        Assert.Equal(["rock'n'roll", "save", "savings"], File.ReadAllLines(Path.Combine(Working, "cc_dict_en.txt")));
        Assert.Equal(["3d", "New York"], File.ReadAllLines(Path.Combine(Working, "cc_dict_en-invalid.txt")));
    }

    [Fact]
    public void BuildEnZhCcDict_ranks_a_word_by_the_frequency_of_its_reference_word()
    {
        Sql(Path.Combine(Mid, "EnZhMid.db3"), EnZhMid);

        // rock’n’roll and 3d have no definition in any column.
        Assert.Contains("2 items without definition", Run("DistDict", "BuildEnZhCcDict"));

        // savings shares save's rank 13 through RefId despite its own ratio of 0. Def comes from
        // whichever of ccDefs, TlWnDefs or SlWnDefs is set, and Title is the Hw.
        Assert.Equal(["save||seɪv|13|v.\t保存", "savings|||13|n\t储蓄", "new york|New York||20|n\tNYC"],
            Rows(Path.Combine(Working, "EnZhCcDict.db3"), "SELECT Key, Title, PhoneticA, FreqRank, Def FROM Entries"));
    }
}
