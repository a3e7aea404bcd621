/*
 * Writes a Markdown-style table log to a file from the file store and counts the rows written by
 * type. Instances come only from the static Open or OpenLogFile, both of which open the stream
 * before returning, and OpenLogFile also writes a Type/Message header. WriteError, WriteWarning
 * and WriteInfo each add a row and raise their own counter, which PrintSum reports on the console
 * along with the log path.
 */
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using System.Text;

namespace IxvoNo.Cli.Utils;

public class MarkdownLogWriter : IDisposable
{
    readonly IFileStore _fileStore;

    readonly string _logFilePath;

    Stream? _stream;
    StreamWriter? _writer;

    private MarkdownLogWriter(IFileStore fileStore, string logFilePath)
    {
        _fileStore = fileStore;
        _logFilePath = logFilePath;
    }

    public int InfoCount { get; private set; }

    public int WarningCount { get; private set; }

    public int ErrorCount { get; private set; }

    public void Dispose()
    {
        // The writer is disposed before the stream so that its buffered text is flushed into the
        // stream first.
        _writer?.Dispose();
        _stream?.Dispose();
    }

    public void PrintSum()
    {
        if (ErrorCount > 0)
        {
            ConEx.Error($"{ErrorCount} error(s)");
        }

        if (WarningCount > 0)
        {
            ConEx.Warn($"{WarningCount} warning(s)");
        }

        if (InfoCount > 0)
        {
            ConEx.Info($"{InfoCount} info(s)");
        }

        // The log path is shown only if at least one typed row was written; a file holding only
        // the header is not mentioned.
        if (ErrorCount > 0 || WarningCount > 0 || InfoCount > 0)
        {
            ConEx.EmInfo($"Log file is saved at {_logFilePath}.");
        }

    }

    void Open()
    {
        _stream = _fileStore.OpenWrite(_logFilePath);
        // Truncating makes a rerun start from an empty file, so no text from an earlier, longer
        // log stays past the new content.
        _stream.SetLength(0);
        _writer = new StreamWriter(_stream, Encoding.UTF8);
    }

    public static MarkdownLogWriter Open(IFileStore fileStore, string logFilePath)
    {
        var w = new MarkdownLogWriter(fileStore, logFilePath);
        w.Open();
        return w;
    }

    public static MarkdownLogWriter OpenLogFile(IFileStore fileStore, string logFilePath)
    {
        var w = new MarkdownLogWriter(fileStore, logFilePath);
        w.Open();
        w.WriteHeader("Type", "Message");

        return w;
    }

    public void WriteHeader(params string[] cols)
    {
        var header = string.Join(" | ", cols);
        _writer?.WriteLine(header);

        // Writes the separator row with one "---" per column joined by " | ", so two columns give
        // "--- | ---".
        for (int i = 0; i < cols.Length; i++)
        {
            if (i == cols.Length - 1)
            {
                _writer?.WriteLine("---");
            }
            else
            {
                _writer?.Write("--- | ");
            }
        }
    }

    public void WriteError(string message)
    {
        WriteRow("Error", message);
        ErrorCount++;
    }

    public void WriteWarning(string message)
    {
        WriteRow("Warning", message);
        WarningCount++;
    }

    public void WriteInfo(string message)
    {
        WriteRow("Info", message);
        InfoCount++;
    }

    public void WriteRow(params string[] cols)
    {
        // Cells are joined with two tabs before each pipe, unlike the header's " | ", and message
        // text is written as given.
        var row = string.Join("\t\t | ", cols);
        _writer?.WriteLine(row);
    }
}
