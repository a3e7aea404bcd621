/*
 * Runs a caller-supplied async conversion on each file of a directory, one file at a time, writing
 * to an output path built from the input's name. Files are filtered and may be skipped when their
 * output already exists. A failed file is logged and counted but does not stop the run, and a
 * count summary with the failed paths is printed at the end.
 */
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;

namespace IxvoNo.Cli;

public static class FileProcessor
{
    public static async Task ProcessAsync(
        string inputDir,
        string outputDir,
        string outputFileExt,
        Func<string, string, Task> processFileAction,
        Func<string, bool>? inputFileFilter,
        bool skipExists = false,
        bool keepFolderStructure = false,
        bool recursive = false,
        CancellationToken ct = default
    )
    {
        IEnumerable<string> inputFilePaths = recursive ? FileEx.GetAllFiles(inputDir) : FileEx.GetFiles(inputDir);
        var doneCount = 0;
        var skippedCount = 0;
        var failedCount = 0;
        var failedFilePaths = new List<string>();
        // Resolved once so that, with keepFolderStructure, each file's folder can be made relative
        // to it.
        string inputDirFullPath = Path.GetFullPath(inputDir);

        foreach (string inputFilePath in inputFilePaths)
        {
            if (inputFileFilter is not null && !inputFileFilter.Invoke(inputFilePath))
            {
                continue;
            }

            // Only the last extension is replaced, e.g. "a.b.txt" with "json" gives "a.b.json", so
            // inputs differing only in extension share one output.
            string outputFileName = Path.GetFileNameWithoutExtension(inputFilePath) + "." + outputFileExt;
            string dirForTheFile = outputDir;

            if (keepFolderStructure)
            {
                string fullPath = Path.GetFullPath(Path.GetDirectoryName(inputFilePath)!);
                // E.g. "in/x/y/a.txt" under "in" yields outputDir/x/y; a top-level file gets
                // relative path "." and stays in outputDir.
                dirForTheFile = Path.Combine(outputDir, Path.GetRelativePath(inputDirFullPath, fullPath));
            }

            FileEx.EnsureFolderExists(dirForTheFile);
            string outputFilePath = Path.Combine(dirForTheFile, outputFileName);

            if (skipExists && File.Exists(outputFilePath))
            {
                skippedCount++;
                continue;
            }

            // Checked after the skip test, so cancellation stops at the next file that would
            // actually be processed; the summary still prints.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                ConEx.Info($"Processing '{inputFilePath}'...");
                await processFileAction(inputFilePath, outputFilePath);
                ConEx.Succeed($"Done, '{outputFilePath}' created.");
                doneCount++;
            }
            catch (Exception e)
            {
                ConEx.Fail("Failed!");

                if (e is FormatException)
                {
                    ConEx.Error(e.Message);
                }
                else
                {
                    ConEx.Exception(e);
                }

                failedFilePaths.Add(inputFilePath);
                failedCount++;
            }
        }

        ConEx.Ln();
        // Files rejected by the filter are not part of this total.
        ConEx.EmInfo($"{doneCount + failedCount + skippedCount} input files." +
            $" {doneCount} done, {failedCount} failed, {skippedCount} skipped.");

        if (failedFilePaths.Count > 0)
        {
            ConEx.Info("Failed files:");
            failedFilePaths.ForEach(ConEx.Error);
        }
    }
}
