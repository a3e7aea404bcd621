using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html;
using AngleSharp.Xml.Dom;
using AngleSharp.Xml.Parser;

namespace IxvoNo.Ebook;

/// <summary>
/// An EPUB file: a zip holding META-INF/container.xml, the OPF package it names, the package's XHTML documents
/// and its table of contents, an EPUB 3 nav document or else an EPUB 2 NCX.
/// </summary>
public partial class Ebookfile
{
    public const string ContainerPath = "META-INF/container.xml";
    private const string OpsNamespace = "http://www.idpf.org/2007/ops";

    /// <summary>
    /// The start and end of each of these elements closes the current text segment. br and hr are
    /// included so they split text even though they hold none.
    /// </summary>
    private static readonly HashSet<string> BlockElements =
    [
        "address", "article", "aside", "blockquote", "br", "caption", "dd", "div", "dl", "dt", "figcaption", "figure",
        "footer", "h1", "h2", "h3", "h4", "h5", "h6", "header", "hr", "li", "main", "nav", "ol", "p", "pre",
        "section", "table", "td", "th", "tr", "ul",
    ];

    private readonly ZipArchive _zip;
    /// <summary>
    /// Entry names are matched case-sensitively, exactly as stored in the zip.
    /// </summary>
    private readonly Dictionary<string, byte[]> _entries = new(StringComparer.Ordinal);
    private TocContainer? _rootToc;

    public Ebookfile(ZipArchive zip)
    {
        _zip = zip;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>Reads the entries into memory, closes the file, then reads the package's table of contents.</summary>
    public async Task Unpack()
    {
        try
        {
            // Directory entries (names ending in '/') are skipped. Every file is held in memory,
            // and the archive is disposed even when a read fails, so it cannot be used after
            // Unpack.
            foreach (var entry in _zip.Entries.Where(e => !e.FullName.EndsWith('/')))
            {
                await using var stream = await entry.OpenAsync();
                var bytes = new MemoryStream();
                await stream.CopyToAsync(bytes);
                _entries[entry.FullName] = bytes.ToArray();
            }
        }
        finally
        {
            _zip.Dispose();
        }

        // Only the first rootfile is used.
        var rootfile = Elements(ParseXml(ContainerPath), "rootfile").FirstOrDefault()
            ?? throw new InvalidDataException($"{ContainerPath} names no rootfile");
        // A missing full-path gives "", which GetEntry rejects with InvalidDataException.
        var opfPath = rootfile.GetAttribute("full-path") ?? "";
        var opf = ParseXml(opfPath);
        var manifest = Elements(opf, "item").ToList();

        // An EPUB 3 nav document is preferred over an NCX. properties is a space-separated list,
        // hence the token match.
        var nav = manifest.FirstOrDefault(e => HasToken(e.GetAttribute("properties"), "nav"));
        if (nav is not null)
        {
            _rootToc = ReadNavToc(ResolvePath(opfPath, nav.GetAttribute("href"))!);
            return;
        }

        // The spine's toc attribute names the NCX item's id. Failing that, the first item with the
        // NCX media type is used.
        var ncxId = Elements(opf, "spine").FirstOrDefault()?.GetAttribute("toc");
        var ncx = manifest.FirstOrDefault(e => ncxId is not null && e.GetAttribute("id") == ncxId)
            ?? manifest.FirstOrDefault(e => e.GetAttribute("media-type") == "application/x-dtbncx+xml");
        // With neither a nav nor an NCX, the root stays null and every GetTocContainer call
        // returns null.
        if (ncx is not null)
        {
            _rootToc = ReadNcxToc(ResolvePath(opfPath, ncx.GetAttribute("href"))!);
        }
    }

    /// <summary>
    /// The table of contents level at <paramref name="tocPath"/>: "/" is the root, "/A/B" the entries of B under A
    /// (by title). Null when the ebook has no table of contents or no such entry.
    /// </summary>
    public TocContainer? GetTocContainer(string tocPath)
    {
        var container = _rootToc;
        // Empty segments are dropped, so "", "/" and "//" all mean the root. The first entry whose
        // title matches exactly is taken.
        foreach (var title in tocPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // The cast yields null when the matched item is not a TocContainer, and null then
            // carries through the remaining titles.
            container = container?.TocItems.FirstOrDefault(t => t.Title == title) as TocContainer;
        }

        return container;
    }

    /// <summary>
    /// The text of the entry's document, one segment per paragraph: the text between the starts and ends of
    /// block elements (p, div, h1, li, br, ...), whitespace collapsed, empty ones left out; script and style
    /// are skipped. None for an entry with no document.
    /// </summary>
    public async Task<IEnumerable<string>> GetTextSegmentsAsync(ITocItem toc)
    {
        var segments = new List<string>();
        if (toc.DocumentPath is null)
        {
            return segments;
        }

        // The document is parsed as XML, so it must be well-formed XHTML.
        var doc = await CreateParser().ParseDocumentAsync(new MemoryStream(GetEntry(toc.DocumentPath)), default);
        var text = new StringBuilder();
        if (Elements(doc, "body").FirstOrDefault() is { } body)
        {
            CollectSegments(body, text, segments);
            // This flushes text that follows the last block element.
            AddSegment(text, segments);
        }
        return segments;
    }

    private static void CollectSegments(INode node, StringBuilder text, List<string> segments)
    {
        foreach (var child in node.ChildNodes)
        {
            // Only text nodes add text; comments and other nodes are ignored.
            if (child is IText t)
            {
                text.Append(t.Data);
            }
            else if (child is IElement e && e.LocalName is not ("script" or "style"))
            {
                // Flushing before and after a block gives the block's text its own segment.
                // "<p>a<b>b</b></p>c" yields "ab" and "c".
                var block = BlockElements.Contains(e.LocalName);
                if (block)
                {
                    AddSegment(text, segments);
                }

                CollectSegments(e, text, segments);
                if (block)
                {
                    AddSegment(text, segments);
                }
            }
        }
    }

    private static void AddSegment(StringBuilder text, List<string> segments)
    {
        // "  a\n  b " becomes "a b". The buffer is cleared even when the segment is empty.
        var segment = WhitespaceRegex().Replace(text.ToString(), " ").Trim();
        if (segment.Length > 0)
        {
            segments.Add(segment);
        }

        text.Clear();
    }

    private TocContainer ReadNavToc(string navPath)
    {
        var doc = ParseXml(navPath);
        var navs = Elements(doc, "nav").ToList();
        // The nav whose epub:type includes "toc" is preferred; otherwise the first nav is used.
        var nav = navs.FirstOrDefault(e => HasToken(e.GetAttribute(OpsNamespace, "type"), "toc")) ?? navs.FirstOrDefault();
        // Only an ol that is a direct child of the nav is read.
        return new TocContainer(ReadNavItems(nav?.Children.FirstOrDefault(e => e.LocalName == "ol"), navPath));
    }

    /// <summary>The entries of a nav list: each li's a (or span, for a heading) and its nested ol.</summary>
    private static List<ITocItem> ReadNavItems(IElement? ol, string navPath)
    {
        var items = new List<ITocItem>();
        foreach (var li in ol?.Children.Where(e => e.LocalName == "li") ?? [])
        {
            // A span label has no href, so a heading entry has a null DocumentPath.
            var label = li.Children.FirstOrDefault(e => e.LocalName is "a" or "span");
            items.Add(new TocItem(
                WhitespaceRegex().Replace(label?.TextContent ?? "", " ").Trim(),
                ResolvePath(navPath, label?.GetAttribute("href")),
                ReadNavItems(li.Children.FirstOrDefault(e => e.LocalName == "ol"), navPath)));
        }

        return items;
    }

    private TocContainer ReadNcxToc(string ncxPath)
    {
        var navMap = Elements(ParseXml(ncxPath), "navMap").FirstOrDefault();
        return new TocContainer(ReadNavPoints(navMap, ncxPath));
    }

    private static List<ITocItem> ReadNavPoints(IElement? parent, string ncxPath)
    {
        var items = new List<ITocItem>();
        foreach (var point in parent?.Children.Where(e => e.LocalName == "navPoint") ?? [])
        {
            var title = Elements(point.Children.FirstOrDefault(e => e.LocalName == "navLabel"), "text").FirstOrDefault();
            var content = point.Children.FirstOrDefault(e => e.LocalName == "content");
            items.Add(new TocItem(
                WhitespaceRegex().Replace(title?.TextContent ?? "", " ").Trim(),
                ResolvePath(ncxPath, content?.GetAttribute("src")),
                ReadNavPoints(point, ncxPath)));
        }

        return items;
    }

    /// <summary>The entry path an href in the entry <paramref name="basePath"/> points to, without its #fragment.</summary>
    private static string? ResolvePath(string basePath, string? href)
    {
        if (string.IsNullOrEmpty(href))
        {
            return null;
        }

        // Each path segment is escaped under a placeholder host so that spaces and '%' in entry
        // names survive resolution. AbsolutePath drops the #fragment and query and resolves "..".
        // For "OEBPS/nav.xhtml" and "text/c1.xhtml#s1" the result is "OEBPS/text/c1.xhtml".
        var baseUri = new Uri("http://epub/" + string.Join('/', basePath.Split('/').Select(Uri.EscapeDataString)));
        return Uri.UnescapeDataString(new Uri(baseUri, href).AbsolutePath).TrimStart('/');
    }

    private static bool HasToken(string? tokens, string token) =>
        tokens?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(token) == true;

    private static IEnumerable<IElement> Elements(INode? root, string localName) =>
        root?.Descendants<IElement>().Where(e => e.LocalName == localName) ?? [];

    private byte[] GetEntry(string path) =>
        _entries.TryGetValue(path, out var bytes) ? bytes : throw new InvalidDataException($"'{path}' is not in the ebook");

    private IXmlDocument ParseXml(string path) => CreateParser().ParseDocument(new MemoryStream(GetEntry(path)));

    /// <summary>An XML parser that also knows the HTML named entities (&amp;nbsp; and the like) XHTML files use.</summary>
    private static XmlParser CreateParser() =>
        new(new XmlParserOptions(), BrowsingContext.New(Configuration.Default.With(HtmlEntityProvider.Resolver)));
}
