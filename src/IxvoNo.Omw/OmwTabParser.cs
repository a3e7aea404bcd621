/*
 * Parses a tab-separated OMW wordnet file into per-synset entries and a lemma-to-synset index,
 * which callers read through the two entry properties once ParseAsync completes. ParseAsync
 * streams the lines: it sends a leading '#' line to ParseHeader, which fills HeaderBuilder, and
 * every other non-empty line to ParseRow. ParseRow reads the header's language code from
 * HeaderBuilder, so the header must be parsed first. The parser owns the stream and closes it on
 * Dispose.
 */
using IxvoNo.WordNet;

namespace IxvoNo.Omw;

public interface IOmwTabParserFactory
{
    OmwTabParser CreateParser(Stream stream, ILogger? log);
}

public class OmwTabParserFactory : IOmwTabParserFactory
{
    public OmwTabParser CreateParser(Stream stream, ILogger? log) => new(stream, log);
}

/// <summary>
/// Reads an OMW 1.x <c>wn-data-&lt;lang&gt;.tab</c> file: a <c>#</c> header line, then rows of
/// <c>offset-pos&lt;TAB&gt;[lang:]lemma&lt;TAB&gt;lemma</c> or <c>offset-pos&lt;TAB&gt;[lang:]def|exe&lt;TAB&gt;sub id&lt;TAB&gt;text</c>.
/// </summary>
public class OmwTabParser(Stream stream, ILogger? log) : IDisposable
{
    /// <summary>
    /// Keyed by (part-of-speech flag byte, offset), so "00001740-a" and "00001740-s" are separate
    /// entries; an entry is created by the first row naming it.
    /// </summary>
    readonly Dictionary<(byte, int), OmwSynsetEntry> _synsets = new();
    /// <summary>
    /// Keyed by lemma text as written, compared case-sensitively; a repeated lemma row adds a
    /// repeated item.
    /// </summary>
    readonly Dictionary<string, List<OmwLemmaContent>> _lemmas = new();

    public OmwLexiconHeader.Builder HeaderBuilder { get; } = new();

    /// <summary>Each lemma with the synsets it is in, after <see cref="ParseAsync"/>.</summary>
    public IReadOnlyDictionary<string, List<OmwLemmaContent>> LemmaEntries => _lemmas;

    /// <summary>The synsets in the order of the file, after <see cref="ParseAsync"/>.</summary>
    public IEnumerable<OmwSynsetEntry> SynsetEntries => _synsets.Values;

    /// <exception cref="FormatException">A row is not of the form above.</exception>
    public async Task ParseAsync(CancellationToken ct)
    {
        // leaveOpen keeps the stream open after reading, since Dispose closes it.
        using var reader = new StreamReader(stream, leaveOpen: true);
        int lineNum = 0;
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (++lineNum == 1 && line.StartsWith('#'))
            {
                ParseHeader(line);
            }
            else if (line.Length > 0 && !line.StartsWith('#'))
            {
                ParseRow(line, lineNum);
            }
        }
    }

    void ParseHeader(string line)
    {
        // "# Name\teng\turl\tlicense" gives Name, eng, url, license; missing trailing fields
        // become null.
        string[] fields = line.TrimStart('#', ' ').Split('\t');
        HeaderBuilder.Name = fields[0];
        HeaderBuilder.LangCode = fields.ElementAtOrDefault(1);
        HeaderBuilder.Url = fields.ElementAtOrDefault(2);
        HeaderBuilder.License = fields.ElementAtOrDefault(3);
    }

    void ParseRow(string line, int lineNum)
    {
        string[] fields = line.Split('\t');
        string[] synsetId = fields[0].Split('-');
        // The id must split into exactly two parts with a numeric offset, e.g. "02084071-n" gives
        // offset 2084071.
        if (fields.Length < 3 || synsetId.Length != 2 || !int.TryParse(synsetId[0], out int offset))
        {
            throw new FormatException($"Invalid OMW tab line {lineNum}: '{line}'");
        }

        // An unknown part-of-speech suffix throws ArgumentException from PartOfSpeech.Of, not
        // FormatException.
        var key = ((byte)PartOfSpeech.Of(synsetId[1]).Flag, offset);
        int colon = fields[1].IndexOf(':');
        // "eng:def" gives language "eng" and type "def"; with no colon the language is the
        // header's, null if no header was read, and the slice below starts at 0, taking the whole
        // field.
        string? langCode = colon < 0 ? HeaderBuilder.LangCode : fields[1][..colon];
        OmwItemAttribute? attribute = fields[1][(colon + 1)..] switch
        {
            "lemma" => OmwItemAttribute.Lemma,
            "def" => OmwItemAttribute.Defination,
            "exe" => OmwItemAttribute.Example,
            _ => null,
        };
        if (attribute == null)
        {
            // Unknown row types are logged and dropped rather than failing the parse.
            log?.LogWarning("Line {LineNum}: type '{Type}' skipped", lineNum, fields[1]);
            return;
        }

        bool isLemma = attribute == OmwItemAttribute.Lemma;
        int subId = 0;
        // def and exe rows need a numeric sub id and a fourth text column; lemma rows keep sub id
        // 0 and take their text from the third column.
        if (!isLemma && (fields.Length < 4 || !int.TryParse(fields[2], out subId)))
        {
            throw new FormatException($"Invalid OMW tab line {lineNum}: '{line}'");
        }

        if (!_synsets.TryGetValue(key, out var entry))
        {
            _synsets.Add(key, entry = new OmwSynsetEntry(key));
        }

        entry.Contents.Add(new OmwSynsetItem
        {
            LangCode = langCode,
            Attribute = attribute.Value,
            SubId = subId,
            Content = isLemma ? fields[2] : fields[3],
        });

        if (isLemma)
        {
            if (!_lemmas.TryGetValue(fields[2], out var contents))
            {
                _lemmas.Add(fields[2], contents = []);
            }

            contents.Add(new OmwLemmaContent { LangCode = langCode, PosByte = key.Item1, SynsetOffset = offset });
        }
    }

    /// <summary>
    /// Closes the stream passed to the constructor, so callers must not use it afterwards.
    /// </summary>
    public void Dispose() => stream.Dispose();
}
