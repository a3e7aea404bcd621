/*
 * Tests the WordNet actions and the synset and index line parsers over a tiny dictionary written
 * by Dict. WriteDictFile fills {n} placeholders with the byte offset of line n, so pointers and
 * index lines can refer to lines by position. FindSenseIndex, FindWord and BuildDb read that
 * folder. The Parse and Create tests feed single lines straight to WnSynset and WnSenseIndex.
 */
using IxvoNo.Internal.Sqlite;
using IxvoNo.WordNet;

namespace IxvoNo.Cli.Tests;

public class WordNetTests
{
    /// <summary>Writes the lines, each ending in two spaces; <c>{n}</c> stands for the 8-digit byte offset of line n.</summary>
    static void WriteDictFile(string dir, string name, params string[] lines)
    {
        var offsets = lines.Select(_ => (object)"00000000").ToArray();
        for (int i = 1; i < lines.Length; i++)
        {
            // Each offset is the previous offset plus the previous formatted line's length plus 3,
            // which covers the two added spaces and a one-character line break. Forward references
            // still format as eight zeros here, which is the same width, so lengths stay right.
            // Example: the 11-character licence line puts animal at 14.
            offsets[i] = $"{int.Parse((string)offsets[i - 1]) + string.Format(lines[i - 1], offsets).Length + 3:D8}";
        }

        File.WriteAllLines(Path.Combine(dir, name), lines.Select(l => string.Format(l, offsets) + "  "));
    }

    /// <summary>A dict whose noun lines follow a licence line; the other data files start at offset 0.</summary>
    static string Dict()
    {
        string dir = Cli.TempDir();
        // The licence line moves animal to 14 and dog to 110, the offsets the index files name.
        // animal points to dog with ~ and to run in data.verb with +.
        WriteDictFile(dir, "data.noun", "  1 licence",
            "{1} 03 n 02 animal 0 beast 0 002 ~ {2} n 0000 + 00000000 v 0201 | a living organism",
            "{2} 05 n 02 dog 0 domestic_dog 0 001 @ {1} n 0000 | a member of the genus Canis");
        WriteDictFile(dir, "data.verb", "{0} 38 v 01 run 0 000 02 + 01 00 + 02 01 | move fast");
        // fast and speedy point to each other with &. speedy is an s line, and FindWord expects it
        // at offset 65.
        WriteDictFile(dir, "data.adj",
            "{0} 00 a 01 fast 0 001 & {1} s 0000 | acting quickly",
            "{1} 00 s 01 speedy(p) 0 001 & {0} a 0000 | characterized by speed");
        // Empty adverb files are still written, so each of the four parts of speech has both a
        // data file and an index file.
        File.WriteAllText(Path.Combine(dir, "data.adv"), "");
        WriteDictFile(dir, "index.noun", "animal n 1 2 ~ + 1 0 00000014", "dog n 1 1 @ 1 0 00000110");
        WriteDictFile(dir, "index.verb", "run v 1 0 1 0 00000000");
        WriteDictFile(dir, "index.adj", "fast a 1 1 & 1 0 00000000");
        File.WriteAllText(Path.Combine(dir, "index.adv"), "");
        // Two sense-index lines point dog at offset 110 and run at offset 0.
        File.WriteAllLines(Path.Combine(dir, "index.sense"), ["dog%1:05:00:: 00000110 1 0", "run%2:38:00:: 00000000 1 0"]);
        return dir;
    }

    [Fact]
    public void FindSenseIndex_prints_the_index_entry_as_json_per_pos()
    {
        // The word is given as Dog while the index holds dog. The lookup is expected to match
        // anyway.
        var (exitCode, output) = Cli.Run("WordNet", "FindSenseIndex", "--word", "Dog", "--pos", "noun", "--wordNet3Dir", Dict());

        Assert.Equal(0, exitCode);
        Assert.StartsWith("NOUN", output);
        Assert.Contains("\"Label\": \"Hypernym\"", output);
        Assert.Contains("\"SynsetOffsets\": [\n    110\n  ]", output.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void FindWord_prints_synsets_with_gloss_and_pointer_targets_and_nothing_for_an_unknown_word()
    {
        string dict = Dict();
        // An empty POS argument is accepted. Only NOUN is printed because only data.noun holds
        // animal.
        var (exitCode, output) = Cli.Run("WordNet", "FindWord", "animal", "", dict);

        Assert.Equal(0, exitCode);
        // Underscores in lemmas print as spaces. Each pointer prints under its label, as the
        // target offset, the symbol and the target's words.
        Assert.Equal(string.Join("\n", "NOUN", "N 01) animal, beast", "a living organism",
            "\t=> Hyponym", "\t00000110 ~ dog, domestic dog",
            "\t=> Derivationally related form", "\t00000000 + run", ""), output.ReplaceLineEndings("\n"));
        Assert.Contains("\t00000065 & speedy", Cli.Run("WordNet", "FindWord", "fast", "a", dict).Output);
        // An unknown word prints nothing, not even a heading.
        Assert.Equal("", Cli.Run("WordNet", "FindWord", "cat", "", dict).Output);
    }

    [Fact]
    public void BuildDb_writes_the_three_tables_and_prints_their_line_counts()
    {
        string db = Path.Combine(Cli.TempDir(), "wn.db3");
        var (exitCode, output) = Cli.Run("WordNet", "BuildDb", Dict(), db);

        Assert.Equal(0, exitCode);
        Assert.Contains("2 Sense Index items saved.", output);
        // The licence line is not saved. Two noun lines, one verb line and two adjective lines
        // give five data rows.
        Assert.Contains("4 WnDb index items saved.", output);
        Assert.Contains("5 WnDb data items saved.", output);
        using var conn = SqliteHelper.Open(db, true);
        Assert.Equal("02 + 01 00 + 02 01", conn.QueryScalar<string>("SELECT Frames FROM WnDbData WHERE SynsetType = 'v'"));
        // Stored pointers drop the count field and write offsets as plain numbers, so 001 &
        // 00000000 a 0000 becomes & 0 a 0000.
        Assert.Equal("& 0 a 0000", conn.QueryScalar<string>("SELECT Ptrs FROM WnDbData WHERE SynsetType = 's'"));
    }

    [Fact]
    public void Parse_reads_words_pointers_and_frames_of_a_verb_line()
    {
        // Each lemma is followed by the number read as UniqueId. The pointer field 0102 splits
        // into source 1 and dest 2, and each + pair gives a frame number and a word number.
        var synset = WnSynset.Parse("00000012 38 v 02 run 0 go_fast 1 001 + 00000097 n 0102 02 + 01 00 + 08 02 | move fast  ");

        Assert.Equal((12, 38, AdjSynSetType.None, "v", "move fast"),
            (synset.Hereiam, synset.Fnum, synset.AdjSynSetType, synset.PartOfSpeech.Symbol, synset.Definition));
        Assert.Equal(["run:0", "go_fast:1"], synset.Words.Select(w => $"{w.Word}:{w.UniqueId}"));
        var pointer = Assert.Single(synset.Pointers);
        Assert.Equal(("+", 97, "n", 1, 2),
            (pointer.PointerType.Symbol, pointer.TargetOffset, pointer.PartOfSpeech.Symbol, pointer.Source, pointer.Dest));
        Assert.Equal(["1:0", "8:2"], synset.Frames.Select(f => $"{f.Frame.FrameNum}:{f.To}"));
    }

    /// <summary>
    /// s and a lines both report POS a. A parenthesised marker after a lemma is cut off, and the
    /// type tells a satellite from a head.
    /// </summary>
    [Theory]
    [InlineData("00000033 00 s 02 speedy(p) 0 galore(ip) a 000 | fast", AdjSynSetType.Satellite, "galore")]
    [InlineData("00000033 00 a 01 big(a) 0 000 | large", AdjSynSetType.Head, "big")]
    public void Parse_drops_adjective_markers_and_tells_satellites_from_heads(string line, AdjSynSetType type, string lastWord)
    {
        var synset = WnSynset.Parse(line);

        Assert.Equal((type, "a", lastWord), (synset.AdjSynSetType, synset.PartOfSpeech.Symbol, synset.Words[^1].Word));
        Assert.Empty(synset.Frames);
    }

    [Fact]
    public void Create_reads_an_index_line_with_pointers_and_trailing_spaces()
    {
        // Fields after the POS: the 2 and 3 are followed by three pointer symbols, then sense
        // count 2 and tagged count 1, then the offsets. The trailing spaces must not add an
        // offset, and a null line gives null.
        var index = WnSenseIndex.Create("dog n 2 3 @ ~ #m 2 1 02084071 10114209  ")!;

        Assert.Equal(("dog", "n", 2, 1), (index.Word, index.PartOfSpeech.Symbol, index.SenseCount, index.TaggedSenseCount));
        Assert.Equal(["@", "~", "#m"], index.PointerTypes.Select(p => p.Symbol));
        Assert.Equal([2084071, 10114209], index.SynsetOffsets);
        Assert.Null(WnSenseIndex.Create(null));
    }
}
