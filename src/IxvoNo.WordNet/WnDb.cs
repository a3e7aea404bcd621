using IxvoNo.Internal.File;

namespace IxvoNo.WordNet;

public class WnDbFactory
{
    /// <summary>Opens the WordNet 3.0 <c>dict</c> folder holding the <c>index.*</c> and <c>data.*</c> files.</summary>
    public WnDb OpenWnDb(IFileStore fs, string dictDir) => new(fs, dictDir);
}

/// <summary>A WordNet dict folder; its files are opened on first use and kept open until disposed.</summary>
public class WnDb(IFileStore fs, string dictDir) : IDisposable
{
    readonly Dictionary<string, Stream> _streams = new();

    /// <summary>The file <c>{kind}.{suffix}</c> of <paramref name="pos"/>, e.g. <c>data.adj</c>, at byte <paramref name="offset"/>.</summary>
    internal Stream OpenFile(string kind, PartOfSpeech pos, long offset = 0)
    {
        string fileName = $"{kind}.{pos.FileSuffix}";
        if (!_streams.TryGetValue(fileName, out var stream))
        {
            stream = fs.OpenRead(Path.Combine(dictDir, fileName));
            _streams.Add(fileName, stream);
        }

        stream.Seek(offset, SeekOrigin.Begin);
        return stream;
    }

    public void Dispose()
    {
        foreach (var stream in _streams.Values)
        {
            stream.Dispose();
        }

        _streams.Clear();
    }
}

public static class WnSenseQuerier
{
    /// <summary>
    /// The <c>index.*</c> line of <paramref name="word"/> (any case, spaces or underscores), or null when the
    /// word is not in the index of <paramref name="pos"/>. Satellites have no index of their own (index.adj lists
    /// them as adjectives), so as in WordNet's own library a satellite query finds nothing.
    /// </summary>
    public static string? Query(WnDb db, string word, PartOfSpeech pos)
    {
        if (pos.Flag == PartOfSpeechFlag.AdjectiveSatellite) return null;

        string key = word.Trim().ToLowerInvariant().Replace(' ', '_') + " ";
        using var reader = new StreamReader(db.OpenFile("index", pos), leaveOpen: true);
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith(key, StringComparison.Ordinal)) return line;
        }

        return null;
    }
}

public static class WnSynSetReader
{
    /// <summary>
    /// Reads the synset at byte <paramref name="offset"/> of the <c>data.*</c> file of <paramref name="pos"/>.
    /// <paramref name="word"/> and <paramref name="sense"/> (the searched word and its sense number) are not used.
    /// </summary>
    public static WnSynset Read(WnDb db, int offset, PartOfSpeech pos, string word, int sense)
    {
        using var reader = new StreamReader(db.OpenFile("data", pos, offset), leaveOpen: true);
        string line = reader.ReadLine() ?? throw new FormatException($"No synset at offset {offset:D8} in data.{pos.FileSuffix}");
        var synset = WnSynset.Parse(line);
        if (synset.Hereiam != offset) throw new FormatException($"No synset at offset {offset:D8} in data.{pos.FileSuffix}");
        return synset;
    }
}
