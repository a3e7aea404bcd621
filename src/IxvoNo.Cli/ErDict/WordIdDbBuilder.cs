/*
 * Builds a new word-id database by merging a previous version's entries with word-frequency data,
 * inflection data and an optional tab-separated table mapping each lw to its refLw. Build loads
 * every source into in-memory lists and dictionaries, then walks one distinct word list gathered
 * from all of them. Each word keeps its previous Obid if it had one, or gets a new one, and is
 * linked to a reference word chosen from the table or from the inflection data. Entries are saved
 * in batches through the progress callback, and four Markdown logs record new words and added,
 * removed or changed references. The lookup fields are set only by Build, so the private helpers
 * work only after its load steps have run.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Cli.Utils;
using IxvoNo.Internal.Bson;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.DataStore.Impl;
using IxvoNo.Internal.Extensions;
using IxvoNo.Internal.File;
using IxvoNo.Cli.WordFreq;

namespace IxvoNo.Cli.ErDict;

public class WordIdDbBuilder
{
    /// <summary>
    /// batchCount is passed as the batch size to every ConEx.DotProgress call in Build, and
    /// SaveOutEntries is handed to those calls as a callback.
    /// </summary>
    public WordIdDbBuilder(IServiceProvider ioC, string prevVerFilePath, string wordFreqFilePath,
        string inflectionFilePath, string lw2RefLwFilePath, int batchCount = 1000)
    {
        IoC = ioC;
        _prevVerFilePath = prevVerFilePath;
        _wordFreqFilePath = wordFreqFilePath;
        _inflectionFilePath = inflectionFilePath;
        _lw2RefLwFilePath = lw2RefLwFilePath;
        _batchCount = batchCount;
    }

    private readonly int _batchCount;

    /// <summary>
    /// These null! fields are filled by the Load methods near the start of Build; CalcFreq,
    /// BuildWordList and the Find helpers read them and would throw if called before that.
    /// </summary>
    private List<IflEntity> _iflEntities = null!;

    /// <summary>
    /// Keyed by inflected form (IflLw); _refLwToEntities holds the same entities keyed by base form
    /// (RefLw), so both directions of an inflection can be looked up.
    /// </summary>
    private Dictionary<string, List<IflEntity>> _iflLwToEntities = null!;
    private readonly string _inflectionFilePath;
    private readonly string _lw2RefLwFilePath;
    /// <summary>
    /// The previous version indexed by Obid and by Lw; if two previous entries share a key, the
    /// later one loaded wins.
    /// </summary>
    private Dictionary<string, WordIdEntity> _pvIdToWordIdEntityDictionary = null!;
    private Dictionary<string, WordIdEntity> _pvLwToWordIdEntityDictionary = null!;
    private readonly string _prevVerFilePath;
    private Dictionary<string, List<IflEntity>> _refLwToEntities = null!;
    private List<WordFreqEntity> _wordFreqEntities = null!;
    private Dictionary<string, WordFreqEntity> _lwToWordFreqs = null!;
    private readonly string _wordFreqFilePath;

    public IServiceProvider IoC { get; }
    /// <summary>
    /// InputItemCount counts non-blank words taken from the word list, including ones skipped later
    /// as already queued; OutputItemCount counts every entry queued for output, including reference
    /// words created on demand.
    /// </summary>
    public int InputItemCount { get; private set; }
    public int OutputItemCount { get; private set; }
    public int Lw2RefLwItemCount { get; private set; }
    public int NewItemCount { get; private set; }
    public int RefIdChangedItemCount { get; private set; }
    public int RefIdKeptItemCount { get; private set; }
    public int RefIdAddedItemCount { get; private set; }
    public int RefIdRemovedItemCount { get; private set; }

    public bool VerifyData(string wordIdDbFilePath)
    {
        if (!File.Exists(wordIdDbFilePath))
        {
            ConEx.Error($"{wordIdDbFilePath} doesn't exist.");
            return false;
        }

        var verifyData = new[]
        {
            new WordIdEntity.Builder
            {
                Lw = "including",
                Obid = "4f900eb57e021e5b51009ef1",
                RefId = null,
                RefLw = null
            }.Build(),
            new WordIdEntity.Builder
            {
                Lw = "savings",
                Obid = "4f900ebc7e021e5b5100f831",
                RefId = "4f900ebc7e021e5b5100f82f",
                RefLw = "saving"
            }.Build(),
            new WordIdEntity.Builder
            {
                Lw = "save",
                Obid = "4f900ebc7e021e5b5100f82b",
                RefId = null,
                RefLw = null
            }.Build()
        };

        // Because of the && chains, once one check fails the remaining Verify calls are skipped,
        // so only the first mismatch is reported.
        var result = true;
        using IWordIdDs wordIdDs = new WordIdDs.Factory(IoC).CreateDs(wordIdDbFilePath);

        foreach (var expected in verifyData)
        {
            // A word missing from the database is compared against WordIdEntity.Empty, so it shows
            // up as a field mismatch instead of a null dereference.
            var actual = wordIdDs.FindOneByLw(expected.Lw) ?? WordIdEntity.Empty;
            result = result && Verify(expected.Lw, actual.Lw, $"[{expected.Lw}].Lw");
            result = result && Verify(expected.Obid, actual.Obid, $"[{expected.Lw}].Obid");
            result = result && Verify(expected.RefLw, actual.RefLw, $"[{expected.Lw}].RefLw");
            result = result && Verify(expected.RefId, actual.RefId, $"[{expected.Lw}].RefId");
        }

        // OutputItemCount is only set by Build, so this count check passes only on the same
        // instance that built the file, or on an empty database.
        result = result && Verify(wordIdDs.Count(), OutputItemCount, "Item Count");

        return result;
    }

    private bool Verify<T>(T expected, T actual, string label)
    {
        // Values are compared by their ToString text, so two nulls match, but null and an empty
        // string do not.
        if (actual?.ToString() == expected?.ToString()) return true;

        ConEx.Error(label ?? "Failed");
        ConEx.Info($"expected: {expected}");
        ConEx.Info($"  actual: {actual}");
        return false;
    }

    /// <summary>
    /// A negative maxItems means no limit; otherwise the loop stops once InputItemCount reaches it.
    /// </summary>
    public void Build(string outFilePath, int maxItems = -1, CancellationToken ct = default)
    {
        // An existing output file is renamed to the next numbered name first, so the new database
        // does not start from the old content.
        if (File.Exists(outFilePath))
        {
            var newPath = outFilePath.RenameToNextNumberedName();
            ConEx.Warn($"{outFilePath} already exists, \nrenamed to {Path.GetFileName(newPath)}");
        }

        const short width = 5;
        ConEx.DotProgress(0, false, ct, _batchCount, width,
            null, null, null, null,
            ConsoleColor.Magenta, ConsoleColor.DarkMagenta);

        var newLogPath = outFilePath + ".new.md";
        using var newLogWriter = MarkdownLogWriter.Open(IoC.GetRequiredService<IFileStore>(), newLogPath);
        newLogWriter.WriteHeader("lw", "refLw");

        var addedLogPath = outFilePath + ".added.md";
        using var addedLogWriter = MarkdownLogWriter.Open(IoC.GetRequiredService<IFileStore>(), addedLogPath);
        addedLogWriter.WriteHeader("lw", "refLw");

        var removedLogPath = outFilePath + ".removed.md";
        using var removedLogWriter = MarkdownLogWriter.Open(IoC.GetRequiredService<IFileStore>(), removedLogPath);
        removedLogWriter.WriteHeader("lw", "refLw");

        var changedLogPath = outFilePath + ".changed.md";
        using var changedLogWriter = MarkdownLogWriter.Open(IoC.GetRequiredService<IFileStore>(), changedLogPath);
        // The changed log has an extra column so the replaced reference word can be shown next to
        // the new one.
        changedLogWriter.WriteHeader("lw", "refLw", "oldRefLw");

        using IWordFreqDs wordFreqDs = new WordFreqDs.Factory(IoC).CreateDs(_wordFreqFilePath);
        using IWordIdDs preVerDs = new WordIdDs.Factory(IoC).CreateDs(_prevVerFilePath);
        using IIflDs iflDs = new IflDs.Factory(IoC).CreateDs(_inflectionFilePath);
        using IWordIdDs outDs = new WordIdDs.Factory(IoC).CreateDs(outFilePath);
        outDs.InitTable();

        // outEntries is the pending batch and is emptied after every save; allOutEntries keeps
        // every queued entry by Lw, so duplicate checks still work across batches.
        var outEntries = new List<WordIdEntity>();
        var allOutEntries = new Dictionary<string, WordIdEntity>();
        bool SaveOutEntries()
        {
            // An empty batch counts as saved, and the batch is cleared whether or not the save
            // succeeded.
            var saved = outEntries.Count == 0 || outDs.CreateOrUpdateAll(outEntries);
            outEntries.Clear();
            if (!saved) ConEx.Error("save failed!!!");
            return saved;
        }

        // Looks in the pending batch, then the previous version, then everything queued so far.
        // Only when all three miss does it create an entry with a fresh ObjectId and no reference,
        // setting isNew so the caller queues it. A word found only in the previous version is
        // returned without being queued; it is queued later when the loop reaches it, since
        // BuildWordList includes every previous Lw.
        WordIdEntity FindOrCreateWordLw(string refLw, out bool isNew)
        {
            var find = outEntries.FirstOrDefault(x => x.Lw == refLw);
            // FindPreVerEntityByLw returns WordIdEntity.Empty rather than null, which is why the
            // next line tests IsNullOrEmpty.
            if (find == null) find = FindPreVerEntityByLw(refLw);
            if (find.IsNullOrEmpty()) allOutEntries.TryGetValue(refLw, out find);
            isNew = false;
            if (!find.IsNullOrEmpty()) return find;
            find = new WordIdEntity.Builder
            {
                Obid = MongoId.GenerateNewId().ToString(),
                RefId = null,
                Lw = refLw,
                RefLw = null,
                FreqRatio = CalcFreq(refLw)
            }.Build();
            isNew = true;
            return find;
        }

        var lw2RefLwTable = LoadLw2RefLwTable();
        Lw2RefLwItemCount = lw2RefLwTable.Count;

        LoadWordFreqData(wordFreqDs, out _wordFreqEntities, out _lwToWordFreqs);
        LoadPrevData(preVerDs, out _pvIdToWordIdEntityDictionary, out _pvLwToWordIdEntityDictionary);
        LoadIflData(iflDs, out _iflEntities, out _iflLwToEntities, out _refLwToEntities);

        foreach (var rawWord in BuildWordList())
        {
            // The limit is checked before the next word is counted, so at most maxItems words are
            // counted.
            if (maxItems >= 0 && InputItemCount >= maxItems) break;

            var curLw = NormalizeLw(rawWord);
            if (string.IsNullOrWhiteSpace(curLw))
            {
                ConEx.Warn($"The word is whitespace, discarded.");
                continue;
            }

            // InputItemCount is incremented here before the duplicate check below; a false result
            // from the progress call stops the loop.
            if (!ConEx.DotProgress(++InputItemCount, false, ct, _batchCount, width,
                    SaveOutEntries, null, null, null,
                    ConsoleColor.Magenta, ConsoleColor.DarkMagenta))
                break;

            // BuildWordList removes only exact duplicates, so variants such as "Save" and "save"
            // both reach here; the second one, or a word already created as another word's
            // reference, is skipped.
            if (outEntries.Any(x => x.Lw == curLw) || allOutEntries.ContainsKey(curLw)) continue;

            // find
            var curDbEntity = FindPreVerEntityByLw(curLw);
            var curObid = curDbEntity.IsNullOrEmpty() ? null : curDbEntity.Obid;
            var oldRefId = curDbEntity.IsNullOrEmpty() ? null : curDbEntity.RefId;
            // A previous entry whose RefId points at its own Obid is treated as having no
            // reference.
            if (oldRefId == curObid) oldRefId = null;
            var oldRefLw = curDbEntity.IsNullOrEmpty() ? null : curDbEntity.RefLw;
            // When the previous entry stored no RefLw, it is recovered as the Lw of the entry its
            // RefId points to, or of the entry itself when it had no reference.
            if (curObid != null && string.IsNullOrWhiteSpace(oldRefLw))
            {
                var oldId = oldRefId ?? curObid;
                var oldPreVerEntity = FindPreVerEntityById(oldId);
                oldRefLw = oldPreVerEntity.Lw;
            }

            oldRefLw = NormalizeLw(oldRefLw);

            // build new obj
            var entityBuilder = new WordIdEntity.Builder
            {
                Obid = curObid ?? MongoId.GenerateNewId().ToString(),
                RefLw = oldRefLw,
                Lw = curLw,
                FreqRatio = CalcFreq(curLw)
            };

            WordIdEntity? refWord = null;
            var isNew = false;
            // The table overrides the inflection data: a word listed there with an empty refLw, or
            // with itself as refLw, gets no reference, and the inflection data is not consulted.
            if (lw2RefLwTable.TryGetValue(curLw, out var refLw))
            {
                if (!string.IsNullOrWhiteSpace(refLw) && refLw != curLw)
                {
                    refWord = FindOrCreateWordLw(refLw, out isNew);
                }
            }
            else
            {
                // A word that is the base of some other inflected form gets no reference, which
                // keeps references one level deep; with the data VerifyData expects, "saving" is
                // the base of "savings", so "savings" points to "saving" while "saving" itself
                // points nowhere.
                var hasIflLwToLw = FindIflEntitiesByRefLw(curLw).Select(x => x.IflLw)
                    .Any(x => !string.IsNullOrEmpty(x) && x != curLw);
                if (!hasIflLwToLw)
                {
                    // FindRefLw returns the word itself when it has no inflection entry, and the
                    // self-reference test below turns that into no reference.
                    var curRefLw = FindRefLw(curLw);
                    curRefLw = NormalizeLw(curRefLw);
                    if (string.IsNullOrWhiteSpace(curRefLw))
                        ConEx.Error($"{curLw}'s refLw is empty");
                    if (!string.IsNullOrWhiteSpace(curRefLw) && curRefLw != curLw)
                    {
                        refWord = FindOrCreateWordLw(curRefLw, out isNew);
                    }
                }
            }

            // A reference word created just now is queued before the current word, and its RefLw
            // is always null because new entries are built without one.
            if (isNew)
            {
                outEntries.Add(refWord!);
                allOutEntries.Add(refWord!.Lw, refWord);
                NewItemCount++;
                newLogWriter.WriteRow(refWord.Lw, refWord.RefLw!);
                OutputItemCount++;
            }

            entityBuilder.RefId = refWord == null ? null : refWord.Obid;
            entityBuilder.RefLw = refWord == null ? null : refWord.Lw;
            var entity = entityBuilder.Build();

            // add
            outEntries.Add(entity);
            allOutEntries.Add(entity.Lw, entity);
            OutputItemCount++;

            if (curObid == null)
            {
                NewItemCount++;
                newLogWriter.WriteRow(entity.Lw, entity.RefLw!);
            }

            // Only words that existed before are compared: a reference appearing counts as added,
            // one disappearing as removed, and any other difference in RefId as changed.
            if (!curDbEntity.IsNullOrEmpty() && entity.RefId != oldRefId)
            {
                if (oldRefId == null && entity.RefId != null)
                {
                    RefIdAddedItemCount++;
                    addedLogWriter.WriteRow(entity.Lw, entity.RefLw!);
                }
                else if (oldRefId != null && entity.RefId == null)
                {
                    RefIdRemovedItemCount++;
                    // The old refLw is logged because the new entry has none.
                    removedLogWriter.WriteRow(entity.Lw, oldRefLw!);
                }
                else
                {
                    RefIdChangedItemCount++;
                    changedLogWriter.WriteRow(entity.Lw, entity.RefLw!,oldRefLw!);
                }
            }

            // Words kept from the previous version whose RefId is unchanged, including ones that
            // had and still have no reference, count as kept.
            if (curObid != null && entity.RefId == oldRefId) RefIdKeptItemCount++;
        }

        // The completion call passes SaveOutEntries in a later callback position; entries still in
        // outEntries after the loop are saved only through this call.
        ConEx.DotProgress(InputItemCount, true, ct, _batchCount, width,
            null, null, null, SaveOutEntries,
            ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
    }

    /// <summary>
    /// Adds the frequency ratio of lw to the ratios of its real, non-singular inflected forms, and
    /// a word without frequency data adds 0. For example, lw 0.01 plus qualifying forms 0.002 and
    /// 0.001 gives 0.013. Entries whose IflLw equals lw are filtered out, so lw is counted only
    /// once.
    /// </summary>
    private double CalcFreq(string lw)
    {
        _refLwToEntities.TryGetValue(lw, out var iflEntities);

        var iflLwList = iflEntities == null
            ? new List<string>()
            : iflEntities.Where(x => x.IflLw != null && x.IflLw != lw && x.IsRealIfl && !x.IsSingularIfl)
                .Select(x => x.IflLw!).ToList();

        iflLwList.Add(lw);
        var totalFreq = 0.0;
        foreach (var x in iflLwList)
        {
            _lwToWordFreqs.TryGetValue(x, out var wordFreq);
            totalFreq += wordFreq == null ? 0 : wordFreq.Ratio;
        }

        return totalFreq;
    }

    /// <summary>
    /// Order matters: frequency words come first, then inflected forms, base forms, and previous Lw
    /// and lowercased RefLw. The first occurrence of a word fixes its position, and maxItems keeps
    /// the earliest words.
    /// </summary>
    private IList<string> BuildWordList()
    {
        var list = new List<string>();

        list.AddRange(_wordFreqEntities.Select(x => x.Lw));
        list.AddRange(_iflEntities.Select(x => x.IflLw));
        list.AddRange(_iflEntities.Select(x => x.RefLw));
        list.AddRange(_pvIdToWordIdEntityDictionary.Values.Select(x => x.Lw));
        list.AddRange(_pvIdToWordIdEntityDictionary.Values.Where(x => x.RefLw != null).Select(x => x.RefLw!.ToLowerInvariant()));

        return list.Distinct().ToList();
    }

    private void LoadWordFreqData(IWordFreqDs wordFreqDs, out List<WordFreqEntity> wordFreqEntities,
        out Dictionary<string, WordFreqEntity> lwToWordFreqs)
    {
        lwToWordFreqs = new Dictionary<string, WordFreqEntity>();
        wordFreqEntities = wordFreqDs.FindAll().ToList();
        foreach (var wordFreqEntity in wordFreqEntities)
        {
            // A duplicate Lw overwrites the earlier frequency entry, so the last one loaded wins.
            lwToWordFreqs[wordFreqEntity.Lw] = wordFreqEntity;
        }
    }

    private void LoadPrevData(IWordIdDs preVerDs,
        out Dictionary<string, WordIdEntity> pvIdToWordIdEntityDictionary,
        out Dictionary<string, WordIdEntity> pvLwToWordIdEntityDictionary)
    {
        var existedItems = preVerDs.FindAll().ToList();

        pvLwToWordIdEntityDictionary = new Dictionary<string, WordIdEntity>();
        pvIdToWordIdEntityDictionary = new Dictionary<string, WordIdEntity>();
        foreach (var wordIdEntity in existedItems)
        {
            pvIdToWordIdEntityDictionary[wordIdEntity.Obid] = wordIdEntity;
            pvLwToWordIdEntityDictionary[wordIdEntity.Lw] = wordIdEntity;
        }
    }

    private void LoadIflData(IIflDs iflDs,
        out List<IflEntity> iflEntities,
        out Dictionary<string, List<IflEntity>> iflLwToEntities,
        out Dictionary<string, List<IflEntity>> refLwToEntities)
    {
        iflEntities = iflDs.FindAll().ToList();
        iflLwToEntities = new Dictionary<string, List<IflEntity>>();
        refLwToEntities = new Dictionary<string, List<IflEntity>>();
        // Each inflection entity is filed under both its inflected form and its base form, with
        // one list per key.
        foreach (var iflEntity in iflEntities)
        {
            if (!iflLwToEntities.ContainsKey(iflEntity.IflLw)) iflLwToEntities.Add(iflEntity.IflLw, new List<IflEntity>());
            iflLwToEntities[iflEntity.IflLw].Add(iflEntity);
            if (!refLwToEntities.ContainsKey(iflEntity.RefLw)) refLwToEntities.Add(iflEntity.RefLw, new List<IflEntity>());
            refLwToEntities[iflEntity.RefLw].Add(iflEntity);
        }
    }

    private WordIdEntity FindPreVerEntityByLw(string lw)
    {
        // Returns the WordIdEntity.Empty sentinel instead of null for a word that was not in the
        // previous version.
        return _pvLwToWordIdEntityDictionary.TryGetValue(lw, out var preVerItem)
            ? preVerItem
            : WordIdEntity.Empty;
    }

    private WordIdEntity FindPreVerEntityById(string obid)
    {
        return _pvIdToWordIdEntityDictionary.TryGetValue(obid, out var preVerItem) ? preVerItem : WordIdEntity.Empty;
    }

    /// <summary>
    /// Each line holds an lw, optionally followed by a tab and its refLw; a line with only an lw
    /// maps to null, which Build treats as no reference. A blank path or a missing file gives an
    /// empty table. Keys are stored as read, while Build looks them up with normalized words.
    /// </summary>
    private IDictionary<string, string?> LoadLw2RefLwTable()
    {
        if (string.IsNullOrWhiteSpace(_lw2RefLwFilePath)) return new Dictionary<string, string?>();
        var fileStore = IoC.GetRequiredService<IFileStore>();
        if (!fileStore.FileExists(_lw2RefLwFilePath))
        {
            ConEx.Warn($"{_lw2RefLwFilePath} not found");
            return new Dictionary<string, string?>();
        }

        var lw2RefLwTable = new Dictionary<string, string?>();
        var lw2RefLws = fileStore.ReadAllLines(_lw2RefLwFilePath);
        foreach (var lw2RefLw in lw2RefLws)
        {
            var pair = lw2RefLw.SplitAndTrim('\t');
            if (pair.Count == 0) continue;
            var lw = pair[0];
            var refLw = pair.Count > 1 ? pair[1] : null;
            // For a repeated lw the later line wins, after a warning.
            if (lw2RefLwTable.ContainsKey(lw)) ConEx.Warn($"'{lw}' has already in {nameof(LoadLw2RefLwTable)}");
            lw2RefLwTable[lw] = refLw;
        }

        return lw2RefLwTable;
    }

    private List<IflEntity> FindIflEntitiesByIflLw(string lw)
    {
        // A missing key yields a fresh empty list, so callers never see null.
        return !_iflLwToEntities.TryGetValue(lw, out var iflEntities)
            ? new List<IflEntity>()
            : iflEntities;
    }
    private List<IflEntity> FindIflEntitiesByRefLw(string lw)
    {
        return !_refLwToEntities.TryGetValue(lw, out var iflEntities)
            ? new List<IflEntity>()
            : iflEntities;
    }

    /// <summary>
    /// With no inflection entry, the word is its own base; with one entry, that entry's RefLw is
    /// used. With several candidate bases, a candidate is kept if it is not an inflected form of
    /// another word, or if it is a singular inflection. For example, candidates X (not inflected
    /// from anything) and Y (a non-singular inflection of Z) leave only X.
    /// </summary>
    private string FindRefLw(string lw)
    {
        var iflEntities = FindIflEntitiesByIflLw(lw);
        if (iflEntities.Count == 0) return lw;
        if (iflEntities.Count == 1) return iflEntities[0].RefLw;


        // handle one-level deep recursion here
        var terminationList = new List<string>();
        foreach (var iflEntity in iflEntities)
        {
            var refLw = iflEntity.RefLw;
            var descendants = FindIflEntitiesByIflLw(refLw)
                .Where(x => x.RefLw != refLw)
                .ToList();

            if (descendants.Count == 0)
            {
                terminationList.Add(refLw);
                continue;
            }

            var singularLws = descendants.Where(x => x.IsSingularIfl)
                .Select(x => x.IflLw)
                .Distinct()
                .ToList();

            // Every descendant's IflLw equals refLw, so this adds refLw itself when any of its
            // entries is a singular inflection.
            terminationList.AddRange(singularLws!);
        }

        terminationList = terminationList.Distinct().ToList();
        // When no candidate qualifies, or more than one does, the candidates are written out as
        // warnings and the first one is used.
        if (terminationList.Count == 0)
        {
            var list = iflEntities.Select(x => x.RefLw).ToList();
            ConEx.Ln();
            foreach (var item in list)
            {
                ConEx.Warn($"{lw}\t=>\t{item}");
            }

            ConEx.Ln();
            return list[0];
        }
        if (terminationList.Count > 1)
        {
            ConEx.Ln();
            foreach (var item in terminationList)
            {
                ConEx.Warn($"{lw}\t=>\t{item}");
            }

            ConEx.Ln();
            return terminationList[0];
        }

        return terminationList[0];
    }

    /// <summary>
    /// Null passes through. The word is trimmed and lowercased, then LF and CR are removed, tabs
    /// become four spaces and non-breaking spaces become plain spaces. Trimming happens first, so
    /// only inner characters reach those replacements, and a word made only of whitespace comes
    /// back empty, which Build discards.
    /// </summary>
    private string? NormalizeLw(string? word)
    {
        if (word == null) return null;
        var result = word.Trim().ToLowerInvariant();

        if (result != word)
            ConEx.Warn($"'{word}' shouldn't start or end with white spaces, or contain uppercase letters.");

        if (result.Contains('\n'))
        {
            ConEx.Warn($"'{word}' shouldn't contain LF.");
            result = result.Replace("\n", "");
        }
        if (result.Contains('\r'))
        {
            ConEx.Warn($"'{word}' shouldn't contain CR.");
            result = result.Replace("\r", "");
        }
        if (result.Contains('\t'))
        {
            ConEx.Warn($"'{word}' shouldn't contain TAB.");
            result = result.Replace("\t", "    ");
        }
        if (result.Contains('\u00A0'))
        {
            ConEx.Warn($"'{word}' shouldn't contain nbsp.");
            result = result.Replace("\u00A0", " ");
        }
       
        return result;
        
    }
}
