using IxvoNo.Cli.ErDict;
using IxvoNo.Internal;
using IxvoNo.Internal.Bson;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.Extensions;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.Bing;

/// <summary>
/// Builds BingAuthExs.db3 from the 'Auth' examples of BingDict.db3 entries. Each distinct example
/// sentence becomes one Exs row with a sequential integer id, and each occurrence under a word
/// becomes one LemmaExs row pointing at it.
/// </summary>
public class BingAuthExsDbBuilder
{
    /// <summary>
    /// Number of items processed per batch (before creating/updating the items on disk)
    /// </summary>
    private readonly int _batchCount;

    private readonly IServiceProvider _ioC;
    private readonly string _bingDictDbFilePath;
    private readonly string _exsIdDbFilePath;

    /// <summary>
    /// Creates a new <see cref="BingAuthExsDbBuilder"/>.
    /// </summary>
    /// <param name="ioC"><see cref="IServiceProvider"/>.</param>
    /// <param name="bingDictDbFilePath">The file path of the input file BingDict.db3.</param>
    /// <param name="exsIdDbFilePath">The file path of the file ExsId.db3.</param>
    /// <param name="batchCount">Number of items processed per batch (before creating/updating the items on disk)</param>
    public BingAuthExsDbBuilder(IServiceProvider ioC, string bingDictDbFilePath, string exsIdDbFilePath,
        int batchCount = 1000)
    {
        _ioC = ioC;
        _bingDictDbFilePath = bingDictDbFilePath;
        _exsIdDbFilePath = exsIdDbFilePath;
        _batchCount = batchCount;
    }

    /// <summary>
    /// Gets the number of input items.
    /// </summary>
    public int InputItemCount { get; private set; }

    /// <summary>
    /// Gets the number of input items that have the 'Auth' section (e.g. @"""auth"": {").
    /// </summary>
    public int AuthItemCount { get; private set; }

    /// <summary>
    /// Gets the number of input items whose 'Auth' section exists but essentially has no contents.
    /// </summary>
    public int AuthItemCountWithoutSentenceCount { get; private set; }

    /// <summary>
    /// Gets the total number of sentences(Examples) that are output.
    /// </summary>
    public int SentenceCount { get; private set; }

    /// <summary>
    /// Gets the number of items added to ExsId.db3.
    /// </summary>
    public int ItemCountAddedToExsIds { get; private set; }

    /// <summary>
    /// <p>Builds and generates db files from <see cref="BingDictEntryEntity"/> items in BingDict.db3.</p>
    /// <p><see cref="InputItemCount"/>, <see cref="AuthItemCount"/>, <see cref="AuthItemCountWithoutSentenceCount"/>,
    /// <see cref="SentenceCount"/>, <see cref="ItemCountAddedToExsIds"/></p>
    /// </summary>
    /// <param name="outFilePath">the output file path of BingAuthExs.db3</param>
    /// <param name="limit">The max. number of input items, default value = -1 which means no restriction.</param>
    /// <param name="ct"><see cref="CancellationToken"/></param>
    public Task Build(string outFilePath, int limit = -1, CancellationToken ct = default)
    {
        // The output must be new. Tables are only created if missing and rows are only inserted,
        // so integer ids restart at 1 and would clash with rows already in the file.
        if (File.Exists(Check.NotEmpty(outFilePath)))
            throw new Exception(outFilePath + " already exists");

        using IBingDictEntryDs inDs = new BingDictEntryDs.Factory(_ioC).CreateDs(_bingDictDbFilePath);
        using IExsIdDs exsIdDs = new ExsIdDs.Factory(_ioC).CreateDs(_exsIdDbFilePath);
        using IBingExsDs outDs = new BingExsDs.Factory(_ioC).CreateDs(outFilePath);
        using IBingLemmaExsDs outLemmaExsDs = new BingLemmaExsDs.Factory(_ioC).CreateDs(outFilePath);
        outDs.InitTable();
        outLemmaExsDs.InitTable();

        var outEntities = new List<BingExsEntity>();
        var outLemmaExsEntities = new List<BingLemmaExsEntity>();

        IEnumerable<BingDictEntryEntity> inEntities = inDs.FindAll();

        int ordinalId = 0;
        // Writes and empties both pending lists; an empty list counts as success without touching
        // the database. The lists are cleared even when a write reports failure, so a failed batch
        // is not retried.
        bool localFlushData()
        {
            bool res1 = outEntities.Count == 0 || outDs.CreateOrUpdateAll(outEntities);
            outEntities.Clear();
            bool res2 = outLemmaExsEntities.Count == 0 || outLemmaExsDs.CreateOrUpdateAll(outLemmaExsEntities);
            outLemmaExsEntities.Clear();
            return res1 && res2;
        }

        ConEx.DotProgress(InputItemCount, false, ct, _batchCount);

        foreach (BingDictEntryEntity inEntity in inEntities)
        {
            // Checked before counting, so limit 0 reads nothing and limit 5 processes exactly five
            // entries.
            if (limit >= 0 && InputItemCount >= limit)
                break;

            if (ct.IsCancellationRequested)
                break;

            InputItemCount += 1;
            if (inEntity.EcAuthDef == null)
            {
                // Nothing to do
                ConEx.DotProgress(InputItemCount, false, ct, _batchCount);
                continue;
            }

            AuthItemCount += 1;

            List<PosVerboseDef>? posVerboseDefs = inEntity.EcAuthDef.PosVerboseDefs;
            if (posVerboseDefs == null)
            {
                // An entry is counted here or after the example loop, never both, because this
                // branch skips that check.
                AuthItemCountWithoutSentenceCount += 1;
                ConEx.DotProgress(InputItemCount, false, ct, _batchCount);
                continue;
            }

            // Lowercased and trimmed so the same word in different casing shares one lemma key.
            string word = inEntity.Word.ToLowerInvariant().Trim();
            int lemmaMeaningSeqNo = 0;
            foreach (PosVerboseDef? pvDef in posVerboseDefs)
            {
                if (pvDef?.VerboseDefs == null)
                    continue;

                // Verbose-definition examples come before idiom examples, so they get the lower
                // ordinals for this word.
                List<List<BilingualText>> exampleLists = pvDef.VerboseDefs.Select(t => t.BlExamples).ToList();

                if (pvDef.IdiomDefs != null)
                    exampleLists.AddRange(pvDef.IdiomDefs.Select(t => t.Examples));

                foreach (List<BilingualText> examples in exampleLists)
                {
                    if (examples == null)
                        continue;

                    foreach (BilingualText bt in examples)
                    {
                        // The text string before normalizing
                        string sourceText = bt.SourceText?.Trim();
                        // The translation string
                        string targetText = bt.TargetText?.Trim();

                        if (string.IsNullOrEmpty(sourceText)) continue;

                        // The pending batch is searched first because unflushed rows are not in
                        // outDs yet. Without it, a sentence repeated within one batch would get
                        // two integer ids.
                        BingExsEntity? curOutEntity = outEntities.Find(t => t.Text.EqualsNoCase(sourceText)) ?? outDs.FindOneByText(sourceText);
                        // New sentences take the next number, so ids run 1, 2, 3... in order of
                        // first appearance.
                        int intId = !curOutEntity.IsNullOrEmpty()
                            ? curOutEntity.IntId
                            : ++ordinalId;
                        if (curOutEntity.IsNullOrEmpty())
                        {
                            // Reusing the string id from ExsId.db3 keeps a sentence's id stable
                            // across builds. An unseen sentence gets a new MongoId, which is
                            // stored there at once, not in batches.
                            ExsIdEntity? exsIdEntity = exsIdDs.FindOneByText(sourceText);
                            string exsId = exsIdEntity.IsNullOrEmpty()
                                ? MongoId.GenerateNewId().ToString()
                                : exsIdEntity.Id;

                            if (string.IsNullOrEmpty(exsId))
                                throw new Exception("Id should not be null. (in ExsIds." + sourceText + ")");

                            if (exsIdEntity.IsNullOrEmpty())
                            {
                                exsIdDs.CreateOrUpdate(new ExsIdEntity.Builder
                                {
                                    Id = exsId,
                                    Text = sourceText
                                }.Build());
                                ItemCountAddedToExsIds += 1;
                            }

                            outEntities.Add(new BingExsEntity.Builder
                            {
                                Iid = intId,
                                Id = exsId,
                                Text = sourceText,
                                Trans = targetText
                            }.Build());
                        }

                        // Added for every occurrence, including sentences already stored. Ordinal
                        // counts 1, 2, 3... across all examples of this entry.
                        outLemmaExsEntities.Add(new BingLemmaExsEntity.Builder
                        {
                            Lemma = word,
                            ExsId = intId,
                            Ordinal = ++lemmaMeaningSeqNo
                        }.Build());
                    }
                }
            }

            if (lemmaMeaningSeqNo == 0)
                AuthItemCountWithoutSentenceCount += 1;

            // Pending rows reach disk only through localFlushData, which is handed to
            // ConEx.DotProgress here and in the final call below.
            ConEx.DotProgress(InputItemCount, false, ct, _batchCount, 5, null, localFlushData);
        }

        // Equals the number of distinct sentences because the output file starts empty.
        SentenceCount = ordinalId;
        // Writes whatever the last partial batch left pending, including after a limit or
        // cancellation break.
        ConEx.DotProgress(InputItemCount, true, ct, _batchCount, 5, null, null, null, localFlushData);
        outDs.Vacuum();

        // Vacuum ExsId.db3 only if there were new items added to it
        if (ItemCountAddedToExsIds > 0)
            exsIdDs.Vacuum();
        return Task.FromResult(0);
    }
}
