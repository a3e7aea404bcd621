/*
 * Two post-processing steps turn a single-dataset table of HTML dictionary entries into a new
 * lexicon that keeps only one section of each entry: the mnemonic note or the example block. Each
 * method renames the header builder and requires exactly one dataset. On a worker thread it then
 * joins each entry's content lines, cuts the text between a fixed start marker and the next end
 * marker, turns <br> into newlines and stores the trimmed text under the same key. Entries lacking
 * either marker are dropped. Sample lines are printed every thousand kept entries, followed by a
 * final total.
 */
using System.Collections.Immutable;
using AngleSharp;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Extensions;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.Lexicon;

public static class KbookParserPostProcess
{
    public static async Task<IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>> ConvertToMnemonics(LexiconHeader.Builder header,
        IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> entriesTable,
        CancellationToken ct)
    {
        header.ShortName = "Mnemonics";
        header.Name = "Mnemonics Lexicon";
        // Zero or several datasets throw before any entry is read; the header names are assigned
        // before this check.
        if (entriesTable.Count != 1)
        {
            throw new ArgumentException("entriesTable should contain only 1 entry.");
        }
        var itemCount = 0;
        var datasetName = entriesTable.Keys.First();
        var entries = entriesTable[datasetName];
        var newEntries = new List<IDataSetEntry<string, string>>();

        await Task.Run(() =>
        {
            foreach (var entry in entries)
            {
                // A null Contents becomes an empty string, which matches no marker, so such
                // entries are skipped.
                var contentText = string.Join("\n", entry.Contents ?? Array.Empty<string>());

                var startMarker = "<div id=\"notes_mmethod\"><p>【记】<br>";
                var endMarker = "</p></div>";

                var startIndex = contentText.IndexOf(startMarker, StringComparison.Ordinal);
                if (startIndex >= 0)
                {
                    // The end search starts after the start marker, so an end marker appearing
                    // earlier in the text is ignored; e.g. a marker found at 10 with length 30
                    // makes the search begin at 40.
                    startIndex += startMarker.Length;
                    var endIndex = contentText.IndexOf(endMarker, startIndex, StringComparison.Ordinal);
                    if (endIndex >= 0)
                    {
                        // The range is end-exclusive, so "…【记】<br>a<br>b</p></div>" yields "a\nb"
                        // without the closing tags.
                        var mnemonicsContent = contentText[startIndex..endIndex]
                            .Replace("<br>", "\n")
                            .Trim();

                        var newEntry = new StringDataSetEntry { Key = entry.Key };
                        newEntry.AddContent(mnemonicsContent);
                        newEntries.Add(newEntry);

                        // Cancellation is checked here only for kept entries; Task.Run also checks
                        // the token before the loop starts.
                        ct.ThrowIfCancellationRequested();
                        // itemCount counts kept entries only, so the raw and extracted text are
                        // printed at 1000, 2000 and so on.
                        if (++itemCount % 1_000 == 0)
                        {
                            ConEx.Ln($"{itemCount}: {contentText}");
                            ConEx.CyanLn($"{newEntry.Key}: {mnemonicsContent}");
                        }
                    }
                }
            }
        }, ct);

        ConEx.MagentaLn($"{itemCount} totally");

        // The result keeps the input dataset name, so lookups by that name still match.
        return new Dictionary<string, IEnumerable<IDataSetEntry<string, string>>>
        {
            [datasetName] = newEntries
        };
    }

    public static async Task<IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>> ConvertToExamples(LexiconHeader.Builder header,
        IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> entriesTable,
        CancellationToken ct)
    {
        header.ShortName = "Examples";
        header.Name = "Examples Lexicon";
        if (entriesTable.Count != 1)
        {
            throw new ArgumentException("entriesTable should contain only 1 entry.");
        }
        var itemCount = 0;
        var datasetName = entriesTable.Keys.First();
        var entries = entriesTable[datasetName];
        var newEntries = new List<IDataSetEntry<string, string>>();

        await Task.Run(() =>
        {
            foreach (var entry in entries)
            {
                var contentText = string.Join("\n", entry.Contents ?? Array.Empty<string>());

                var startMarker = "<div id=\"notes_samples\"><p>【例】</p>";
                // The first "</div>" after the heading ends the extraction, so a nested div inside
                // the examples block cuts it short.
                var endMarker = "</div>";

                var startIndex = contentText.IndexOf(startMarker, StringComparison.Ordinal);
                if (startIndex >= 0)
                {
                    startIndex += startMarker.Length;
                    var endIndex = contentText.IndexOf(endMarker, startIndex, StringComparison.Ordinal);
                    if (endIndex >= 0)
                    {
                        var exampleContent = contentText[startIndex..endIndex]
                            .Replace("<br>", "\n")
                            .Trim();

                        var newEntry = new StringDataSetEntry { Key = entry.Key };
                        newEntry.AddContent(exampleContent);
                        newEntries.Add(newEntry);

                        ct.ThrowIfCancellationRequested();
                        if (++itemCount % 1_000 == 0)
                        {
                            ConEx.Ln($"{itemCount}: {contentText}");
                            ConEx.CyanLn($"{newEntry.Key}: {exampleContent}");
                        }
                    }
                }
            }
        }, ct);

        ConEx.MagentaLn($"{itemCount} totally");

        return new Dictionary<string, IEnumerable<IDataSetEntry<string, string>>>
        {
            [datasetName] = newEntries
        };
    }
}
