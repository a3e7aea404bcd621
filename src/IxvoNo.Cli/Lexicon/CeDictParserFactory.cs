/*
 * Creates CeDictParser instances that share one injected file store, each set up with its own
 * source path, header builder and logger.
 */
using Microsoft.Extensions.Logging;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Parser;

namespace IxvoNo.Cli.Lexicon;

public class CeDictParserFactory : ICeDictParserFactory
{
    private readonly IFileStore _fileStore;

    public CeDictParserFactory(IFileStore fileStore)
    {
        _fileStore = fileStore;
    }

    public ISimpleLexiconSourceParser CreateParser(
        string sourceFilePath,
        LexiconHeader.Builder headerBuilder,
        ILogger log)
    {
        // The header builder must pass the parser's checks before ParseAsync or EntriesTable is
        // used.
        return new CeDictParser(_fileStore) { SourceFilePath = sourceFilePath, HeaderBuilder = headerBuilder, Log = log };

    }
}
