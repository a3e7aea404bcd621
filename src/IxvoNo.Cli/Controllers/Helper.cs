/*
 * Two path helpers: one moves an existing file aside before its path is reused, and the other
 * places a relative path under a given default directory.
 */
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;

namespace IxvoNo.Cli.Controllers
{
    public static class Helper
    {
        public static void RenameToNextNumberedNameIfApplicable(string filePath, bool keepSource = false)
        {
            // A path that does not exist yet needs no renaming and gives no warning.
            if (!File.Exists(filePath))
            {
                return;
            }

            var path = filePath.RenameToNextNumberedName(keepSource);
            ConEx.Warn($"\"{filePath}\" has already exists. \nOriginal file is renamed to \"{Path.GetFileName(path)}\"");
        }

        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("relOrFullFilePath")]
        public static string? ResolveFilePath(string? relOrFullFilePath, string defaultDir)
        {
            // This runs before the null check, so defaultDir is checked even when no path is
            // given.
            defaultDir.NotEmpty("defaultDir");

            if (String.IsNullOrEmpty(relOrFullFilePath))
            {
                return null;
            }

            // Rooted paths come back unchanged. For example, "a.csv" with defaultDir "out" becomes
            // "out" joined with "a.csv".
            return Path.IsPathRooted(relOrFullFilePath) ? relOrFullFilePath : Path.Combine(defaultDir, relOrFullFilePath);
        }
    }
}
