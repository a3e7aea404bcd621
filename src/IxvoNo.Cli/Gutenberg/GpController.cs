/*
 * Exposes two command-line actions for Gutenberg ebook data. The first builds a SQLite catalog
 * database from RDF metadata, and the second turns that database into ebook lists. Each action
 * resolves its paths against a data directory, prepares the output path, runs the blocking builder
 * or creator on the thread pool, and then prints the counts the worker recorded.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxvoNo.Cli.Controllers;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;

namespace IxvoNo.Cli.Gutenberg;

[Help("Gutenberg Ebook utilities")]
public class GpController(IServiceProvider ioC, ILoggerProvider logProvider)
{
    public IServiceProvider IoC { get; } = ioC;
    private ILogger Log { get; } = logProvider.CreateLogger("GpController");

    [Action]
    [Help("Build Gutenberg Catalog Metadata SQLite database")]
    public async Task BuildCatalogDb(
        [Help("Rdf files dir or zip filename/filepath")]
        string inFile = "gutenberg/rdf-files.tar",
        [Help("Output file path")]
        string outFile = "GpCatalog.db3",
        [Help("Items per batch")]
        int batch = 1000,
        [Help("Max items to process")]
        int limit = -1,
        CancellationToken ct = default
    )
    {
        // The input resolves against the raw data directory and the output against the working
        // directory, so the database written here is where CreateEbooklists looks by default.
        var sourceFilePath = Helper.ResolveFilePath(inFile,
            ErDataDir.Raw);
        var dbFilePath = Helper.ResolveFilePath(outFile,
            ErDataDir.Working);
        // Applied to the database path before the builder is created, so it runs before anything
        // writes to that path.
        Helper.RenameToNextNumberedNameIfApplicable(dbFilePath);

        var builder = new GpCatalogMetadataDbBuilder(dbFilePath);
        // Task.Run keeps the synchronous Build off the calling thread; ct is passed into Build and
        // is not observed here.
        await Task.Run(() =>
            builder.Build(sourceFilePath, limit, batch, ct));

        ConEx.Info($"{builder.InputItemCount} input items");
        ConEx.Info($"{builder.OutputItemCount} output items");
        // Printed as a warning even when the failed count is zero.
        ConEx.Warn($"{builder.FailedItemCount} items failed!");
    }

    [Action]
    [Help("Build Ebooklist from Gutenberg Catalog Metadata SQLite database")]
    public async Task CreateEbooklists(
        [Help("File path of Gutenberg Catalog Metadata SQLite database")]
        string inFile = "GpCatalog.db3",
        [Help("Output file path")]
        string outDir = "Gutenberg/",
        [Help("Max items to process")]
        int limit = -1,
        CancellationToken ct = default
    )
    {
        var sourceFilePath = Helper.ResolveFilePath(inFile,
            ErDataDir.Working);
        var outputFilePath = Helper.ResolveFilePath(outDir,
            ErDataDir.Working);
        // Applied to the output directory before the creator is constructed, as in BuildCatalogDb.
        Helper.RenameToNextNumberedNameIfApplicable(outputFilePath);
        var creator = new EbooklistCreator(
            IoC.GetRequiredService<IFileStore>(), sourceFilePath);
        // Limit and ct are passed through unchanged; the default of -1 is interpreted by Create.
        await Task.Run(() => creator.Create(outputFilePath, limit, ct));
        ConEx.Info($"{creator.OutputItemCount} output items");
    }
}
