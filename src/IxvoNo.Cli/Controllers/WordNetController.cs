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
        using var wnDb = new WnDbFactory().OpenWnDb(IoC.GetRequiredService<IFileStore>(), wordNet3Dir);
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

        foreach (var pPos in posList)
        {
            var si = WnSenseIndex.Create(WnSenseQuerier.Query(wnDb, word, pPos));
            if (si != null)
            {
                string json = System.Text.Json.JsonSerializer.Serialize(si, new System.Text.Json.JsonSerializerOptions()
                {
                    WriteIndented = true,
                });
                ConEx.MagentaLn(pPos.Name.ToUpperInvariant());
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

        foreach (var pPos in posList)
        {
            var si = WnSenseIndex.Create(WnSenseQuerier.Query(wnDb, word, pPos));
            if (si != null)
            {
                ConEx.MagentaLn(pPos.Name.ToUpperInvariant());
                for (int i = 0; i < si.SynsetOffsets.Length; i++)
                {
                    int offset = si.SynsetOffsets[i];
                    var syn = WnSynSetReader.Read(wnDb, offset, pPos,si.Word,0);
                    var wl = syn.Words.Select(t=>t.Word.Replace('_',' ')).Join(", ");
                    ConEx.Cyan($"{pPos.Symbol.ToUpperInvariant()} {i + 1:00}) ");
                    ConEx.YellowLn(wl??"");
                    ConEx.Ln(syn.Defination??"[NULL]");
                    foreach (var pointerType in PointerType.All)
                    {
                        var p = syn.Pointers.Where(t=>t.PointerType.Id == pointerType.Id).ToList();
                        if (p.Count == 0) continue;
                        ConEx.CyanLn("\t=> " + p[0].PointerType.Label);
                        foreach (var ptr in p)
                        {
                            var rl = WnSynSetReader.Read(wnDb, ptr.TargetOffset, ptr.PartOfSpeech, "", 0);
                            var rw = rl.Words.Select(t=>t.Word.Replace('_',' ')).Join(", ");
                            ConEx.Gray($"\t{ptr.TargetOffset:D8} {ptr.PointerType.Symbol} ");
                            ConEx.BlueLn(rw??"");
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
            SqliteHelper.RunInTransaction(conn, conn1 =>
            {
                var senseIdx = new SenseIdxTableBuilder(conn1, wn3Dir);
                int senseCount = senseIdx.Build(ct);
                ConEx.GreenLn($"{senseCount} Sense Index items saved.");
                var wnDbIdx = new WnDbIndexBuilder(conn1, wn3Dir);
                int wnIdxCount = wnDbIdx.Build(ct);
                ConEx.DarkGreenLn($"{wnIdxCount} WnDb index items saved.");
                var wnDbData = new WnDbDataBuilder(conn1, wn3Dir);
                int wnDataCount = wnDbData.Build(ct);
                ConEx.DarkGreenLn($"{wnDataCount} WnDb data items saved.");
                if (senseCount < 0 || wnIdxCount < 0 || wnDataCount < 0)
                {
                    throw new InvalidDataException($"WordNet files in '{wn3Dir}' not imported");
                }
                ct.ThrowIfCancellationRequested();
            });

            ConEx.Succeed("BuildSqliteDb successfully.");
        }
        catch 
        {
            ConEx.Error("BuildSqliteDb failed!");
            throw;
        }
        return Task.FromResult(0);
    }
}
