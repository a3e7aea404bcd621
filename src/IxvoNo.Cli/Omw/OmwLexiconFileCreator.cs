/*
 * Parses an OMW tab file read through the file store and hands the parser's header builder, lemma
 * entries and synset entries to a lexicon writer, which writes the lexicon file at
 * lexiconFilePath. Parsing must finish before the writer is created, because it receives the
 * parsed collections.
 */
using IxvoNo.Internal.File;
using IxvoNo.Omw;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoNo.Cli.Omw;

public static class OmwLexiconFileCreator
{
    public static async Task CreateAsync(IFileStore fileStore, string tabFilePath, string lexiconFilePath, ILogger log, CancellationToken ct = default)
    {
        var parserFactory = new OmwTabParserFactory();
        var lexiconWriterFactory = new OmwLexiconWriterFactory(fileStore, NullLogger<OmwLexiconWriter>.Instance);

        var parser = parserFactory.CreateParser(fileStore.OpenRead(tabFilePath), log);
        await parser.ParseAsync(ct);

        var lexiconWriter = lexiconWriterFactory.CreateWriter(parser.HeaderBuilder, parser.LemmaEntries, parser.SynsetEntries);

        lexiconWriter.CreateLexiconFile(lexiconFilePath);
    }
}
