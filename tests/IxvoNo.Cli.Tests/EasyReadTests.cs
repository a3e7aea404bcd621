/*
 * Builds small EPUB files in temp folders and checks three things: the output of the EasyRead
 * PosTag job, how an unpacked Ebookfile builds its table of contents from an EPUB 3 nav or else an
 * NCX, and how it splits a document into text segments. Xhtml and Opf wrap fragments in namespaced
 * documents. MakeEpub puts META-INF/container.xml first, naming OPS/book.opf, so manifest hrefs
 * are relative to OPS. Each test unpacks the book before asking for its TOC or segments.
 */
using System.IO.Compression;
using IxvoNo.Ebook;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoNo.Cli.Tests;

public class EasyReadTests
{
    /// <summary>
    /// The manifest item for the EPUB 3 nav document, marked by properties="nav".
    /// </summary>
    const string Nav = """<item id="n" href="Text/nav.xhtml" properties="nav"/>""";
    /// <summary>
    /// An NCX item whose id "t" is what &lt;spine toc="t"/&gt; refers to.
    /// </summary>
    const string Ncx = """<item id="t" href="toc.ncx"/>""";

    static string Xhtml(string body) =>
        $"""<html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><head><title/></head><body>{body}</body></html>""";

    static string Opf(string manifest, string spine = "<spine/>") =>
        $"""<package xmlns="http://www.idpf.org/2007/opf"><manifest>{manifest}</manifest>{spine}</package>""";

    /// <summary>An EPUB in a new folder: META-INF/container.xml naming OPS/book.opf, then the given entries.</summary>
    static string MakeEpub(params (string Path, string Text)[] entries)
    {
        var path = Path.Combine(Cli.TempDir(), "book.epub");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var container = """<container><rootfiles><rootfile full-path="OPS/book.opf"/></rootfiles></container>""";
        foreach (var (name, text) in entries.Prepend(("META-INF/container.xml", container)))
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }

        return path;
    }

    static async Task<Ebookfile> Unpack(string path)
    {
        // OpenEbookfile's result is nullable; these well-formed books are asserted non-null.
        var book = new EbookfileFactory(NullLoggerFactory.Instance, new Startup().Services).OpenEbookfile(path)!;
        await book.Unpack();
        return book;
    }

    /// <summary>
    /// Joins the trimmed, non-empty output lines with "|".
    /// </summary>
    static string Lines(string output) =>
        string.Join("|", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    [Fact]
    public void PosTag_prints_each_segment_tagged_from_the_list_or_the_open_error()
    {
        var epub = MakeEpub(
            ("OPS/book.opf", Opf(Nav)),
            ("OPS/Text/nav.xhtml", Xhtml("""<nav epub:type="toc"><ol><li><a href="c1.xhtml">One</a></li><li><a href="c2.xhtml">Two</a></li></ol></nav>""")),
            ("OPS/Text/c1.xhtml", Xhtml("<p>The cat sat.</p>")),
            ("OPS/Text/c2.xhtml", Xhtml("<h1>Dogs</h1><p>A dog ran 3 miles!</p>")));
        var models = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(epub)!, "models")).FullName;
        var tags = Path.Combine(models, "en-pos.tsv");
        // The tag list is lowercase word, tab, tag.
        File.WriteAllText(tags, "the\tDET\ncat\tNOUN\nsat\tVERB\na\tDET\ndog\tNOUN\nran\tVERB\n");

        var (exitCode, output) = Cli.Run("EasyRead", "PosTag", epub, models);

        Assert.Equal(0, exitCode);
        // One line per segment, in TOC order. Lookup ignores case ("The" is DET). Punctuation tags
        // as PUNCT and digits as NUM; words not in the list, such as "Dogs" and "miles", get X.
        Assert.Equal("The/DET cat/NOUN sat/VERB ./PUNCT|Dogs/X|A/DET dog/NOUN ran/VERB 3/NUM miles/X !/PUNCT", Lines(output));
        // A path that isn't an EPUB prints the open error instead of failing the run.
        Assert.Equal($"Open '{tags}' failed", Lines(Cli.Run("EasyRead", "PosTag", tags, models).Output));
    }

    [Theory]
    [InlineData(Nav, "Text/nav.xhtml", """
        <nav epub:type="landmarks"><ol><li><a href="c9.xhtml">Start</a></li></ol></nav>
        <nav epub:type="toc"><ol><li><span>Part  1</span><ol><li><a href="c%201.xhtml#s">One</a></li></ol></li>
        <li><a href="../Misc/c2.xhtml">Two</a></li></ol></nav>
        """)]
    [InlineData(Ncx, "toc.ncx", """
        <ncx><navMap><navPoint><navLabel><text>Part 1</text></navLabel>
        <navPoint><navLabel><text>One</text></navLabel><content src="Text/c%201.xhtml#s"/></navPoint></navPoint>
        <navPoint><navLabel><text>Two</text></navLabel><content src="Misc/c2.xhtml"/></navPoint></navMap></ncx>
        """)]
    public async Task The_toc_comes_from_the_nav_or_else_the_ncx_with_paths_resolved(string item, string tocPath, string toc)
    {
        var book = await Unpack(MakeEpub(
            ("OPS/book.opf", Opf(item, """<spine toc="t"/>""")),
            ($"OPS/{tocPath}", toc.StartsWith("<nav") ? Xhtml(toc) : toc)));

        // Renders each item as Title=DocumentPath with its children in brackets; a heading with no
        // link has an empty path.
        static string Render(TocContainer c) => string.Join(" ", c.TocItems.Select(t =>
            $"{t.Title}={t.DocumentPath}" + (((TocContainer)t).TocItems.Count > 0 ? $"[{Render((TocContainer)t)}]" : "")));

        // Containers are found by a path of titles under "/"; a title that isn't there gives null.
        Assert.Equal("Part 1=[One=OPS/Text/c 1.xhtml] Two=OPS/Misc/c2.xhtml", Render(book.GetTocContainer("/")!));
        Assert.Equal("One=OPS/Text/c 1.xhtml", Render(book.GetTocContainer("/Part 1")!));
        Assert.Null(book.GetTocContainer("/Part 2"));
    }

    [Fact]
    public async Task A_book_without_nav_or_ncx_has_no_toc()
    {
        // The manifest has neither a nav item nor an NCX.
        var book = await Unpack(MakeEpub(("OPS/book.opf", Opf("""<item id="c" href="c.xhtml"/>"""))));

        Assert.Null(book.GetTocContainer("/"));
    }

    [Theory]
    [InlineData("<h1>Title</h1><p>Some <b>bold</b>\n   text.</p>", "Title|Some bold text.")]
    [InlineData("<div>Before<p>inner</p>after<br/>line</div>tail", "Before|inner|after|line|tail")]
    [InlineData("<p>a&nbsp;&amp;&#160;b</p><script>x();</script><p> </p><ul><li>i1</li><li>i2</li></ul>", "a & b|i1|i2")]
    public async Task Text_segments_are_the_documents_block_texts_whitespace_collapsed(string body, string segments)
    {
        var book = await Unpack(MakeEpub(
            ("OPS/book.opf", Opf(Nav)),
            ("OPS/Text/nav.xhtml", Xhtml("""<nav epub:type="toc"><ol><li><a href="c.xhtml">C</a></li></ol></nav>""")),
            ("OPS/Text/c.xhtml", Xhtml(body))));

        Assert.Equal(segments, string.Join("|", await book.GetTextSegmentsAsync(book.GetTocContainer("/")!.TocItems[0])));
    }
}
