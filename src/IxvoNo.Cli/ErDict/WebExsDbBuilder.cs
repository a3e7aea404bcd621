/*
 * Builds a new example-sentence database by walking every entry of the source store, finding the
 * Bing example sentences linked to each entry's lemma, and copying those sentences plus one
 * lemma-to-sentence-ids record per entry. New rows are buffered in two lists and written in
 * batches from the progress callback. A last progress call writes whatever remains, and then both
 * output tables are vacuumed. The four counters report how many entries were read and written, and
 * how many sentences were new or already stored.
 */
using IxvoNo.Cli.Bing;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.ErDict;

public class WebExsDbBuilder(
	IServiceProvider ioC,
	string bingWebExsDbFilePath,
	string engCmnSourceDbFilePath,
	int batchCount = 1000)
{
	private readonly int _batchCount = batchCount;
	
	private readonly IServiceProvider _ioC = ioC;
	
	private readonly string _bingExsDbFilePath = bingWebExsDbFilePath;
	
	private readonly string _engCmnSourceDbFilePath = engCmnSourceDbFilePath;
	
	public int InputItemCount { get; private set; }
	
	public int OutputItemCount { get; private set; }
	
	public int SentenceCount { get; private set; }
	
	public int SharedSentenceCount { get; private set; }
	
	public Task Build(string outFilePath, int maxExsesPerItem, int maxFreqRank = -1, int maxItems = -1,
		CancellationToken ct = default)
	{
		// Refuses an existing output file, so every build starts from freshly initialised tables.
		if (File.Exists(Check.NotEmpty(outFilePath, nameof(outFilePath))))
		{
			throw new Exception($"{outFilePath} already exists");
		}
		
		var exsEntities = new List<ExsEntity>();
		var lemmaExsEntities = new List<LemmaExsesEntity>();
		
		// Counters are reset so a reused builder reports only the current run.
		InputItemCount = 0;
		OutputItemCount = 0;
		SentenceCount = 0;
		SharedSentenceCount = 0;
		
		ConEx.DotProgress(0, ct: ct);
		
		using var engCmnSourceDs = new EnZhMidDs.Factory(_ioC).CreateDs(_engCmnSourceDbFilePath);
		using var bingExsDs = new BingExsDs.Factory(_ioC).CreateDs(_bingExsDbFilePath);
		// Both Bing stores read the same file, and both output stores below share the output path.
		using var bingLemmaExsDs = new BingLemmaExsDs.Factory(_ioC).CreateDs(_bingExsDbFilePath);
		using var exsDs = new ExsDs.Factory(_ioC).CreateDs(outFilePath);
		using var lemmaExsesDs = new LemmaExsesDs.Factory(_ioC).CreateDs(outFilePath);
		
		exsDs.InitTable();
		lemmaExsesDs.InitTable();
		
		var exsIds = new List<long?>();
		var exses = new List<BingExsEntity>();
		foreach (var sourceEntity in engCmnSourceDs.FindAll())
		{
			// A negative maxItems means no limit; the count includes entries later skipped by
			// rank.
			if (maxItems >= 0 && InputItemCount >= maxItems)
			{
				break;
			}
			
			if (ct.IsCancellationRequested)
			{
				// Keep a valid partial database
				break;
			}
			
			InputItemCount++;
			
			var freqRank = sourceEntity.FreqRatio.FreqRatioToRank();
			// A maxFreqRank of zero or less disables the filter; with 5000, an entry ranked 7000
			// is skipped but still advances progress.
			if (maxFreqRank > 0 && freqRank > maxFreqRank)
			{
				ConEx.DotProgress(InputItemCount, ct: ct, batchCount: _batchCount);
				continue;
			}
			
			// Uses Lw when present, otherwise Hw, lowercased for the lemma lookup.
			var entryWord = (string.IsNullOrEmpty(sourceEntity.Lw) ? sourceEntity.Hw : sourceEntity.Lw)
				.ToLowerInvariant();
			var lemmaExsEntityItems = bingLemmaExsDs.FindByLemma(entryWord).ToList()
				.OrderBy(t => t.Ordinal);
			
			exsIds.Clear();
			exses.Clear();
			foreach (var lemmaExsEntity in lemmaExsEntityItems)
			{
				var sentence = bingExsDs.FindByIid(lemmaExsEntity.ExsId);
				if (!sentence.IsNullOrEmpty())
				{
					exses.Add(sentence);
					exsIds.Add(lemmaExsEntity.ExsId);
				}
				else
				{
					ConEx.Error($"Exs({lemmaExsEntity.ExsId}) not found)");
				}
				
				// Only sentences that were found count toward maxExsesPerItem.
				if (exsIds.Count == maxExsesPerItem)
				{
					break;
				}
			}
			
			if (exses.Count == 0)
			{
				ConEx.DotProgress(InputItemCount, ct: ct, batchCount: _batchCount);
				continue;
			}
			
			foreach (var exs in exses)
			{
				// Checks the unflushed buffer first, then rows already written, so a sentence
				// shared by several lemmas is stored once and counted as shared.
				if (exsEntities.Any(t => t.Iid == exs.IntId))
				{
					SharedSentenceCount++;
				}
				else if (!exsDs.FindByIid(exs.IntId).IsNullOrEmpty())
				{
					SharedSentenceCount++;
				}
				else
				{
					exsEntities.Add(new ExsEntity.Builder
					{
						Iid = exs.Iid,
						Id = exs.Id,
						Text = exs.Text,
						Trans = exs.Trans,
						Src = exs.Src,
					}.Build());
					
					SentenceCount++;
				}
			}
			
			lemmaExsEntities.Add(new LemmaExsesEntity.Builder
			{
				Iid = sourceEntity.Iid,
				Lemma = entryWord,
				ExsIds = exsIds.Select(t => (int)t.GetValueOrDefault()).ToList(),
			}.Build());
			
			OutputItemCount++;
			
			ConEx.DotProgress(InputItemCount, false, ct, _batchCount, 5, null,
				() =>
				{
					// An empty buffer counts as success; each buffer is cleared after its write.
					var exsResult = exsEntities.Count == 0 || exsDs.CreateOrUpdateAll(exsEntities);
					exsEntities.Clear();
					var lemmaExsesResult = lemmaExsEntities.Count == 0 || lemmaExsesDs.CreateOrUpdateAll(lemmaExsEntities);
					lemmaExsEntities.Clear();
					
					return exsResult & lemmaExsesResult;
				});
		}
		
		// Final call flushes the leftover rows, including after a cancellation break.
		ConEx.DotProgress(InputItemCount, true, ct, _batchCount, 5, null, null, null,
			() =>
			{
				var exsResult = exsEntities.Count == 0 || exsDs.CreateOrUpdateAll(exsEntities);
				exsEntities.Clear();
				var lemmaExsesResult = lemmaExsEntities.Count == 0 || lemmaExsesDs.CreateOrUpdateAll(lemmaExsEntities);
				lemmaExsEntities.Clear();
				
				return exsResult & lemmaExsesResult;
			});
		
		// Cleanup database file size
		exsDs.Vacuum();
		lemmaExsesDs.Vacuum();
		
		// All work runs synchronously, so a completed task is returned.
		return Task.FromResult(0);
	}
}
