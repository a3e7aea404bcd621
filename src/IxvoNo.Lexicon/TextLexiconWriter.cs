/*
 * Turns a header builder and named data sets into a JSON Lines lexicon file. The factory passes
 * the file store, logger and inputs straight to the writer. CreateLexiconFile builds and writes
 * the header, then writes each data set's entries one after another with nothing between sets,
 * logging a count per set.
 */
using System.Text;
using System.Text.Json;
using IxvoNo.Internal;
using IxvoNo.Internal.File;

namespace IxvoNo.Lexicon;

public interface ITextLexiconWriterFactory
{
    TextLexiconWriter CreateWriter(LexiconHeader.Builder header,
        IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> dataSets);
}

public class TextLexiconWriterFactory(IFileStore fileStore, ILogger<TextLexiconWriter> log) : ITextLexiconWriterFactory
{
    public TextLexiconWriter CreateWriter(LexiconHeader.Builder header,
        IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> dataSets) =>
        new(fileStore, log, header, dataSets);
}

/// <summary>
/// Writes a text lexicon: UTF-8 JSON Lines, the header first, then each data set's entries as
/// <c>{Key, Contents, Links}</c>, sorted by key (ordinal) for the Binary primary index.
/// </summary>
public class TextLexiconWriter
{
    readonly IFileStore _fileStore;
    readonly ILogger<TextLexiconWriter> _log;
    readonly LexiconHeader.Builder _header;
    readonly IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> _dataSets;

    internal TextLexiconWriter(IFileStore fileStore, ILogger<TextLexiconWriter> log, LexiconHeader.Builder header,
        IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> dataSets)
    {
        _fileStore = fileStore;
        _log = log;
        _header = header;
        _dataSets = dataSets;
    }

    public void CreateLexiconFile(string filePath)
    {
        using var stream = _fileStore.OpenWrite(filePath);
        // Truncates any existing file, so a shorter new lexicon leaves no bytes of the old one at
        // its end. No byte-order mark is written, so the first line is plain JSON.
        stream.SetLength(0);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.WriteLine(JsonSerializer.Serialize(_header.Build(), JsonSerializerOptionsEx.Default));
        foreach (var (name, entries) in _dataSets)
        {
            int count = 0;
            // Ordinal order compares UTF-16 code units, so "Zebra" comes before "apple" because
            // 'Z' is 0x5A and 'a' is 0x61. OrderBy keeps equal keys in their input order.
            foreach (var entry in entries.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                writer.WriteLine(JsonSerializer.Serialize(entry, JsonSerializerOptionsEx.Default));
                count++;
            }
            _log.LogInformation("{Count} entries of data set '{Name}' written to {Path}", count, name, filePath);
        }
    }
}
