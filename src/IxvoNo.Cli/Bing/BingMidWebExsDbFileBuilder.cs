/*
 * Builds a SQLite database of Bing example entries from saved HTML pages. Each file under the
 * input path is parsed, the results are buffered in memory and written in batches, and then the
 * database is vacuumed and closed.
 */
using IxvoNo.Cli.Corpus;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli.Bing;

public class BingMidWebExsDbFileBuilder {
    private readonly IServiceProvider _ioC;

    public BingMidWebExsDbFileBuilder(IServiceProvider ioC) {
        _ioC = ioC;
    }

    public void BuildFromFile(string filePathOrDir, string bingMidWebExsDbFilePath, int maxItems, CancellationToken ct) {
        string? dir = Path.GetDirectoryName(filePathOrDir);
        IBingMidWebExsDsFactory exsFactory = new BingMidWebExsDs.Factory(_ioC);
        IBingMidWebExsDs exsDs = exsFactory.CreateDs(bingMidWebExsDbFilePath);
        try {
            exsDs.InitTable();
            BingDictHtmlParser parser = new();
            var outEntities = new List<BingMidWebExsEntity>();
            int batchCount = 1000;
            int count = 0;
            _ = ConEx.DotProgress(count, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);

            FileReader.ReadFiles(filePathOrDir, (num, entryPath, ct1) => {
                // A negative maxItems means no limit; returning false stops ReadFiles.
                if (maxItems >= 0 && num >= maxItems) {
                    return false;
                }
                // Cuts off the parent folder prefix and any leading separators: for input
                // /data/html and entry /data/html/apple this gives html/apple, and the parser
                // receives apple.
                string entryName = entryPath.EntryPath[dir!.Length..].TrimStart(Path.DirectorySeparatorChar, '/');
                using StreamReader sr = entryPath.StreamReader;
                string html = sr.ReadToEnd();
                BingMidWebExsEntity? entity = parser.ParseHtmlForExamples(html, Path.GetFileName(entryName));
                if (entity == null) {
                    ConEx.Warn($"No input word found in '{entryName}'");
                    // A page with no parsable word is skipped, and reading continues unless
                    // cancellation has been requested.
                    return !ct.IsCancellationRequested;
                }
                outEntities.Add(entity);
                count = num + 1;
                return ConEx.DotProgress(count, false, ct1, batchCount: batchCount, delegateAfter60S: () => {
                    // Writing the buffer and then clearing it keeps each entity from being written
                    // twice.
                    bool res = exsDs.CreateOrUpdateAll(outEntities);
                    outEntities.Clear();
                    return res;
                }, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);
            }, ct);
            // This final call writes whatever is still buffered after reading ends.
            _ = ConEx.DotProgress(count, true, ct, batchCount: batchCount, delegateFinally: () => {
                bool res = exsDs.CreateOrUpdateAll(outEntities);
                outEntities.Clear();
                return res;
            }, dotColorFg: ConsoleColor.Magenta, dotColorBg: ConsoleColor.DarkMagenta);
            exsDs.Vacuum();
        } finally {
            // Runs even when parsing or writing throws, so the connection is always released.
            exsDs?.Dispose();
        }
    }
}
