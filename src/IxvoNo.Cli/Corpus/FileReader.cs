/*
 * Expands a path into a lazy sequence of text readers, each paired with an entry path. The path
 * can be a file-name wildcard, a directory walked recursively, a zip or tar archive expanded into
 * its member files, or a plain file. ReadFiles drives that sequence and hands each entry to a
 * callback until cancellation or a false result. Because the iterators are lazy, each file or
 * archive is opened only when reached. Nothing here disposes the yielded readers, so the callback
 * must, as ImportFilesToDb does.
 */
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Tar;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli.Corpus;

public static class FileReader
{
    /// <summary>
    /// A null callback counts as true, so every entry is enumerated without being processed.
    /// </summary>
    public static void ReadFiles(string filePathOrDir, Func<int, StreamReaderEntryPath, CancellationToken, bool>? processFileAction, CancellationToken ct)
    {
        var sources = OpenFiles(filePathOrDir);

        var i = 0;

        foreach (var source in sources)
        {
            // Cancellation is checked before each callback, so an entry already opened is not
            // passed on.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // A false result ends the loop. Leaving the foreach disposes the iterator, which
            // closes any archive file still open.
            var keepGoing = processFileAction?.Invoke(i++, source, ct) ?? true;

            if (!keepGoing)
            {
                break;
            }
        }
    }

    private static IEnumerable<StreamReaderEntryPath> OpenFiles(string filePathOrDir)
    {
        var fileOrDirName = Path.GetFileName(filePathOrDir);

        if (fileOrDirName.Contains('*') || fileOrDirName.Contains('?'))
        {
            var pattern = fileOrDirName;
            var dir = Path.GetDirectoryName(filePathOrDir) ?? throw new InvalidOperationException();
            // GetDirectoryName returns empty for a bare pattern such as "*.html", so the current
            // directory is searched.
            var paths = Directory.GetFileSystemEntries(dir.Length == 0 ? "." : dir, pattern);

            foreach (var path in paths)
            {
                var entries = OpenFiles(path);

                foreach (var entry in entries)
                {
                    yield return entry;
                }
            }
        }
        else if (Directory.Exists(filePathOrDir))
        {
            var entries = OpenFilesInDir(filePathOrDir);

            foreach (var entry in entries)
            {
                yield return entry;
            }
        }
        else if (File.Exists(filePathOrDir))
        {
            var filePath = filePathOrDir;
            var extension = Path.GetExtension(filePath).ToLowerInvariant();

            if (extension == ".zip")
            {
                var zipFiles = OpenZipFiles(filePath);

                foreach (var zipFile in zipFiles)
                {
                    yield return zipFile;
                }
            }
            else if (extension == ".tar")
            {
                var tarFiles = OpenTarFiles(filePath);

                foreach (var tarFile in tarFiles)
                {
                    yield return tarFile;
                }
            }
            else
            {
                yield return new StreamReaderEntryPath(File.OpenText(filePath), filePath);
            }
        }
        else
        {
            // A missing path is only warned about and yields nothing.
            ConEx.Warn($"File or directory '{filePathOrDir}' not found.");
        }
    }

    private static IEnumerable<StreamReaderEntryPath> OpenFilesInDir(string dir)
    {
        // A directory's files are yielded before its subdirectories are descended into.
        var files = Directory.GetFiles(dir);

        foreach (var file in files)
        {
            var entries = OpenFiles(file);

            foreach (var entry in entries)
            {
                yield return entry;
            }
        }

        var subdirs = Directory.GetDirectories(dir);

        foreach (var subdir in subdirs)
        {
            var entries = OpenFilesInDir(subdir);

            foreach (var entry in entries)
            {
                yield return entry;
            }
        }
    }

    private static IEnumerable<StreamReaderEntryPath> OpenZipFiles(string zipFilePath)
    {
        // The archive file stays open while entries are yielded and closes when enumeration ends,
        // so each entry's reader must be consumed before then.
        using var fileStream = File.OpenRead(zipFilePath);
        var zipArchive = new ZipArchive(fileStream);

        foreach (var zipEntry in zipArchive.Entries)
        {
            // Zip directory entries have names ending in '/' and carry no content.
            if (zipEntry.FullName.EndsWith('/'))
            {
                continue;
            }

            var stream = zipEntry.Open();
            // The archive path and entry name are joined with '/', for example
            // "data/pages.zip/a/b.html".
            yield return new StreamReaderEntryPath(new StreamReader(stream), zipFilePath + "/" + zipEntry.FullName);
        }
    }
    
    private static IEnumerable<StreamReaderEntryPath> OpenTarFiles(string tarFilePath)
    {
        using var inStream = File.OpenRead(tarFilePath);
        var tarStream = new TarInputStream(inStream, System.Text.Encoding.Default);

        // iterate over all entries in the tar file
        TarEntry? tarEntry = null;

        while ((tarEntry = tarStream.GetNextEntry()) != null)
        {
            if (tarEntry.IsDirectory)
            {
                // skip directories
                continue;
            }

            // get the path relative to the tar file
            var path = tarEntry.Name.Replace('/', Path.DirectorySeparatorChar);

            // A rooted second argument would make Path.Combine drop the tar path, so the root is
            // stripped. "/a/b.html" becomes "a/b.html" and then "data/x.tar/a/b.html" on a system
            // using '/'.
            if (Path.IsPathRooted(path))
            {
                path = path.Substring(Path.GetPathRoot(path)!.Length);
            }

            var fullPath = Path.Combine(tarFilePath, path);

            // The tar stream is sequential, so each entry's contents are copied into memory before
            // the next GetNextEntry call. The copy is rewound so the reader starts at its
            // beginning.
            var stream = new MemoryStream();
            tarStream.CopyEntryContents(stream);
            stream.Seek(0, SeekOrigin.Begin);

            yield return new StreamReaderEntryPath(new StreamReader(stream), fullPath);
        }
    }
}
