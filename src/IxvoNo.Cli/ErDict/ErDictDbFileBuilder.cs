/*
 * Builds SQLite dictionary files. BuildEngCmnSourceDbFile merges a word-frequency list with a
 * question store, a Bing dictionary store and English and Chinese OMW lexicons into EnZhMid
 * entities. BuildEngCmnLiteDbFile and BuildDbFile read such a file and reduce each entity to a
 * LiteLemma row with a lowercase key, an optional title and one definition string. Each build
 * first renames an existing output file, as its warning reports, then writes rows in batches
 * inside the loop and once more after it. Each stops early when ConEx.DotProgress returns false or
 * when maxItems kept rows are reached, and entries that yield no definition are counted and
 * skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using IxvoNo.Internal.Bson;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Extensions;
using IxvoNo.Lexicon;
using IxvoNo.Omw;
using IxvoNo.WordNet;
using IxvoNo.Cli.Bing;
using IxvoNo.Cli.WordFreq;

namespace IxvoNo.Cli.ErDict;

public class ErDictDbFileBuilder
{
    /// <summary>
    /// Service provider that every data-store factory here is built from; it is set once in the
    /// constructor.
    /// </summary>
    private readonly IServiceProvider _ioC;

    public ErDictDbFileBuilder(IServiceProvider ioC)
    {
        _ioC = ioC;
    }

    /// <summary>
    /// Converts each EnZhMid entity in inputFilePath to a LiteLemma row whose definition is
    /// whatever genDefFunc returns, so the caller decides the definition text; a null or empty
    /// result discards the entry. A negative maxItems means no limit, and only kept rows count
    /// towards it, so maxItems 0 writes nothing.
    /// </summary>
    public void BuildDbFile(string inputFilePath, string outputFilePath,
        Func<EnZhMidEntity, string> genDefFunc,
        int maxItems = -1, CancellationToken ct = default)
    {
        // When the target exists it is renamed to the next numbered name, as the warning reports,
        // so the new database starts in a fresh file instead of mixing with old rows.
        if (File.Exists(outputFilePath))
        {
            var newOutputFilePath = outputFilePath.RenameToNextNumberedName();
            ConEx.Warn(outputFilePath + " already exists, \nrenamed to " + Path.GetFileName(newOutputFilePath));
        }

        const int batchSize = 1000;

        var entities = new List<LiteLemmaEntity>();
        var itemCounter = 0;
        var discardedCounter = 0;

        ConEx.DotProgress(0, stopBySpaceOrEsc: false, ct);

        using var enZhMidDs = new EnZhMidDs.Factory(_ioC).CreateDs(inputFilePath);
        using var liteLemmaDs = new LiteLemmaDs.Factory(_ioC).CreateDs(outputFilePath);
        // The output table must exist before the first batch write.
        liteLemmaDs.InitTable();

        var sourceEntities = enZhMidDs.FindAll();

        var posDefs = new List<PosMultipleDef>();

        foreach (var sourceEntity in sourceEntities)
        {
            if (maxItems >= 0 && itemCounter >= maxItems)
                break;

            // The key is Lw when present, otherwise Hw, lowercased: Hw "Paris" with no Lw gives
            // key "paris", and the title keeps "Paris" because it differs from the key, while Hw
            // "apple" gives key "apple" and a null title.
            var key = (string.IsNullOrEmpty(sourceEntity.Lw) ? sourceEntity.Hw : sourceEntity.Lw).ToLowerInvariant();
            var title = sourceEntity.Hw == key ? null : sourceEntity.Hw; // A valid title is not a synonym

            posDefs.Clear();

            // Discarded entries do not advance itemCounter, so they neither count towards maxItems
            // nor trigger a batch flush.
            var def = genDefFunc.Invoke(sourceEntity);
            if (string.IsNullOrEmpty(def))
            {
                discardedCounter += 1;
                continue;
            }

            var entity = new LiteLemmaEntity.Builder()
            {
                Iid = sourceEntity.Iid,
                Key = key,
                Title = title,
                Def = def
            }.Build();
            entities.Add(entity);
            // The entity is added before the progress check, so when DotProgress returns false the
            // loop stops but the final write below still stores this row.
            if (!ConEx.DotProgress(++itemCounter, stopBySpaceOrEsc: false, ct))
                break;

            // Flushes every 1000 kept rows; with 2500 rows this writes at 1000 and 2000 and leaves
            // 500 for the call after the loop.
            if (itemCounter % batchSize == 0)
            {
                liteLemmaDs.CreateOrUpdateAll(entities);
                entities.Clear();
            }
        }

        // Writes the remainder, possibly an empty list, including rows left when the loop stopped
        // early.
        liteLemmaDs.CreateOrUpdateAll(entities);

        ConEx.Ln();
        ConEx.EmInfo($"{itemCounter} items saved to '{outputFilePath}'");
        if (discardedCounter > 0)
        {
            ConEx.Warn($"{discardedCounter} items without definition, discarded");
        }
    }

    /// <summary>
    /// Same flow as BuildDbFile, but it builds the definition from the first non-empty source in
    /// this order: ConciseDefs, then Chinese WordNet defs (TlWnDefs), then English ones (SlWnDefs).
    /// It also copies Obid as Id, RefId, both phonetics and a frequency rank derived from
    /// FreqRatio.
    /// </summary>
    public void BuildEngCmnLiteDbFile(string inputFilePath, string outputFilePath, int maxItems = -1,
        CancellationToken ct = default)
    {
        if (File.Exists(outputFilePath))
        {
            var newOutputFilePath = outputFilePath.RenameToNextNumberedName();
            ConEx.Warn(outputFilePath + " already exists, \nrenamed to " + Path.GetFileName(newOutputFilePath));
        }

        const int batchSize = 1000;

        var entities = new List<LiteLemmaEntity>();
        var itemCounter = 0;
        var discardedCounter = 0;

        ConEx.DotProgress(0, stopBySpaceOrEsc: false, ct);

        using var enZhMidDs = new EnZhMidDs.Factory(_ioC).CreateDs(inputFilePath);
        using var liteLemmaDs = new LiteLemmaDs.Factory(_ioC).CreateDs(outputFilePath);
        liteLemmaDs.InitTable();

        var sourceEntities = enZhMidDs.FindAll();

        var posDefs = new List<PosMultipleDef>();

        foreach (var sourceEntity in sourceEntities)
        {
            if (maxItems >= 0 && itemCounter >= maxItems)
                break;

            var key = (string.IsNullOrEmpty(sourceEntity.Lw) ? sourceEntity.Hw : sourceEntity.Lw).ToLowerInvariant();
            var title = sourceEntity.Hw == key ? null : sourceEntity.Hw; // A valid title is not a synonym

            posDefs.Clear();
            // Concise definitions are converted with ToMultipleDef using the fullwidth semicolon
            // '；' as separator, so all three sources end up as PosMultipleDef entries.
            if (sourceEntity.ConciseDefs?.Count > 0)
            {
                posDefs.AddRange(sourceEntity.ConciseDefs.Select(t => t.ToMultipleDef('；')));
            }
            else if (sourceEntity.TlWnDefs?.Count > 0)
            {
                posDefs.AddRange(sourceEntity.TlWnDefs);
            }
            else if (sourceEntity.SlWnDefs?.Count > 0)
            {
                posDefs.AddRange(sourceEntity.SlWnDefs);
            }
            else
            {
                discardedCounter += 1;
                continue;
            }

            // Each part-of-speech entry is rendered by its ToString and the entries are joined one
            // per line, so two entries give a two-line definition.
            var def = posDefs.Count == 0 ? null : posDefs.Select(t => t.ToString()).Join("\n");

            var entity = new LiteLemmaEntity.Builder()
            {
                Iid = sourceEntity.Iid,
                Id = sourceEntity.Obid,
                RefId = sourceEntity.RefId,
                Key = key.ToLowerInvariant(),
                Title = title,
                PhoneticA = TrimPhonetic(sourceEntity.Ph),
                PhoneticB = TrimPhonetic(sourceEntity.AltPh),
                FreqRank = FreqRankUtils.FreqRatioToRank(sourceEntity.FreqRatio),
                Def = def,
            }.Build();
            entities.Add(entity);
            if (!ConEx.DotProgress(++itemCounter, stopBySpaceOrEsc: false, ct))
                break;

            if (itemCounter % batchSize == 0)
            {
                liteLemmaDs.CreateOrUpdateAll(entities);
                entities.Clear();
            }
        }

        liteLemmaDs.CreateOrUpdateAll(entities);

        ConEx.Ln();
        ConEx.EmInfo($"{itemCounter} items saved to '{outputFilePath}'");
        if (discardedCounter > 0)
        {
            ConEx.Warn($"{discardedCounter} items without definition, discarded");
        }
    }

    /// <summary>
    /// Null or empty input and a bare "US" or "UK" label give null. A three-character "US" or "UK"
    /// plus non-breaking-space prefix is cut, then leading '[' and trailing ']' are stripped before
    /// whitespace: "UK", a non-breaking space and "[ˈwɜːd]" become "ˈwɜːd". Because brackets are
    /// trimmed first, a bracket followed by outer whitespace stays.
    /// </summary>
    private static string? TrimPhonetic(string? phonetic)
    {
        if (string.IsNullOrEmpty(phonetic))
            return null;

        if (phonetic is "US" or "UK")
            return null;

        // "US\u00A0" or "UK\u00A0" prefix is used to denote US or UK phonetic respectively
        if (phonetic.StartsWith("US\u00A0") || phonetic.StartsWith("UK\u00A0"))
            return phonetic.Substring(3).TrimStart('[').TrimEnd(']').Trim();

        return phonetic.TrimStart('[').TrimEnd(']').Trim();
    }

    /// <summary>
    /// Returns the text between the notes start marker and the first "&lt;/p&gt;&lt;/div&gt;" after
    /// it, with &lt;br&gt; turned into line breaks and the result trimmed. Null or empty content, a
    /// missing start marker or a missing end marker give null; ordinal matching keeps the search
    /// exact and culture-independent.
    /// </summary>
    private static string? ParseMnemonic(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return null;
        const string startMarker = @"<div id=""notes_mmethod""><p>【记】<br>";
        const string endMarker = "</p></div>";
        var startIndex = content.IndexOf(startMarker, StringComparison.Ordinal);
        if (startIndex < 0) return null;
        startIndex += startMarker.Length;
        var endIndex = content.IndexOf(endMarker, startIndex, StringComparison.Ordinal);
        if (endIndex < 0) return null;
        return content.Substring(startIndex, endIndex - startIndex).Replace("<br>", "\n").Trim();
    }

    private static string? ParseExamples(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return null;

        const string startMarker = @"<div id=""notes_samples""><p>【例】</p>";
        const string endMarker = "</div>";
        var startIndex = content.IndexOf(startMarker, StringComparison.Ordinal);
        if (startIndex < 0) return null;
        startIndex += startMarker.Length;
        var endIndex = content.IndexOf(endMarker, startIndex, StringComparison.Ordinal);
        if (endIndex < 0) return null;
        return content.Substring(startIndex, endIndex - startIndex).Replace("<br>", "\n").Trim();
    }

    /// <summary>
    /// Looks up the synset at the pair's offset and part of speech and keeps only the Content of
    /// items whose attribute is Lemma. It wraps them with the one-character part-of-speech code,
    /// and an empty result gives null, so callers add nothing for that synset.
    /// </summary>
    private static PosMultipleDef? LookupDef(IOmwLexiconReader omwLexicon, ref (int offset, PartOfSpeechFlag pos) pair)
    {
        var defs = omwLexicon.LookupSynsets(pair.offset, pair.pos)
            .Where(t => t.Attribute == OmwItemAttribute.Lemma).Select(t => t.Content).ToList();
        return defs.Count > 0
            // Use plain text instead of markdown for multiple definitions because
            // The result is smaller, and
            // Markdown list is not suitable for parsing and comparing
            ? new PosMultipleDef
            {
                Pos = PartOfSpeechDef.FlagToChar(pair.pos).ToString(),
                Defs = defs
            }
            : null;
    }

    /// <summary>
    /// Builds the intermediate EnZhMid file with one candidate per word-frequency row, in the order
    /// FindAll returns them, enriched from the question store, the Bing store and both OMW
    /// lexicons. A candidate is kept only if at least one definition field is non-null. All readers
    /// and the output store are disposed when the method ends, through their using declarations.
    /// </summary>
    public void BuildEngCmnSourceDbFile(string outputFilePath, string wordFreqDbFilePath, string dictKitemDbFilePath, string bingDictDbFilePath,
        string engOmwLexiconFilePath, string cmnOmwLexiconFilePath,
        int maxItems = -1, CancellationToken ct = default)
    {
        if (File.Exists(outputFilePath))
        {
            var newOutputFilePath = outputFilePath.RenameToNextNumberedName();
            ConEx.Warn(outputFilePath + " already exists, \nrenamed to " + Path.GetFileName(newOutputFilePath));
        }

        // Both lexicons are opened through one factory that shares the file store and discards log
        // output.
        var omwLexiconFactory = new OmwLexiconFactory(_ioC.GetRequiredService<IFileStore>(), NullLogger<OmwLexiconReader>.Instance);
        using var dictKitemDs = new DictKitemDs.Factory(_ioC).CreateDs(dictKitemDbFilePath);
        using var bingDictDs = new BingDictEntryDs.Factory(_ioC).CreateDs(bingDictDbFilePath);
        using var wordFreqDs = new WordFreqDs.Factory(_ioC).CreateDs(wordFreqDbFilePath);
        using var engOmwLexiconReader = omwLexiconFactory.OpenLexicon(engOmwLexiconFilePath);
        using var cmnOmwLexiconReader = omwLexiconFactory.OpenLexicon(cmnOmwLexiconFilePath);
        using var enZhMidDs = new EnZhMidDs.Factory(_ioC).CreateDs(outputFilePath);
        enZhMidDs.InitTable();

        var batchEntities = new List<EnZhMidEntity>();

        var itemCounter = 0;
        var discardedCounter = 0;
        var batchSize = 1000;
        // The flush threshold is batchSize × batchSizeMag × 10 = 50,000 rows, far above the lite
        // builders' 1000.
        var batchSizeMag = 5;

        ConEx.DotProgress(0, stopBySpaceOrEsc: false, ct);

        foreach (var wordFreqEntity in wordFreqDs.FindAll())
        {
            if (maxItems >= 0 && itemCounter >= maxItems)
                break;

            // Hw is kept only when the trimmed word differs from its lowercase form: "NASA" keeps
            // Hw "NASA" with Lw "nasa", while "apple" gets a null Hw.
            var word = wordFreqEntity.Lw.Trim();
            var lw = word.ToLowerInvariant();
            var enZhMidEntity = new EnZhMidEntity.Builder
            {
                Hw = word == lw ? null : word,
                Lw = lw.ToLowerInvariant(),
                FreqRatio = wordFreqEntity.Ratio,
                ConciseDefs = null,
                Ifls = null,
                Synonyms = null,
                Antonyms = null,
                Collocates = null,
                Simulars = null,
                SlWnDefs = null,
                TlWnDefs = null,
            };

            // Without a question-store match, the entry gets a freshly generated MongoId. With a
            // match, it reuses that row's Id, stores Rid as RefId only when it differs from Id,
            // and parses the mnemonic and usage examples out of its Notes.
            var dictKitemEntity = dictKitemDs.FindOneByQuestion(lw);
            if (dictKitemEntity.IsNullOrEmpty())
            {
                enZhMidEntity.Obid = MongoId.GenerateNewId().ToString();
                enZhMidEntity.RefId = null;
            }
            else
            {
                enZhMidEntity.Obid = dictKitemEntity.Id!;
                enZhMidEntity.RefId = dictKitemEntity.Rid == dictKitemEntity.Id ? null : dictKitemEntity.Rid;
                enZhMidEntity.Mm = ParseMnemonic(dictKitemEntity.Notes);
                enZhMidEntity.Exses = EnZhMidDbBuilder.ParseUsageExamples(dictKitemEntity.Notes, "");
            }

            var bingDictEntity = bingDictDs.FindOneByWord(lw);
            if (!bingDictEntity.IsNullOrEmpty())
            {
                enZhMidEntity.Ph = bingDictEntity.PhoneticUs;
                enZhMidEntity.AltPh = bingDictEntity.PhoneticUk;

                // A list is copied only when it has items, and empty or missing lists become null,
                // so null always means no data and the discard check below can test for null
                // alone.
                enZhMidEntity.ConciseDefs = (bingDictEntity.PosDefs?.Count ?? 0) == 0 ? null : bingDictEntity.PosDefs;
                enZhMidEntity.Ifls = (bingDictEntity.Inflections?.Count ?? 0) == 0 ? null : bingDictEntity.Inflections;
                enZhMidEntity.Synonyms = (bingDictEntity.Synonyms?.Count ?? 0) == 0 ? null : bingDictEntity.Synonyms;
                enZhMidEntity.Antonyms = (bingDictEntity.Antonyms?.Count ?? 0) == 0 ? null : bingDictEntity.Antonyms;
                enZhMidEntity.Collocates = (bingDictEntity.Colls?.Count ?? 0) == 0 ? null : bingDictEntity.Colls;
                enZhMidEntity.Simulars = (bingDictEntity.Similars?.Count ?? 0) == 0 ? null : bingDictEntity.Similars;
                enZhMidEntity.SlDefs = (bingDictEntity.EeDefs?.Count ?? 0) == 0 ? null : bingDictEntity.EeDefs;
                enZhMidEntity.TlDefs = (bingDictEntity.EcDefs?.Count ?? 0) == 0 ? null : bingDictEntity.EcDefs;
                enZhMidEntity.TlWebDefs = (bingDictEntity.WebDefs?.Count ?? 0) == 0 ? null : bingDictEntity.WebDefs;
                enZhMidEntity.TlAuthDefs = (bingDictEntity.EcAuthDef?.PosVerboseDefs?.Count ?? 0) == 0 ? null : bingDictEntity.EcAuthDef;
            }

            var slDefs = new List<PosMultipleDef>(); // source language: English
            var tlDefs = new List<PosMultipleDef>(); // target language: Chinese
            // Each English synset link is looked up with the same offset and part of speech in
            // both lexicons: the English lookup fills SlWnDefs and the Chinese one TlWnDefs, and
            // either stays null when nothing was found.
            var omwSynsetLinks = engOmwLexiconReader.LookupLemmas(lw); // Collect links from English lexicon
            foreach (var omwSynsetLink in omwSynsetLinks)
            {
                (int offset, PartOfSpeechFlag pos) pair;
                pair.offset = omwSynsetLink.SynsetOffset;
                pair.pos = PartOfSpeechDef.ByteToFlag(omwSynsetLink.PosByte);

                var slDef = LookupDef(engOmwLexiconReader, ref pair);
                if (slDef != null)
                    slDefs.Add(slDef);

                var tlDef = LookupDef(cmnOmwLexiconReader, ref pair);
                if (tlDef != null)
                    tlDefs.Add(tlDef);
            }
            if (slDefs.Count > 0)
                enZhMidEntity.SlWnDefs = slDefs;
            if (tlDefs.Count > 0)
                enZhMidEntity.TlWnDefs = tlDefs;

            // When neither concise defs nor any WordNet defs exist, the question store's Answer
            // becomes a single concise def tagged "xer". This check ignores the other Bing
            // definition lists, so it can apply even when those are present.
            if (enZhMidEntity.ConciseDefs is null
                && enZhMidEntity.SlWnDefs is null
                && enZhMidEntity.TlWnDefs is null
                && !dictKitemEntity.IsNullOrEmpty()
                )
            {
                enZhMidEntity.ConciseDefs = [new PosDef
                {
                    Pos = "xer",
                    Def = dictKitemEntity.Answer
                }];
            }

            // Synonyms, inflections, collocates and similar lists do not count here: an entry with
            // only those is discarded and does not advance itemCounter.
            if (enZhMidEntity.ConciseDefs == null
                && enZhMidEntity.SlDefs == null
                && enZhMidEntity.TlDefs == null
                && enZhMidEntity.TlWebDefs == null
                && enZhMidEntity.TlAuthDefs == null
                && enZhMidEntity.SlWnDefs == null
                && enZhMidEntity.TlWnDefs == null
                )
            {
                discardedCounter++;
                continue;
            }

            // The add comes before the counter and progress check, so a row on which DotProgress
            // returns false is already in the batch and is written by the final flush.
            batchEntities.Add(enZhMidEntity.Build());
            if (batchEntities.Count >= batchSize * batchSizeMag * 10)
            {
                enZhMidDs.CreateOrUpdateAll(batchEntities);
                batchEntities.Clear();
            }
            if (!ConEx.DotProgress(++itemCounter, stopBySpaceOrEsc: false, ct))
                break;
        }

        // Writes whatever is left below the 50,000 threshold and skips the call when the batch is
        // empty.
        if (batchEntities.Count > 0)
            enZhMidDs.CreateOrUpdateAll(batchEntities);

        ConEx.Ln();
        ConEx.EmInfo($"{itemCounter:N0} items saved to '{outputFilePath}'");
        if (discardedCounter > 0)
        {
            ConEx.Warn($"{discardedCounter} items without definition, discarded");
        }
    }
}
