/*
 * Builds SQLite dictionary files and lexicons as command-line actions. Most Eng builders fill in
 * missing paths from a working lexicons directory, which comes from the ErData_local_working_dir
 * environment variable. They then pass the shared ErDictDbFileBuilder a selector that turns each
 * source entry into a string or null. Those builders read the Eng-Cmn source db by default, so
 * BuildEngCmnSourceDbFile has to run first. BuildAllFromSourceDbFile runs the derived builders one
 * after another, while the example-sentence databases use their own builders and Kbook lexicons go
 * through a parser and a text lexicon writer.
 */
using System.Text.Json;
using IxvoNo.Cli.ErDict;
using IxvoNo.Cli.Lexicon;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Builders;
using IxvoNo.Lexicon.Parser;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static IxvoNo.Internal.CommandLine.ConEx;

namespace IxvoNo.Cli.Controllers;

[Help("ErDict utilities")]
public class ErDictController
{
    /// <summary>
    /// Default file name of the source db: BuildEngCmnSourceDbFile writes to it, and every other
    /// Eng builder reads from it when no source path is given.
    /// </summary>
    private const string DefaultEngCmnSourceDbFileName = "eng_cmn_source.db3";
    private readonly IKbookParserFactory _kbookParserFactory;
    private readonly IServiceProvider _ioC;
    private readonly ErDictDbFileBuilder _erDictDbFileBuilder;

    public ErDictController(IKbookParserFactory kbookParserFactory, ILoggerProvider logProvider, IServiceProvider ioC)
    {
        _kbookParserFactory = kbookParserFactory;
        _ioC = ioC;
        // One builder instance, created from the service provider, is shared by all the
        // db-building actions of this controller.
        _erDictDbFileBuilder = new ErDictDbFileBuilder(ioC);
        // This logger is only used when creating Kbook parsers; other messages go through the
        // static ConEx helpers such as Info and Error.
        Log = logProvider.CreateLogger("KbaseDictController");
    }

    private ILogger Log { get; }

    [Action, Help("Build EngCmnLite SQLite database file")]
    public async Task BuildAllFromSourceDbFile(CancellationToken ct = default)
    {
        Ln();

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Cmn-Lite database file...");
            await BuildEngCmnLiteDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Cmn database file...");
            await BuildEngCmnDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Cmn-Se database file...");
            await BuildEngCmnSeDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Cmn-Auth database file...");
            await BuildEngCmnAuthDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Cmn-Mm database file...");
            await BuildEngCmnMmDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Cmn-Example database file...");
            await BuildEngCmnExampleDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Eng database file...");
            await BuildEngEngDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Relative database file...");
            await BuildEngRelativeDbFile(null, null, -1, ct);
        }

        if (!ct.IsCancellationRequested)
        {
            Info("Building Eng-Inflection database file...");
            await BuildEngInflectionDbFile(null, null, -1, ct);
        }
    }

    [Action, Help("Build Eng-Cmn-Lite SQLite database file")]
    public Task BuildEngCmnLiteDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }
        // The ??= operator replaces only null, so if the directory is set, an empty output path
        // reaches the builder unchanged.
        outputFilePath ??= Path.Combine(workingLexiconDir, "er_eng_cmn_lite.db3");
        // Uses the builder's own Lite routine instead of the generic BuildDbFile with a selector.
        _erDictDbFileBuilder.BuildEngCmnLiteDbFile(sourceDbFilePath, outputFilePath, maxItems, ct);
        return Task.FromResult(0);

    }

    [Action, Help("Build EnZhWebExs(Web Example Sentence) SQLite database from BingWebExs")]
    public async Task BuildEnZhWebExsDb([Help("BingWebExs db file path")] string bingWebExsFile = "BingWebExs.db3",
        [Help("EngCmnSource db file path")] string engCmgSourceFile = "EngCmnSource.db3",
        [Help("Output file path")] string outFile = "EnZhWebExs.db3",
        [Help("Max Exs count per item")] int maxExsesPerItem = 3,
        [Help("Max FreqRank")] int maxFreqRank = -1,
        [Help("Items per batch")] int batch = 1000,
        [Help("Max items to process")] int limit = -1,
        CancellationToken ct = default)
    {
        var bingWebExsFilePath = Helper.ResolveFilePath(bingWebExsFile, ErDataDir.Mid);
        var engCmnSourceFilePath = Helper.ResolveFilePath(engCmgSourceFile, ErDataDir.Mid);
        var webExsFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);

        // Runs before the builder is created, so any handling of an existing output file happens
        // before anything writes to that path.
        Helper.RenameToNextNumberedNameIfApplicable(webExsFilePath);
        var builder = new WebExsDbBuilder(_ioC, bingWebExsFilePath, engCmnSourceFilePath, batch);
        await builder.Build(webExsFilePath, maxExsesPerItem, maxFreqRank, limit, ct);

        // The builder fills these counters during Build, so they are only meaningful after the
        // await.
        Info($"{builder.InputItemCount} input items");
        Info($"{builder.OutputItemCount} output items");
        Info($"{builder.SharedSentenceCount} sentences shared in two or more words");
        Info($"{builder.SentenceCount} sentences saved to {webExsFilePath}.");
    }

  
    [Action, Help("Build EnZhAuthExs(Auth Example Sentence) SQLite database from BingAuthWebExs")]
    public async Task BuildEnZhAuthExsDb([Help("BingAuthExs db file path")] string bingWebExsFile = "BingAuthExs.db3",
        [Help("Output file path")] string  outFile= "EnZhAuthExs.db3",
        [Help("Items per batch")] int batch = 1000,
        [Help("Max items to process")] int limit = -1,
        CancellationToken ct = default)
    {
        var bingAuthExsFilePath = Helper.ResolveFilePath(bingWebExsFile, ErDataDir.Mid);
        var authExsFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);

        Helper.RenameToNextNumberedNameIfApplicable(authExsFilePath);
        var builder = new AuthExsDbBuilder(_ioC, bingAuthExsFilePath, batch);
        await builder.Build(authExsFilePath, limit, ct);

        Info($"{builder.InputItemCount} input words");
        Info($"{builder.OutputItemCount} output words");
        Info($"{builder.SentenceCount} sentences saved to {authExsFilePath}.");
    }


    [Action, Help("Build Eng-Cmn SQLite database file")]
    public Task BuildEngCmnDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        sourceDbFilePath ??= Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_cmn.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath,
            entry => entry.TlDefs is { Count: > 0 }
                ? entry.TlDefs.Select(t => t.ToString()).Join("\n")
                : null, maxItems, ct);
        return Task.FromResult(0);

    }

    [Action, Help("Build Eng-Eng SQLite database file")]
    public Task BuildEngEngDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        sourceDbFilePath ??= Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_eng.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath,
            entry => entry.SlDefs is { Count: > 0 }
                ? entry.SlDefs.Select(t => t.ToString()).Join("\n")
                : null, maxItems, ct);
        return Task.FromResult(0);

    }


    [Action, Help("Build Eng-Cmn-Se SQLite database file")]
    public Task BuildEngCmnSeDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }

        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_cmn_se.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
            entry.TlWebDefs is { } tlDefs
                ? JsonSerializer.Serialize(tlDefs, JsonSerializerOptionsEx.Default)
                : null
            , maxItems, ct);
        return Task.FromResult(0);
    }

    [Action, Help("Build Eng-Cmn-Auth SQLite database file")]
    public Task BuildEngCmnAuthDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }

        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_cmn_auth.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
            entry.TlAuthDefs is { } authDef
                ? JsonSerializer.Serialize(authDef, JsonSerializerOptionsEx.Default)
                : null
            , maxItems, ct);

        return Task.FromResult(0);

    }

    [Action, Help("Build Eng-Relative SQLite database file")]
    public Task BuildEngRelativeDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }

        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_relative.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
            ((entry.Synonyms is { Count: > 0 }) || (entry.Antonyms is { Count: > 0 }) || (entry.Collocates is {Count: > 0  }))
                ? JsonSerializer.Serialize(new Relatives
                {
                    Synonyms = entry.Synonyms,
                    Antonyms = entry.Antonyms,
                    Collocates = entry.Collocates
                })
                : null, maxItems, ct);

        return Task.FromResult(0);

    }

    [Action, Help("Build Eng-InflectionSQLite database file")]
    public Task BuildEngInflectionDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }

        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_inflection.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
            entry.Ifls is { Count: > 0 }
                ? JsonSerializer.Serialize(entry.Ifls, JsonSerializerOptionsEx.Default)
                : null, maxItems, ct);

        return Task.FromResult(0);

    }

    [Action, Help("Build Eng-Cmn-Mm SQLite database file")]
    public Task BuildEngCmnMmDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }

        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_cmn_mm.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
            string.IsNullOrEmpty(entry.Mm)
                ? null
                : entry.Mm, maxItems, ct);

        return Task.FromResult(0);

    }

    [Action, Help("Build Eng-Cmn-Example SQLite database file")]
    public Task BuildEngCmnExampleDbFile(string? sourceDbFilePath = null, string? outputFilePath = null, int maxItems = -1, CancellationToken ct = default)
    {
        var workingLexiconDir = CheckWorkingLexiconsDir(null);
        if (workingLexiconDir == null && (sourceDbFilePath == null || String.IsNullOrEmpty(outputFilePath)))
        {
            return Task.FromResult(-1);
        }
        if (sourceDbFilePath == null)
        {
            sourceDbFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }

        if (String.IsNullOrEmpty(outputFilePath))
        {
            outputFilePath = Path.Combine(workingLexiconDir, "er_eng_cmn_example.db3");
        }

        _erDictDbFileBuilder.BuildDbFile(sourceDbFilePath, outputFilePath, entry =>
           entry.Exses is not { Count: > 0 }
                ? null
                : JsonSerializer.Serialize(entry.Exses, JsonSerializerOptionsEx.Default), maxItems, ct);

        return Task.FromResult(0);

    }

    [Action, Help("Build Eng-Cmn-Source SQLite database file, which will be used for building various dict db files")]
    public Task BuildEngCmnSourceDbFile(string? outputFilePath = null, string? workingLexiconDir = null, int maxItems = -1, CancellationToken ct = default)
    {
        workingLexiconDir = CheckWorkingLexiconsDir(workingLexiconDir);
        if (workingLexiconDir == null)
        {
            return Task.FromResult(-1);
        }
        if (outputFilePath == null)
        {
            outputFilePath = Path.Combine(workingLexiconDir, DefaultEngCmnSourceDbFileName);
        }

        var wordFreqFile = Path.Combine(workingLexiconDir, "WordFreq.db3");
        if (!File.Exists(wordFreqFile))
        {
            Error(wordFreqFile + " doesn't exist");
            return Task.FromResult(-1);
        }

        var erDictFile = Path.Combine(workingLexiconDir, "ErDict.db3");
        if (!File.Exists(erDictFile))
        {
            Error(erDictFile + " doesn't exist");
            return Task.FromResult(-1);
        }

        var bingDictFile = Path.Combine(workingLexiconDir, "BingDict.db3");
        if (!File.Exists(bingDictFile))
        {
            Error(bingDictFile + " doesn't exist");
            return Task.FromResult(-1);
        }

        var slOmwDataFile = Path.Combine(workingLexiconDir, "Omw.lexicon", "wn-data-eng.omw");
        if (!File.Exists(slOmwDataFile))
        {
            Error(slOmwDataFile + " doesn't exist");
            return Task.FromResult(-1);
        }

        var tlOmwDataFile = Path.Combine(workingLexiconDir, "Omw.lexicon", "wn-data-cmn.omw");
        if (!File.Exists(tlOmwDataFile))
        {
            Error(tlOmwDataFile + " doesn't exist");
            return Task.FromResult(-1);
        }

        // This line runs only when every input exists; maxItems and the token are passed through
        // to the builder.
        _erDictDbFileBuilder.BuildEngCmnSourceDbFile(outputFilePath,  wordFreqFile, erDictFile, bingDictFile, slOmwDataFile, tlOmwDataFile, maxItems, ct);
        return Task.FromResult(0);

    }


    [Action, Help("Build Kbook lexicon")]
    public async Task BuildKbook(string bkid, string lexiconFilePath, bool discardNote = false, CancellationToken ct = default)
    {
        await BuildKbookAsync(bkid, lexiconFilePath, discardNote, null, ct);
    }

    private async Task BuildKbookAsync(string bkid, string lexiconFilePath, bool discardNote,
        Func<LexiconHeader.Builder, IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>, CancellationToken, Task<IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>>>? postProcess, CancellationToken ct)
    {
        try
        {
            var factory =
                new TextLexiconWriterFactory(_ioC.GetRequiredService<IFileStore>(), NullLogger<TextLexiconWriter>.Instance);
            // A fresh header builder goes into the parser, which fills it; the code reads it back
            // through HeaderBuilder after ParseAsync.
            var parser = _kbookParserFactory.CreateParser(bkid, discardNote, new LexiconHeader.Builder(), Log);
            await parser.ParseAsync(ct);
            var header = parser.HeaderBuilder;
            IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>? table;
            if (postProcess != null)
            {
                table = await postProcess(header, parser.EntriesTable, ct);
            }
            else
            {
                table = parser.EntriesTable;
            }
            Info("Building lexicon " + lexiconFilePath + "...");
            var lexBuilder = factory.CreateWriter(header, table);
            lexBuilder.CreateLexiconFile(lexiconFilePath);

        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Exception(ex);
        }

    }

    private string? GetWorkingDir(string subDirName)
    {
        var workingDir = Environment.GetEnvironmentVariable("ErData_local_working_dir");
        if (String.IsNullOrEmpty(workingDir))
        {
            return null;
        }
        return Path.GetFullPath(Path.Combine(workingDir, subDirName));
    }

    private string? CheckWorkingLexiconsDir(string? workingLexiconDir)
    {
        if (!String.IsNullOrEmpty(workingLexiconDir))
        {
            return workingLexiconDir;
        }
        workingLexiconDir = GetWorkingDir("lexicons");
        if (!String.IsNullOrEmpty(workingLexiconDir))
        {
            return workingLexiconDir;
        }
        Error("workingLexiconDir not set.");
        return null;
    }
}
