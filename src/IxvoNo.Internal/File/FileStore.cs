/*
 * Implements IFileStore on the local file system. Every member other than NativePath first turns
 * its path into a full path, resolved against the current directory. Writing members create the
 * target folder first.
 */
using Microsoft.Extensions.Logging;

namespace IxvoNo.Internal.File;

public class FileStore(ILogger<FileStore> log) : IFileStore
{
    public Stream OpenRead(string path) => System.IO.File.OpenRead(NativePath(path));

    public Stream OpenWrite(string path)
    {
        string native = NativePath(path);
        EnsureFolderExists(Path.GetDirectoryName(native)!);
        // OpenOrCreate does not truncate, so a shorter write leaves the file's earlier bytes after
        // it.
        return new FileStream(native, FileMode.OpenOrCreate, FileAccess.ReadWrite);
    }

    public string NativePath(string path) => Path.GetFullPath(path);

    public bool FileExists(string path) => System.IO.File.Exists(NativePath(path));

    public void EnsureFolderExists(string dir) => FileEx.EnsureFolderExists(NativePath(dir));

    public IEnumerable<string> GetFiles(string dir) => FileEx.GetFiles(NativePath(dir));

    public IEnumerable<string> ReadAllLines(string path) => System.IO.File.ReadLines(NativePath(path));

    public void WriteText(string path, string text)
    {
        string native = NativePath(path);
        EnsureFolderExists(Path.GetDirectoryName(native)!);
        System.IO.File.WriteAllText(native, text);
        log.LogDebug("{Path} written", native);
    }
}
