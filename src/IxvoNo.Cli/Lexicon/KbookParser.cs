using IxvoNo.Cli.Controllers;
using IxvoNo.Cli.ErDict;
using IxvoNo.Internal;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Parser;

namespace IxvoNo.Cli.Lexicon;

public class KbookParserFactory(IServiceProvider ioC) : IKbookParserFactory
{
    public ISimpleLexiconSourceParser CreateParser(string bkid, bool discardNote, LexiconHeader.Builder headerBuilder,
        ILogger log)
    {
        return new KbookParser(ioC) { Bkid = bkid, DiscardNote = discardNote, HeaderBuilder = headerBuilder, Log = log };
    }
}

/// <summary>
/// Reads a Kitems database (the table <c>Lexicon CreateKbookDb</c> writes): <see cref="Bkid"/> is its path,
/// resolved against <see cref="ErDataDir.Mid"/> when relative. One data set,
/// <see cref="LexiconDef.DefaultDataSetName"/>: per Kitem an entry keyed by Q, with contents [Id, R, Q, P, A, N]
/// (N left out with <see cref="DiscardNote"/>) and no links.
/// </summary>
public class KbookParser(IServiceProvider ioC) : LexiconSourceParser, ISimpleLexiconSourceParser
{
    private readonly List<IDataSetEntry<string, string>> _entries = new();

    public string Bkid { get; set; } = "";
    public bool DiscardNote { get; set; }

    public IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> EntriesTable =>
        new Dictionary<string, IEnumerable<IDataSetEntry<string, string>>> { [LexiconDef.DefaultDataSetName] = _entries };

    public override Task ParseAsync(CancellationToken ct)
    {
        var header = HeaderBuilder ?? throw new LexiconSourceParserException("HeaderBuilder must be set before parse.");
        var dbFilePath = Helper.ResolveFilePath(Bkid, ErDataDir.Mid);
        if (!ioC.GetRequiredService<IFileStore>().FileExists(dbFilePath))
            throw new LexiconSourceParserException($"Kitems database '{dbFilePath}' not found.");

        FillHeader(header);
        using var ds = new DictKitemDs.Factory(ioC).CreateDs(dbFilePath);
        foreach (var kitem in ds.FindAll())
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(kitem.Question))
            {
                Log?.Warn0($"Kitem {kitem.Iid} has no Q, skipped.");
                continue;
            }
            var entry = new StringDataSetEntry { Key = kitem.Question };
            entry.AddContents([kitem.Id ?? "", kitem.Rid ?? "", kitem.Question, kitem.Phonetic ?? "", kitem.Answer ?? ""]);
            if (!DiscardNote) entry.AddContent(kitem.Notes ?? "");
            _entries.Add(entry);
        }
        Log?.Trace0($"{_entries.Count} kitems read from {dbFilePath}.");
        return Task.CompletedTask;
    }

    /// <summary>Names the lexicon after the database unless named already, and describes its one data set.</summary>
    private void FillHeader(LexiconHeader.Builder header)
    {
        header.Signature ??= LexiconDef.MakeSignature(1);
        header.ShortName ??= Path.GetFileNameWithoutExtension(Bkid);
        header.Name ??= header.ShortName;
        if (!header.DataSetInfos.ContainsKey(LexiconDef.DefaultDataSetName))
        {
            header.DataSetInfos.Add(LexiconDef.DefaultDataSetName, new DataSetInfo.Builder
            {
                IndexInfos = { { LexiconDef.DefaultPrimaryIndexName, new IndexInfo { Config = { Type = IndexType.Binary } } } },
            });
        }
    }
}
