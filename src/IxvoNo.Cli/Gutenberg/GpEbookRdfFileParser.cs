/*
 * Turns the text of one Gutenberg RDF file into a PgEbookEntity, or returns null when there is no
 * ebook element or no numeric id. Parse stores the ebook element, the namespace table and the
 * current id in fields, and every helper reads those fields, so helpers work only after Parse has
 * set them and one instance must not parse two files at once. Queries are XPath paths made
 * relative to an element, using prefixes from the namespace table. Absent data comes back as null
 * rather than an empty list. GpEbookTableGpEbookEntityMapping converts the entity to and from rows
 * of the ebook table.
 */
using System.Xml;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Xml.Parser;
using AngleSharp.XPath;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli.Gutenberg;

public class GpEbookRdfFileParser
{
    /// <summary>
    /// These three fields are replaced on every Parse call; _currentIid is used only to tag
    /// warnings.
    /// </summary>
    private IElement? _ebookElement;
    private XmlNamespaceManager? _namespaceManager;
    private int _currentIid;

    public PgEbookEntity? Parse(string rdfFileContent)
    {
        var parser = new XmlParser();
        var doc = parser.ParseDocument(rdfFileContent);
        _namespaceManager = CreateNamespaceManager();
        _ebookElement = doc.DocumentElement
            .SelectSingleNode("/rdf:RDF/pgterms:ebook", _namespaceManager) as IElement;
        // A file with no pgterms:ebook under rdf:RDF yields null before any other field is read.
        if (_ebookElement == null) return null;

        if (!ParseIid(out var iid)) return null;
        _currentIid = iid;
        var titles = GetNodeTextList("dcterms:title");
        var title = titles?.FirstOrDefault();
        var altTitles = GetNodeTextList("dcterms:alternative");
        // Extra titles are put ahead of the declared alternatives; for example titles [A, B, C]
        // with alternative [D] give Title A and AltTitles [B, C, D].
        if (titles?.Count > 1)
        {
            altTitles ??= [];
            altTitles.InsertRange(0, titles.GetRange(1, titles.Count - 1));
        }
        var tableOfContents = GetNodeText("dcterms:tableOfContents");
        var authors = GetAuthors("dcterms:creator/pgterms:agent");
        var introAuthors = GetAuthors("marcrel:aui/pgterms:agent");
        var translators = GetAuthors("marcrel:trl/pgterms:agent");
        var editors = GetAuthors("marcrel:edt/pgterms:agent");
        var languages = GetNodeTextList("dcterms:language/rdf:Description/rdf:value");
        var locNo = GetNodeText("pgterms:marc010");
        var category = GetNodeText("dcterms:type/rdf:Description/rdf:value");
        var releaseDate = GetNodeText("dcterms:issued");
        var publisher = GetNodeText("dcterms:publisher");
        // Drops the value that names Gutenberg itself as publisher, leaving only outside
        // publishers.
        publisher = publisher == "Project Gutenberg" ? null : publisher;
        // A missing or non-numeric count leaves downloads at 0.
        int.TryParse(GetNodeText("pgterms:downloads"), out var downloads);
        var copyright = GetNodeText("dcterms:rights");
        // The common rights statement is stored as null, so only unusual rights text is kept.
        copyright = copyright == "Public domain in the USA." ? null : copyright;
        var notes = GetNodeTextList("dcterms:description");

        var bookshelves =
            GetNodeTextList("pgterms:bookshelf/rdf:Description/rdf:value");

        var subjects = GetSubjects("dcterms:subject/rdf:Description");

        return new PgEbookEntity
        {
            Iid = iid,
            Title = title,
            AltTitles = altTitles,
            TableOfContents = tableOfContents,
            Authors = authors,
            IntroAuthors = introAuthors,
            Translators = translators,
            Editors = editors,
            LoCNo = locNo,
            Category = category,
            Languages = languages,
            ReleaseDate = releaseDate,
            Publisher = publisher,
            Downloads = downloads,
            Copyright = copyright,
            Notes = notes,
            Bookshelves = bookshelves,
            Subjects = subjects
        };
    }

    private XmlNamespaceManager CreateNamespaceManager()
    {
        var namespaceManager = new XmlNamespaceManager(new NameTable());
        namespaceManager.AddNamespace("rdf",
            "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
        namespaceManager.AddNamespace("rdfs",
            "http://www.w3.org/2000/01/rdf-schema#");
        namespaceManager.AddNamespace("pgterms",
            "http://www.gutenberg.org/2009/pgterms/");
        namespaceManager.AddNamespace("dcterms", "http://purl.org/dc/terms/");
        namespaceManager.AddNamespace("marcrel",
            "http://id.loc.gov/vocabulary/relators/");
        namespaceManager.AddNamespace("cc", "http://web.resource.org/cc/");
        namespaceManager.AddNamespace("dcam", "http://purl.org/dc/dcam/");
        return namespaceManager;
    }

    /// <summary>
    /// Takes the digits after the last slash of rdf:about, so "ebooks/123" gives 123. An empty
    /// value, a value with no slash, or a non-numeric tail returns false, and iid stays 0.
    /// </summary>
    private bool ParseIid(out int iid)
    {
        iid = 0;
        var about = _ebookElement.GetAttribute("rdf:about");
        if (string.IsNullOrEmpty(about)) return false;
        var iidStartIndex = about.LastIndexOf("/",
            StringComparison.InvariantCulture);
        return iidStartIndex >= 0 &&
               int.TryParse(about.Substring(iidStartIndex + 1), out iid);
    }

    /// <summary>
    /// Each matched agent becomes one AuthorEntity with the name, aliases, dates and web page
    /// resources read relative to that agent. If there is no match, the method returns null rather
    /// than an empty list.
    /// </summary>
    private List<AuthorEntity>? GetAuthors(string xpath)
    {
        var nodes = GetNodes(_ebookElement!, xpath);
        if (nodes == null || nodes.Count == 0) return null;

        return nodes.Select(x =>
        {
            var elem = x as IElement;

            var name = GetNodeText(elem, "./pgterms:name");
            var aliases = GetNodeTextList(elem, "./pgterms:alias");
            var birthDate = GetNodeText(elem, "./pgterms:birthdate");
            var deathDate = GetNodeText(elem, "./pgterms:deathdate");
            var webPages =
                GetNodeAttributeTextList(elem, "./pgterms:webpage",
                    "rdf:resource");
            return new AuthorEntity
            {
                Name = name,
                Aliases = aliases,
                BirthDate = birthDate,
                DeathDate = deathDate,
                WebPages = webPages
            };
        }).ToList();
    }

    private List<(string Name, string MemberOf)>? GetSubjects(string xpath)
    {
        var nodes = GetNodes(_ebookElement!, xpath);
        if (nodes == null || nodes.Count == 0)
            return null;

        // Descriptions with no rdf:value text are skipped, so every returned Name is non-null.
        return nodes.Where(x =>
            (x as IElement)?.QuerySelector("rdf|value")?.TextContent != null)
            .Select(x =>
        {
            var elem = x as IElement;

            var title = elem?.QuerySelector("rdf|value")
                ?.TextContent;
            // MemberOf may remain null when a description has no dcam:memberOf; the two known
            // scheme URIs are shortened to LCC and LCSH, and any other value is kept as is.
            var member = elem!.QuerySelector("dcam|memberOf")
                ?.GetAttribute("rdf:resource");
            if (member == "http://purl.org/dc/terms/LCC")
                member = "LCC";
            else if (member == "http://purl.org/dc/terms/LCSH")
                member = "LCSH";

            return (title!, member!);
        }).ToList();
    }

    private string? GetNodeText(string xpath)
        => GetNodeText(_ebookElement!, xpath);

    /// <summary>
    /// Returns the first match, or null when there is none. More than one match prints a warning
    /// with the ebook id and still returns the first.
    /// </summary>
    private string? GetNodeText(IElement elem, string xpath)
    {
        var nodes = elem.SelectNodes("./" + xpath, _namespaceManager);
        if (nodes.Count > 1)
            PrintMultipleNodesFoundWarning(xpath, nodes.Count, elem.NodeName);
        return nodes.FirstOrDefault()?.TextContent;
    }

    private List<string>? GetNodeTextList(string xpath)
        => GetNodeTextList(_ebookElement!, xpath);

    /// <summary>
    /// Nodes without text contribute "" so positions in the list are kept; no match gives null.
    /// </summary>
    private List<string>? GetNodeTextList(IElement elem, string xpath)
    {
        var nodes = GetNodes(elem, xpath);
        if (nodes == null || nodes.Count == 0) return null;
        return nodes.Select(x => x.TextContent ?? "").ToList();
    }

    private List<string>? GetNodeAttributeTextList(IElement elem,
        string xpath, string attr)
    {
        var nodes = GetNodes(elem, xpath);
        if (nodes == null || nodes.Count == 0) return null;
        // A node that lacks the attribute, or is not an element, contributes "".
        return nodes.Select(x => (x as IElement)?.GetAttribute(attr) ?? "")
            .ToList();
    }

    /// <summary>
    /// Prefixing "./" makes every path relative to the given element rather than the document root.
    /// </summary>
    private List<INode> GetNodes(IElement element, string xpath)
        => element.SelectNodes("./" + xpath, _namespaceManager);

    private void PrintMultipleNodesFoundWarning(string xpath, int nodeCount,
        string nodeName)
    {
        ConEx.Warn(
            $"{nodeCount} nodes of path '{xpath}' found in {nodeName}. (ebooks/{_currentIid})");
    }
}

public class GpEbookTableGpEbookEntityMapping
{
    /// <summary>
    /// Column order here matches the ordinals read in MapFromReader. An Iid of 0 is written as
    /// null. A single language is kept only in the Language column, and Languages gets JSON only
    /// when there are two or more.
    /// </summary>
    public (string Name, object? Value)[] GetValues(PgEbookEntity entity)
        => new (string, object?)[]
        {
            (EbookTable.IidCol, entity.Iid == 0 ? null : entity.Iid),
            (EbookTable.TitleCol, entity.Title),
            (EbookTable.AltTitlesCol, Internal.JsonUtils.Serialize(entity.AltTitles)),
            (EbookTable.LanguageCol, entity.Language),
            (EbookTable.LanguagesCol,
                entity.Languages?.Count <= 1 ? null : Internal.JsonUtils.Serialize(entity.Languages)),
            (EbookTable.TableOfContentsCol, entity.TableOfContents),
            (EbookTable.LoCNoCol, entity.LoCNo),
            (EbookTable.CategoryCol, entity.Category),
            (EbookTable.PublisherCol, entity.Publisher),
            (EbookTable.ReleaseDateCol, entity.ReleaseDate),
            (EbookTable.DownloadsCol, entity.Downloads),
            (EbookTable.CopyrightCol, entity.Copyright),
            (EbookTable.NotesCol, Internal.JsonUtils.Serialize(entity.Notes))
        };

    /// <summary>
    /// Reads by ordinal in the order GetValues lists the columns, so the query must return them in
    /// that order. Authors, subjects and bookshelves are not restored.
    /// </summary>
    public static PgEbookEntity MapFromReader(
        Microsoft.Data.Sqlite.SqliteDataReader r)
    {
        var entity = new PgEbookEntity()
        {
            Iid = r.GetInt32(0),
            Title = r.IsDBNull(1) ? null : r.GetString(1),
            AltTitles = Internal.JsonUtils.Deserialize<List<string>>(
                r.IsDBNull(2) ? null : r.GetString(2)),

            Category = r.IsDBNull(7) ? null : r.GetString(7),
            TableOfContents = r.IsDBNull(5) ? null : r.GetString(5),
            LoCNo = r.IsDBNull(6) ? null : r.GetString(6),
            Publisher = r.IsDBNull(8) ? null : r.GetString(8),
            ReleaseDate = r.IsDBNull(9) ? null : r.GetString(9),
            Downloads = r.IsDBNull(10) ? 0 : r.GetInt32(10),
            Copyright = r.IsDBNull(11) ? null : r.GetString(11),
            Notes = Internal.JsonUtils.Deserialize<List<string>>(
                r.IsDBNull(12) ? null : r.GetString(12))
        };
        var lang = r.IsDBNull(3) ? null : r.GetString(3);
        var langs =
            Internal.JsonUtils.Deserialize<List<string>>(r.IsDBNull(4)
                ? null
                : r.GetString(4));
        // Prefers the JSON list; otherwise wraps the single Language value, so ["en"] saved as
        // Language "en" reads back as ["en"].
        entity.Languages = langs ?? (lang == null ? null : [lang]);
        return entity;
    }
}
