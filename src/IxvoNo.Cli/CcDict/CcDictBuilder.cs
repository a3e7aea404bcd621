/*
 * Turns word lists and model output into per-language dictionary databases and their side files.
 * Word lists are read line by line and filtered by comment markers, an ordinal start/end range and
 * an optional limit, then sent in batches of 100 to a translator from the injected factory. The
 * JSON it returns becomes MlWord records, GetEntities turns those into LiteLemmaEntity rows, and
 * output database i always receives the rows for target language i. Other entry points follow the
 * same path from batch-result JSONL or delimited text, repair an existing database against a
 * reference one, sort raw delimited lines into categories, or write batch request files. Every
 * public method except GenBatchFile resets the counters before updating them, while _keyLines
 * keeps growing across calls, so SaveKeyLines and PrintKeyLinesSum report whatever CheckRawFile
 * calls have collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using IxvoNo.Article;
using IxvoNo.Catalyst.Base;
using IxvoNo.Cli.Utils;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.Extensions;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Logic;
using IxvoNo.Lemmatizer;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.CcDict;

public class CcDictBuilder
{
    public const string CcDictsDirName = "cc_dicts";
    /// <summary>
    /// Maps a category name from CheckRawFile (such as "Error", "No Trans" or "Output") to every
    /// line that fell into it. It is never cleared, so repeated CheckRawFile calls add to the same
    /// lists.
    /// </summary>
    private readonly Dictionary<string, List<string>> _keyLines = new();
    private readonly IWordTranslatorFactory _wordTranslatorFactory;
    /// <summary>
    /// Endpoint handed to every translator this instance creates; it defaults to an empty string.
    /// </summary>
    private readonly string _endPoint;

    /// <summary>
    /// Resolves the translator factory at construction, so IWordTranslatorFactory must already be
    /// registered in the container or construction throws.
    /// </summary>
    public CcDictBuilder(IServiceProvider ioC, string endPoint = "")
    {
        IoC = ioC;
        _wordTranslatorFactory = IoC.GetRequiredService<IWordTranslatorFactory>();
        _endPoint = endPoint;
    }

    /// <summary>
    /// Set only by RetrieveWords and BuildCcDict when a log path is given; each method's finally
    /// block prints its summary and disposes it when it is non-null.
    /// </summary>
    private MarkdownLogWriter? _logWriter;

    public IServiceProvider IoC { get; }
    /// <summary>
    /// Counts lines that passed the comment and range filters, including lines later skipped as
    /// existing; in GenBatchFile it counts words read instead.
    /// </summary>
    public int InputItemCount { get; private set; }
    /// <summary>
    /// Number of entities written, counted once per output database, so 10 words with two target
    /// languages add 20.
    /// </summary>
    public int OutputItemCount { get; private set; }
    /// <summary>
    /// Incremented by GetEntities for each entity whose definition ended up empty.
    /// </summary>
    public int NoDefItemCount { get; private set; }
    public int ExistingItemCount { get; private set; }

    /// <summary>
    /// Use this method to retrieve words from local OpenAI compatible API (i.e. Ollama, LM Studio...).
    /// </summary>
    public async Task RetrieveWords(string sourceLang, string[] targetLangs,
        string wordListFilePath, string? logFilePath, string? rawFilePath,
        string? startWord, string? endWord, bool noLemma, bool noIpa,
        bool noPos, int limit = -1, CancellationToken ct = default)
    {
        // An empty or null log path leaves no writer, and the finally block then skips the
        // summary.
        _logWriter = string.IsNullOrEmpty(logFilePath)
            ? null
            : MarkdownLogWriter.OpenLogFile(IoC.GetRequiredService<IFileStore>(), logFilePath);

        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;
        ExistingItemCount = 0;
        ConEx.DotProgress(0, ct: ct, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);

        // Uses a placeholder API key with the configured endpoint, so the endpoint has to accept
        // requests without a real key.
        var translator =
            CreateWordTranslator(sourceLang, targetLangs, noLemma, noIpa, noPos, _endPoint, "no_api_key");
        var downloadedText = string.Empty;
        // Streamed response chunks are collected here and flushed to the raw file after each
        // request, so the raw file holds the full model text for each batch.
        translator.UpdateAction = s => downloadedText += s;
        // Appends rather than overwrites, and AutoFlush makes each batch's text reach disk as soon
        // as it is written.
        StreamWriter? textWriter = string.IsNullOrEmpty(rawFilePath) ? null : File.AppendText(rawFilePath);
        if (textWriter != null)
        {
            textWriter.AutoFlush = true;
        }

        // Serves as batch size, progress step and retry threshold: unanswered words are retried
        // only while more than 50 of them are left.
        var dotCount = 100;
        var words = new List<string>();

        // Local function that shares words, translator and downloadedText with the enclosing
        // method. It sends the pending words, records which ones came back, and leaves the
        // unanswered ones in words.
        async Task ProcessWords(HashSet<string> keys, StreamWriter? writer, CancellationToken ct1)
        {
            var jsonString = await translator.TranslateToJsonAsync(words, ct: ct1);

            writer?.Write(downloadedText + '\n');
            downloadedText = string.Empty;

            var mws = translator.DeserializeJson(jsonString);

            // An empty or unparseable answer drops the whole batch without retry, and those words
            // are not added to keys, so a later copy of them in the file is queued again.
            if (mws.Length == 0)
            {
                // clear up words
                words.Clear();

                return;
            }

            // remove redundancy
            keys.UnionWith(mws.Select(mw => mw.Word?.ToLowerInvariant() ?? string.Empty)); // answered: no retry
            // Words still missing after the model's answer are kept for retry and also added to
            // keys, so a duplicate further down the file counts as existing instead of being
            // queued twice.
            var adding = new List<string>();
            foreach (var word in words)
            {
                var key = word.ToLowerInvariant();
                if (!keys.Contains(key))
                {
                    adding.Add(word);
                    keys.Add(key);
                }
            }

            adding.Shuffle(); // shuffle order of results

            words.Clear(); // clear up words and store ones that require retry

            words.AddRange(adding);
            // Example: a batch of 100 gets 40 answers, so 60 remain and are retried; if that retry
            // answers 20, the 40 left stay in words and go out with the next batch read from the
            // file.
            while (words.Count > (dotCount / 2))
            {
                ct1.ThrowIfCancellationRequested();

                await ProcessWords(keys, writer, ct1); // recursive
            }
        }

        try
        {
            // cache to avoid duplication 
            var keys = new HashSet<string>();

            using (var reader = File.OpenText(wordListFilePath))
            {
                while (!reader.EndOfStream)
                {
                    // A negative limit means no limit; a limit of 0 stops before reading any line.
                    if (limit >= 0 && InputItemCount >= limit)
                    {
                        break;
                    }

                    var word = await reader.ReadLineAsync(ct);
                    // Blank lines and lines starting with '#', '/' or '*' are skipped and do not
                    // count toward InputItemCount or the limit.
                    if (string.IsNullOrWhiteSpace(word) || word.StartsWith('#') ||
                        word.StartsWith('/') ||
                        word.StartsWith('*'))
                    {
                        continue;
                    }

                    // The range check is ordinal and case-sensitive, with startWord inclusive and
                    // endWord exclusive: with "b" and "d", "apple" and "d" are skipped and
                    // "banana" is kept.
                    if (!string.IsNullOrEmpty(startWord) && string.CompareOrdinal(word, startWord) < 0)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(endWord) && string.CompareOrdinal(word, endWord) >= 0)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(word))
                    {
                        var key = word.ToLowerInvariant();
                        // keys only holds words that earlier batches sent or answered, so a
                        // duplicate inside the current batch is not caught here.
                        if (!keys.Contains(key))
                        {
                            words.Add(word);
                        }
                        else
                        {
                            ExistingItemCount++;
                        }
                    }

                    InputItemCount++;

                    // A batch goes out every 100 counted lines, even when many of them were
                    // existing words and fewer than 100 are queued.
                    if (InputItemCount > 0 && (InputItemCount % dotCount) == 0)
                    {
                        await ProcessWords(keys, textWriter, ct);
                    }

                    // When the progress helper returns false, reading stops, and the remaining
                    // words are still sent below.
                    if (!ConEx.DotProgress(InputItemCount, ct: ct, batchCount: dotCount,
                            dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta))
                    {
                        break;
                    }
                }

                // Sends what is left after the loop, including any carried-over retries of 50
                // words or fewer.
                await ProcessWords(keys, textWriter, ct); // processing any remaining words

                ConEx.DotProgress(InputItemCount, true, ct: ct, batchCount: dotCount,
                    dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);
            }
        }
        finally
        {
            if (textWriter != null)
            {
                await textWriter.DisposeAsync();
            }

            _logWriter?.PrintSum();
            _logWriter?.Dispose();
        }
    }

    public async Task BuildCcDict(string sourceLang, string[] targetLangs,
        string wordListFilePath, string[] outFilePaths,
        string? logFilePath, string? rawFilePath,
        string? startWord, string? endWord, bool noLemma, bool noIpa, bool noPos, int limit = -1,
        CancellationToken ct = default)
    {
        _logWriter = string.IsNullOrEmpty(logFilePath)
            ? null
            : MarkdownLogWriter.OpenLogFile(IoC.GetRequiredService<IFileStore>(), logFilePath);

        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;
        ExistingItemCount = 0;
        ConEx.DotProgress(0, ct: ct, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);

        var translator =
            CreateWordTranslator(sourceLang, targetLangs, noLemma, noIpa, noPos, _endPoint, "no_api_key");
        var downloadedText = string.Empty;
        translator.UpdateAction = s => downloadedText += s;
        // Each output path gets its own database, created with its table if needed;
        // outFilePaths[i] stores translations into targetLangs[i].
        var outDss = outFilePaths.Select(x => CreateOutDs(x)).ToArray();
        StreamWriter? textWriter = string.IsNullOrEmpty(rawFilePath) ? null : File.AppendText(rawFilePath);
        if (textWriter != null)
        {
            textWriter.AutoFlush = true;
        }

        var dotCount = 100;
        var words = new List<string>();

        // Sends the pending words, converts the answer into entities for each target language, and
        // saves them. With retryFailed, words that got no entity in the first database are sent
        // again while more than 50 remain.
        async Task TranslateAndSave(LiteLemmaDs[] dss, StreamWriter? writer, bool retryFailed,
            CancellationToken ct1)
        {
            var jsonString = await translator.TranslateToJsonAsync(words, ct: ct1);

            writer?.Write(downloadedText + '\n');
            downloadedText = string.Empty;

            var mws = translator.DeserializeJson(jsonString);

            // If the answer yields no words, the batch is dropped and nothing is saved.
            if (mws.Length == 0)
            {
                words.Clear();

                return;
            }

            var existing = new HashSet<string>();

            for (var i = 0; i < dss.Length; i++)
            {
                var ds = dss[i];
                // The same MlWord results are mapped once per target language, and targetLangs[i]
                // selects which translation goes into dss[i].
                var entities = GetEntities(mws, sourceLang, targetLangs[i]);

                // Only the first non-empty entity set fills existing, so it holds the keys
                // answered for the earliest database that got any rows.
                if (existing.Count == 0 && retryFailed)
                {
                    existing = entities.Select(x => x.Key).ToHashSet();
                }

                OutputItemCount += entities.Count;

                // A failed save is reported on the console and processing continues; the words are
                // not retried.
                if (!ds.CreateOrUpdateAll(entities))
                {
                    ConEx.Error("save failed!!!");
                }
            }

            if (retryFailed)
            {
                // keep the words that got no entity and retry them
                var failed = new List<string>();
                foreach (var word in words)
                {
                    if (!existing.Contains(word.ToLowerInvariant()))
                    {
                        failed.Add(word);
                    }
                }

                failed.Shuffle();

                words.Clear();
                words.AddRange(failed);

                // Same threshold as in RetrieveWords: retries go on while more than 50 failed
                // words remain, and each pass re-shuffles the order.
                while (words.Count > (dotCount / 2))
                {
                    ct1.ThrowIfCancellationRequested();

                    await TranslateAndSave(dss, writer, retryFailed, ct1); // recursive
                }
            }

            // Clears whatever is left, so unlike RetrieveWords, 50 or fewer failed words are not
            // carried into the next batch.
            words.Clear();
        }

        try
        {
            using (var reader = File.OpenText(wordListFilePath))
            {
                while (!reader.EndOfStream)
                {
                    if (limit >= 0 && InputItemCount >= limit)
                    {
                        break;
                    }

                    var word = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(word) || word.StartsWith('#') ||
                        word.StartsWith('/') ||
                        word.StartsWith('*'))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(startWord) && string.CompareOrdinal(word, startWord) < 0)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(endWord) && string.CompareOrdinal(word, endWord) >= 0)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(word))
                    {
                        var key = word.ToLowerInvariant();
                        // Only the first output database is checked, so a word already stored
                        // there is skipped even if the other databases lack it.
                        if (!outDss[0].FindByKey(key).Any())
                        {
                            words.Add(word);
                        }
                        else
                        {
                            ExistingItemCount++;
                        }
                    }

                    InputItemCount++;

                    if (InputItemCount > 0 && (InputItemCount % dotCount) == 0)
                    {
                        // Calls here pass retryFailed false, so words without an answer are not
                        // sent again.
                        await TranslateAndSave(outDss, textWriter, false, ct);
                    }

                    if (!ConEx.DotProgress(InputItemCount, ct: ct, batchCount: dotCount,
                            dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta))
                    {
                        break;
                    }
                }

                await TranslateAndSave(outDss, textWriter, false, ct); // processing any remaining words

                ConEx.DotProgress(InputItemCount, true, ct: ct, batchCount: dotCount,
                    dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);
            }
        }
        finally
        {
            foreach (var outDs in outDss)
            {
                outDs.Dispose();
            }

            if (textWriter != null)
            {
                await textWriter.DisposeAsync();
            }

            _logWriter?.PrintSum();
            _logWriter?.Dispose();
        }
    }

    /// <summary>
    /// Use this method to parse LLM API batch response and presist to cc_dict database.
    /// </summary>
    public async Task BuildCcDictFromJsonl(string sourceLang, string[] targetLangs,
        string batchResultFilePath,
        string? refDbFilePath, string[] outDbFilePaths,
        string? invalidFilePath, string? outRawFilePath,
        bool noLemma, bool noIpa, bool noPos, string delimiter = "\t",
        CancellationToken ct = default)
    {
        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;
        ExistingItemCount = 0;
        ConEx.DotProgress(0, ct: ct, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);

        var translator =
            CreateWordTranslator(sourceLang, targetLangs, noLemma, noIpa, noPos, _endPoint, "no_api_key");
        StreamWriter? invalidFileWriter = string.IsNullOrEmpty(invalidFilePath)
            ? null
            : File.CreateText(invalidFilePath);
        StreamWriter? outRawFileWriter = string.IsNullOrEmpty(outRawFilePath)
            ? null
            : File.CreateText(outRawFilePath);

        var outDss = outDbFilePaths.Select(x => CreateOutDs(x)).ToArray();
        // Opens the reference database only when a path is given; it supplies identifiers and
        // phonetics that FixEntity copies onto new rows.
        var refDs = refDbFilePath == null ? null : new LiteLemmaDs.Factory(IoC).CreateDs(refDbFilePath);
        // One progress dot for every 10 response lines, since each line carries a whole request's
        // answer.
        var dotCount = 10;

        try
        {
            using (var reader = File.OpenText(batchResultFilePath))
            {
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync(ct);
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    // Each line is one batch-result JSON object; only the first choice's message
                    // content is used.
                    var result = JsonSerializer.Deserialize<BatchResultItem>(line);
                    // Lines with no choices or no message content are skipped and not counted in
                    // InputItemCount.
                    if (result?.Response?.Body?.Choices.Count == 0)
                    {
                        continue;
                    }

                    var jsonString = result?.Response?.Body?.Choices[0].Message?.Content;
                    if (jsonString == null)
                    {
                        continue;
                    }

                    if (outRawFileWriter != null)
                    {
                        // Flushed after every line so the raw file matches what has been processed
                        // if the run stops early.
                        await outRawFileWriter.WriteLineAsync(jsonString);
                        await outRawFileWriter.FlushAsync(ct);
                    }

                    // Each line of the content is decoded and saved on its own, so one bad line
                    // does not discard its neighbours.
                    var mwStrings = jsonString.Split('\n');
                    foreach (var mwString in mwStrings)
                    {
                        await DecodeAndSaveAsync(translator, sourceLang, targetLangs,
                            outDss, mwString,
                            invalidFileWriter, refDs, delimiter, ct);
                    }

                    InputItemCount++;

                    if (!ConEx.DotProgress(InputItemCount, ct: ct, batchCount: dotCount,
                            dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta))
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            foreach (var outDs in outDss)
            {
                outDs.Dispose();
            }

            invalidFileWriter?.Dispose();
            outRawFileWriter?.Dispose();
            refDs?.Dispose();

            _logWriter?.PrintSum();
            _logWriter?.Dispose();
        }

        // Runs after the finally block, so the closing progress call happens only when the loop
        // finished without throwing.
        ConEx.DotProgress(InputItemCount, true, ct: ct, batchCount: dotCount,
            dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);
    }

    /// <summary>
    /// Converts one delimited answer line into MlWord records, writes any undecodable parts to the
    /// invalid file, and saves entities for every target language, after aligning them with refDs
    /// when one is given.
    /// </summary>
    private async Task DecodeAndSaveAsync(IWordTranslator translator,
        string sourceLang, string[] targetLangs, LiteLemmaDs[] dss, 
        string queryResult,
        StreamWriter? invalidFileWriter, LiteLemmaDs? refDs = null, string delimiter = "\t",
        CancellationToken ct = default)
    {
        // ConvertToJson both builds the JSON and reports the parts it could not parse through
        // invalidLines.
        var mwsJson = translator.ConvertToJson(queryResult, out var invalidLines, delimiter);

        if (invalidFileWriter != null)
        {
            foreach (var line in invalidLines)
            {
                await invalidFileWriter.WriteLineAsync(line);
                await invalidFileWriter.FlushAsync(ct);
            }
        }

        var mws = translator.DeserializeJson(mwsJson);

        var existing = new HashSet<string>();

        for (var i = 0; i < dss.Length; i++)
        {
            var ds = dss[i];
            var entities = GetEntities(mws, sourceLang, targetLangs[i]);

            // fix entity
            var list = refDs == null ? entities : new List<LiteLemmaEntity>();
            if (refDs != null)
            {
                foreach (var entity in entities)
                {
                    list.Add(FixEntity(entity, refDs));
                }
            }

            if (existing.Count == 0)
            {
                existing = list.Select(x => x.Key).ToHashSet();
            }

            // Counts the saved entities once per database.
            OutputItemCount += list.Count;

            if (!ds.CreateOrUpdateAll(list))
            {
                ConEx.Error("save failed!!!");
            }
        }
    }

    /// <summary>
    /// Apply this method if you got a properly formed .db file in the first place.
    /// </summary>
    public async Task BuildCcDictFromTsv(string sourceLang, string[] targetLangs,
        string tsvFilePath,
        string? refDbFilePath, string[] outDbFilePaths,
        string? invalidFilePath, string? outRawFilePath,
        bool noLemma, bool noIpa, bool noPos, string delimiter = "\t",
        CancellationToken ct = default)
    {
        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;
        ExistingItemCount = 0;
        ConEx.DotProgress(0, ct: ct, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);

        StreamWriter? invalidFileWriter = string.IsNullOrEmpty(invalidFilePath)
            ? null
            : File.CreateText(invalidFilePath);
        StreamWriter? outRawFileWriter = string.IsNullOrEmpty(outRawFilePath)
            ? null
            : File.CreateText(outRawFilePath);

        var refDs = refDbFilePath == null ? null : new LiteLemmaDs.Factory(IoC).CreateDs(refDbFilePath);
        // Builds a fixer that takes every field except the definition from refDs; refDs may be
        // null here.
        var fixer = new LiteLemmaEntityFixer(refDs, LiteLemmaEntityFixer.AllFieldsButDef);

        // Same setup as CreateOutDs: each output database gets its table created before anything
        // is written.
        var outDss = outDbFilePaths.Select(x =>
        {
            var ds = new LiteLemmaDs.Factory(IoC).CreateDs(x);
            ds.InitTable(); // create table if not exists
            return ds;
        }).ToArray();
        var translator =
            CreateWordTranslator(sourceLang, targetLangs, noLemma, noIpa, noPos, _endPoint, "no_api_key");

        var dotCount = 100;
        // Buffer of decoded rows shared with SaveToDb, which writes them to every database and
        // then empties it.
        var mws = new List<MlWord>();

        try
        {
            using (var reader = File.OpenText(tsvFilePath))
            {
                while (!reader.EndOfStream)
                {
                    var mwString = await reader.ReadLineAsync(ct);
                    if (string.IsNullOrEmpty(mwString))
                    {
                        continue;
                    }

                    // A null result means the line could not be split into a word record; such
                    // lines go to the invalid file only, not to the raw file.
                    var mw = translator.DecodeDelimiterString(mwString, delimiter);
                    if (mw == null)
                    {
                        if (invalidFileWriter != null)
                        {
                            await invalidFileWriter.WriteLineAsync(mwString);
                            await invalidFileWriter.FlushAsync(ct);
                        }

                        continue;
                    }

                    if (outRawFileWriter != null)
                    {
                        await outRawFileWriter.WriteLineAsync(mwString);
                        await outRawFileWriter.FlushAsync(ct);
                    }

                    mws.Add(mw);

                    InputItemCount++;

                    // SaveToDb is passed as a callback, and because it clears mws, the buffer
                    // holds only the rows read since its last call.
                    if (!ConEx.DotProgress(InputItemCount, false, ct, dotCount, 5,
                            () => SaveToDb(mws, sourceLang, targetLangs, outDss, fixer), null, null, null,
                            ConsoleColor.Magenta, ConsoleColor.DarkMagenta))
                    {
                        break;
                    }
                }

                // The closing call passes SaveToDb in a later argument slot, next to the finished
                // flag, for the rows still in the buffer.
                ConEx.DotProgress(InputItemCount, true, ct, dotCount, 5, null, null, null,
                    () => SaveToDb(mws, sourceLang, targetLangs, outDss, fixer),
                    ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
            }
        }
        finally
        {
            foreach (var outDs in outDss)
            {
                outDs.Dispose();
            }

            if (invalidFileWriter != null)
            {
                await invalidFileWriter.DisposeAsync();
            }

            if (outRawFileWriter != null)
            {
                await outRawFileWriter.DisposeAsync();
            }

            refDs?.Dispose();
            _logWriter?.PrintSum();
            _logWriter?.Dispose();
        }
    }

    /// <summary>
    /// Apply this method if you have an existing good .db file that needs to be fixed (i.e. properly update entities).
    /// </summary>
    public Task FixCcDict(string inFilePath,
        string? refFilePath,
        IReadOnlyList<string> fields,
        CancellationToken ct = default)
    {
        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;
        ExistingItemCount = 0;

        ConEx.DotProgress(0, ct: ct, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);
        // An empty field list means repairing every field except the definition.
        if (fields.Count == 0)
        {
            fields = LiteLemmaEntityFixer.AllFieldsButDef;
        }

        var refDs = refFilePath == null ? null : new LiteLemmaDs.Factory(IoC).CreateDs(refFilePath);
        var fixer = new LiteLemmaEntityFixer(refDs, fields);
        var ds = new LiteLemmaDs.Factory(IoC).CreateDs(inFilePath);
        var dotCount = 1000;
        var workingEntities = new List<LiteLemmaEntity>();

        try
        {
            // Entities are read from the same database they are written back to, in batches of
            // 1000.
            foreach (var entity in ds.FindAll())
            {
                workingEntities.Add(entity);

                InputItemCount++;

                if (!ConEx.DotProgress(InputItemCount, false, ct, dotCount, 5,
                        () => UpdateEntities(workingEntities, ds, fixer), null, null, null,
                        ConsoleColor.Magenta, ConsoleColor.DarkMagenta))
                {
                    break;
                }
            }

            ConEx.DotProgress(InputItemCount, true, ct, dotCount, 5, null, null, null,
                () => UpdateEntities(workingEntities, ds, fixer),
                ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
        }
        finally
        {
            ds.Dispose();
            refDs?.Dispose();

            _logWriter?.PrintSum();
            _logWriter?.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs each entity through the fixer, writes the results back to ds, and clears the input so
    /// the caller's list can collect the next batch. It always returns true, even when the save
    /// fails.
    /// </summary>
    private bool UpdateEntities(ICollection<LiteLemmaEntity> entities, LiteLemmaDs ds, LiteLemmaEntityFixer fixer)
    {
        // With no fixer, the entities are saved unchanged.
        var list = fixer == null ? entities : new List<LiteLemmaEntity>();

        if (fixer != null)
        {
            foreach (var entity in entities)
            {
                list.Add(fixer.FixEntity(entity));
            }
        }

        OutputItemCount += entities.Count;

        if (!ds.CreateOrUpdateAll(list))
        {
            ConEx.Error("save failed!!!");
        }

        // Clearing here is what lets the caller keep reusing one list; without it, every later
        // batch would save earlier rows again.
        entities.Clear();

        return true;
    }

    /// <summary>
    /// Writes the buffered rows to every database, pairing dss[i] with targetLangs[i] and passing
    /// each entity through the fixer, then clears the buffer and returns true.
    /// </summary>
    private bool SaveToDb(ICollection<MlWord> mws, string sourceLang, string[] targetLangs,
        LiteLemmaDs[] dss, LiteLemmaEntityFixer fixer)
    {
        for (var i = 0; i < dss.Length; i++)
        {
            var targetLang = targetLangs[i];
            var entities = GetEntities(mws, sourceLang, targetLang);

            var list = fixer == null ? entities : new List<LiteLemmaEntity>();

            if (fixer != null)
            {
                foreach (var entity in entities)
                {
                    list.Add(fixer.FixEntity(entity));
                }
            }

            // Adds the entity count once per database, so 10 rows and two target languages add 20.
            OutputItemCount += entities.Count;

            if (!dss[i].CreateOrUpdateAll(list))
            {
                ConEx.Error("save failed!!!");
            }
        }

        mws.Clear();

        return true;
    }

    /// <summary>
    /// Keeps the new entity's definition and language tags but takes identity and pronunciation
    /// fields from the reference row with the same key, so updates line up with the reference
    /// database's records.
    /// </summary>
    private LiteLemmaEntity FixEntity(LiteLemmaEntity entity, LiteLemmaDs? refDs)
    {
        if (refDs == null)
        {
            return entity;
        }

        var refEntity = refDs.FindOneByKey(entity.Key);
        // A missing or empty reference row leaves the entity unchanged.
        if (refEntity == null || refEntity.IsEmpty)
        {
            return entity;
        }

        var builder = new LiteLemmaEntity.Builder();
        builder.CopyFrom(entity);

        builder.Id = refEntity.Id;
        builder.RefId = refEntity.RefId;
        builder.Title = refEntity.Title;
        builder.Key = refEntity.Key;
        builder.PhoneticA = refEntity.PhoneticA;
        builder.PhoneticB = refEntity.PhoneticB;
        builder.FreqRank = refEntity.FreqRank;

        return builder.Build();
    }

    /// <summary>
    /// You can apply this method to clean raw .txt file before generating .db file.
    /// </summary>
    public async Task CheckRawFile(string sourceLang, string[] targetLangs,
        string inRawFilePath, string outRawFilePath, string sourceDelimiter,
        bool noLemma = false, bool noIpa = false, bool noPos = false,
        CancellationToken ct = default)
    {
        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;
        ExistingItemCount = 0;
        ConEx.DotProgress(0, ct: ct, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);

        var translator =
            CreateWordTranslator(sourceLang, targetLangs, noLemma, noIpa, noPos, _endPoint, "no_api_key");

        var outRawFileWriter = File.CreateText(outRawFilePath);
        var delimiter = sourceDelimiter ?? "\t";
        // POS names must match a PartOfSpeech member exactly, with the same case, for a line to
        // pass.
        var validPosNames = System.Enum.GetNames(typeof(PartOfSpeech)).ToHashSet();

        var dotCount = 1000;

        try
        {
            using (var reader = File.OpenText(inRawFilePath))
            {
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // Lines are trimmed before decoding, so surrounding spaces never reach the
                    // output file.
                    var mwString = line?.Trim();
                    var mw = translator.DecodeDelimiterString(mwString, delimiter);

                    if (mw == null)
                    {
                        // No MwString
                        if (!string.IsNullOrWhiteSpace(mwString))
                        {
                            // Only the first matching category applies: Error, Empty, No Trans, No
                            // Word and Invalid POS each keep the line out of the output file.
                            IncKeyCount("Error", mwString);
                        }
                        else
                        {
                            IncKeyCount("Empty", string.Empty);
                        }
                    }
                    else if (mw.Translations.All(x => string.IsNullOrWhiteSpace(x.Text)))
                    {
                        // No TransString
                        IncKeyCount("No Trans", mwString);
                    }
                    else if (string.IsNullOrWhiteSpace(mw.Word))
                    {
                        // No Word
                        IncKeyCount("No Word", mwString);
                    }
                    else if ((!noPos && string.IsNullOrEmpty(mw.Pos)) ||
                             (!noPos && !validPosNames.Contains(mw.Pos)))
                    {
                        // Invalid Pos
                        IncKeyCount("Invalid POS", mwString);
                    }
                    else
                    {
                        // The next three checks only tag the line, and the line is still written
                        // to the output.
                        if (mw.Translations.Any(x => string.IsNullOrWhiteSpace(x.Text)))
                        {
                            // No TransString
                            IncKeyCount("Partial Trans", mwString);
                        }

                        if (!noIpa && string.IsNullOrWhiteSpace(mw.Ipa))
                        {
                            // No Ipa
                            IncKeyCount("No IPA", mwString);
                        }

                        if (!noPos && string.IsNullOrWhiteSpace(mw.Pos))
                        {
                            // No Pos
                            IncKeyCount("No POS", mwString);
                        }

                        // Normalises the output to tabs, so with delimiter "|" the line "a|b" is
                        // written as "a\tb".
                        if (delimiter != "\t")
                        {
                            mwString = mwString?.Replace(delimiter, "\t");
                        }

                        await outRawFileWriter.WriteLineAsync(mwString);
                        await outRawFileWriter.FlushAsync(ct);

                        IncKeyCount("Output", mwString);
                    }

                    InputItemCount++;

                    if (!ConEx.DotProgress(InputItemCount, ct: ct, batchCount: dotCount,
                            dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta))
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            // The writer has to be disposed first so the file is complete and closed before
            // SortAndDistinctTextFile reads and rewrites it.
            await outRawFileWriter.DisposeAsync();
        }

        // Rewrites the output without duplicate lines, in sorted order.
        SortAndDistinctTextFile(outRawFilePath);

        ConEx.DotProgress(InputItemCount, true, ct: ct, batchCount: dotCount,
            dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);
    }

    /// <summary>
    /// Files the line under the category and creates the list on first use; a null line is stored
    /// as an empty string.
    /// </summary>
    private void IncKeyCount(string key, string? line)
    {
        if (!_keyLines.ContainsKey(key))
        {
            _keyLines[key] = new List<string>();
        }

        _keyLines[key].Add(line ?? string.Empty);
    }

    /// <summary>
    /// Without lines, it reads the file's current content; with lines, it ignores the file's
    /// content and overwrites it. Ordering uses the default string comparer, which depends on the
    /// current culture.
    /// </summary>
    private void SortAndDistinctTextFile(string filePath, string[]? lines = null)
    {
        if (lines == null)
        {
            lines = File.ReadAllLines(filePath);
        }

        var newLines = lines.Distinct()
            .OrderBy(line => line)
            .ToArray();

        File.WriteAllLines(filePath, newLines);
    }

    /// <summary>
    /// You can apply this method to the result of CheckRawFile() above.
    /// </summary>
    public void SaveKeyLines(string filePathBase, string fileExt)
    {
        // Writes one file per category, leaving out "Output" and "Empty": "No Trans" with base
        // "out" and extension "txt" becomes "out_No_Trans.txt".
        foreach (var kvPair in _keyLines)
        {
            if (kvPair.Key == "Output")
            {
                continue;
            }

            if (kvPair.Key == "Empty")
            {
                continue;
            }

            var str = kvPair.Key.Replace(' ', '_');
            var fileName = $"{filePathBase}_{str}.{fileExt}";

            SortAndDistinctTextFile(fileName, kvPair.Value.ToArray());
        }
    }

    public void PrintKeyLinesSum()
    {
        foreach (var kvPair in _keyLines)
        {
            // Prints each category's line count with thousands separators.
            ConEx.EmInfo($"{kvPair.Key}: {kvPair.Value.Count:N0}");
        }
    }

    /// <summary>
    /// Writes a batch request file for the LLM API, one request per group of words from the word list.
    /// </summary>
    public Task GenBatchFile(string sourceLang, string[] targetLangs,
        string wordListFilePath, string outFilePath, int wordsPerRequest = 100, int tokensLimitPerRequest = 1000,
        bool noLemma = false, bool noIpa = false, bool noPos = false, CancellationToken ct = default)
    {
        try
        {
            // Creates the output folder first because AppendText does not create missing folders.
            FileEx.EnsureFolderExists(Path.GetDirectoryName(outFilePath)!);
            using (var reader = File.OpenText(wordListFilePath))
            using (var writer = File.AppendText(outFilePath))
            {
                // Uses its own factory with a null logger only to build the prompt options, not
                // the injected one.
                var translatorFactory = new WordTranslatorFactory(NullLoggerFactory.Instance);

                var options = translatorFactory.BuildQueryOptions(new WordTranslatorLlmApiOptions()
                {
                    DisableJsonSchema = true,
                    SourceLang = sourceLang,
                    TargetLangs = targetLangs,
                    NoLemma = noLemma,
                    NoIpa = noIpa,
                    NoPos = noPos,
                });

                // The same system prompt is sent with every request; only the user prompt changes.
                var systemPrompt = options.SystemPrompt ?? string.Empty;

                var words = new List<string>();
                var batchIndex = 0;

                while (!reader.EndOfStream)
                {
                    ct.ThrowIfCancellationRequested();

                    // The index goes up for every line read, not every request: with "en",
                    // ["fr","de"] and 100 words per request, the first id is "en_fr-de_100" if no
                    // lines were skipped.
                    var customId = $"{sourceLang}_{String.Join('-', targetLangs)}_{++batchIndex}";
                    var word = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(word) || word.StartsWith("/") || word.StartsWith("#") ||
                        word.StartsWith("*"))
                    {
                        // Skipped lines are ignored, except that a skipped last line still lets a
                        // pending partial group be written.
                        if (!reader.EndOfStream || words.Count == 0) continue;
                    }
                    else words.Add(word);

                    // A request is written when the group is full or the file ends, so the last
                    // request may hold fewer words.
                    if (words.Count == wordsPerRequest || reader.EndOfStream)
                    {
                        // Words are joined with commas only, so "cat" and "dog" become "cat,dog".
                        var userPrompt = String.Join(',', words);

                        var requestItem = new BatchRequestItem(customId)
                        {
                            Body = new ModelMessages()
                            {
                                MaxTokens = tokensLimitPerRequest,
                                Messages =
                                [
                                    RoleContent.SystemRoleContent(systemPrompt),
                                    RoleContent.UserRoleContent(userPrompt)
                                ]
                            }
                        };

                        var json = JsonSerializer.Serialize(requestItem);
                        writer.WriteLine(json);
                        // OutputItemCount adds the words in each request; GenBatchFile never
                        // resets the counters, so values from earlier calls carry over.
                        OutputItemCount += words.Count;

                        words.Clear();
                    }

                    // Counts kept words; a skipped final line that triggers the last write is
                    // counted too.
                    InputItemCount++;
                }
            }
        }
        finally
        {
            _logWriter?.PrintSum();
            _logWriter?.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds one entity per MlWord for a single target language, with identifiers hashed from the
    /// lower-cased word so the same word always gets the same id within one source language.
    /// </summary>
    private List<LiteLemmaEntity> GetEntities(ICollection<MlWord> mws, string fromLangTag, string toLangTag)
    {
        if (mws.Count == 0)
        {
            return new List<LiteLemmaEntity>();
        }

        var entities = new List<LiteLemmaEntity>();

        foreach (var mw in mws)
        {
            // Only the first translation tagged with the target language is used.
            var transWord = mw.Translations.FirstOrDefault(x => x.Lang == toLangTag);

            var origLower = mw.Word?.ToLowerInvariant() ?? string.Empty;
            var lemmaLower = !String.IsNullOrEmpty(mw.Lemma) ? mw.Lemma.ToLowerInvariant() : origLower;
            // The title keeps the original casing only where it differs from the key:
            // "Paris"/"paris" gives "paris", which equals the key and becomes null,
            // "running"/"run" gives "running" and also becomes null, and "Paris"/"Paris" keeps
            // "Paris".
            var title = mw.Lemma.EqualsNoCase(mw.Word) ? mw.Lemma : mw.Word;
            if (title == origLower)
            {
                title = null;
            }

            var salt = KbiidGenerator.GenKbiid(fromLangTag);
            // RefId is set only when the lemma differs from the word, and it uses the same hash
            // and salt as id, so for "running" it equals the id the entry "run" would get.
            var refId = (lemmaLower == origLower) ? null : StringUtils.GenMd5ObjectId(lemmaLower, salt);
            var id = StringUtils.GenMd5ObjectId(origLower, salt);
            var def = string.IsNullOrEmpty(transWord.Text) ? string.Empty : transWord.Text;
            // A translation that only repeats the word, ignoring case, counts as no definition.
            if (def.EqualsNoCase(origLower))
            {
                def = string.Empty;
            }

            if (string.IsNullOrEmpty(def))
            {
                NoDefItemCount++;
            }

            // Stores the definition as a single-definition entry under the record's POS.
            var posDef = new PosMultipleDef() { Pos = mw.Pos!, Defs = [def] }.ToString();
            var entity = new LiteLemmaEntity.Builder()
            {
                Id = id,
                RefId = refId,
                FromLangTag = fromLangTag,
                ToLangTag = toLangTag,
                Title = title,
                Key = origLower,
                PhoneticA = mw.Ipa?.Trim('/'),
                Def = posDef
            }.Build();

            entities.Add(entity);
        }

        return entities;
    }

    /// <summary>
    /// Every translator uses the same fixed API name and model, with JSON schema turned off, so
    /// replies have to be parsed from plain text.
    /// </summary>
    private IWordTranslator CreateWordTranslator(string sourceLang, string[] targetLangs,
        bool noLemma, bool noIpa, bool noPos, string endPoint, string apiKey)
    {
        return _wordTranslatorFactory.Create(new WordTranslatorLlmApiOptions()
        {
            ApiName = "openai",
            ApiKey = apiKey,
            Model = "gpt-4o-mini",
            Endpoint = endPoint,
            SourceLang = sourceLang,
            TargetLangs = targetLangs,
            NoLemma = noLemma,
            NoIpa = noIpa,
            NoPos = noPos,
            DisableJsonSchema = true,
        });
    }

    /// <summary>
    /// Every output database goes through InitTable before use, so lookups and saves do not fail on
    /// a missing table.
    /// </summary>
    private LiteLemmaDs CreateOutDs(string dbFilePath)
    {
        var ds = new LiteLemmaDs.Factory(IoC).CreateDs(dbFilePath);
        ds.InitTable();
        return ds;
    }
}
