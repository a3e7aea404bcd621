/*
 * Copies example sentences from a Bing examples database into a new database. It then writes one
 * row per distinct lemma, listing the ids of that lemma's examples that exist in the source. Both
 * phases buffer entities in memory and hand a flush delegate to ConEx.DotProgress for batched
 * writes, followed by a final flush and a Vacuum. The two source stores share one file path, as do
 * the two output stores.
 */
using IxvoNo.Cli.Bing;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.ErDict;

public class AuthExsDbBuilder
{
  /// <summary>
  /// Batch size passed to ConEx.DotProgress alongside each flush delegate.
  /// </summary>
  private readonly int _batchCount;
  private readonly IServiceProvider _ioC;
  private readonly string _bingAuthExsDbFilePath;

  public AuthExsDbBuilder(IServiceProvider ioC, string bingAuthExsDbFilePath, int batchCount=1000)
  {
    _ioC = ioC;
    _bingAuthExsDbFilePath = bingAuthExsDbFilePath;
    _batchCount = batchCount;
  }

  public int InputItemCount
  {
    get;
    private set;
  }

  public int OutputItemCount
  {
    get;
    private set;
  }

  public int SentenceCount
  {
    get;
    private set;
  }

  /// <summary>
  /// Runs synchronously and returns a completed task; maxItems limits how many lemmas are read, and
  /// any negative value means no limit.
  /// </summary>
  public Task Build(string outFilePath, int maxItems=-1, CancellationToken ct = default)
  {
    _ = Check.NotEmpty(outFilePath, nameof(outFilePath));
    if (File.Exists(outFilePath))
    {
      throw new Exception($"{outFilePath} already exists");
    }
    List<ExsEntity> outExsEntities = [];
    List<LemmaExsesEntity> outLemmaExsesEntities = [];

    InputItemCount = 0;
    OutputItemCount = 0;
    SentenceCount = 0;
    ConEx.DotProgress(0, false, ct: ct);
    using (var bingAuthExsDs = new BingExsDs.Factory(_ioC).CreateDs(_bingAuthExsDbFilePath))
    using (var bingLemmaExsDs = new BingLemmaExsDs.Factory(_ioC).CreateDs(_bingAuthExsDbFilePath))
    using (var exsDs = new ExsDs.Factory(_ioC).CreateDs(outFilePath))
    using (var lemmaExsesDs = new LemmaExsesDs.Factory(_ioC).CreateDs(outFilePath))
    {
      _ = exsDs.InitTable();
      foreach (var entity in bingAuthExsDs.FindAll())
      {
        outExsEntities.Add(new ExsEntity.Builder
        {
          Iid = entity.Iid,
          Id = entity.Id,
          Text = entity.Text,
          Trans = entity.Trans,
          Src = entity.Src
        }.Build());
        SentenceCount++;
        // The delegate writes whatever is buffered and clears the list; an empty buffer counts as
        // success.
        ConEx.DotProgress(SentenceCount, false, ct: ct, _batchCount, 5, null,
          () =>
          {
            var ok = outExsEntities.Count == 0 || exsDs.CreateOrUpdateAll([.. outExsEntities]);
            outExsEntities.Clear();
            return ok;
          });
      }
      // This call carries the completion flag and writes any sentences still buffered after the
      // loop.
      ConEx.DotProgress(SentenceCount, true, ct: ct, _batchCount, 5, null, null, null,
        () =>
        {
          var ok = outExsEntities.Count == 0 || exsDs.CreateOrUpdateAll([.. outExsEntities]);
          outExsEntities.Clear();
          return ok;
        });
      exsDs.Vacuum();

      ConEx.DotProgress(0, false, ct: ct);
      InputItemCount = 0;
      _ = lemmaExsesDs.InitTable();
      // Each lemma is visited once, in ascending order, however many rows name it.
      foreach (var lemma in bingLemmaExsDs.FindAll().Select(x=>x.Lemma).Distinct().OrderBy(x=>x))
      {
        if (maxItems >= 0 && InputItemCount >= maxItems)
        {
          break;
        }
        // Cancellation stops reading lemmas, but the final flush below still writes those already
        // gathered.
        if (ct.IsCancellationRequested)
        {
          break;
        }
        InputItemCount++;
        // Entries keep their Ordinal order and only those whose ExsId is found in the source
        // examples are kept, so a lemma with none still gets a row with an empty list.
        var lemmaExsItems = bingLemmaExsDs.FindByLemma(lemma).OrderBy(t => t.Ordinal).ToList();
        List<long?> exsIds = [];
        foreach (var lemmaExsItem in lemmaExsItems)
        {
          if (!bingAuthExsDs.FindByIid(lemmaExsItem.ExsId).IsNullOrEmpty())
          {
            exsIds.Add(lemmaExsItem.ExsId);
          }
        }
        // A null id becomes 0 when narrowed to int.
        outLemmaExsesEntities.Add(new LemmaExsesEntity.Builder
        {
          Lemma = lemma,
          ExsIds = [.. exsIds.Select(t => (int)(t ?? 0))]
        }.Build());
        OutputItemCount++;
        ConEx.DotProgress(InputItemCount, false, ct: ct, _batchCount, 5, null,
          () =>
          {
            var ok = outLemmaExsesEntities.Count == 0 || lemmaExsesDs.CreateOrUpdateAll([.. outLemmaExsesEntities]);
            outLemmaExsesEntities.Clear();
            return ok;
          });
      }
      ConEx.DotProgress(InputItemCount, true, ct: ct, _batchCount, 5, null, null, null,
        () =>
        {
          var ok = outLemmaExsesEntities.Count == 0 || lemmaExsesDs.CreateOrUpdateAll([.. outLemmaExsesEntities]);
          outLemmaExsesEntities.Clear();
          return ok;
        });
      lemmaExsesDs.Vacuum();
    }
    return Task.FromResult(0);
  }
}
