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
        if (File.Exists(Check.NotEmpty(outFilePath, nameof(outFilePath))))
        {
            throw new Exception(outFilePath + " already exists");
        }


        using var mwed = new BingMidWebExsDs.Factory(_ioC).CreateDs(_bingMidWebExsDbFilePath);
        using var exsids = new ExsIdDs.Factory(_ioC).CreateDs(_exsIdDbFilePath);
        using var outDs = new BingExsDs.Factory(_ioC).CreateDs(outFilePath);
        using var outLemmaExsDs = new BingLemmaExsDs.Factory(_ioC).CreateDs(outFilePath);

        outDs.InitTable();
        outLemmaExsDs.InitTable();

        List<BingExsEntity> outEntities = new();
        List<BingLemmaExsEntity> outLemmaExsEntities = new();

        Func<bool> DoBatch = () =>
        {
            bool r1 = outEntities.Count == 0 || outDs.CreateOrUpdateAll(outEntities);
            outEntities.Clear();
            bool r2 = outLemmaExsEntities.Count == 0 || outLemmaExsDs.CreateOrUpdateAll(outLemmaExsEntities);
            outLemmaExsEntities.Clear();
            return r1 & r2;
        };

        var list = mwed.FindAll();

        int maxIid = 0;
        const int lemmaPageModifier = 10;
        ConEx.DotProgress(InputItemCount, false, ct, _batchCount, 5, null, null, null, null, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
        foreach (BingMidWebExsEntity e in list)
        {
            if (limit >= 0 && InputItemCount >= limit) break;
            if (ct.IsCancellationRequested) break;

            InputItemCount++;

            var lemma = e.Word.ToLowerInvariant().Trim();
            var lp = Math.Max(e.Page, 1);
            int lpi = 0;
            foreach (var href in e.Examples)
            {
                lpi++;
                string? text = null;
                string? trans = null;
                string? trans1 = null;
                string src = href.Href.Title;
                foreach (var exsEx in href.Examples)
                {
                    var lang = exsEx.Language;
                    if (lang == "en")
                    {
                        text = exsEx.ToSentence();
                    }
                    else if (lang == "cn")
                    {
                        trans = exsEx.ToSentence();
                    }
                    else if (lang == "pinyin")
                    {
                        trans1 = exsEx.ToSentence();
                    }
                    else
                    {
                        ConEx.Warn("Invalid language: " + lang);
                    }
                }

                if (!string.IsNullOrWhiteSpace(trans) && !string.IsNullOrWhiteSpace(text))
                {
                    var exsIdEntity = outEntities.Find(t => t.Text.EqualsNoCase(text)) ?? outDs.FindOneByText(text);

                    int exsIid = !exsIdEntity.IsNullOrEmpty() ? exsIdEntity.IntId : ++maxIid;

                    if (exsIdEntity.IsNullOrEmpty())
                    {
                        ExsIdEntity? exsId = exsids.FindOneByText(text);
                        string id = exsId.IsNullOrEmpty() ? MongoId.GenerateNewId().ToString() : exsId.Id;

                        if (string.IsNullOrEmpty(id)) throw new Exception("Id should not be null. (in ExsIds." + text + ")");
                        if (exsId.IsNullOrEmpty())
                        {
                            exsids.CreateOrUpdate(new ExsIdEntity.Builder { Id = id, Text = text }.Build());
                            ItemCountAddedToExsIds++;
                        }

                        outEntities.Add(new BingExsEntity.Builder
                        {
                            Iid = exsIid,
                            Id = id,
                            Text = text,
                            Trans = trans,
                            Trans1 = trans1,
                            Src = src,
                        }.Build());
                    }

                    outLemmaExsEntities.Add(new BingLemmaExsEntity.Builder()
                    {
                        Lemma = lemma,
                        ExsId = exsIid,
                        Ordinal = (lp - 1) * lemmaPageModifier + lpi,
                    }.Build());
                }
            }

            ConEx.DotProgress(InputItemCount, false, ct, _batchCount, 5, null, DoBatch, null, null, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
        }

        SentenceCount = maxIid;

        ConEx.DotProgress(InputItemCount, true, ct, _batchCount, 5, null, null, null, DoBatch, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);

        outDs.Vacuum();

        if (ItemCountAddedToExsIds > 0) exsids.Vacuum();
        return Task.FromResult(0);
    }
}
