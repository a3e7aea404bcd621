/*
 * Parses stored Bing dictionary HTML pages into entries and writes them to a Bing dictionary
 * database in batches. One method reads pages from a text-file data store and the other reads
 * files on disk through FileReader. Both initialise the target table first, buffer parsed entries,
 * and give DotProgress a batch size of 1000 with a callback that writes and clears the buffer. A
 * final call writes whatever is left, and the target store is disposed in finally.
 */
using IxvoNo.Cli.Corpus;
using IxvoNo.Internal.CommandLine;
using System.Threading;
using static IxvoNo.Internal.CommandLine.ConEx;

namespace IxvoNo.Cli.Bing;

public class BingDictDbFileBuilder
{
    private readonly IServiceProvider _ioC;

    public BingDictDbFileBuilder(IServiceProvider ioC)
    {
        _ioC = ioC;
    }

    public void BuildFromFileDb(string htmlDbFilePath, string bingDictDbFilePath, int maxItems, CancellationToken ct)
    {
        using var htmlDs = new TextFileDs.Factory(_ioC).CreateDs(htmlDbFilePath);
        var bingDictDs = new BingDictEntryDs.Factory(_ioC).CreateDs(bingDictDbFilePath);

        try
        {
            bingDictDs.InitTable();
            var bingDictEntries = new List<BingDictEntryEntity>();
            var parser = new BingDictHtmlParser();
            var allContents = htmlDs.FindAll();
            var count = 0;
            var batchCount = 1000;
            DotProgress(count, ct: ct);
            foreach (var textFileEntity in allContents)
            {
                // A negative maxItems means no limit. Only successfully parsed entries raise
                // count, so pages that fail to parse do not use up the limit.
                if (maxItems >= 0 && count >= maxItems)
                    break;

                var name = textFileEntity.FilePath;
                var content = textFileEntity.Content;

                var entry = parser.ParseHtml(content);

                if (entry == null)
                {
                    Warn($"No input word found in '{name}'");
                    // Cancellation is checked here because the skip path never reaches the
                    // DotProgress call below.
                    if (ct.IsCancellationRequested)
                        break;
                    continue;
                }

                bingDictEntries.Add(entry);

                // A false result from DotProgress ends the loop. The callback clears the buffer
                // after writing so the same entries are not written again.
                if (!DotProgress(++count, ct: ct, batchCount: batchCount, onBatch: () =>
                {
                    var isAllCreated = bingDictDs.CreateOrUpdateAll(bingDictEntries);
                    bingDictEntries.Clear();
                    return isAllCreated;
                }))
                    break;
            }

            // Writes the entries left over since the last full batch, for example 345 of them
            // after 2345 parsed pages.
            DotProgress(count, true, ct, batchCount, 5, null, null, null, () =>
            {
                var isAllCreated = bingDictDs.CreateOrUpdateAll(bingDictEntries);
                bingDictEntries.Clear();
                return isAllCreated;
            });
        }
        finally
        {
            bingDictDs?.Dispose();
        }
    }

    /// <param name="maxItems">-1表示无穷制</param>
    public void BuildFromFile(string filePathOrDir, string bingDictDbFilePath, int maxItems, CancellationToken ct)
    {
        // The directory is used only to shorten entry paths in warning messages.
        var dir = Path.GetDirectoryName(filePathOrDir);

        var bingDictDs = new BingDictEntryDs.Factory(_ioC).CreateDs(bingDictDbFilePath);

        try
        {
            bingDictDs.InitTable();
            var bingDictEntries = new List<BingDictEntryEntity>();
            var parser = new BingDictHtmlParser();
            const int batchCount = 1000;
            var count = 0;
            DotProgress(count);
            FileReader.ReadFiles(filePathOrDir, (num, entryPath, ct1) =>
            {
                // num comes from FileReader, so unlike BuildFromFileDb, files that fail to parse
                // still count toward maxItems.
                if (maxItems >= 0 && num >= maxItems)
                    return false;

                // Strips the directory prefix and any leading separators, so with dir "/a" the
                // entry "/a/x.html" is reported as "x.html".
                var rawFile = entryPath.EntryPath[dir.Length..].TrimStart(Path.DirectorySeparatorChar, '/');
                using (var sr = entryPath.StreamReader)
                {
                    var content = sr.ReadToEnd();

                    var entry = parser.ParseHtml(content);

                    if (entry == null)
                    {
                        Warn($"No input word found in '{rawFile}'");
                        // Skips the file but keeps reading unless cancellation was requested.
                        return !ct.IsCancellationRequested;
                    }

                    bingDictEntries.Add(entry);

                    // count holds one past the last parsed position, which is the value passed to
                    // the final flush.
                    count = num + 1;

                    return DotProgress(count, ct: ct1, batchCount: batchCount, onBatch: () =>
                    {
                        var isAllCreated = bingDictDs.CreateOrUpdateAll(bingDictEntries);
                        bingDictEntries.Clear();
                        return isAllCreated;
                    });
                }
            }, ct);

            DotProgress(count, true, ct, batchCount, 5, null, null, null, () =>
            {
                var isAllCreated = bingDictDs.CreateOrUpdateAll(bingDictEntries);
                bingDictEntries.Clear();
                return isAllCreated;
            });
        }
        finally
        {
            bingDictDs?.Dispose();
        }
    }
}
