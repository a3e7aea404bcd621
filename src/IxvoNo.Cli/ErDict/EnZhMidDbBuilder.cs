/*
 * Builds an English–Chinese word database by walking every word-id record and merging data from
 * several sources for each one. Mnemonics and usage examples come from the notes of a dictionary
 * item store, and phonetics plus definition JSON come from a Bing-derived store. WordNet lemma
 * lists come from an English and a Chinese OMW lexicon. Build needs an output path that does not
 * exist yet. With a negative input limit it first loads both source stores into in-memory
 * dictionaries; otherwise each word is looked up in the stores directly. Finished entries collect
 * in a list that SaveOutEntries writes in batches through the progress helper's callbacks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using IxvoNo.Cli.Bing;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.Extensions;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;
using IxvoNo.Omw;
using IxvoNo.WordNet;

namespace IxvoNo.Cli.ErDict;

/// <summary>
/// The two lookup caches stay null until a Build with a negative limit fills them, and while they
/// are null the getters query the stores directly.
/// </summary>
public class EnZhMidDbBuilder
{
    private readonly string _bingDictDbFilePath;
    private readonly string _erDictDbFilePath;
    private readonly IServiceProvider _ioC;
    private readonly string _wordIdDbFilePath;
    private readonly string _enOmwLexiconFilePath;
    private readonly string _zhOmwLexiconFilePath;
    /// <summary>
    /// Keyed by the trimmed, lower-cased word, plus headword keys. A word key always overwrites,
    /// while a headword key is added only if nothing holds that key yet.
    /// </summary>
    private Dictionary<string, BingDictRawEntity>? _bingDictWordToEntities;
    /// <summary>
    /// Keyed by entity Id. Filled with Add, so a duplicate Id in the store throws while loading.
    /// </summary>
    private Dictionary<string, DictKitemEntity>? _erDictKitemIdToEntities;

    public EnZhMidDbBuilder(
        IServiceProvider ioC,
        string wordIdDbFilePath,
        string erDictDbFilePath,
        string bingDictDbFilePath,
        string enOmwLexiconFilePath,
        string zhOmwLexiconFilePath)
    {
        _ioC = ioC;
        _wordIdDbFilePath = wordIdDbFilePath;
        _erDictDbFilePath = erDictDbFilePath;
        _bingDictDbFilePath = bingDictDbFilePath;
        _enOmwLexiconFilePath = enOmwLexiconFilePath;
        _zhOmwLexiconFilePath = zhOmwLexiconFilePath;
    }

    /// <summary>
    /// InputItemCount counts word-id records taken, OutputItemCount counts those saved, and
    /// NoDefItemCount counts those dropped for lacking every definition field. The rest count saved
    /// entries carrying each kind of content.
    /// </summary>
    public int InputItemCount { get; private set; }
    public int OutputItemCount { get; private set; }
    public int NoDefItemCount { get; private set; }
    public int CcDefCount { get; private set; }
    public int ErDictCcDefCount { get; private set; }
    public int ZhDefCount { get; private set; }
    public int EnDefCount { get; private set; }
    public int ZhWebDefCount { get; private set; }
    public int ZhAuthDefCount { get; private set; }
    public int EnWnDefCount { get; private set; }
    public int ZhWnDefCount { get; private set; }
    public int MmCount { get; private set; }
    public int ExsCount { get; private set; }

    /// <summary>
    /// A negative inputLimit processes every record and preloads both caches. A non-negative one
    /// stops after that many records and looks up each word in the stores.
    /// </summary>
    public void Build(string outFilePath, int inputLimit = -1, int countPerDot = 1000, CancellationToken ct = default)
    {
        // Checked before any store is created at that path, so an existing database is never
        // written into.
        if (_ioC.GetRequiredService<IFileStore>().FileExists(outFilePath))
        {
            throw new ArgumentException($"{outFilePath} exists", nameof(outFilePath));
        }

        using var erDictDs = new DictKitemDs.Factory(_ioC).CreateDs(_erDictDbFilePath);
        if (inputLimit < 0)
        {
            LoadAllErDictKitemEntities(erDictDs);
        }

        using var bingDictDs = new BingDictRawDs.Factory(_ioC).CreateDs(_bingDictDbFilePath);
        if (inputLimit < 0)
        {
            LoadAllBingDictRawEntities(bingDictDs);
        }

        var omwFac = new OmwLexiconFactory(_ioC.GetRequiredService<IFileStore>(), NullLogger<OmwLexiconReader>.Instance);
        using var enLexicon = omwFac.OpenLexicon(_enOmwLexiconFilePath, true);
        using var zhLexicon = omwFac.OpenLexicon(_zhOmwLexiconFilePath, true);
        using var outDs = new EnZhMidRawDs.Factory(_ioC).CreateDs(outFilePath);
        outDs.InitTable();

        var outEntries = new List<EnZhMidRawEntity>();

        // Writes the pending entries in one batch and clears the list even if the write fails, so
        // a failed batch is dropped after the error message. The result is returned to the
        // progress helper.
        bool SaveOutEntries()
        {
            bool saved = outDs.CreateOrUpdateAll(outEntries);
            outEntries.Clear();
            if (!saved)
            {
                ConEx.Error("save failed!!!");
            }
            return saved;
        }

        // Reset here so a reused builder reports only the current run.
        InputItemCount = 0;
        OutputItemCount = 0;
        NoDefItemCount = 0;
        CcDefCount = 0;
        ErDictCcDefCount = 0;
        ZhDefCount = 0;
        ZhWebDefCount = 0;
        ZhAuthDefCount = 0;
        EnDefCount = 0;
        EnWnDefCount = 0;
        ZhWnDefCount = 0;
        MmCount = 0;
        ExsCount = 0;
        ConEx.DotProgress(0, false, ct, countPerDot, 5, null, null, null, null, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
        using var wordIdDs = new WordIdDs.Factory(_ioC).CreateDs(_wordIdDbFilePath);
        foreach (var wordIdEntity in wordIdDs.FindAll())
        {
            // Checked before counting, so with inputLimit 0 no record is taken.
            if (inputLimit >= 0 && InputItemCount >= inputLimit)
            {
                break;
            }

            // The counter is incremented before the call, so the record on which the helper
            // returns false is still counted, and the loop ends there.
            if (!ConEx.DotProgress(++InputItemCount, false, ct, countPerDot, 5, SaveOutEntries, null, null, null, ConsoleColor.Magenta, ConsoleColor.DarkMagenta))
            {
                break;
            }

            var lw = wordIdEntity.Lw;

            var outEntBuilder = new EnZhMidRawEntity.Builder
            {
                Iid = wordIdEntity.Iid,
                Obid = wordIdEntity.Obid,
                RefId = wordIdEntity.RefId,
                Lw = lw,
                FreqRatio = wordIdEntity.FreqRatio
            };

            // Dictionary items are matched by Obid, while the Bing entry below is matched by Lw.
            var erDictEntity = GetDictKitemEntity(erDictDs, wordIdEntity.Obid);
            if (!erDictEntity.IsNullOrEmpty())
            {
                // Both fields are parsed from the item's Notes HTML. Exses stays null when no
                // example was found, so only non-empty results are counted.
                outEntBuilder.Mm = ParseMnemonic(erDictEntity.Notes);
                MmCount += outEntBuilder.Mm == null ? 0 : 1;
                var exses = ParseUsageExamples(erDictEntity.Notes, lw);
                outEntBuilder.Exses = exses.Count > 0 ? JsonSerializer.Serialize(exses) : null;
                ExsCount += outEntBuilder.Exses == null ? 0 : 1;
            }

            // In cache mode lw is used unchanged against keys that were trimmed and lower-cased
            // when loaded.
            var bingDict = GetBingDictRawEntity(bingDictDs, lw);
            if (!bingDict.IsNullOrEmpty())
            {
                // The headword is stored only when it differs from the word itself.
                outEntBuilder.Hw = bingDict.Headword == lw ? null : bingDict.Headword;
                outEntBuilder.Ph = TrimPhonetic(bingDict.PhoneticUs, "US");
                outEntBuilder.AltPh = TrimPhonetic(bingDict.PhoneticUk, "UK");
                // Blank text and empty JSON arrays or objects become null, so they neither count
                // below nor keep an entry alive.
                outEntBuilder.ConciseDefs = NullIfEmptyJson(bingDict.PosDefs);
                outEntBuilder.Ifls = NullIfEmptyJson(bingDict.Inflections);
                outEntBuilder.Synonyms = NullIfEmptyJson(bingDict.Synonyms);
                outEntBuilder.Antonyms = NullIfEmptyJson(bingDict.Antonyms);
                outEntBuilder.Collocates = NullIfEmptyJson(bingDict.Colls);
                outEntBuilder.Simulars = NullIfEmptyJson(bingDict.Similars);
                outEntBuilder.SlDefs = NullIfEmptyJson(bingDict.EeDefs);
                outEntBuilder.TlDefs = NullIfEmptyJson(bingDict.EcDefs);
                outEntBuilder.TlWebDefs = NullIfEmptyJson(bingDict.WebDefs);
                outEntBuilder.TlAuthDefs = NullIfEmptyJson(bingDict.EcAuthDef);

                CcDefCount += outEntBuilder.ConciseDefs == null ? 0 : 1;
                ZhAuthDefCount += outEntBuilder.TlAuthDefs == null ? 0 : 1;
                ZhWebDefCount += outEntBuilder.TlWebDefs == null ? 0 : 1;
                ZhDefCount += outEntBuilder.TlDefs == null ? 0 : 1;
                EnDefCount += outEntBuilder.SlDefs == null ? 0 : 1;
            }

            //WordNet defs
            var slWnDefs = new List<PosMultipleDef>();
            var tlWnDefs = new List<PosMultipleDef>();
            // A null word yields no lemmas. Each English lemma gives a synset offset and part of
            // speech, and the Chinese lexicon is queried with those same values.
            var synsetLinks = lw == null ? Array.Empty<OmwLemmaContent>() : enLexicon.LookupLemmas(lw);
            foreach (var item in synsetLinks)
            {
                int offset = item.SynsetOffset;
                var wnPos = PartOfSpeechDef.ByteToFlag(item.PosByte);

                var slDef = LookupDef(enLexicon, offset, wnPos);
                if (slDef != null)
                {
                    slWnDefs.Add(slDef);
                }

                var tlDef = LookupDef(zhLexicon, offset, wnPos);
                if (tlDef != null)
                {
                    tlWnDefs.Add(tlDef);
                }
            }
            // Each WordNet field stays null unless at least one synset gave lemmas.
            if (slWnDefs.Count > 0)
            {
                outEntBuilder.SlWnDefs = JsonSerializer.Serialize(slWnDefs, JsonSerializerOptionsEx.Default);
                EnWnDefCount += outEntBuilder.SlWnDefs == null ? 0 : 1;
            }
            if (tlWnDefs.Count > 0)
            {
                outEntBuilder.TlWnDefs = JsonSerializer.Serialize(tlWnDefs, JsonSerializerOptionsEx.Default);
                ZhWnDefCount += outEntBuilder.TlWnDefs == null ? 0 : 1;
            }

            //final brief defs
            if (outEntBuilder.ConciseDefs == null && outEntBuilder.SlWnDefs == null && outEntBuilder.TlWnDefs == null)
            {
                if (!erDictEntity.IsNullOrEmpty())
                {
                    outEntBuilder.ConciseDefs = JsonSerializer.Serialize(new List<PosDef> { new PosDef { Pos = "xer", Def = erDictEntity.Answer } });
                    ++ErDictCcDefCount;
                }
            }

            // Only definition fields decide whether an entry is kept. A word with just phonetics,
            // a mnemonic or examples is counted in NoDefItemCount and not saved.
            if (outEntBuilder.ConciseDefs == null && outEntBuilder.SlDefs == null && outEntBuilder.TlDefs == null &&
                outEntBuilder.TlWebDefs == null && outEntBuilder.TlAuthDefs == null && outEntBuilder.SlWnDefs == null && outEntBuilder.TlWnDefs == null)
            {
                ++NoDefItemCount;
            }
            else
            {
                ++OutputItemCount;
                outEntries.Add(outEntBuilder.Build());
            }
        }

        // The final call passes the finishing flag and hands SaveOutEntries over in another
        // argument slot, which is how entries still pending after the loop are written.
        ConEx.DotProgress(InputItemCount, true, ct, countPerDot, 5, null, null, null, SaveOutEntries, ConsoleColor.Magenta, ConsoleColor.DarkMagenta);
    }

    private void LoadAllBingDictRawEntities([DisallowNull] IBingDictRawDs ds)
    {
        ConEx.Info("Loading BingDict...");
        var entities = ds.FindAll().ToList();
        _bingDictWordToEntities = new Dictionary<string, BingDictRawEntity>(entities.Count());

        foreach (var entity in entities)
        {
            // Word keys use the indexer, so a later duplicate word replaces an earlier entity and
            // also replaces any headword key of the same text.
            var key = entity.Word.Trim().ToLowerInvariant();
            _bingDictWordToEntities[key] = entity;

            if (entity.Headword != null)
            {
                var hwKey = entity.Headword;
                // Inner no-break spaces become ordinary spaces. Trim only removes them at the
                // ends.
                if (hwKey.Contains('\u00A0'))
                {
                    hwKey = hwKey.Replace('\u00A0', ' ');
                }
                hwKey = hwKey.Trim().ToLowerInvariant();
                if (!string.IsNullOrEmpty(hwKey))
                {
                    // TryAdd keeps the first entity for a headword and never displaces a word key
                    // already present.
                    _bingDictWordToEntities.TryAdd(hwKey, entity);
                }
            }
        }
    }

    private void LoadAllErDictKitemEntities([DisallowNull] IDictKitemDs ds)
    {
        ConEx.Info("Loading DictKitems...");
        var entities = ds.FindAll().ToList();
        _erDictKitemIdToEntities = new Dictionary<string, DictKitemEntity>(entities.Count());

        foreach (var entity in entities)
        {
            _erDictKitemIdToEntities.Add(entity.Id, entity);
        }
    }

    /// <summary>
    /// In cache mode an unknown id yields null even though the return type is non-nullable. The
    /// caller tests it with IsNullOrEmpty.
    /// </summary>
    private DictKitemEntity GetDictKitemEntity([DisallowNull] IDictKitemDs ds, [DisallowNull] string obid)
    {
        if (_erDictKitemIdToEntities == null)
        {
            return ds.FindOneById(obid);
        }
        else
        {
            _erDictKitemIdToEntities!.TryGetValue(obid, out var entity);
            return entity!;
        }
    }

    private BingDictRawEntity GetBingDictRawEntity([DisallowNull] IBingDictRawDs ds, string lw)
    {
        // A null or empty word returns null without touching the store or cache.
        if (string.IsNullOrEmpty(lw))
        {
            return null!;
        }

        if (_bingDictWordToEntities == null)
        {
            return ds.FindOneByWord(lw);
        }
        else
        {
            _bingDictWordToEntities!.TryGetValue(lw, out var entity);
            return entity!;
        }
    }

    private static string? TrimPhonetic(string? phonetic, string label)
    {
        if (string.IsNullOrEmpty(phonetic))
        {
            return null;
        }
        if (phonetic == label)
        {
            return null;
        }
        if (phonetic.StartsWith(label + '\u00A0'))
        {
            // Slicing from 3 skips two label characters plus the no-break space, which fits both
            // callers' "US" and "UK".
            return phonetic[3..].TrimStart('[').TrimEnd(']').Trim();
        }
        else
        {
            return phonetic.TrimStart('[').TrimEnd(']').Trim();
        }
    }

    /// <summary>
    /// Takes the text between the start marker and the first end marker after it, turning
    /// &lt;br&gt; into newlines. For example "…&lt;br&gt;a&lt;br&gt;b&lt;/p&gt;&lt;/div&gt;" gives
    /// "a\nb". Null if either marker is missing.
    /// </summary>
    private static string? ParseMnemonic(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return null;
        }
        string startMarker = @"<div id=""notes_mmethod""><p>【记】<br>";
        string endMarker = @"</p></div>";
        int startIndex = content.IndexOf(startMarker, StringComparison.Ordinal);
        if (startIndex < 0)
        {
            return null;
        }
        startIndex += startMarker.Length;
        int endIndex = content.IndexOf(endMarker, startIndex, StringComparison.Ordinal);
        if (endIndex < 0)
        {
            return null;
        }

        // Both slice positions come from the ordinal IndexOf calls above, so the range always
        // begins right after the start marker.
        string extractedText = content[startIndex..endIndex];
        return extractedText.Replace("<br>", "\n").Trim();
    }

    /// <summary>
    /// Starting at the samples div, it reads at most 30 &lt;li&gt; items. Each item's &lt;p&gt;
    /// paragraphs are taken in order as text (HTML stripped), translation and source; for example
    /// "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt;" gives Text "A", Trans "B" and no Src.
    /// </summary>
    public static List<ExsEntity> ParseUsageExamples(string? notes, string lw= "")
    {
        var result = new List<ExsEntity>();
        if (string.IsNullOrEmpty(notes))
        {
            return result;
        }
        int startIndex = notes.IndexOf(@"<div id=""notes_samples"">", StringComparison.InvariantCulture);
        if (startIndex == -1)
        {
            return result;
        }
        notes = notes[startIndex..].Trim();
        notes = Regex.Replace(notes, "^<br>", "");

        int i = 0;
        do
        {
            int itemStart = notes.IndexOf(@"<li>", StringComparison.InvariantCulture);
            if (itemStart == -1)
            {
                break;
            }
            int itemEnd = notes.IndexOf(@"</li>", StringComparison.InvariantCulture);
            if (itemEnd == -1)
            {
                break;
            }
            // Skips the four characters of "<li>".
            itemStart += 4;
            var item = notes.Substring(itemStart, itemEnd - itemStart).Trim();
            // Paragraphs with attributes are rewritten to a bare <p> so the plain IndexOf search
            // below finds them.
            item = Regex.Replace(item, @"<p\b[^>]*>", @"<p>");

            var exsBuilder = new ExsEntity.Builder();
            int j = 0;
            while (true)
            {
                int pStart = item.IndexOf(@"<p>", StringComparison.InvariantCulture);
                if (pStart == -1)
                {
                    break;
                }
                int pEnd = item.IndexOf(@"</p>", StringComparison.InvariantCulture);
                if (pEnd == -1)
                {
                    break;
                }
                pStart += 3;
                int len = pEnd - pStart;
                // A negative length means a "</p>" comes before the next "<p>". The error is
                // logged and the paragraphs read so far are kept.
                if (len < 0)
                {
                    ConEx.Error($"Failed to parse Exs of '{lw}' \n{notes}");
                    break;
                }
                var p = item.Substring(pStart, len).Trim();
                // A fourth paragraph or an empty one resets j to 0, which discards the whole item
                // below, even paragraphs already read.
                if (j > 2 || p.Length == 0)
                {
                    j = 0;
                    break;
                }

                if (j == 0)
                {
                    //text
                    exsBuilder.Text = p.StripHtml(true);
                }
                else if (j == 1)
                {
                    //Translation
                    exsBuilder.Trans = p;
                }
                else if (j == 2)
                {
                    //Source
                    exsBuilder.Src = p;
                }

                // Moves past the closing "</p>" (4 characters) so the next search finds the
                // following paragraph.
                item = item[(pEnd + 4)..];
                j++;
            }
            if (j != 0)
            {
                result.Add(exsBuilder.Build());
            }

            // Moves past "</li>" (5 characters) to the next item.
            notes = notes[(itemEnd + 5)..];

            i++;
        } while (i < 30);

        return result;
    }

    /// <summary>
    /// Null for a blank text or an empty JSON array or object, else the text.
    /// </summary>
    internal static string? NullIfEmptyJson(string s)
    {
        // Only exact "[]" or "{}" count as empty, so "[ ]" or a padded "[]" is returned unchanged.
        if (string.IsNullOrWhiteSpace(s) || s == "[]" || s == "{}")
        {
            return null;
        }
        return s;
    }

    /// <summary>
    /// Keeps only items whose attribute is Lemma, so Defs lists the synset's lemma words rather
    /// than glosses. Returns null when there are none, which lets the caller skip that synset.
    /// </summary>
    private static PosMultipleDef? LookupDef(IOmwLexiconReader omwLexicon, int offset, PartOfSpeechFlag pos)
    {
        var defs = omwLexicon.LookupSynsets(offset, pos).Where(t => t.Attribute == OmwItemAttribute.Lemma).Select(t => t.Content).ToList();
        if (defs.Count > 0)
        {
            // The part of speech is stored as the single character FlagToChar gives for the flag.
            return new PosMultipleDef { Pos = PartOfSpeechDef.FlagToChar(pos).ToString(), Defs = defs };
        }
        return null;
    }
}
