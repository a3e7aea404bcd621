/*
 * Reads a dictionary text file through the injected file store and turns each data line into
 * lexicon entries for the header builder's single data set. ParseAsync checks the header builder,
 * then opens the file twice. The first pass copies the leading '#' and blank lines into the header
 * builder's SourceHeader. The second pass skips those lines and parses the rest, merging entries
 * into one dictionary keyed by lowercased headword. EntriesTable exposes that dictionary under the
 * data set's name and runs the same checks first.
 */
using Microsoft.Extensions.Logging;
using IxvoNo.Internal;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Parser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxvoNo.Cli.Lexicon;

public class CeDictParser(IFileStore fileStore) : LexiconSourceParser, ISimpleLexiconSourceParser
{
    private readonly IFileStore _fileStore = fileStore;
    /// <summary>
    /// Keys are lowercased headwords, and the dictionary is never cleared, so a second parse merges
    /// into the entries already held.
    /// </summary>
    private readonly IDictionary<string, IDataSetEntry<string, string>> _kvEntries = new Dictionary<string, IDataSetEntry<string, string>>();

    public string SourceFilePath { get; set; }
    public IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> EntriesTable
    {
        get
        {
            CheckRequires();
            // CheckRequires has already ensured there is exactly one data set with a non-empty
            // name, so First() is that one. The returned table wraps the live Values collection.
            var name = HeaderBuilder.DataSetInfos.First().Key;
            return new Dictionary<string, IEnumerable<IDataSetEntry<string, string>>>
            {
                { name, _kvEntries.Values }
            };
        }
    }

    public override async Task ParseAsync(CancellationToken ct)
    {
        CheckRequires();
        try
        {
            Log?.Trace0($"processing file {SourceFilePath}...");
            ct.ThrowIfCancellationRequested();
            ParseHeader();
            ct.ThrowIfCancellationRequested();
            int lineCount = 0;
            // The file is reopened from the start, so ParseEntries must skip the header lines
            // again with its own '#' and blank check.
            using (var stream = _fileStore.OpenRead(SourceFilePath))
            {
                await ParseEntries(stream, ref lineCount, ct);
            }
            Log?.Trace0($"Totally {lineCount} lines done.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without being logged as a parse error.
            throw;
        }
        catch (Exception ex)
        {
            Log?.Error0($"Parse failed.\n{ex}");
            throw;
        }
    }

    private void CheckRequires()
    {
        if (HeaderBuilder == null)
            throw new LexiconSourceParserException("HeaderBuilder must be set before parse.");
        // All parsed entries go into one table, which is keyed by this single data set's name.
        if (HeaderBuilder.DataSetInfos.Count != 1)
            throw new LexiconSourceParserException("DataSetInfos.Count count should be 1.");
        if (string.IsNullOrEmpty(HeaderBuilder.DataSetInfos.First().Key))
            throw new LexiconSourceParserException("Name of DataSet in header shouldn't be null or empty.");

    }

    private void ParseHeader()
    {
        using var stream = _fileStore.OpenRead(SourceFilePath);
        // # CC-CEDICT
        // # Version: 1.0
        // # Last Update: 2025-10-06 23:58:02.985141
        // # Entry Count: 124466
        // # License: https://creativecommons.org/licenses/by-sa/4.0/
        using var reader = new StreamReader(stream);
        // Reading stops at the first line that is neither '#' nor blank. That line is consumed and
        // then dropped when the stream is disposed.
        var sourceHeader = ReadSourceHeader(reader);
        if (sourceHeader.Count > 0)
        {
            // The builder starts empty, so only the joined header text reaches HeaderBuilder. If
            // the file has no header lines, HeaderBuilder is left unchanged.
            var parsedHeaderBuilder = ParseHeaderLines();
            parsedHeaderBuilder.SourceHeader = string.Join("\n", sourceHeader);
            MergeToDefaultHeader(parsedHeaderBuilder.Build());
        }
    }

    private static List<string> ReadSourceHeader(StreamReader reader)
    {
        var sourceHeader = new List<string>();
        while (!reader.EndOfStream)
        {
            string line = reader.ReadLine() ?? string.Empty;
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
            {
                sourceHeader.Add(line);
                continue;
            }
            break;
        }
        return sourceHeader;
    }

    private static LexiconHeader.Builder ParseHeaderLines()
    {
        return new LexiconHeader.Builder();
    }

    protected void MergeToDefaultHeader(LexiconHeader parsedHeader)
    {
        HeaderBuilder!.SourceHeader = parsedHeader.SourceHeader;
    }

    /// <summary>
    /// The work runs synchronously and returns an already completed task, which is what allows
    /// lineCount to be passed by ref; awaiting it does not yield.
    /// </summary>
    private Task ParseEntries(Stream stream, ref int lineCount, CancellationToken ct)
    {
        try
        {
            using var stmReader = new StreamReader(stream);
            while (!stmReader.EndOfStream)
            {
                string line = stmReader.ReadLine() ?? string.Empty;
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) continue;
                var entries = ParseDataLine(line);
                int entryCount = 0;
                foreach (var entry in entries)
                {
                    AddToEntries(entry);
                    entryCount++;
                }
                if (entryCount == 0)
                    Log?.Warn0($"parse line failed: '{line}'");
                // Post-increment tests the count before adding one. The check fires on the 1st,
                // 1001st, 2001st line and so on, logging 1, 1001, 2001. Cancellation is only
                // checked at these points, and lines that yielded no entries are still counted.
                if (lineCount++ % 1000 == 0)
                {
                    Log?.Trace0($"{lineCount} lines done.");
                    ct.ThrowIfCancellationRequested();
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log?.Error0($"Parse failed.\n{ex}");
            throw;
        }
        return Task.FromResult(0);
    }

    /// <summary>
    /// Splits the line at its first two spaces into two headwords, then splits the remainder on
    /// '/'. For "AB ab [x] /one/two/" the tokens are "AB" and "ab", and both keys become "ab". The
    /// contents are "AB", "[x]", "one" and "two": the bracketed part is kept as a content item too.
    /// Because the headwords match, no link entry is made.
    /// </summary>
    private IEnumerable<KeyValuePair<string, IDataSetEntry<string, string>>> ParseDataLine(string line)
    {
        int[] spaceIndexes = [-1, -1];
        bool hasParsed = false;
        int tokenStart;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == ' ') // met
            {
                for (int j = 0; j < spaceIndexes.Length; j++)
                {
                    if (spaceIndexes[j] == -1)
                    {
                        spaceIndexes[j] = i;
                        if (j != spaceIndexes.Length - 1) break;
                        hasParsed = true;
                        break;
                    }
                }
                // Only the first two spaces matter. A line with fewer than two spaces yields
                // nothing.
                if (hasParsed) break;
            }
        }
        if (!hasParsed)
        {
            //ignore, line format error!
            yield break;
        }
        string?[] tokens = new string[2];
        bool hasRead = false;
        tokenStart = 0;
        for (int i = 0; i < spaceIndexes.Length; i++)
        {
            var spaceIndex = spaceIndexes[i];
            for (int j = 0; j < tokens.Length; j++)
            {
                if (tokens[j] == null)
                {
                    tokens[j] = (line.Substring(tokenStart, spaceIndex - tokenStart)).Trim();
                    // A leading space or two adjacent spaces produce an empty token, and the line
                    // yields nothing.
                    if (tokens[j]?.Length == 0)
                    {
                        yield break;
                    }
                    if (j != tokens.Length - 1) break;
                    hasRead = true;
                    break;
                }
            }
            tokenStart = spaceIndex + 1;
            if (hasRead)
                break;
        }
        string traditionalKey = tokens[0]!.ToLowerInvariant();
        string simplifiedKey = tokens[1]!.ToLowerInvariant();
        // Headwords that differ only in case count as the same key. In that case the content
        // starts with the first headword alone; otherwise it starts with both headwords joined by
        // a space.
        var contents = new List<string> { traditionalKey == simplifiedKey ? (tokens[0] ?? "") : tokens[0] + " " + tokens[1] };
        string[] meanings = (tokenStart < line.Length ? line.Substring(tokenStart).Trim() : string.Empty).Split('/');
        // A remainder with no '/' splits into a single piece, so such lines, and lines ending
        // right after the second space, are skipped.
        if (meanings.Length < 2)
        {
            //ignore, line format error!
            yield break;
        }
        foreach (var meaning in meanings)
        {
            var s = meaning.Trim();
            if (s.Length > 0)
                contents.Add(s);
        }
        var entry = new DataSetEntry<string, string> { Key = traditionalKey, };
        entry.AddContents(contents);
        yield return new KeyValuePair<string, IDataSetEntry<string, string>>(traditionalKey, entry);
        // When the second headword differs, it gets its own entry that only links to the first
        // headword's key.
        if (simplifiedKey != traditionalKey)
        {
            var linkEntry = new StringDataSetEntry { Key = simplifiedKey };
            linkEntry.AddLink(traditionalKey);
            yield return new KeyValuePair<string, IDataSetEntry<string, string>>(simplifiedKey, linkEntry);
        }
    }

    private void AddToEntries(KeyValuePair<string, IDataSetEntry<string, string>> entry)
    {
        // A key's first occurrence is stored as given. Later entries with the same key, including
        // link entries that collide with a headword, are passed to MergeWith on the stored entry.
        if (!_kvEntries.ContainsKey(entry.Key))
        {
            _kvEntries.Add(entry);
            return;
        }
        // Merge
        _kvEntries[entry.Key].MergeWith(entry.Value);
    }
}
