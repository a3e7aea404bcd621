/*
 * Provides command-line actions that build SQLite dictionary files and lexicon files from earlier
 * intermediate databases. Most Build*DbFile actions follow one pattern: find the working lexicons
 * directory, fill in default source and output paths, then hand ErDictDbFileBuilder.BuildDbFile a
 * selector that turns each source entry into one string, or null. The source defaults to
 * eng_cmn_source.db3, which is also the default output of BuildEngCmnSourceDbFile.
 * BuildAllFromSourceDbFile chains nine builds in a fixed sequence. The other actions resolve paths
 * under ErDataDir folders, call RenameToNextNumberedNameIfApplicable on each output path, run a
 * dedicated builder and print its counts.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxvoNo.Cli.ErDict;
using IxvoNo.Cli.Lexicon;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Extensions;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Parser;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Parser = IxvoNo.Lexicon.Parser;

namespace IxvoNo.Cli.Controllers;

/// <summary>
/// Exposes each [Action] method as a command; the constructor takes the service provider, the Kbook
/// parser factory and a logger provider.
/// </summary>
[Help("Dist dictionaries building utilities")]
public class DistDictController(IServiceProvider ioC, IKbookParserFactory kbookParserFactory,
    ILoggerProvider logProvider)
{
    /// <summary>
    /// Default source file name used by eight Build*DbFile actions, and the default output name of
    /// BuildEngCmnSourceDbFile.
    /// </summary>
    private const string DefaultEngCmnSourceDbFileName = "eng_cmn_source.db3";
    
    private readonly IServiceProvider _ioC = ioC;
    private readonly IKbookParserFactory _kbookParserFactory = kbookParserFactory;
    /// <summary>
    /// Created once from the container and shared by every Build*DbFile action and by
    /// BuildEngCmnSourceDbFile.
    /// </summary>
    private readonly ErDictDbFileBuilder _erDictDbFileBuilder = new(ioC);

    /// <summary>
    /// Handed to the Kbook parser in BuildKbookAsync; the category name is a fixed string.
    /// </summary>
    private ILogger Log { get; } = logProvider.CreateLogger("KbaseDictController");

    #region Dist dict build actions

    [Action]
    [Help("Build EngCmnLite SQLite database file")]
    public async Task BuildAllFromSourceDbFile(CancellationToken ct = default)
    {
        ConEx.Ln(false);
        
        // Cancellation is checked only before each step starts, so a step already running gets
        // only the token. Results are never inspected: the -1 that a build returns when no working
        // directory is found does not stop the later steps.
        if (!ct.IsCancellationRequested)
        {
            // Eng-Cmn-Lite
            ConEx.Info("Building Eng-Cmn-Lite database file...");
            // Runs synchronously with the same file names and limit as BuildEnZhCcDict's own
            // defaults.
            BuildEnZhCcDict("EnZhCcDict.db3", "EnZhMid.db3", -1, ct);
        }
        
        if (!ct.IsCancellationRequested)
        {
            // Eng-Cmn
            ConEx.Info("Building Eng-Cmn database file...");
            // Null paths make each build fall back to the working lexicons directory for both
            // source and output.
            await BuildEngCmnDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            // Eng-Cmn-Se
            ConEx.Info("Building Eng-Cmn-Se database file...");
            await BuildEngCmnSeDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            // Eng-Cmn-Auth
            ConEx.Info("Building Eng-Cmn-Auth database file...");
            await BuildEngCmnAuthDbFile(null, null, -1, ct);
        }
        
        if (!ct.IsCancellationRequested)
        {
            // Eng-Cmn-Mm
            ConEx.Info("Building Eng-Cmn-Mm database file...");
            await BuildEngCmnMmDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            // Eng-Cmn-Example
            ConEx.Info("Building Eng-Cmn-Example database file...");
            await BuildEngCmnExampleDbFile(null, null, -1, ct);
        }
        
        if (!ct.IsCancellationRequested)
        {
            // Eng-Eng
            ConEx.Info("Building Eng-Eng database file...");
            await BuildEngEngDbFile(null, null, -1, ct);
        }
        
        if (!ct.IsCancellationRequested)
        {
            // Eng-Relative
            ConEx.Info("Building Eng-Relative database file...");
            await BuildEngRelativeDbFile(null, null, -1, ct);
        }
        
        if (!ct.IsCancellationRequested)
        {
            // Eng-Inflection
            ConEx.Info("Building Eng-Inflection database file...");
            await BuildEngInflectionDbFile(null, null, -1, ct);
        }
    }

    [Action]
    [Help("Extract root words from Hunspell dic file")]
    public void ExtractRootWords(string lang="en", string? outFile=null, string? dictDir=null, string? dictFile = null, int limit = -1, CancellationToken ct = default)
    {
        // With no directory given, the default is the bundled dictionaries folder under
        // ErDataDir.Root.
        if (dictDir == null)
        {
            dictDir = Path.Combine(ErDataDir.Root, "resources", "3rdparty", 
                "wooorm_dictionaries", "dictionaries");
        }

        // Keeps directories whose name equals lang or starts with lang followed by '-' or '_'. For
        // lang "en", "en", "en-GB" and "en_US" match, while "eo" and "english" do not.
        var dirs = Directory.EnumerateDirectories(dictDir)
            .Where( dir =>
            {
                var dirName = Path.GetFileName(dir);
                return dirName == lang || dirName.StartsWith(lang + '-') || dirName.StartsWith(lang + '_');
            });

        if (dictFile == null)
        {
            // The same file name is looked up in every matched directory.
            dictFile = "index.dic";
        }

        // One path per matched directory, built by passing dictFile and that directory to
        // Helper.ResolveFilePath. When no directory matches, the list is empty and is still passed
        // to the builder.
        var dicPaths = dirs.Select(x => Helper.ResolveFilePath(dictFile, x)).ToList();
        
        if (outFile == null)
        {
            // The default name carries the language, so lang "en" gives "cc_dict_en.txt".
            outFile = "cc_dict_" + lang + ".txt";
        }
        var outputPath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
        // Called on the output path before anything is written to it.
        Helper.RenameToNextNumberedNameIfApplicable(outputPath, false);
        
        // All dic paths go to one builder, which writes the combined result to outputPath.
        var builder = new HunspellBuilder(_ioC, dicPaths);
        builder.ExtractRootWords(outputPath, limit, ct);
        
        ConEx.Ln(false);
    }

    [Action]
    [Help("Generate word list from SQLite database file")]
    public void GenWordList(string outFile = "cc_dict_en.txt", 
        string invalidWordsFile = "cc_dict_en-invalid.txt",
        string enZhMidFile = "EnZhMid.db3",
        int limit = -1, CancellationToken ct = default)
    {
        // The input comes from ErDataDir.Mid, while both outputs go to ErDataDir.Working.
        var enZhMidFilePath = Helper.ResolveFilePath(enZhMidFile, ErDataDir.Mid);
        
        var outputPath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
        Helper.RenameToNextNumberedNameIfApplicable(outputPath, false);
        
        var invalidWordsPath = Helper.ResolveFilePath(invalidWordsFile, ErDataDir.Working);
        // Both output files get the same rename call, since this action writes two files.
        Helper.RenameToNextNumberedNameIfApplicable(invalidWordsPath, false);
        
        EnZhCcDictBuilder builder = new EnZhCcDictBuilder(_ioC, enZhMidFilePath);
        // Counts printed below are read from the builder after this call returns.
        builder.GenWordList(outputPath, invalidWordsPath, limit, ct);
        
        ConEx.Ln(false);
        ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
        ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{outputPath}'");
        // The invalid-words file is reported only when at least one item was rejected.
        if (builder.InvalidItemCount > 0)
        {
            ConEx.Warn($"{builder.InvalidItemCount:N0} invalid items saved to '{invalidWordsPath}'");
        }
    }

    [Action]
    [Help("Build EnZhCc SQLite database file")]
    public void BuildEnZhCcDict(string outFile = "EnZhCcDict.db3", string enZhMidFile = "EnZhMid.db3",
        int limit = -1, CancellationToken ct = default)
    {
        // Same input and output folders as GenWordList, but the result is a database file.
        var enZhMidFilePath = Helper.ResolveFilePath(enZhMidFile, ErDataDir.Mid);
        
        var outputPath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
        Helper.RenameToNextNumberedNameIfApplicable(outputPath, false);
        
        EnZhCcDictBuilder builder = new EnZhCcDictBuilder(_ioC, enZhMidFilePath);
        builder.Build(outputPath, limit, ct);
        
        ConEx.Ln(false);
        ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
        ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{outputPath}'");
        // Items without a definition are only counted here; nothing is written for them.
        if (builder.NoDefItemCount > 0)
        {
            ConEx.Warn($"{builder.NoDefItemCount:N0} items without definition, discarded");
        }
    }

    [Action]
    [Help("Build EnZhWebExs(Web Example Sentence) SQLite database from BingWebExs")]
    public async Task BuildEnZhWebExsDb(
        [Help("BingWebExs db file path")] string bingWebExsFile = "BingWebExs.db3",
        [Help("EngCmnSource db file path")] string engCmgSourceFile = "EngCmnSource.db3", 
        [Help("Output file path")] string outFile = "EnZhWebExs.db3",
        [Help("Max Exs count per item")] int maxExsesPerItem = 3,
        [Help("Max FreqRank")] int maxFreqRank = -1,
        [Help("Items per batch")] int batch = 1_000,
        [Help("Max items to process")] int limit = -1,
        CancellationToken ct = default)
    {
        // Both inputs are resolved against ErDataDir.Mid; the output goes to ErDataDir.Working.
        var bingWebExsDbFilePath = Helper.ResolveFilePath(bingWebExsFile, ErDataDir.Mid);
        var engCmnSourceDbFilePath = Helper.ResolveFilePath(engCmgSourceFile, ErDataDir.Mid);
        
        var webExsFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
        Helper.RenameToNextNumberedNameIfApplicable(webExsFilePath, false);
        
        // batch is given to the constructor, while the per-item and frequency limits go to Build.
        WebExsDbBuilder builder = new WebExsDbBuilder(_ioC, bingWebExsDbFilePath, engCmnSourceDbFilePath, batch);
        await builder.Build(webExsFilePath, maxExsesPerItem, maxFreqRank, limit, ct);
        
        ConEx.Info($"{builder.InputItemCount} input items");
        ConEx.Info($"{builder.OutputItemCount} output items");
        // A sentence used by several words is counted here, separately from the total below.
        ConEx.Info($"{builder.SharedSentenceCount} sentences shared in two or more words");
        ConEx.Info($"{builder.SentenceCount} sentences saved to {webExsFilePath}.");
    }
    
    [Action]
    [Help("Build EnZhAuthExs(Auth Example Sentence) SQLite database from BingAuthWebExs")]
    public async Task BuildEnZhAuthExsDb( 
        [Help("BingAuthExs db file path")] string bingWebExsFile = "BingAuthExs.db3", 
        [Help("Output file path")] string outFile = "EnZhAuthExs.db3",
        [Help("Items per batch")] int batch = 1_000,
        [Help("Max items to process")] int limit = -1,
        CancellationToken ct = default)
    {
        // The parameter keeps the name bingWebExsFile, but its default and help text point to the
        // BingAuthExs database.
        var bingAuthExsDbFilePath = Helper.ResolveFilePath(bingWebExsFile, ErDataDir.Mid);
        
        var authExsFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
        Helper.RenameToNextNumberedNameIfApplicable(authExsFilePath, false);
        
        AuthExsDbBuilder builder = new AuthExsDbBuilder(_ioC, bingAuthExsDbFilePath, batch);
        await builder.Build(authExsFilePath, limit, ct);
        
        ConEx.Info($"{builder.InputItemCount} input words");
        ConEx.Info($"{builder.OutputItemCount} output words");
        ConEx.Info($"{builder.SentenceCount} sentences saved to {authExsFilePath}.");
    }

    [Action]
    [Help("Build Eng-Cmn SQLite database file")]
    public Task BuildEngCmnDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        // Always consults the environment variable, so the "not set" error is printed when it is
        // missing, even if both paths were given and the build goes on.
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        // Gives up only when a default is actually needed. With the variable unset, an explicit
        // source and an empty output still return -1, because the output default cannot be built.
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            // Returns a completed Task<int> typed as Task, so a caller awaiting it gets no value.
            return Task.FromResult(-1);
        }
        
        // Only null gets the default, while an empty output path is also replaced below, so an
        // empty source string is passed through as is.
        if (sourceDbFilePath == null)
        {
            // Reached with workingLexiconsDir set, since the guard above returned whenever a
            // default was needed without it.
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_cmn.db3");
        }

        // BuildDbFile runs synchronously, so the task returned afterwards is already complete. The
        // selector yields null for a null or empty TlDefs; otherwise it joins each definition's
        // ToString with newlines, so definitions "a" and "b" become "a\nb".
        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
        {
            var tlDefs = entry.TlDefs;
            return tlDefs is not { Count: > 0 }
                ? null
                : tlDefs.Count == 0
                    ? null
                    : tlDefs.Select(t => t.ToString()).Join("\n");
        }, maxItems, ct);
        
        // 0 marks a completed build; no caller shown reads it.
        return Task.FromResult(0);
    }
    
    [Action]
    [Help("Build Eng-Eng SQLite database file")]
    public Task BuildEngEngDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_eng.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
        {
            var slDefs = entry.SlDefs;
            // Same as the Eng-Cmn selector but reads SlDefs, and writes to its own default file.
            return slDefs is not { Count: > 0 } ? null : slDefs.Count == 0 ? null : slDefs.Select(t => t.ToString()).Join("\n");
        }, maxItems, ct);
        
        return Task.FromResult(0);
    }

    [Action]
    [Help("Build Eng-Cmn-Se SQLite database file")]
    public Task BuildEngCmnSeDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_cmn_se.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, 
            entry =>
            {
                var webDefs = entry.TlWebDefs;
                // Checks only for null, so an empty TlWebDefs value is still serialized.
                // Serialization uses the shared JsonSerializerOptionsEx.Default options.
                return webDefs is null ? null : JsonSerializer.Serialize(webDefs, JsonSerializerOptionsEx.Default);
            }, maxItems, ct);
        
        return Task.FromResult(0);
    }
    
    [Action]
    [Help("Build Eng-Cmn-Auth SQLite database file")]
    public Task BuildEngCmnAuthDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_cmn_auth.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, 
            entry =>
            {
                var authDef = entry.TlAuthDefs;
                // Like the Se selector, only null is skipped, and the value is written as JSON
                // with the shared options.
                return authDef is null ? null : JsonSerializer.Serialize(authDef, JsonSerializerOptionsEx.Default);
            }, maxItems, ct);
        
        return Task.FromResult(0);
    }
    
    [Action]
    [Help("Build Eng-Relative SQLite database file")]
    public Task BuildEngRelativeDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_relative.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, 
            entry =>
            {
                // Skips an entry only when all three lists are null or empty. If any one has
                // items, all three are written, including the empty or null ones.
                if (entry.Synonyms is not { Count: > 0 } && entry.Antonyms is not { Count: > 0 } && entry.Collocates is not { Count: > 0 })
                {
                    return null;
                }
                
                // Serialized with JsonSerializer's default options, not
                // JsonSerializerOptionsEx.Default, so its JSON can be formatted differently from
                // the other files.
                return JsonSerializer.Serialize(new Relatives
                {
                    Synonyms = entry.Synonyms,
                    Antonyms = entry.Antonyms,
                    Collocates = entry.Collocates,
                });
            }, maxItems, ct);
        
        return Task.FromResult(0);
    }
    
    [Action]
    [Help("Build Eng-InflectionSQLite database file")]
    public Task BuildEngInflectionDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_inflection.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, 
            entry =>
            {
                // Entries with no inflections are skipped; others are stored as a JSON array with
                // the shared options.
                if (entry.Ifls == null || entry.Ifls.Count == 0)
                {
                    return null;
                }
                
                return JsonSerializer.Serialize(entry.Ifls, JsonSerializerOptionsEx.Default);
            }, maxItems, ct);
        
        return Task.FromResult(0);
    }
    
    [Action]
    [Help("Build Eng-Cmn-Mm SQLite database file")]
    public Task BuildEngCmnMmDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_cmn_mm.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, 
            entry =>
            {
                // A null or empty Mm string is skipped; any other value is stored as is, without
                // JSON encoding.
                if (string.IsNullOrEmpty(entry.Mm))
                {
                    return null;
                }
                return entry.Mm;
            }, maxItems, ct);
        
        return Task.FromResult(0);
    }
    
    [Action]
    [Help("Build Eng-Cmn-Example SQLite database file")]
    public Task BuildEngCmnExampleDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, 
        int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconsDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconsDir is null && (sourceDbFilePath == null || string.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconsDir, DefaultEngCmnSourceDbFileName);
        }
        
        if (string.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconsDir, "er_eng_cmn_example.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, 
            entry =>
            {
                // Same skip rule as the inflection selector, applied to Exses.
                if (entry.Exses is not { Count: > 0 })
                {
                    return null;
                }
                
                return JsonSerializer.Serialize(entry.Exses, JsonSerializerOptionsEx.Default);
            }, maxItems, ct);
        
        return Task.FromResult(0);
    }
    
    [Action]
    [Help("Build Eng-Cmn-Source SQLite database file, which will be used for building various dict db files")]
    public Task BuildEngCmnSourceDbFile(string? outputFilePath = null, 
        string? workingLexiconDir = null, int maxItems = -1, CancellationToken ct = default)
    {
        // An explicit directory takes precedence over the environment variable; unlike the other
        // builds, this one needs a directory even when the output path is given.
        workingLexiconDir = CheckWorkingLexiconsDir(workingLexiconDir);
        if (workingLexiconDir is null)
        {
            return Task.FromResult(-1);
        }
        
        if (outputFilePath == null)
        {
            // Writing to the default name makes this file the default source of the other
            // Build*DbFile actions.
            outputFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }
        
        // Check source file existence

        // WordFreq
        var wordFreqDbFilePath = Path.Combine(workingLexiconDir, "WordFreq.db3");
        // The five inputs are checked in order, and the first missing one stops the action with -1
        // after printing its path, so nothing is built from a partial set.
        if (!File.Exists(wordFreqDbFilePath))
        {
            ConEx.Error($"{wordFreqDbFilePath} doesn't exist");
            return Task.FromResult(-1);
        }
        
        // ErDict
        var erDictDbFilePath = Path.Combine(workingLexiconDir, "ErDict.db3");
        if (!File.Exists(erDictDbFilePath))
        {
            ConEx.Error($"{erDictDbFilePath} doesn't exist");
            return Task.FromResult(-1);
        }
        
        // BingDict
        var bingDictDbFilePath = Path.Combine(workingLexiconDir, "BingDict.db3");
        if (!File.Exists(bingDictDbFilePath))
        {
            ConEx.Error($"{bingDictDbFilePath} doesn't exist");
            return Task.FromResult(-1);
        }
        
        // wn-enn-data
        var wnDataSourceFilePath = Path.Combine(workingLexiconDir, "Omw.lexicon", "wn-data-eng.omw");
        // Both WordNet data files are read from the Omw.lexicon subfolder, not from the lexicons
        // directory itself.
        if (!File.Exists(wnDataSourceFilePath))
        {
            ConEx.Error($"{wnDataSourceFilePath} doesn't exist");
            return Task.FromResult(-1);
        }
        
        // wn-cmn-data
        var zhWnDataSourceFilePath = Path.Combine(workingLexiconDir, "Omw.lexicon", "wn-data-cmn.omw");
        if (!File.Exists(zhWnDataSourceFilePath))
        {
            ConEx.Error($"{zhWnDataSourceFilePath} doesn't exist");
            return Task.FromResult(-1);
        }
        
        // All five checked paths, the limit and the token go to a single synchronous call.
        _erDictDbFileBuilder.BuildEngCmnSourceDbFile(outputFilePath, wordFreqDbFilePath, erDictDbFilePath,
            bingDictDbFilePath, wnDataSourceFilePath, zhWnDataSourceFilePath, maxItems, ct);

        return Task.FromResult(0);
    }

    #endregion

    #region Lexicon build actions
    
    [Action]
    [Help("Build Kbook lexicon")]
    public async Task BuildKbook(string bkid, string lexiconFilePath, bool discardNote = false, 
        CancellationToken ct = default)
    {
        // Passes no post-process step, so entries are written exactly as parsed.
        await BuildKbookAsync(bkid, lexiconFilePath, discardNote, null, ct);
    }

    /// <summary>
    /// postProcess receives the header builder and parsed entries table and returns the table to
    /// write; the header builder it receives is the one passed to the writer, so changes it makes
    /// to the header are included.
    /// </summary>
    private async Task BuildKbookAsync(string bkid, string lexiconFilePath, bool discardNote, 
        Func<LexiconHeader.Builder, IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>, 
            CancellationToken, Task<IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>>>? postProcess,
        CancellationToken ct)
    {
        try
        {
            // The writer factory is built here from the registered IFileStore; its logger is a
            // null logger, so it writes no log output.
            var writerFactory =
                new TextLexiconWriterFactory(_ioC.GetRequiredService<IFileStore>(), NullLogger<TextLexiconWriter>.Instance);
            
            var parser = _kbookParserFactory.CreateParser(bkid, discardNote, new(), Log);
            // Parsing must finish before HeaderBuilder and EntriesTable are read below.
            await parser.ParseAsync(ct);

            var header = parser.HeaderBuilder;
            // With a hook, the table it returns replaces the parsed one; without one, the parsed
            // table is used directly.
            var entriesTable = postProcess != null ? await postProcess(header, parser.EntriesTable, ct) : parser.EntriesTable;
            ConEx.Info("Building lexicon " + lexiconFilePath + "...");
            writerFactory.CreateWriter(header, entriesTable).CreateLexiconFile(lexiconFilePath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it, while the catch below would otherwise
            // swallow it.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is printed and swallowed, so BuildKbook completes normally and no
            // lexicon file is written if the failure came before the write.
            ConEx.Exception(ex);
        }
    }

    #endregion

    #region Private apis

    private string? GetWorkingDir(string subDirName)
    {
        // Reads the base folder from the environment on every call; nothing is cached.
        var dataDir = Environment.GetEnvironmentVariable("ErData_local_working_dir");
        // The result is a full path, so a relative value is resolved against the current
        // directory; for "/data" and "lexicons" it gives "/data/lexicons". Whether the folder
        // exists is not checked.
        return string.IsNullOrEmpty(dataDir) ? null : Path.GetFullPath(Path.Combine(dataDir, subDirName));
    }
    
    private string? CheckWorkingLexiconsDir(string? workingLexiconDir)
    {
        // A non-empty argument wins without looking at the environment.
        if (!string.IsNullOrEmpty(workingLexiconDir))
        {
            return workingLexiconDir;
        }
        
        workingLexiconDir = GetWorkingDir("lexicons");
        if (!string.IsNullOrEmpty(workingLexiconDir))
        {
            return workingLexiconDir;
        }
        
        // Reached only when neither the argument nor the environment gives a directory; callers
        // treat null as a reason to stop.
        ConEx.Error("workingLexiconDir not set.");
        return null;
    }

    #endregion
}
