namespace IxvoNo.Internal.File;

public static class FileEx
{
    /// <summary>The full paths of all files under <paramref name="dir"/>, its subfolders included.</summary>
    public static IEnumerable<string> GetAllFiles(string dir) =>
        Directory.EnumerateFiles(Path.GetFullPath(dir), "*", SearchOption.AllDirectories).Order();

    /// <summary>The full paths of the files directly in <paramref name="dir"/>.</summary>
    public static IEnumerable<string> GetFiles(string dir) =>
        Directory.EnumerateFiles(Path.GetFullPath(dir)).Order();

    public static void EnsureFolderExists(string dir)
    {
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    public static long GetFileSize(string path) => new FileInfo(path).Length;

    /// <summary>
    /// Moves (or, with <paramref name="keepSource"/>, copies) the file to the first free name
    /// <c>name (n).ext</c> beside it and returns that path.
    /// </summary>
    public static string RenameToNextNumberedName(this string filePath, bool keepSource = false)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        string name = Path.GetFileNameWithoutExtension(filePath);
        string ext = Path.GetExtension(filePath);
        string newPath;
        int n = 1;
        do
        {
            newPath = Path.Combine(dir, $"{name} ({n++}){ext}");
        } while (System.IO.File.Exists(newPath));

        if (keepSource) System.IO.File.Copy(filePath, newPath);
        else System.IO.File.Move(filePath, newPath);
        return newPath;
    }
}
