/*
 * Console actions for WordNet 3 data: two lookups that open a WordNet database from a directory,
 * and a builder that writes a SQLite database. Both lookups run the same part-of-speech selection
 * and sense-index query. FindSenseIndex prints the sense index as indented JSON. FindWord goes on
 * to read each synset and its pointers. BuildDb runs three table builders in a fixed order inside
 * one transaction on a single connection.
 */
using System.Buffers;
using System.IO.Compression;
using IxvoNo.Cli.WordNet;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Logging;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Jieba.Segmenter.Common;
using IxvoNo.WordNet;

namespace IxvoNo.Cli.Controllers;

[Help("WordNet utilities")]
public class WordNetController
{
    public WordNetController(IServiceProvider ioC,ILoggerProvider logProvider)
    {
        IoC = ioC;
        Log = logProvider.CreateLogger("KbaseDictController");
    }

    public IServiceProvider IoC { get; }
    private ILogger Log { get; }


    [Action]
    [Help("Find SenseIndex and output to console")]
    public Task FindSenseIndex(string word, string pos, string wordNet3Dir)
    {
        // The database is disposed when the method returns, after all parts of speech are printed.
        using var wnDb = new WnDbFactory().OpenWnDb(IoC.GetRequiredService<IFileStore>(), wordNet3Dir);
        var posList = new List<PartOfSpeech>();
        // An empty or null pos searches noun, verb, adjective and adjective satellite in that
        // order; any other value is parsed by PartOfSpeech.Of.
        if (string.IsNullOrEmpty(pos))
        {
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.Noun));
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.Verb));
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.Adjective));
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.AdjectiveSatellite));
        }
        else
        {
            posList.Add(PartOfSpeech.Of(pos));
        }

        foreach (var partOfSpeech in posList)
        {
            var senseIndex = WnSenseIndex.Create(WnSenseQuerier.Query(wnDb, word, partOfSpeech));
            // A part of speech with no sense index for the word is skipped silently, so a word
            // found nowhere prints nothing.
            if (senseIndex != null)
            {
                string json = System.Text.Json.JsonSerializer.Serialize(senseIndex, new System.Text.Json.JsonSerializerOptions()
                {
                    WriteIndented = true,
                });
                ConEx.MagentaLn(partOfSpeech.Name.ToUpperInvariant());
                ConEx.Ln(json);
            }
        }
        return Task.FromResult(0);
    }

    [Action]
    [Help("Find SenseIndex and output to console")]
    public Task FindWord(string word, string pos, string wn3Dir)
    {
        using var wnDb = new WnDbFactory().OpenWnDb(IoC.GetRequiredService<IFileStore>(), wn3Dir);
        var posList = new List<PartOfSpeech>();
        if (string.IsNullOrEmpty(pos))
        {
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.Noun));
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.Verb));
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.Adjective));
            posList.Add(PartOfSpeech.Of(PartOfSpeechFlag.AdjectiveSatellite));
        }
        else
        {
            posList.Add(PartOfSpeech.Of(pos));
        }

        foreach (var partOfSpeech in posList)
        {
            // Same selection and query as FindSenseIndex; the found index's word and offsets drive
            // the synset reads below.
            var senseIndex = WnSenseIndex.Create(WnSenseQuerier.Query(wnDb, word, partOfSpeech));
            if (senseIndex != null)
            {
                ConEx.MagentaLn(partOfSpeech.Name.ToUpperInvariant());
                for (int i = 0; i < senseIndex.SynsetOffsets.Length; i++)
                {
                    int offset = senseIndex.SynsetOffsets[i];
                    // Each synset offset in the sense index is read in turn and numbered from one,
                    // e.g. "N 01)".
                    var synset = WnSynSetReader.Read(wnDb, offset, partOfSpeech,senseIndex.Word,0);
                    // Underscores in WordNet lemmas become spaces, so "ice_cream" prints as "ice
                    // cream".
                    var words = synset.Words.Select(t=>t.Word.Replace('_',' ')).Join(", ");
                    ConEx.Cyan($"{partOfSpeech.Symbol.ToUpperInvariant()} {i + 1:00}) ");
                    ConEx.YellowLn(words??"");
                    ConEx.Ln(synset.Definition??"[NULL]");
                    // Pointers are grouped by walking PointerType.All, so groups print in that
                    // list's order and empty groups are skipped.
                    foreach (var pointerType in PointerType.All)
                    {
                        var pointers = synset.Pointers.Where(t=>t.PointerType.Id == pointerType.Id).ToList();
                        if (pointers.Count == 0) continue;
                        // The group header uses the label of the first pointer, since every
                        // pointer in the group has the same type id.
                        ConEx.CyanLn("\t=> " + pointers[0].PointerType.Label);
                        foreach (var ptr in pointers)
                        {
                            // Each target is read using the pointer's own part of speech, which
                            // may differ from the source synset's, so that its words can be shown
                            // beside the eight-digit offset.
                            var targetSynset = WnSynSetReader.Read(wnDb, ptr.TargetOffset, ptr.PartOfSpeech, "", 0);
                            var targetWords = targetSynset.Words.Select(t=>t.Word.Replace('_',' ')).Join(", ");
                            ConEx.Gray($"\t{ptr.TargetOffset:D8} {ptr.PointerType.Symbol} ");
                            ConEx.BlueLn(targetWords??"");
                        }
                    }
                }
            }
        }
        return Task.FromResult(0);
    }

    [Action]
    [Help("Build SQLite DB")]
    public Task BuildDb(string wn3Dir, string outputFilePath, CancellationToken ct = default)
    {
        using var conn = SqliteHelper.Open(outputFilePath);
        try
        {
            // The sense index is built first, then the WnDb index, then the WnDb data, all on the
            // transaction's connection.
            SqliteHelper.RunInTransaction(conn, conn1 =>
            {
                int senseCount = new SenseIdxTableBuilder(conn1, wn3Dir).Build(ct);
                ConEx.GreenLn($"{senseCount} Sense Index items saved.");
                int wnIdxCount = new WnDbIndexBuilder(conn1, wn3Dir).Build(ct);
                ConEx.DarkGreenLn($"{wnIdxCount} WnDb index items saved.");
                int wnDataCount = new WnDbDataBuilder(conn1, wn3Dir).Build(ct);
                ConEx.DarkGreenLn($"{wnDataCount} WnDb data items saved.");
                // A negative count from any builder means its files were not imported; the counts
                // are already printed, and the exception leaves through the transaction to the
                // catch below.
                if (senseCount < 0 || wnIdxCount < 0 || wnDataCount < 0)
                {
                    throw new InvalidDataException($"WordNet files in '{wn3Dir}' not imported");
                }
                // Checked after all three builders, so a cancellation they did not act on still
                // fails the build instead of reporting success.
                ct.ThrowIfCancellationRequested();
            });

            ConEx.Succeed("BuildSqliteDb successfully.");
        }
        catch 
        {
            ConEx.Error("BuildSqliteDb failed!");
            // The failure message is printed and the original exception is rethrown, so the caller
            // still sees why the build failed.
            throw;
        }
        return Task.FromResult(0);
    }
}
