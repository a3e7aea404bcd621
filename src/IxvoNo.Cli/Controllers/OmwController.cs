/*
 * Console actions for OMW data: looking up a word in a built lexicon, and turning OMW tab files
 * into lexicon files or SQLite databases. The single-file actions pass one input and output path
 * to a creator. The folder actions hand the folder to FileProcessor with a filter that keeps only
 * ".tab" files above an optional size. The lexicon builders get the file store from the service
 * provider on each call. The database builder is one instance created in the constructor and
 * shared by every database action.
 */
using IxvoNo.Cli.Omw;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Logging;
using IxvoNo.Omw;
using IxvoNo.WordNet;

namespace IxvoNo.Cli.Controllers;

[Help("OMW lexicon utilities")]
public class OmwController
{
    /// <summary>
    /// Built once from the service provider and reused by both BuildDb and BuildDbs.
    /// </summary>
    private readonly OmwDbFileCreator _omwDbFileCreator;
    public OmwController(ILoggerProvider logProvider,IServiceProvider ioC)
    {
        IoC = ioC;
        _omwDbFileCreator = new OmwDbFileCreator(ioC);
        Log = logProvider.CreateLogger("LexiconController");
    }

    public IServiceProvider IoC { get; }
    private ILogger Log { get; }
    [Action]
    [Help("Lookup word.")]
    public void Lookup(string word, string lexiconFilePath = null!)
    {
        try
        {
            // The parameter defaults to null, so this check is what makes a lexicon path required;
            // without one the action prints an error and stops.
            if (lexiconFilePath == null)
            {
                ConEx.Error("lexiconFilePath not set.");
                return;
            }
            using IOmwLexiconReader lexicon = new OmwLexiconFactory(IoC.GetRequiredService<IFileStore>(), NullLogger<OmwLexiconReader>.Instance)
                .OpenLexicon(lexiconFilePath);
            // Every matching sense is printed below; an empty result prints a not-found error and
            // nothing else.
            var senses = lexicon.LookupLemmas(word);
            if (senses.Count == 0)
            {
                ConEx.Error($"'{word}' not found in OMW lexicon '{lexiconFilePath}'");
                return;
            }

            ConEx.EmInfo(word);
            ConEx.Info($": {senses.Count} senses found");
            for (int i = 0; i < senses.Count; i++)
            {
                var item = senses[i];
                // Numbers the senses from one, padded to two digits, e.g. index 0 prints "01".
                ConEx.InfoText($"{i + 1:00}");
                ConEx.Text($": Lang Code: {item.LangCode}, ");
                ConEx.Text($"POS: {PartOfSpeechDef.ByteToChar(item.PosByte)}, ");
                // D8 pads the offset to eight digits, e.g. 1234 prints as 00001234.
                ConEx.Ln($"Synset Offset: {item.SynsetOffset:D8}");
            }
        }
        catch (Exception e)
        {
            // Any failure while opening or reading the lexicon is printed rather than rethrown, so
            // the command itself does not fail.
            ConEx.Exception(e);
        }
    }



    [Action]
    [Help("Create OMW lexicon from specified tab file.")]
    public async Task BuildLexicon(
        string inputFilePath,
        [DefaultValue("Same as tab file but extension change to .omw and in current folder.")] string? outputFilePath = null, CancellationToken ct = default)
    {
        // With no output path given, only the file name is kept and ".omw" is added, so
        // "data/cmn.tab" becomes "cmn.omw", relative to the current folder.
        outputFilePath ??= Path.GetFileNameWithoutExtension(inputFilePath) + ".omw";
        await OmwLexiconFileCreator.CreateAsync(IoC.GetRequiredService<IFileStore>(), inputFilePath, outputFilePath, Log,ct);
    }

    [Action]
    [Help("Search for all OMW tab files in specified folder (recursively) and build them to OMW lexicon.")]
    public async Task BuildLexicons(
        string inputDir,
        [Help("Output folder for created OMW lexicon.")] string outputDir,
        int minFileSize = 0,
        bool skipExists = false,
        bool keepFolderStructure = true,
        bool recursive = true,
        CancellationToken ct = default)
    {
       // Every file that passes the filter below is built through the same creator as
       // BuildLexicon; skipExists, keepFolderStructure, recursive and the token are passed to
       // FileProcessor unchanged.
       await FileProcessor.ProcessAsync(inputDir, outputDir, "omw", async (inputFilePath, outputFilePath) =>
            {
                await OmwLexiconFileCreator.CreateAsync(IoC.GetRequiredService<IFileStore>(), inputFilePath, outputFilePath, Log, ct);
            }, 
           filePath =>
            {
                if (!filePath.EndsWith(".tab", StringComparison.InvariantCultureIgnoreCase)) return false;
                // A minFileSize of zero or less turns the size check off; otherwise the size must
                // be strictly greater, so with a limit of 1000 a file of exactly 1000 is skipped.
                return minFileSize <= 0 || FileEx.GetFileSize(filePath) > minFileSize;
            }, skipExists, keepFolderStructure, recursive, ct);

    }

    [Action]
    [Help("Build OMW SQLite Db")]
    public async Task BuildDb(string tabFilePath, string dbFilePath, CancellationToken ct = default)
    {
        // Uses the shared creator, so the tab file is written to the SQLite file named by
        // dbFilePath.
        await _omwDbFileCreator.CreateAsync(tabFilePath, dbFilePath, Log, ct);
    }

    [Action]
    [Help("Build OMW SQLite Dbs from tab files in a folder")]
    public async Task BuildDbs(string inputDir,string outputDir,int minFileSize = 0,
        bool skipExists = false, bool keepFolderStructure = false, bool recursive = true, CancellationToken ct = default)
    {
        // Same filter rules as BuildLexicons, but here keepFolderStructure defaults to false, so
        // outputs go flat into outputDir unless the caller asks otherwise.
        await FileProcessor.ProcessAsync(inputDir, outputDir, "db3", async (inputFilePath, outputFilePath) =>
            {
                await _omwDbFileCreator.CreateAsync(inputFilePath, outputFilePath, Log, ct);
            },
            filePath =>
            {
                if (!filePath.EndsWith(".tab", StringComparison.InvariantCultureIgnoreCase)) return false;
                return minFileSize <= 0 || FileEx.GetFileSize(filePath) > minFileSize;
            }, skipExists, keepFolderStructure, recursive, ct);
    }
}
