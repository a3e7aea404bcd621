/*
 * Imports delimited text lines from files, directories, wildcard patterns or zip archives into a
 * freshly recreated SQLite table, then prints counts of what happened. CreateTable opens the
 * connection, drops and recreates the table from ColDefs, and hands each stream found by OpenFiles
 * to ImportStream inside its own RunInTransaction call. One CorpusCreationResult is shared by all
 * streams, so MaxLines caps the total number of lines read across every file, not per file. Lines
 * are split on tabs unless a split function is given, filtered by an optional callback, a
 * field-count check and a first-field integer check, then inserted one row per parameterized
 * INSERT.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace IxvoNo.Cli.Corpus;

public class CorpusTableCreator
{
    /// <summary>
    /// A value of -1 means no limit, since every check requires MaxLines &gt;= 0; a limit of 0
    /// stops before any line is read.
    /// </summary>
    private long MaxLines { get; } = -1;

    /// <summary>
    /// This overload leaves MaxLines at -1, so the import has no line limit.
    /// </summary>
    public CorpusTableCreator(string tableName, params ColDef[] colDefs)
    {
        TableName = Check.NotEmpty(tableName, nameof(tableName));
        ColDefs = Check.HasNoNulls(colDefs, nameof(colDefs));
    }
    
    public CorpusTableCreator(string tableName, long maxLines, params ColDef[] colDefs)
    {
        TableName = Check.NotEmpty(tableName, nameof(tableName));
        ColDefs = Check.HasNoNulls(colDefs, nameof(colDefs));
        MaxLines = maxLines;
    }

    private string TableName { get; }
    /// <summary>
    /// The order here fixes both the CREATE TABLE column order and the field mapping: split field i
    /// is stored in ColDefs[i].
    /// </summary>
    public IReadOnlyList<ColDef> ColDefs { get; }


    /// <summary>
    /// The input may be a single file, a .zip, a directory walked recursively, or a path whose last
    /// segment has wildcards. The beforeProcessLineFunc callback returns -1 to join the next line
    /// onto this one, 0 to skip the line, and any other value to go on.
    /// </summary>
    public void CreateTable(string textFilePathsOrDirs, string dbFilePath,
        Func<string[], int>? beforeProcessLineFunc = null, Func<string, string[]>? splitLineFunc = null,
        CancellationToken ct = default)
    {
        using var conn = SqliteHelper.Open(dbFilePath);
        
        // Any existing table with this name, and its rows, is dropped on every run.
        RecreateTable(conn);
        var result = ImportFiles(conn, textFilePathsOrDirs, beforeProcessLineFunc, splitLineFunc, ct);
        PrintSummary(result);

        // The summary is printed before this throws, so a cancelled run still reports its counts.
        ct.ThrowIfCancellationRequested();
    }

    private void PrintSummary(CorpusCreationResult result)
    {
        // Percentages are taken against LineCount, which counts physical lines read but not the
        // continuation lines joined on when combining.
        int lineCount = result.LineCount;
        int skippedBeforeStart = result.LinesSkippedBeforeStarted;
        int ignored = result.IgnoredLineCount;
        int succeeded = result.SucceededLineCount;
        int failed = result.FailedLineCount;
        
        ConEx.BlueLn("\n=== SUMMARY ===");
        ConEx.BlueLn($"Total lines: {lineCount:N0}");
    
        ConEx.Succeed($"Succeeded: {succeeded:N0} ({(double)succeeded / lineCount:P2})");
    
        if (failed > 0) ConEx.Fail($"Failed: {failed:N0} ({(double)failed / lineCount:P2})");
        if (skippedBeforeStart > 0) ConEx.Warn($"Skipped before started: {skippedBeforeStart:N0} ({(double)skippedBeforeStart / lineCount:P2})");
        if (result.IgnoredLineCount > 0) ConEx.Warn($"Ignored: {ignored:N0} ({(double)ignored / lineCount:P2})");
        ConEx.Info("=== SUMMARY END ===\n");
    }


    private void RecreateTable(SqliteConnection conn)
    {
        // The table name, column names and types are put into the SQL text directly, not bound as
        // parameters, so they must already be valid SQLite names and types.
        var sql =
            $"DROP TABLE IF EXISTS {TableName};" +
            $"CREATE TABLE {TableName}({ConstructCols()});";
        conn.ExecuteAll(sql);
    }

    /// <summary>
    /// For ColDefs (id INTEGER, primary key) and (text TEXT) this builds "id INTEGER PRIMARY
    /// KEY,\ntext TEXT".
    /// </summary>
    private string ConstructCols()
    {
        var sb = new StringBuilder();
        foreach (var def in ColDefs)
        {
            if (sb.Length > 0)
            {
                sb.Append(",\n");
            }

            sb.Append(def.Name).Append(" ").Append(def.Type);
            if (def.IsPrimaryKey)
            {
                sb.Append(" PRIMARY KEY");
            }
        }

        return sb.ToString();
    }

    private CorpusCreationResult ImportFiles(SqliteConnection conn, string filePathOrDir,
        Func<string[], int>? beforeProcessLineFunc, Func<string, string[]>? splitLineFunc,
        CancellationToken ct)
    {
        var result = new CorpusCreationResult();

        // Used only to shorten displayed paths: for input "data/corpus", inputDir is "data" and
        // entry "data/corpus/a.txt" is shown as "corpus/a.txt", the +1 dropping the separator.
        string? inputDir = Path.GetDirectoryName(filePathOrDir);

        foreach(var streamReaderEntryPath in OpenFiles(filePathOrDir))
        {
            // Each reader is disposed once its stream has been imported, before the next entry is
            // produced.
            using var streamReader = streamReaderEntryPath.StreamReader;
            string path = string.IsNullOrEmpty(inputDir)
                ? streamReaderEntryPath.EntryPath
                : streamReaderEntryPath.EntryPath.Substring(inputDir.Length + 1);

            ConEx.Ln($"Importing '{path}'...");
            conn.RunInTransaction(conn1 =>
            {
                ImportStream(conn1, streamReaderEntryPath, result, beforeProcessLineFunc, splitLineFunc, ct);
            });
            // ImportStream's own limit check only ends the current stream, so the limit is checked
            // again here to stop opening further files.
            if (MaxLines >= 0 && result.LineCount >= MaxLines)
            {
                break;
            }
            ConEx.Ln();
            if (ct.IsCancellationRequested)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Checks run in order: wildcard in the file name, then existing directory, then existing file;
    /// a path matching none of them only produces a warning. Matches go back through OpenFiles, so
    /// a pattern can pick up directories and zip files.
    /// </summary>
    private IEnumerable<StreamReaderEntryPath> OpenFiles(string filePathOrDir)
    {
        string fn = Path.GetFileName(filePathOrDir);
        if (fn.Contains('*') || fn.Contains('?'))
        {
            string pattern = fn;
            // Only the last path segment may contain wildcards; a path with no directory part
            // throws InvalidOperationException.
            var files = Directory.GetFileSystemEntries(Path.GetDirectoryName(filePathOrDir) ?? throw new InvalidOperationException(), pattern);
            foreach (var file in files)
            {
                foreach (var entry in OpenFiles(file))
                {
                    yield return entry;
                }
            }
        }
        else if(Directory.Exists(filePathOrDir))
        {
            foreach (var entry in LookupFilesInDir(filePathOrDir))
            {
                yield return entry;
            }
        }
        else if (File.Exists(filePathOrDir))
        {
            // Zip detection goes by extension alone, ignoring case.
            if (Path.GetExtension(filePathOrDir).ToLowerInvariant() == ".zip")
            {
                foreach (var entry in OpenFilesInZip(filePathOrDir))
                {
                    yield return entry;
                }
            }
            else
            {
                yield return new StreamReaderEntryPath(File.OpenText(filePathOrDir), filePathOrDir);
            }
        }
        else
        {
            ConEx.Warn("File or directory '" + filePathOrDir + "' not found.");
        }
    }

    /// <summary>
    /// As an iterator, this keeps the file and archive open until enumeration ends, so each yielded
    /// entry is read while its archive is still open. Entry paths are shown as the zip path, "/",
    /// and the entry's full name.
    /// </summary>
    internal static IEnumerable<StreamReaderEntryPath> OpenFilesInZip(string zipFilePath)
    {
        using var fs = File.OpenRead(zipFilePath);
        using var zipArchive = new ZipArchive(fs);
        foreach (var entry in zipArchive.Entries)
        {
            var stream = entry.Open();
            yield return new StreamReaderEntryPath(new StreamReader(stream), zipFilePath + 
                                                                             "/" + entry.FullName);
        }
    }

    /// <summary>
    /// Files in the directory come first, then each subdirectory depth-first; every file goes back
    /// through OpenFiles, so zip files found in directories are expanded too.
    /// </summary>
    private IEnumerable<StreamReaderEntryPath> LookupFilesInDir(string dir)
    {
        var files = Directory.GetFiles(dir);
        foreach (var file in files)
        {
            foreach (var entry in OpenFiles(file))
            {
                yield return entry;
            }
        }
        var subDirs = Directory.GetDirectories(dir);
        foreach (var subDir in subDirs)
        {
            foreach (var entry in LookupFilesInDir(subDir))
            {
                yield return entry;
            }
        }
    }

    private void ImportStream(SqliteConnection conn, StreamReaderEntryPath streamReaderEntryPath, CorpusCreationResult result,
        Func<string[], int>? beforeProcessLineFunc,
        Func<string, string[]>? splitLineFunc,
        CancellationToken ct)
    {
        // Stays false until the first line passes every check. Lines rejected before that only add
        // to LinesSkippedBeforeStarted, with no message, so header lines at the top of each stream
        // are passed over quietly; it resets for every stream.
        bool isStarted = false;
        string line = string.Empty;
        // Set when the callback returned -1: the next physical line is appended after a space and
        // the joined text is split again, without adding to the line counts.
        bool combineLines = false;
        int lineCountInThisStream = 0;

        var sr = streamReaderEntryPath.StreamReader;
        while (!sr.EndOfStream)
        {
            if (MaxLines >= 0 && result.LineCount >= MaxLines)
            {
                break;
            }
            if (combineLines)
            {
                line = line + " " + sr.ReadLine();
            }
            else
            {
                line = sr.ReadLine()!;
                result.LineCount++;
                lineCountInThisStream++;
            }
            if (string.IsNullOrEmpty(line))
            {
                if (isStarted)
                {
                    ++result.IgnoredLineCount;
                    ConEx.Info(DescribeLine());
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                }
                else
                {
                    ++result.LinesSkippedBeforeStarted;
                }

                continue;
            }
            string[] stringValues = splitLineFunc != null ? splitLineFunc(line) : line.Split('\t');
            combineLines = false;
            if (beforeProcessLineFunc != null)
            {
                int procRes = beforeProcessLineFunc(stringValues);
                if (procRes == -1)
                {
                    combineLines = true;
                    continue;
                }

                if (procRes == 0)
                {
                    // skip this record
                    if (isStarted)
                    {
                        result.IgnoredLineCount++;
                        ConEx.Warn(DescribeLine());
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    else
                    {
                        result.LinesSkippedBeforeStarted++;
                    }

                    continue;
                }
            }

            // With 3 columns, fields ["1","a","b","",""] have only blank extras, so the array is
            // cut to 3 and the line is inserted; ["1","a","b","x"] or any line with too few fields
            // is rejected.
            if (stringValues.Length != ColDefs.Count)
            {
                bool ignoreThis = false;
                if (stringValues.Length > ColDefs.Count)
                {
                    if (stringValues.Where((_, n) => n >= ColDefs.Count).All(string.IsNullOrWhiteSpace))
                    {
                        Array.Resize(ref stringValues, ColDefs.Count);
                        ignoreThis = true;
                    }
                }
                if (!ignoreThis)
                {
                    if (isStarted)
                    {
                        result.IgnoredLineCount++;
                        ConEx.Error(DescribeLine());
                        ConEx.Error($"Invalid line (cols={stringValues.Length}, should be {ColDefs.Count})");
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    else
                    {
                        result.LinesSkippedBeforeStarted++;
                    }

                    continue;
                }
            }

            // Rejects lines whose first field is not an integer.
            if (!IsValidLine(stringValues))
            {
                if (isStarted)
                {
                    result.IgnoredLineCount++;
                    ConEx.Error(DescribeLine());
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                }
                else
                {
                    result.LinesSkippedBeforeStarted++;
                }

                continue;
            }


            isStarted = true;

            string sql = "";
            try
            {
                // The column list and placeholders are the same for every line; only the values
                // change.
                var cols = string.Join(",", ColDefs.Select(t => t.Name));
                var placeholders = string.Join(",", ColDefs.Select((_, i) => $"@p{i}"));
                // Each column converts its own field; a conversion error reaches the general catch
                // below with sql still empty, because the SQL string is built afterwards.
                var values = ColDefs.Select((colDef, i) => colDef.ToObject(stringValues[i])).ToArray();
                sql = $"INSERT INTO {TableName} ({cols}) VALUES({placeholders});";
                var parameters = values.Select((v, i) => ("p" + i, v)).ToArray();
                conn.Execute(sql, parameters);
                result.SucceededLineCount++;
            }
            catch(OperationCanceledException)
            {
                throw;
            }
            catch(SqliteException caught)
            {
                ConEx.Error(DescribeLine());
                // Only the first line of the exception text is printed, keeping the stack trace
                // out of the log.
                var caughtMsg = caught.ToString().Split('\r', '\n')[0];
                ConEx.Error($"SQL:\n{sql}\nException\n{caughtMsg}\n");

                result.FailedLineCount++;

                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
            catch (Exception caught)
            {
                ConEx.Error(DescribeLine());
                ConEx.Error($"SQL:\n{sql}\nException\n{caught.Message}\n");

                result.FailedLineCount++;

                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }

            // Progress marks use the per-stream line number and are only reached by lines that
            // were inserted or failed: a dot every 100,000 lines, a space every 1,000,000 and a
            // line break every 5,000,000.
            if (lineCountInThisStream % 100000 == 0)
            {
                ConEx.Magenta(".");
                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
            if (lineCountInThisStream % 1000000 == 0)
            {
                ConEx.Magenta(" ");
            }
            if(lineCountInThisStream % 5000000 == 0)
            {
                ConEx.MagentaLn();
            }
        }
        return;

        // Reads line and lineCountInThisStream when called, so it describes the line being
        // processed, showing at most its first 80 characters.
        string DescribeLine() => 
            string.IsNullOrEmpty(line) ? 
                "[EMPTY]\n" +
                $"@File: {streamReaderEntryPath.EntryPath}" :
                $"[ERROR]: @Line {lineCountInThisStream} [Line length: {line.Length:N0}]\n" +
                $"@File: {streamReaderEntryPath.EntryPath}\n" +
                line.Substring(0, Math.Min(line.Length, 80));
    }

    /// <summary>
    /// A header such as "id\ttext" fails the integer test on its first field, so it is treated as a
    /// rejected line.
    /// </summary>
    private bool IsValidLine(string[] values)
    {
        if (values.Length == 0)
        {
            return false;
        }
        if (!int.TryParse(values[0], out _))
        {
            return false;
        }

        return true;
    }
}
