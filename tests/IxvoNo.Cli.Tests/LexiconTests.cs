/*
 * Drives the Lexicon command actions end to end through Cli.Run, using small sources written to a
 * fresh temporary folder, and then reads the results back. A text lexicon is one JSON document per
 * line: the first line is the header and each later line is an entry found by its Key property.
 * The kbook tests share one path. KbookDb writes the kitems text and runs CreateKbookDb, and the
 * database it returns then feeds BuildKbook, ExportKbook, both notes builders and
 * BuildKvSqliteLexicon.
 */
using System.Text.Json;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Lexicon.Parser;

namespace IxvoNo.Cli.Tests;

public class LexiconTests
{
    /// <summary>
    /// Holds two comment lines, a blank line, five dictionary lines and one line without the
    /// bracket-and-slash layout. The traditional form 乾 appears twice, and the simplified form 干 is
    /// shared by 乾 and 幹. The tests expect the comment lines to become the header, the repeated key
    /// to merge and the odd line to be reported and skipped.
    /// </summary>
    const string Cedict = "# CC-CEDICT\n# Version: 1.0\n\n中國 中国 [Zhong1 guo2] /China/\n狗 狗 [gou3] /dog/\n"
        + "乾 干 [gan1] /dry/\n乾 干 [qian2] /surname Qian/\n幹 干 [gan4] /to do/\nnot-a-line\n";

    /// <summary>
    /// Holds two note blocks told apart by div id. The mnemonics builder keeps the text after
    /// 【记】&lt;br&gt;, and the examples builder keeps the sentence pair with the &lt;br&gt; turned
    /// into a newline.
    /// </summary>
    const string Notes = "<div id=\"notes_mmethod\"><p>【记】<br>a+band→放弃</p></div>"
        + "<div id=\"notes_samples\"><p>【例】</p>He abandoned the car.<br>他弃车而去。</div>";

    /// <summary>
    /// Each tab-separated row holds an id, five text columns and a note column. The second row ends
    /// with an empty note, so only abandon carries notes.
    /// </summary>
    static readonly string Kitems = $"1\tk1\tr1\tabandon\tə'bændən\tv. 放弃\t{Notes}\n2\tk2\tr1\tabase\tə'beɪs\tv. 贬低\t\n";

    /// <summary>The header and the entries of a text lexicon, entries by key.</summary>
    static (JsonElement Header, Dictionary<string, JsonElement> Entries) ReadLexicon(string path)
    {
        // Every line, the header included, must parse as a complete JSON document. ToDictionary
        // throws on a repeated Key, so duplicate entries fail here rather than in an assertion.
        var lines = File.ReadAllLines(path).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        return (lines[0], lines.Skip(1).ToDictionary(e => e.GetProperty("Key").GetString()!));
    }

    static string[] Strings(JsonElement entry, string name) =>
        entry.GetProperty(name).EnumerateArray().Select(e => e.GetString()!).ToArray();

    /// <summary>
    /// Converts the kitems text into ErDict.db3 under the given folder and returns its path. The
    /// exit code is not checked here, so a failed conversion shows up only in the caller's
    /// assertions.
    /// </summary>
    static string KbookDb(string dir)
    {
        File.WriteAllText(Path.Combine(dir, "kitems.tsv"), Kitems);
        string db = Path.Combine(dir, "ErDict.db3");
        Cli.Run("Lexicon", "CreateKbookDb", "--inputs", Path.Combine(dir, "kitems.tsv"), "--dbFilePath", db);
        return db;
    }

    [Fact]
    public void BuildCedict_writes_the_source_header_then_entries_sorted_by_key()
    {
        string dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "cedict.u8"), Cedict);
        string lexicon = Path.Combine(dir, "cedict.lex");

        var (exitCode, _) = Cli.Run("Lexicon", "BuildCedict", Path.Combine(dir, "cedict.u8"), lexicon);

        Assert.Equal(0, exitCode);
        var lines = File.ReadAllLines(lexicon);
        var header = JsonDocument.Parse(lines[0]).RootElement;
        // The header keeps the leading comment lines with their line breaks, but not the blank
        // line after them.
        Assert.Equal("# CC-CEDICT\n# Version: 1.0\n", header.GetProperty("SourceHeader").GetString());
        Assert.Equal("CEDICT", header.GetProperty("Name").GetString());
        var keys = lines.Skip(1).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("Key").GetString()).ToList();
        Assert.Equal(keys.Order(StringComparer.Ordinal), keys);
    }

    [Fact]
    public void Cedict_keys_traditional_links_simplified_merges_duplicates_and_skips_bad_lines()
    {
        string dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "cedict.u8"), Cedict);
        string lexicon = Path.Combine(dir, "cedict.lex");

        var output = Cli.Run("Lexicon", "BuildCedict", Path.Combine(dir, "cedict.u8"), lexicon).Output;

        var (_, entries) = ReadLexicon(lexicon);
        // Five valid lines give six keys. Each traditional form and each distinct simplified form
        // gets an entry, but 狗 is simplified to itself and so appears only once.
        Assert.Equal(["中国", "中國", "乾", "干", "幹", "狗"], entries.Keys.Order(StringComparer.Ordinal));
        // A traditional entry's contents are the headword pair, the bracketed reading and each
        // definition, one string each. The matching simplified entry holds only a link back.
        Assert.Equal(["中國 中国", "[Zhong1 guo2]", "China"], Strings(entries["中國"], "Contents"));
        Assert.Equal(["中國"], Strings(entries["中国"], "Links"));
        Assert.Empty(Strings(entries["中国"], "Contents"));
        Assert.Empty(Strings(entries["狗"], "Links"));
        // The two 乾 lines merge into one entry, with both readings appended in file order. 干 links
        // to each traditional form that simplifies to it.
        Assert.Equal(["乾 干", "[gan1]", "dry", "乾 干", "[qian2]", "surname Qian"], Strings(entries["乾"], "Contents"));
        Assert.Equal(["乾", "幹"], Strings(entries["干"], "Links"));
        Assert.Contains("parse line failed: 'not-a-line'", output);
    }

    [Theory]
    [InlineData(false, 6)]
    [InlineData(true, 5)]
    public void BuildKbook_keys_each_kitem_by_Q_with_its_columns_as_contents(bool discardNote, int contentCount)
    {
        string dir = Cli.TempDir();
        string lexicon = Path.Combine(dir, "kbook.lex");

        var (exitCode, _) = Cli.Run("Lexicon", "BuildKbook", KbookDb(dir), lexicon, "--discardNote", discardNote.ToString());

        Assert.Equal(0, exitCode);
        var (header, entries) = ReadLexicon(lexicon);
        Assert.True(header.GetProperty("DataSetInfos").TryGetProperty("default", out _));
        Assert.Equal(["abandon", "abase"], entries.Keys);
        var contents = Strings(entries["abandon"], "Contents");
        Assert.Equal(contentCount, contents.Length);
        Assert.Equal(["k1", "r1", "abandon", "ə'bændən", "v. 放弃"], contents[..5]);
        Assert.Empty(Strings(entries["abase"], "Links"));
    }

    [Fact]
    public void ExportKbook_writes_the_tsv_that_CreateKbookDb_reads_back()
    {
        string dir = Cli.TempDir();
        string tsv = Path.Combine(dir, "export.tsv");
        Cli.Run("Lexicon", "ExportKbook", KbookDb(dir), tsv);

        // The export must reproduce the source text exactly, including the empty note of abase and
        // the final newline.
        Assert.Equal(Kitems, File.ReadAllText(tsv));
        string db = Path.Combine(dir, "again.db3");
        // Here the input and the database are given by position, not through --inputs and
        // --dbFilePath.
        Assert.Equal(0, Cli.Run("Lexicon", "CreateKbookDb", tsv, db).ExitCode);
        using var conn = SqliteHelper.Open(db, read_only: true);
        Assert.Equal(Notes, conn.QueryScalar<string>("SELECT N FROM Kitems WHERE Iid = 1"));
        Assert.Equal(2, conn.QueryScalar<int>("SELECT COUNT(*) FROM Kitems"));
    }

    [Fact]
    public void A_missing_kitems_database_fails_the_export()
    {
        string dir = Cli.TempDir();

        Assert.Throws<LexiconSourceParserException>(() =>
            Cli.Run("Lexicon", "ExportKbook", Path.Combine(dir, "none.db3"), Path.Combine(dir, "x.tsv")));

        // The failed export must not leave a new database file at the missing path.
        Assert.False(File.Exists(Path.Combine(dir, "none.db3")));
    }

    [Theory]
    [InlineData("BuildMnemonicsLexicon", "Mnemonics", "a+band→放弃")]
    [InlineData("BuildExampleSentencesLexicon", "Examples", "He abandoned the car.\n他弃车而去。")]
    public void Notes_lexicons_keep_only_entries_with_their_block(string action, string name, string content)
    {
        string dir = Cli.TempDir();
        string lexicon = Path.Combine(dir, "notes.lex");

        // abase has an empty note, so it has no block and is left out of both lexicons.
        Cli.Run("Lexicon", action, KbookDb(dir), lexicon);

        var (header, entries) = ReadLexicon(lexicon);
        Assert.Equal(name, header.GetProperty("ShortName").GetString());
        Assert.Equal(["abandon"], entries.Keys);
        Assert.Equal([content], Strings(entries["abandon"], "Contents"));
    }

    [Fact]
    public void BuildKvSqliteLexicon_stores_contents_joined_by_lines_under_the_key()
    {
        string dir = Cli.TempDir();
        string lexicon = Path.Combine(dir, "kv.db3");

        // --discardNote is given without a value here. The stored value is the five columns after
        // the id, joined by \n.
        Cli.Run("Lexicon", "BuildKvSqliteLexicon", KbookDb(dir), lexicon, "--discardNote");

        using var conn = SqliteHelper.Open(lexicon, read_only: true);
        Assert.Equal("k2\nr1\nabase\nə'beɪs\nv. 贬低", conn.QueryScalar<string>("SELECT Value FROM Entries WHERE Key = 'abase'"));
    }
}
