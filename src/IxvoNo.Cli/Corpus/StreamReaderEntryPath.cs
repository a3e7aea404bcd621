/*
 * Pairs a StreamReader with an entry path string, both set once at construction and read-only
 * afterward.
 */
namespace IxvoNo.Cli.Corpus;

public class StreamReaderEntryPath
{
    public StreamReaderEntryPath(StreamReader streamReader, string entryPath)
    {
        StreamReader = streamReader;
        EntryPath = entryPath;
    }

    public StreamReader StreamReader { get; }
    public string EntryPath { get; }
}
