namespace IxvoNo.Internal.File;

/// <summary>File access by path; paths are the operating system's own.</summary>
public interface IFileStore
{
    Stream OpenRead(string path);

    /// <summary>Opens (or creates) a file for writing, creating its folder; the stream is seekable.</summary>
    Stream OpenWrite(string path);

    string NativePath(string path);

    bool FileExists(string path);

    void EnsureFolderExists(string dir);

    /// <summary>The full paths of the files directly in <paramref name="dir"/>.</summary>
    IEnumerable<string> GetFiles(string dir);

    IEnumerable<string> ReadAllLines(string path);

    /// <summary>Writes the text as UTF-8, creating the file's folder.</summary>
    void WriteText(string path, string text);
}
