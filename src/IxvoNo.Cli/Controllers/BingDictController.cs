/*
 * Command-line actions that build SQLite stores from Bing dictionary HTML pages, and that inspect
 * single pages. ImportFilesToDb and ExtractIds stream their inputs and buffer entities in a list.
 * They hand ConEx.DotProgress a flush callback that writes the buffer through the data store and
 * clears it. They then call DotProgress once more with the completion flag, passing the same
 * callback, so leftovers can be written. The Build actions move any existing output aside and
 * delegate to builder classes that share the injected service provider. The Parse actions run
 * BingDictHtmlParser on one file and print the result as indented JSON.
 */
using System.IO;
using System.Text.Json;
using IxvoNo.Cli.Bing;
using IxvoNo.Cli.Corpus;
using IxvoNo.Cli.ErDict;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.Extensions;
using IxvoNo.Internal.File;

namespace IxvoNo.Cli.Controllers;

[Help("BingDict utilities")]
public class BingDictController
{
    /// <summary>
    /// Service provider handed to every data-store factory and builder created by these actions.
    /// </summary>
    private readonly IServiceProvider _ioC;
    private readonly BingDictDbFileBuilder _bingDictDbFileBuilder;
    private readonly BingMidWebExsDbFileBuilder _bingMidWebExsDbFileBuilder;

    public BingDictController(IServiceProvider ioC)
    {
        _ioC = ioC;
        // These two builders are created once per controller and reused across actions. The
        // builders in BuildWebExs and BuildAuthExs are created per call instead, because they take
        // file paths and a batch size.
        _bingDictDbFileBuilder = new BingDictDbFileBuilder(ioC);
        _bingMidWebExsDbFileBuilder = new BingMidWebExsDbFileBuilder(_ioC);
    }

    [Action]
    [Help("Import HTML files to SQLite database")]
    public Task ImportFilesToDb(string filePathOrDir, string outputFilePath, int maxItems = -1,
        CancellationToken ct = default)
    {
        // Parent of the input path, stripped from each entry path below so that stored paths are
        // relative. For input "data/pages.zip" this is "data". A bare "pages.zip" gives an empty
        // string, which leaves entry paths whole.
        var dir = Path.GetDirectoryName(filePathOrDir);

        if (File.Exists(outputFilePath))
        {
            // The existing file is not overwritten. The warning reports the name that
            // FileEx.RenameToNextNumberedName returned, and the store below is then created at the
            // original path.
            var newOutputFilePath = FileEx.RenameToNextNumberedName(outputFilePath);
            ConEx.Warn(@$"{outputFilePath} already exists, 
renamed to {Path.GetFileName(newOutputFilePath)}");
        }

        var textFileEntities = new List<TextFileEntity>();
        var count = 0;

        ConEx.DotProgress(0, ct: ct);

        // The store is disposed when the method returns, which is after the final flush call
        // below.
        using var ds = new TextFileDs.Factory(_ioC).CreateDs(outputFilePath);
        ds.InitTable();

        FileReader.ReadFiles(filePathOrDir, (num, entryPath, ct1) =>
        {
            // A negative maxItems means no limit. With maxItems 2, entries 0 and 1 are kept and
            // the third call returns false, which makes ReadFiles stop.
            if (maxItems >= 0 && count >= maxItems)
            {
                return false;
            }

            // Example: with dir "data", entry "data/pages.zip/a/b.html" becomes
            // "pages.zip/a/b.html". The trim also accepts '/', because archive entry paths are
            // joined with it.
            var filePath = entryPath.EntryPath.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar, '/');

            // The content is read in full and the reader disposed here. A zip entry's stream does
            // not outlive the enumeration, because the archive file closes when iteration ends.
            using var reader = entryPath.StreamReader;
            textFileEntities.Add(new TextFileEntity.Builder { FilePath = filePath, Content = reader.ReadToEnd() }
                .Build());
            // num is the zero-based index from ReadFiles, so count is the number of entries read
            // so far.
            count = num + 1;

            // Whatever DotProgress returns becomes the continue flag for ReadFiles.
            return ConEx.DotProgress(count, ct: ct1, onBatch: () =>
            {
                var ok = ds.CreateOrUpdateAll(textFileEntities);
                textFileEntities.Clear();
                return ok;
            });
        }, ct);


        // Completion call with the same flush callback, so entities still buffered after the last
        // full batch can be written.
        ConEx.DotProgress(count, true, ct, 1000, 5, null, null, null, () =>
        {
            var ok = ds.CreateOrUpdateAll(textFileEntities);
            textFileEntities.Clear();
            return ok;
        });

        return Task.FromResult(0);
    }

    [Action]
    [Help("Create SQLite database file")]
    public Task BuildSqliteDict(string filePathOrDir, string outputFilePath, int maxItems = -1,
        CancellationToken ct = default)
    {
        if (File.Exists(outputFilePath))
        {
            var newOutputFilePath = FileEx.RenameToNextNumberedName(outputFilePath);
            ConEx.Warn(@$"{outputFilePath} already exists, 
renamed to {Path.GetFileName(newOutputFilePath)}");
        }

        // Directories and .zip or .tar archives, with the extension compared by EqualsNoCase, go
        // to BuildFromFile. Any other path, including a plain file, goes to BuildFromFileDb.
        if (Directory.Exists(filePathOrDir))
        {
            _bingDictDbFileBuilder.BuildFromFile(filePathOrDir, outputFilePath, maxItems, ct);
        }
        else
        {
            var extension = Path.GetExtension(filePathOrDir);

            if (extension.EqualsNoCase(".zip") || extension.EqualsNoCase(".tar"))
            {
                _bingDictDbFileBuilder.BuildFromFile(filePathOrDir, outputFilePath, maxItems, ct);
            }
            else
            {
                _bingDictDbFileBuilder.BuildFromFileDb(filePathOrDir, outputFilePath, maxItems, ct);
            }
        }

        return Task.FromResult(0);
    }

    [Action]
    [Help("Build WebExs(Web Example Sentence) SQLite database")]
    public Task BuildMidWebExsDb(string bingExsHtmlsFileOrDir, string outputMidWebExsFilePath,
        int maxItems = -1, CancellationToken ct = default)
    {
        Helper.RenameToNextNumberedNameIfApplicable(outputMidWebExsFilePath);

        _bingMidWebExsDbFileBuilder.BuildFromFile(bingExsHtmlsFileOrDir, outputMidWebExsFilePath, maxItems, ct);

        return Task.FromResult(0);
    }

    [Action]
    [Help("Build BingWebExs(Bing Web Example Sentence) SQLite database from BingMidWebExs")]
    public async Task BuildWebExs(
        [Help("BingMidWebExs db file path")] string inFile = "BingMidWebExs.db3",
        [Help("ExsId file path")] string exsIdFile = "ExsId.db3",
        [Help("Output file path")] string outFile = "BingWebExs.db3",
        [Help("Items per batch")] int batch = 1000,
        [Help("Max items to process")] int limit = -1,
        CancellationToken ct = default)
    {
        // Inputs resolve with ErDataDir.Mid and the output with ErDataDir.Working. ExtractIds, by
        // contrast, resolves both of its files with Working.
        var inPath = Helper.ResolveFilePath(inFile, ErDataDir.Mid);
        var exsIdPath = Helper.ResolveFilePath(exsIdFile, ErDataDir.Mid);
        var outPath = Helper.ResolveFilePath(outFile, ErDataDir.Working);

        Helper.RenameToNextNumberedNameIfApplicable(outPath);

        var builder = new BingWebExsDbBuilder(_ioC, inPath, exsIdPath, batch);
        await builder.Build(outPath, limit, ct);

        // The counters are read from the builder only after Build has completed.
        ConEx.Info($"{builder.InputItemCount} input items");
        ConEx.Info($"{builder.SentenceCount} sentences saved.");
        ConEx.EmInfo($"{builder.ItemCountAddedToExsIds} items added to {exsIdFile}.");
    }

    [Action]
    [Help("Build BingAuthExs(Bing Auth Example Sentence) SQLite database from BingDict")]
    public async Task BuildAuthExs(
        [Help("BingDict file path")] string inFile = "BingDict.db3",
        [Help("ExsId file path")] string exsIdFile = "ExsId.db3",
        [Help("Output file path")] string outFile = "BingAuthExs.db3",
        [Help("Items per batch")] int batch = 1000,
        [Help("Max items to process")] int limit = -1,
        CancellationToken ct = default)
    {
        var inPath = Helper.ResolveFilePath(inFile, ErDataDir.Mid);
        var exsIdPath = Helper.ResolveFilePath(exsIdFile, ErDataDir.Mid);
        var outPath = Helper.ResolveFilePath(outFile, ErDataDir.Working);

        Helper.RenameToNextNumberedNameIfApplicable(outPath);

        // Mirrors BuildWebExs, but the builder reads a BingDict file and reports extra counts for
        // AuthEc items.
        var builder = new BingAuthExsDbBuilder(_ioC, inPath, exsIdPath, batch);
        await builder.Build(outPath, limit, ct);

        ConEx.Info($"{builder.InputItemCount} input items");
        ConEx.Info($"{builder.AuthItemCount} AuthEc items");
        ConEx.Info($"{builder.AuthItemCountWithoutSentenceCount} AuthEc items without sentence");
        ConEx.Info($"{builder.SentenceCount} sentences saved.");
        ConEx.EmInfo($"{builder.ItemCountAddedToExsIds} items added to {exsIdFile}.");
    }

    [Action]
    [Help("Build Web Lemma-ExampleSentence SQLite database")]
    public Task ExtractIds(
        [Help("Input file path")] string inFile = "BingAuthExs.db3",
        [Help("Output ExsId db file path")] string outFile = "ExsId.db3",
        [Help("Max item count")] int limit = -1,
        CancellationToken ct = default)
    {
        var inPath = Helper.ResolveFilePath(inFile, ErDataDir.Working);
        var outPath = Helper.ResolveFilePath(outFile, ErDataDir.Working);

        using var ds = new BingExsDs.Factory(_ioC).CreateDs(inPath);

        using var outDs = new ExsIdDs.Factory(_ioC).CreateDs(outPath);

        outDs.InitTable();

        var outEntities = new List<ExsIdEntity>();

        var inputCount = 0;
        var knownCount = 0;
        // Flush size for the buffered ExsId entities, separate from the batch parameter of the
        // build actions.
        var batch = 10_000;

        ConEx.DotProgress(inputCount, false, ct: ct, batchCount: batch);

        var sources = ds.FindAll();

        foreach (var bingExsEntity in sources)
        {
            // The limit is checked before counting, so limit 3 processes exactly three source
            // rows. Cancellation also breaks out, but the completion call below still runs.
            if (limit >= 0 && inputCount >= limit)
            {
                break;
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            inputCount++;

            // Rows without an Id are reported and skipped, but DotProgress is still called so that
            // the count includes them.
            if (string.IsNullOrEmpty(bingExsEntity.Id))
            {
                ConEx.Error($"Id is NULL");
                ConEx.DotProgress(inputCount, false, ct: ct, batchCount: batch);
                continue;
            }

            // Deduplication is by sentence text. A row already in the output store with a
            // non-empty Id counts as known and is not added again.
            var known = outDs.FindOneByText(bingExsEntity.Text);

            if (!known.IsNullOrEmpty() && !string.IsNullOrEmpty(known.Id))
            {
                knownCount++;
                ConEx.DotProgress(inputCount, false, ct: ct, batchCount: batch);
                continue;
            }

            var exsIdEntity = (new ExsIdEntity.Builder
            {
                Id = bingExsEntity.Id,
                Text = bingExsEntity.Text
            }).Build();

            // The entity waits in the buffer until DotProgress invokes the callback that writes
            // and empties it.
            outEntities.Add(exsIdEntity);
            ConEx.DotProgress(inputCount, false, ct: ct, batchCount: batch, onBatch: () =>
            {
                var success = outDs.CreateOrUpdateAll(outEntities);
                outEntities.Clear();
                return success;
            });
        }

        // Completion call with the flush callback, reached whether the loop ended normally, at the
        // limit or by cancellation.
        ConEx.DotProgress(inputCount, true, ct, batch, 5, null, null, null, () =>
        {
            var success = outDs.CreateOrUpdateAll(outEntities);
            outEntities.Clear();
            return success;
        });

        ConEx.Info($"Found: {knownCount}");

        return Task.FromResult(0);
    }

    [Action]
    [Help("Parse HTML Page and output to console")]
    public Task ParseHtml(string filePath)
    {
        // A fresh parser is made per call, and the whole file is read into memory before parsing.
        var parser = new BingDictHtmlParser();

        using var reader = File.OpenText(filePath);
        var html = reader.ReadToEnd();

        var entry = parser.ParseHtml(html);

        // A null entry means the parser found no input word. The action still returns a completed
        // task instead of failing.
        if (entry == null)
        {
            ConEx.Warn($"No input word found in '{filePath}'");
            ConEx.Ln();
            return Task.FromResult(0);
        }

        ConEx.EmInfo(entry.Word);

        // Headword is printed as well only when it differs from the looked-up word.
        if (entry.Headword != entry.Word)
        {
            ConEx.EmInfo(entry.Headword);
        }

        ConEx.Ln(JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true }), false);
        ConEx.Ln();

        return Task.FromResult(0);
    }

    [Action]
    [Help("Parse HTML Page and output to console")]
    public Task ParseHtmlForExamples(string filePath)
    {
        var parser = new BingDictHtmlParser();

        using var reader = File.OpenText(filePath);
        var html = reader.ReadToEnd();

        // Only the file name, without its directory, is passed along with the HTML.
        var entry = parser.ParseHtmlForExamples(html, Path.GetFileName(filePath));

        if (entry == null)
        {
            ConEx.Warn($"No input word found in '{filePath}'");
            ConEx.Ln();
            return Task.FromResult(0);
        }

        ConEx.EmInfo(entry.Word);

        ConEx.Ln(JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true }), false);
        ConEx.Ln();

        return Task.FromResult(0);
    }

    [Action]
    [Help("Parse HTML Page and output to console")]
    public Task ExtractHtml(string filePath)
    {
        // Runs the same parse-and-print sequence as ParseHtml.
        var parser = new BingDictHtmlParser();

        using var reader = File.OpenText(filePath);
        var html = reader.ReadToEnd();

        var entry = parser.ParseHtml(html);

        if (entry == null)
        {
            ConEx.Warn($"No input word found in '{filePath}'");
            ConEx.Ln();
            return Task.FromResult(0);
        }

        ConEx.EmInfo(entry.Word);

        if (entry.Headword != entry.Word)
        {
            ConEx.EmInfo(entry.Headword);
        }

        ConEx.Ln(JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true }), false);
        ConEx.Ln();

        return Task.FromResult(0);
    }
}
