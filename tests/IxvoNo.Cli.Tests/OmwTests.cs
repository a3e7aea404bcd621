/*
 * Exercises the Open Multilingual Wordnet tools in two ways: through the Omw command actions, and
 * directly through the tab parser, the lexicon writer and the lexicon reader. TabDir lays out two
 * language folders of tab files, which the folder-level commands walk. Parse feeds a string to the
 * parser and runs it to completion, so its header builder, lemma entries and synset entries can be
 * inspected or passed to the writer. The lexicon test writes a file from those parsed collections,
 * then reopens it with and without preloading.
 */
using System.Text;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Omw;
using IxvoNo.WordNet;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoNo.Cli.Tests;

public class OmwTests
{
    /// <summary>
    /// The first row gives name, language code, a link and a licence. Each later row gives an
    /// offset with a POS letter, an attribute and either a value or a sub id and value. The last
    /// row has an s POS and an attribute with no language prefix, so its language comes from the
    /// header.
    /// </summary>
    const string Cmn = "# Chinese test wordnet\tcmn\thttp://example.org/\tCC BY 4.0\n"
        + "00000114-n\tcmn:lemma\t狗\n00000114-n\tcmn:def\t0\t犬科动物\n00000114-n\tcmn:exe\t1\t狗叫了一整夜\n"
        + "00000106-s\tlemma\t快速\n";

    /// <summary>
    /// speedy is filed under POS a. Lookup is expected to find it and print it as an adjective.
    /// </summary>
    const string Eng = "# Princeton WordNet\teng\thttp://wordnet.princeton.edu/\twordnet\n"
        + "00000114-n\teng:lemma\tdog\n00000106-a\teng:lemma\tspeedy\n02203362-v\teng:lemma\tsave\n";

    /// <summary>A folder holding cow/wn-data-cmn.tab and eng/wn-data-eng.tab.</summary>
    static string TabDir()
    {
        string dir = Cli.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "cow"));
        Directory.CreateDirectory(Path.Combine(dir, "eng"));
        File.WriteAllText(Path.Combine(dir, "cow", "wn-data-cmn.tab"), Cmn);
        File.WriteAllText(Path.Combine(dir, "eng", "wn-data-eng.tab"), Eng);
        return dir;
    }

    static OmwTabParser Parse(string tab)
    {
        // The second factory argument is null. ParseAsync is waited on synchronously, so callers
        // get a parser whose collections are complete.
        var parser = new OmwTabParserFactory().CreateParser(new MemoryStream(Encoding.UTF8.GetBytes(tab)), null);
        parser.ParseAsync(CancellationToken.None).GetAwaiter().GetResult();
        return parser;
    }

    [Fact]
    public void BuildLexicon_writes_the_omw_beside_the_current_folder_or_into_a_new_folder_and_Lookup_prints_its_senses()
    {
        string tab = Path.Combine(TabDir(), "eng", "wn-data-eng.tab");
        // BuildLexicon without an output path writes into the current folder. The test therefore
        // moves to a fresh folder and restores the old one in finally, even when an assertion
        // fails.
        string cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Cli.TempDir();
        try
        {
            Assert.Equal(0, Cli.Run("Omw", "BuildLexicon", tab).ExitCode);
            // The relative output path has folders that do not exist yet, and the build must still
            // succeed.
            Assert.Equal(0, Cli.Run("Omw", "BuildLexicon", tab, "dist/wns/eng/wn-data-eng.omw").ExitCode);

            var (exitCode, output) = Cli.Run("Omw", "Lookup", "speedy", "wn-data-eng.omw");
            Assert.Equal(0, exitCode);
            Assert.Contains("01: Lang Code: eng, POS: a, Synset Offset: 00000106", output);
            Assert.Contains("'cat' not found in OMW lexicon", Cli.Run("Omw", "Lookup", "cat", "dist/wns/eng/wn-data-eng.omw").Output);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
    }

    [Fact]
    public void BuildLexicons_keeps_the_folder_structure_and_honours_minFileSize_and_skipExists()
    {
        string input = TabDir(), output = Cli.TempDir();
        // The eng file is exactly this many bytes and the cmn file is larger. With this threshold
        // only cmn is built, so a file whose size equals minFileSize is skipped.
        int minFileSize = Encoding.UTF8.GetByteCount(Eng);

        Assert.Equal(0, Cli.Run("Omw", "BuildLexicons", input, output, "--minFileSize", $"{minFileSize}").ExitCode);
        Assert.True(File.Exists(Path.Combine(output, "cow", "wn-data-cmn.omw")));
        Assert.False(File.Exists(Path.Combine(output, "eng", "wn-data-eng.omw")));
        // On the second run the cmn lexicon already exists and is skipped. eng now has no size
        // limit, so it is built.
        Assert.Contains("1 done, 0 failed, 1 skipped", Cli.Run("Omw", "BuildLexicons", input, output, "--skipExists").Output);
    }

    [Fact]
    public void BuildDb_and_BuildDbs_write_lemmas_defs_and_examples()
    {
        string input = TabDir(), output = Cli.TempDir();

        // The noun row and the satellite row have different offsets, which makes two synsets. The
        // def and exe rows add one definition and one example to synset 114.
        Assert.Contains("2 synsets 2 lemmas 1 definitions 1 examples",
            Cli.Run("Omw", "BuildDb", Path.Combine(input, "cow", "wn-data-cmn.tab"), Path.Combine(output, "cmn.db3")).Output);
        using var conn = SqliteHelper.Open(Path.Combine(output, "cmn.db3"), true);
        // Lemmas rows read as the offset without leading zeros, the POS letter, the lemma and the
        // language code.
        Assert.Equal(["114 n 狗 cmn", "106 s 快速 cmn"], conn.Query("SELECT * FROM Lemmas", r => $"{r[0]} {r[1]} {r[2]} {r[3]}"));
        Assert.Equal("1 狗叫了一整夜", conn.Query("SELECT SubId, Example FROM Examples", r => $"{r[0]} {r[1]}").Single());

        // BuildDbs names each database after its tab file and writes it straight into the output
        // folder, without the language subfolders.
        Assert.Contains("2 done", Cli.Run("Omw", "BuildDbs", input, output).Output);
        Assert.True(File.Exists(Path.Combine(output, "wn-data-eng.db3")));
    }

    [Fact]
    public void Parser_reads_the_header_and_lemma_def_and_example_rows()
    {
        using var parser = Parse(Cmn);

        var header = parser.HeaderBuilder.Build();
        Assert.Equal(("Chinese test wordnet", "cmn", "CC BY 4.0"), (header.Name, header.LangCode, header.License));
        var noun = parser.SynsetEntries.First();
        // A synset key pairs the POS flag, as a byte, with the numeric offset, so 00000114-n
        // becomes (Noun, 114).
        Assert.Equal(((byte)PartOfSpeechFlag.Noun, 114), noun.Key);
        Assert.Equal(["cmn Lemma 0 狗", "cmn Defination 0 犬科动物", "cmn Example 1 狗叫了一整夜"],
            noun.Contents.Select(t => $"{t.LangCode} {t.Attribute} {t.SubId} {t.Content}"));
        // Lemma entries are grouped by lemma text. The satellite keeps the letter s instead of
        // being folded into a.
        var satellite = Assert.Single(parser.LemmaEntries["快速"]);
        Assert.Equal(("cmn", 's', 106), (satellite.LangCode, PartOfSpeechDef.ByteToChar(satellite.PosByte), satellite.SynsetOffset));
    }

    /// <summary>
    /// Each row fails to parse. The first lacks the -POS suffix, the second has a non-digit in its
    /// offset, and the third is a def row without its sub id.
    /// </summary>
    [Theory]
    [InlineData("00000114\tcmn:lemma\t狗")]
    [InlineData("0000011x-n\tcmn:lemma\t狗")]
    [InlineData("00000114-n\tcmn:def\t犬科动物")]
    public void Parser_rejects_a_malformed_row(string row) =>
        Assert.Throws<FormatException>(() => Parse(row));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Lexicon_finds_synset_items_by_offset_with_adjectives_and_satellites_alike(bool preload)
    {
        string path = Path.Combine(Cli.TempDir(), "cmn.omw");
        var fs = new FileStore(NullLogger<FileStore>.Instance);
        using (var parser = Parse(Cmn))
        {
            new OmwLexiconWriterFactory(fs, NullLogger<OmwLexiconWriter>.Instance)
                .CreateWriter(parser.HeaderBuilder, parser.LemmaEntries, parser.SynsetEntries).CreateLexiconFile(path);
        }

        // preload chooses how the reader opens the file, and both modes must give the same
        // answers.
        using var reader = new OmwLexiconFactory(fs, NullLogger<OmwLexiconReader>.Instance).OpenLexicon(path, preload);
        Assert.Equal(["Lemma 狗", "Defination 犬科动物", "Example 狗叫了一整夜"],
            reader.LookupSynsets(114, PartOfSpeechFlag.Noun).Select(t => $"{t.Attribute} {t.Content}"));
        Assert.Empty(reader.LookupSynsets(114, PartOfSpeechFlag.Verb));
        // Looking up offset 106 as an adjective also finds the row stored with the satellite
        // letter s.
        Assert.Equal("快速", reader.LookupSynsets(106, PartOfSpeechFlag.Adjective).Single().Content);
    }
}
