/*
 * Builds a new output database of example sentences from the intermediate per-word store. Each
 * word's examples are split into English text, Chinese translation and pinyin. Sentences that have
 * both text and translation are deduplicated by text and given an integer id in the output and a
 * string id that the separate id store keeps stable across runs. Each is then linked to the
 * lowercased word with an ordinal based on its page. New rows build up in two lists that DoBatch
 * writes out and clears when the progress helper calls it.
 */
using IxvoNo.Cli.ErDict;
using IxvoNo.Internal;
using IxvoNo.Internal.Bson;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.Extensions;

namespace IxvoNo.Cli.Bing;

public class BingWebExsDbBuilder
{
    private readonly int _batchCount;
    private readonly IServiceProvider _ioC;
    private readonly string _bingMidWebExsDbFilePath;
    private readonly string _exsIdDbFilePath;

    public int InputItemCount { get; private set; }
    public int SentenceCount { get; private set; }
    public int ItemCountAddedToExsIds { get; private set; }

    public BingWebExsDbBuilder(IServiceProvider ioC, string bingMidWebExsDbFilePath, string exsIdDbFilePath, int batchCount = 1000)
    {
        _ioC = ioC;
        _bingMidWebExsDbFilePath = bingMidWebExsDbFilePath;
        _exsIdDbFilePath = exsIdDbFilePath;
        _batchCount = batchCount;
    }

    public Task Build(string outFilePath, int limit = -1, CancellationToken ct = default)
    {
        // Refusing an existing file means the output tables start empty, which the numbering of
        // sentence ids from 1 depends on.
        if (File.Exists(Check.NotEmpty(outFilePath, nameof(outFilePath))))
        {
            throw new Exception(outFilePath + " already exists");
        }


        using var midWebExsDs = new BingMidWebExsDs.Factory(_ioC).CreateDs(_bingMidWebExsDbFilePath);
        using var exsIdDs = new ExsIdDs.Factory(_ioC).CreateDs(_exsIdDbFilePath);
        // Both stores open the same output path, so sentences and word links end up as two tables
        // in one database file.
        using var outDs = new BingExsDs.Factory(_ioC).CreateDs(outFilePath);
        using var outLemmaExsDs = new BingLemmaExsDs.Factory(_ioC).CreateDs(outFilePath);

        outDs.InitTable();
        outLemmaExsDs.InitTable();

        List<BingExsEntity> outEntities = new();
        List<BingLemmaExsEntity> outLemmaExsEntities = new();

        // Each list is written only when non-empty and is then cleared. Until then, its rows can
        // be found only in the lists and not through outDs.
        Func<bool> DoBatch = () =>
        {
            bool r1 = outEntities.Count == 0 || outDs.CreateOrUpdateAll(outEntities);
            outEntities.Clear();
            bool r2 = outLemmaExsEntities.Count == 0 || outLemmaExsDs.CreateOrUpdateAll(outLemmaExsEntities);
            outLemmaExsEntities.Clear();
            return r1 & r2;
        };

        var midEntities = midWebExsDs.FindAll();

        // maxIid is the last integer sentence id handed out, so ids run 1, 2, 3 in order of first
        // appearance.
        int maxIid = 0;
        const int examplesPerPage = 10;
        ConEx.DotProgress(InputItemCount, false, ct, _batchCount, 5, null, null, null, null, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
        foreach (BingMidWebExsEntity e in midEntities)
        {
            if (limit >= 0 && InputItemCount >= limit) break;
            if (ct.IsCancellationRequested) break;

            InputItemCount++;

            var lemma = e.Word.ToLowerInvariant().Trim();
            // A page of 0 or below counts as page 1, which keeps ordinals at 1 or more.
            var page = Math.Max(e.Page, 1);
            int indexOnPage = 0;
            foreach (var example in e.Examples)
            {
                indexOnPage++;
                string? text = null;
                string? trans = null;
                string? pinyin = null;
                string src = example.Href.Title;
                // A later line in the same language overwrites an earlier one, and unknown tags
                // are only warned about.
                foreach (var line in example.Examples)
                {
                    var lang = line.Language;
                    if (lang == "en")
                    {
                        text = line.ToSentence();
                    }
                    else if (lang == "cn")
                    {
                        trans = line.ToSentence();
                    }
                    else if (lang == "pinyin")
                    {
                        pinyin = line.ToSentence();
                    }
                    else
                    {
                        ConEx.Warn("Invalid language: " + lang);
                    }
                }

                // An example that lacks either the English text or the translation is dropped
                // entirely and gets no word link.
                if (!string.IsNullOrWhiteSpace(trans) && !string.IsNullOrWhiteSpace(text))
                {
                    // Rows not yet flushed by DoBatch cannot be found through outDs, so the
                    // pending list is searched first, ignoring case.
                    var exsEntity = outEntities.Find(t => t.Text.EqualsNoCase(text)) ?? outDs.FindOneByText(text);

                    int exsIid = !exsEntity.IsNullOrEmpty() ? exsEntity.IntId : ++maxIid;

                    if (exsEntity.IsNullOrEmpty())
                    {
                        // Reusing the id already stored for this text keeps a sentence's string id
                        // the same across separate builds, and only new texts get a fresh id that
                        // is saved back.
                        ExsIdEntity? exsIdEntity = exsIdDs.FindOneByText(text);
                        string id = exsIdEntity.IsNullOrEmpty() ? MongoId.GenerateNewId().ToString() : exsIdEntity.Id;

                        if (string.IsNullOrEmpty(id)) throw new Exception("Id should not be null. (in ExsIds." + text + ")");
                        if (exsIdEntity.IsNullOrEmpty())
                        {
                            exsIdDs.CreateOrUpdate(new ExsIdEntity.Builder { Id = id, Text = text }.Build());
                            ItemCountAddedToExsIds++;
                        }

                        outEntities.Add(new BingExsEntity.Builder
                        {
                            Iid = exsIid,
                            Id = id,
                            Text = text,
                            Trans = trans,
                            Trans1 = pinyin,
                            Src = src,
                        }.Build());
                    }

                    // Every kept example adds a link, even when its sentence already existed, so
                    // one sentence can be linked to many words. For example, the fourth example on
                    // page 3 gets (3-1)*10+4 = 24.
                    outLemmaExsEntities.Add(new BingLemmaExsEntity.Builder()
                    {
                        Lemma = lemma,
                        ExsId = exsIid,
                        Ordinal = (page - 1) * examplesPerPage + indexOnPage,
                    }.Build());
                }
            }

            // DoBatch is passed on each item together with _batchCount, and the helper decides
            // when it runs.
            ConEx.DotProgress(InputItemCount, false, ct, _batchCount, 5, null, DoBatch, null, null, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
        }

        // New sentences take consecutive ids from 1, so maxIid equals the number of distinct
        // sentences written.
        SentenceCount = maxIid;

        // The closing call passes true and places DoBatch in a different argument position; any
        // rows still in the lists depend on this call to be written.
        ConEx.DotProgress(InputItemCount, true, ct, _batchCount, 5, null, null, null, DoBatch, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);

        outDs.Vacuum();

        // The id store is compacted only when this run added ids to it.
        if (ItemCountAddedToExsIds > 0) exsIdDs.Vacuum();
        return Task.FromResult(0);
    }
}
