/*
 * Runs the Webster lexicon actions over source files that SourceDir writes into a temporary
 * folder, named by argument order. BuildWebster checks the exit code and skips the header line of
 * the built lexicon. It then indexes the remaining JSON entries by key and returns them with the
 * console output. The tests cover grouping paragraphs under headwords, linking variant headwords,
 * counting sources, moving quote authors, and turning entity, accent and Greek markup into
 * Unicode.
 */
using System.Text.Json;

namespace IxvoNo.Cli.Tests;

public class WebsterTests
{
    /// <summary>
    /// A header comment and a header paragraph come before the entries. The sense paragraph
    /// numbered 2. has no ent tag, so it is expected to join the Abacus entry before it.
    /// </summary>
    const string CideA = "<-- GCIDE header -->\n<p>Header paragraph</p>\n"
        + "<p><ent>Abacus</ent><br/\n<hw>Ab\"a*cus</hw>, <pos>n.</pos> <def>A counting table.</def> "
        + "<q>Used for reckoning.</q> <rj><qau>Anon.</qau></rj><br/\n[<source>1913 Webster</source>]</p>\n"
        + "<p><sn>2.</sn> <def>See <er>Counting frame</er>.</def><br/\n[<source>1913 Webster</source>]</p>\n";

    /// <summary>
    /// One paragraph names two headwords, so Book-worm becomes a link to Bookworm. Its source line
    /// names two sources, and each one is counted.
    /// </summary>
    const string CideB = "<p><ent>Bookworm</ent><br/\n<ent>Book-worm</ent><br/\n<def>A reader.</def><br/\n"
        + "[<source>1913 Webster</source> +<source>PJC</source>]</p>\n";

    static string SourceDir(params string[] files)
    {
        string dir = Cli.TempDir();
        for (int i = 0; i < files.Length; i++)
        {
            // Index 0 gives CIDE.A, index 1 gives CIDE.B, and so on.
            File.WriteAllText(Path.Combine(dir, "CIDE." + (char)('A' + i)), files[i]);
        }
        return dir;
    }

    static Dictionary<string, JsonElement> Entries(IEnumerable<JsonElement> entries) =>
        entries.ToDictionary(e => e.GetProperty("Key").GetString()!);

    static string[] Strings(JsonElement entry, string name) =>
        entry.GetProperty(name).EnumerateArray().Select(e => e.GetString()!).ToArray();

    static (string Output, Dictionary<string, JsonElement> Entries) BuildWebster(params string[] files)
    {
        string lexicon = Path.Combine(Cli.TempDir(), "webster.lex");
        var (exitCode, output) = Cli.Run("Lexicon", "BuildWebster", SourceDir(files), lexicon);
        Assert.Equal(0, exitCode);
        var lines = File.ReadAllLines(lexicon).Skip(1).Select(l => JsonDocument.Parse(l).RootElement);
        return (output, Entries(lines));
    }

    [Fact]
    public void BuildWebsterJsonFile_writes_the_raw_map_then_entries_with_authors_inside_quotes()
    {
        string outDir = Path.Combine(Cli.TempDir(), "out");

        // The added paragraph has a quote but no ent tag. It joins Abacus as the third content,
        // after the sense paragraph.
        Cli.Run("Lexicon", "BuildWebsterJsonFile", SourceDir(CideA + "<p><q>Counted.</q> <def>Kept.</def></p>\n"), outDir);

        var prelim = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "dictPrelim.json"))).RootElement;
        Assert.True(prelim.TryGetProperty("Abacus", out _));
        var entries = Entries(JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "dict.json"))).RootElement.EnumerateArray());
        Assert.Equal(["Abacus"], entries.Keys);
        var first = Strings(entries["Abacus"], "Contents")[0];
        // The author inside rj is moved into the quote before it, and the rj wrapper is dropped.
        Assert.Contains("<q>Used for reckoning. <qau>Anon.</qau></q>", first);
        Assert.DoesNotContain("rj", first);
        Assert.Contains("<def>Kept.", Strings(entries["Abacus"], "Contents")[2]);
    }

    [Fact]
    public void BuildWebster_groups_paragraphs_by_headword_links_variants_and_counts_sources()
    {
        var (output, entries) = BuildWebster(CideA, CideB);

        Assert.Equal(["Abacus", "Book-worm", "Bookworm"], entries.Keys.Order(StringComparer.Ordinal));
        var abacus = Strings(entries["Abacus"], "Contents");
        Assert.Equal(2, abacus.Length);
        // Source markers are stripped from contents while being counted. 1913 Webster appears
        // three times across both files.
        Assert.DoesNotContain("source", abacus[0]);
        Assert.EndsWith("<def>See <er>Counting frame</er>.</def>", abacus[1]);
        Assert.Equal(["Bookworm"], Strings(entries["Book-worm"], "Links"));
        // PJC is kept in the content as a dictsrc element.
        Assert.Contains("<dictsrc>PJC</dictsrc>", Strings(entries["Bookworm"], "Contents")[0]);
        // Counts print per lower-cased source name, followed by whitespace and the number.
        Assert.Matches(@"1913 webster:\s+3", output);
        Assert.Matches(@"pjc:\s+1", output);
    }

    /// <summary>
    /// Each case wraps the markup in a def under one headword. Entities become letters or base
    /// letters with combining marks, fractions become sup and sub markup, unknown entities become
    /// bracketed names, and grk text becomes Greek letters with accents.
    /// </summary>
    [Theory]
    [InlineData("Ab<ae/cist", "Abæcist")]
    [InlineData("Abb<eacute/", "Abbe\u0301")]
    [InlineData("<acr/`b<amac/", "a\u0306`ba\u0304")]
    [InlineData("f<oomac/d, b<oocr/k", "fo\u035Eod, bo\u035Dok")]
    [InlineData("<frac1x16/", "<frac><sup>1</sup>⁄<sub>16</sub></frac>")]
    [InlineData("<zork/", "[zork]")]
    [InlineData("<grk>'a`bax</grk>", "<grk>ἄβαξ</grk>")]
    [InlineData("<grk>\"o`dos, lo`gos</grk>", "<grk>ὅδος, λόγος</grk>")]
    public void Entities_accents_and_greek_become_unicode(string markup, string text)
    {
        var (_, entries) = BuildWebster($"<p><ent>Word</ent><br/\n<def>{markup}</def></p>\n");

        Assert.Contains(text, Strings(entries["Word"], "Contents")[0]);
    }
}
