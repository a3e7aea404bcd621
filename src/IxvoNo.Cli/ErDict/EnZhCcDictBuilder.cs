namespace IxvoNo.Cli.ErDict;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Cli;
using IxvoNo.Cli.Bing;
using IxvoNo.Cli.Utils;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;

/// <summary>
/// Loads every EnZhMidRaw entity into memory, then writes either a filtered word list or LiteLemma
/// rows.
/// </summary>
public class EnZhCcDictBuilder
{
    private readonly string _inputFilePath;
    private List<EnZhMidRawEntity>? _enZhMidRawEntities;
    private Dictionary<string, EnZhMidRawEntity>? _idToEnZhMidRawEntities;
    private MarkdownLogWriter? _logWriter;

    public EnZhCcDictBuilder(IServiceProvider ioC, string inputFilePath)
    {
        IoC = ioC;
        _inputFilePath = inputFilePath;
    }

    public IServiceProvider IoC {get;}
    public int InputItemCount {get; private set;}
    public int OutputItemCount {get; private set;}
    public int NoDefItemCount {get; private set;}
    public int InvalidItemCount {get; private set;}

    /// <summary>
    /// Refuses to overwrite outFilePath. Both output files are rewritten in full from the lists
    /// gathered so far, sorted and de-duplicated, so OutputItemCount ends as the distinct word
    /// count.
    /// </summary>
    public void GenWordList(string outFilePath, string invalidWordsFilePath, int limit = -1, CancellationToken ct = default)
    {
        if (IoC.GetRequiredService<IFileStore>().FileExists(outFilePath)) {throw new ArgumentException(outFilePath + " exists", nameof(outFilePath));}
        using var logWriter = _logWriter = MarkdownLogWriter.OpenLogFile(IoC.GetRequiredService<IFileStore>(), outFilePath + "-log.md");
        using var ds = new EnZhMidRawDs.Factory(IoC).CreateDs(_inputFilePath);
        LoadAllEnZhRawEntities(ds);

        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;

        ConEx.DotProgress(0, final: false, ct);
        var words = new List<string>();
        var invalidWords = new List<string>();
        foreach (var midEntity in _enZhMidRawEntities ?? new List<EnZhMidRawEntity>())
        {
            if (limit >= 0 && InputItemCount >= limit) {break;}
            if (!ConEx.DotProgress(++InputItemCount, false, ct, 1000, 5, null, null, null, () =>
            {
                words = words.OrderBy(t => t).Distinct().ToList();
                OutputItemCount = words.Count;
                File.WriteAllLines(outFilePath, words);

                invalidWords = invalidWords.OrderBy(t => t).Distinct().ToList();
                InvalidItemCount = invalidWords.Count;
                File.WriteAllLines(invalidWordsFilePath, invalidWords);

                return true;
            })) {break;}

            var word = midEntity.Hw;
            // Hw is preferred, and Lw is used only when Hw is blank.
            if (string.IsNullOrWhiteSpace(word)) {word = midEntity.Lw;}
            word = word?.Trim();
            if (string.IsNullOrEmpty(word))
            {
                // An empty word is counted as invalid but is not written to the invalid list.
                ++InvalidItemCount;
            }
            else if (word.Any(c => c == ' '))
            {
                ++InvalidItemCount;
                invalidWords.Add(word);
            }
            else if (!char.IsLetter(word[0]) || word.Any(char.IsAsciiDigit) || word.Any(c => !char.IsLetter(c) && !".-'’&".Contains(c)))
            {
                ++InvalidItemCount;
                invalidWords.Add(word);
            }
            else
            {
                // Normalised after validation, so "don’t" and "don't" merge into one line once
                // de-duplicated.
                if (word.Contains('’')) {word = word.Replace('’', '\'');}
                words.Add(word);
                ++OutputItemCount;
            }
        }

        ConEx.DotProgress(InputItemCount, true, ct, 1000, 5, null, null, null, () =>
        {
            words = words.OrderBy(t => t).Distinct().ToList();
            OutputItemCount = words.Count;
            File.WriteAllLines(outFilePath, words);

            invalidWords = invalidWords.OrderBy(t => t).Distinct().ToList();
            InvalidItemCount = invalidWords.Count;
            File.WriteAllLines(invalidWordsFilePath, invalidWords);

            return true;
        });

        _logWriter.PrintSum();
        _logWriter.Dispose();
    }

    /// <summary>
    /// Definitions are taken by priority: concise, then TlWn, then SlWn. Entities with none add to
    /// NoDefItemCount and are not written.
    /// </summary>
    public void Build(string outFilePath, int limit = -1, CancellationToken ct = default)
    {
        if (IoC.GetRequiredService<IFileStore>().FileExists(outFilePath)) {throw new ArgumentException(outFilePath + " exists", nameof(outFilePath));}
        using var logWriter = _logWriter = MarkdownLogWriter.OpenLogFile(IoC.GetRequiredService<IFileStore>(), outFilePath + "-log.md");
        using var ds = new EnZhMidRawDs.Factory(IoC).CreateDs(_inputFilePath);
        LoadAllEnZhRawEntities(ds);
        var outEntities = new List<LiteLemmaEntity>();

        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;

        ConEx.DotProgress(0, final: false, ct);
        var outDs = new LiteLemmaDs.Factory(IoC).CreateDs(outFilePath);
        try
        {
            outDs.InitTable();
            var posDefs = new List<PosMultipleDef>();
            foreach (var midEntity in _enZhMidRawEntities ?? new List<EnZhMidRawEntity>())
            {
                if (limit >= 0 && InputItemCount >= limit) {break;}
                if (!ConEx.DotProgress(++InputItemCount, false, ct, 1000, 5, () =>
                {
                    // The save lambda writes and clears the pending batch; its result reports
                    // whether the save succeeded.
                    var saved = outDs.CreateOrUpdateAll(outEntities);
                    outEntities.Clear();
                    if (!saved) {ConEx.Error("save failed!!!");}
                    return saved;
                }, null, null, null)) {break;}

                posDefs.Clear();
                if (!string.IsNullOrWhiteSpace(midEntity.ConciseDefs))
                {
                    var defs = JsonSerializer.Deserialize<List<PosDef>>(midEntity.ConciseDefs, JsonSerializerOptionsEx.Default) ?? new List<PosDef>();
                    // Each concise definition's meanings are joined with the full-width semicolon
                    // '；'.
                    posDefs.AddRange(defs.Select(t => t.ToMultipleDef('；')));
                }
                else if (!string.IsNullOrWhiteSpace(midEntity.TlWnDefs))
                {
                    var defs = JsonSerializer.Deserialize<List<PosMultipleDef>>(midEntity.TlWnDefs, JsonSerializerOptionsEx.Default) ?? new List<PosMultipleDef>();
                    posDefs.AddRange(defs);
                }
                else if (!string.IsNullOrWhiteSpace(midEntity.SlWnDefs))
                {
                    var defs = JsonSerializer.Deserialize<List<PosMultipleDef>>(midEntity.SlWnDefs, JsonSerializerOptionsEx.Default) ?? new List<PosMultipleDef>();
                    posDefs.AddRange(defs);
                }
                else {++NoDefItemCount; continue;}
                
                var defStr = posDefs.Count == 0 ? null : string.Join("\n", posDefs.Select(t => t.ToString()));
                outEntities.Add(new LiteLemmaEntity.Builder
                {
                    Iid = midEntity.Iid,
                    Id = midEntity.Obid,
                    RefId = midEntity.RefId,
                    Key = midEntity.Lw,
                    Title = midEntity.Hw,
                    PhoneticA = midEntity.Ph,
                    PhoneticB = midEntity.AltPh,
                    FreqRank = CalcFreqRank(midEntity),
                    Def = defStr
                }.Build());
                ++OutputItemCount;
            }

            ConEx.DotProgress(InputItemCount, true, ct, 1000, 5, null, null, null, () =>
            {
                var saved = outDs.CreateOrUpdateAll(outEntities);
                outEntities.Clear();
                if (!saved) {ConEx.Error("save failed!!!");}
                return saved;
            });

            _logWriter.PrintSum();
            _logWriter.Dispose();
        }
        finally {outDs?.Dispose();}
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated Obid, so Obids must be unique in the input.
    /// </summary>
    private void LoadAllEnZhRawEntities(IEnZhMidRawDs ds)
    {
        ConEx.Info("Loading EnZhMidDb...");
        _idToEnZhMidRawEntities = new Dictionary<string, EnZhMidRawEntity>();
        _enZhMidRawEntities = ds.FindAll().ToList();
        foreach (var midEntity in _enZhMidRawEntities)
        {
            _idToEnZhMidRawEntities.Add(midEntity.Obid, midEntity);
        }
    }

    /// <summary>
    /// An entity with a RefId takes its rank from the referenced entity's FreqRatio. If the
    /// reference is missing, a warning is logged and the entity's own ratio is used.
    /// </summary>
    private int CalcFreqRank(EnZhMidRawEntity entity)
    {
        var actualEntity = entity;
        if (!string.IsNullOrWhiteSpace(entity.RefId) && !_idToEnZhMidRawEntities!.TryGetValue(entity.RefId, out actualEntity!))
        {
            _logWriter?.WriteWarning($"{entity.Lw}\tHw: {entity.Hw}: RefId '{entity.RefId}' not found");
            // TryGetValue leaves actualEntity null on a miss, so it is reset here.
            actualEntity = entity;
        }

        return FreqRankUtils.FreqRatioToRank(actualEntity.FreqRatio);
    }
}
