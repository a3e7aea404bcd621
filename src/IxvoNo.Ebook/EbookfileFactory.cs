/*
 * Opens an EPUB through the IFileStore service. It returns an Ebookfile only when the file exists
 * and opens as a zip holding the container entry; any other case logs a warning and returns null.
 */
using System.IO.Compression;
using IxvoNo.Internal.File;

namespace IxvoNo.Ebook;

public class EbookfileFactory
{
    private readonly ILogger _log;
    private readonly IServiceProvider _ioC;

    public EbookfileFactory(ILoggerFactory lf, IServiceProvider ioC)
    {
        _log = lf.CreateLogger<EbookfileFactory>();
        _ioC = ioC;
    }

    /// <summary>Opens an EPUB file; null when the file is missing or is not a zip holding META-INF/container.xml.</summary>
    public Ebookfile? OpenEbookfile(string path)
    {
        var fs = _ioC.GetRequiredService<IFileStore>();
        if (!fs.FileExists(path))
        {
            _log.LogWarning("{Path} not found", path);
            return null;
        }

        // Once the archive is built it owns this stream, and disposing the archive closes it. On
        // success the Ebookfile gets the archive, and with it the stream.
        var stream = fs.OpenRead(path);
        try
        {
            var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            if (zip.GetEntry(Ebookfile.ContainerPath) is not null)
            {
                return new Ebookfile(zip);
            }

            zip.Dispose();
            _log.LogWarning("{Path} has no {Container}", path, Ebookfile.ContainerPath);
        }
        catch (InvalidDataException e)
        {
            // The archive constructor threw, so nothing owns the stream and it is closed here.
            stream.Dispose();
            _log.LogWarning("{Path} is not a zip file: {Message}", path, e.Message);
        }

        return null;
    }
}
