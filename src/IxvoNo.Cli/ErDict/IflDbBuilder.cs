/*
 * Reads every entry from a dictionary data source, turns each entry's word, headword and
 * inflection list into lowercase inflection rows, and writes those rows to an output data source.
 * IflDbBuilder runs the loop, and IflEntity is the row type, made through its nested Builder. Rows
 * collect in a shared list that flushToOutput saves and clears whenever the progress helper calls
 * it, and once more at the end. If the output path already exists, a renaming helper is called and
 * a warning is printed before writing begins.
 */
using IxvoNo.Cli.Bing;
using IxvoNo.Internal.File;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli.ErDict;
public class IflDbBuilder
{
    private readonly IServiceProvider _ioC;
    private readonly string _bingDictDbFilePath;
    /// <summary>
    /// Batch size passed to the progress helper, which decides when flushToOutput runs.
    /// </summary>
    private readonly int _batchCount;

    public IflDbBuilder(IServiceProvider ioC, string bingDictDbFilePath, int batchCount = 1000)
    {
        _ioC = ioC;
        _bingDictDbFilePath = bingDictDbFilePath;
        _batchCount = batchCount;
    }

    public int InputItemCount { get; private set; }
    public int OutputItemCount { get; private set; }

    /// <summary>
    /// A negative maxItems means no limit, and zero processes no entries.
    /// </summary>
    public void BuildInflectionDbFile(string outputFilePath, int maxItems = -1, CancellationToken ct = default)
    {
        if (File.Exists(outputFilePath))
        {
            var newFilePath = outputFilePath.RenameToNextNumberedName();
            ConEx.Warn($"{outputFilePath} already exists, \nrenamed to {Path.GetFileName(newFilePath)}");
        }
        ConEx.DotProgress(startSeqNo: 0, ct: ct);
        using var inputDs = new BingDictEntryDs.Factory(_ioC).CreateDs(_bingDictDbFilePath);
        using var outputDs = new IflDs.Factory(_ioC).CreateDs(outputFilePath);

        // The table is initialised before any batch is written.
        outputDs.InitTable();
        List<IflEntity> outEntries = [];

        // An empty list counts as success without calling the store. OutputItemCount grows by the
        // batch size whether or not the save succeeds, and the list is cleared so the next batch
        // starts empty.
        var flushToOutput = () =>
        {
            var success = outEntries.Count == 0 || outputDs.CreateOrUpdateAll(outEntries);
            OutputItemCount += outEntries.Count;
            outEntries.Clear();
            if (!success)
                ConEx.Error($"save failed!!!");
            return success;
        };

        List<IflEntity.Builder> outBuilders = [];

        foreach (var inEntry in inputDs.FindAll())
        {
            if (maxItems >= 0 && (InputItemCount >= maxItems))
                break;

            var word = inEntry.Word?.ToLowerInvariant().Trim();
            // A blank headword falls back to the word. For example, Word "Ran" with Headword "run"
            // gives word "ran" and headword "run".
            var headword = string.IsNullOrWhiteSpace(inEntry.Headword) ? word : inEntry.Headword.ToLowerInvariant().Trim();
            List<IxvoNo.Lexicon.Inflection> inInflections = inEntry.Inflections ?? [];

            outBuilders.Clear();

            // When the entry is its own headword, only its listed inflections become rows.
            if (word == headword)
            {
                if (inInflections.Count > 0)
                {
                    foreach (var inInfl in inInflections)
                    {
                        var iflLw = inInfl.Headword?.ToLowerInvariant();
                        if (!string.IsNullOrWhiteSpace(iflLw))
                        {
                            outBuilders.Add(new()
                            {
                                RefLw = headword,
                                IflLw = iflLw,
                                Ifl = BingIflLabelToIfl(inInfl.Type),
                            });
                        }
                    }
                }
            }
            else
            {
                // When the word differs from its headword, every listed inflection becomes a row.
                // A further row mapping the word to the headword with a null Ifl is added only if
                // no inflection already has that form. For example, with headword "run", word
                // "ran" and a past tense inflection "ran", the only row is (run, ran, ps).
                bool wordCoveredByIfl = false;
                if (inInflections.Count > 0)
                {
                    foreach (var inInfl in inInflections)
                    {
                        var iflLw = inInfl.Headword?.ToLowerInvariant();
                        if (!string.IsNullOrWhiteSpace(iflLw))
                        {
                            outBuilders.Add(new()
                            {
                                RefLw = headword,
                                IflLw = iflLw,
                                Ifl = BingIflLabelToIfl(inInfl.Type),
                            });
                            if (!wordCoveredByIfl && iflLw == word)
                                wordCoveredByIfl = true;
                        }
                    }
                }

                if (!wordCoveredByIfl)
                {
                    outBuilders.Add(new()
                    {
                        RefLw = headword,
                        IflLw = word,
                        Ifl = null,
                    });
                }
            }

            // Build lowercases the three text fields again.
            outEntries.AddRange(outBuilders.Select(x => x.Build()));

            // mark done
            if (!ConEx.DotProgress(++InputItemCount, false, ct, _batchCount, onBatch: flushToOutput))
                break;
        }

        // The final call sets the finished flag and passes flushToOutput, so rows left after the
        // last full batch can still be saved.
        ConEx.DotProgress(InputItemCount, true, ct, _batchCount, 5, null, null, null, flushToOutput);
    }

    /// <summary>
    /// Maps a Bing dictionary inflection label to a short inflection code.
    /// </summary>
    private string BingIflLabelToIfl(string label)
    {
        label ??= string.Empty;
        // A trailing full-width colon is removed, so "Past tense：" becomes "past tense" and maps
        // to "ps". Null, blank or colon-only labels give "udf", and unknown labels are returned
        // lowercased.
        label = label.TrimEnd('：').ToLowerInvariant().Trim();
        if (string.IsNullOrEmpty(label))
            return "udf";
        return label switch
        {
            "adjective" => "adj",
            "comparative degree" => "com",
            "past participle" => "psp",
            "past tense" => "ps",
            "plural form" => "pl",
            "present participle" => "prp",
            "simple present" => "spr",
            "singular" => "sl",
            "superlative" => "sup",
            _ => label,
        };
    }
}

/// <summary>
/// One inflection row: RefLw is the headword, IflLw the inflected form, and Ifl the short code.
/// </summary>
public class IflEntity : IxvoNo.Internal.DataStore.Entity
{
    public override long? Iid { get; protected set; }
    public string? RefLw { get; private set; }
    public string? IflLw { get; private set; }
    public string? Ifl { get; private set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsRealIfl => Ifl != null;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSingularIfl => Ifl == "sl";

    public class Builder : Builder<IflEntity>
    {
        public override long? Iid { get; set; }
        public string? RefLw { get; set; }
        public string? IflLw { get; set; }
        public string? Ifl { get; set; }

        /// <summary>
        /// Lowercases the text fields on the entity made by the base builder.
        /// </summary>
        public override IflEntity Build()
        {
            var entity = base.Build();
            entity.RefLw = this.RefLw?.ToLowerInvariant();
            entity.IflLw = this.IflLw?.ToLowerInvariant();
            entity.Ifl = this.Ifl?.ToLowerInvariant();
            return entity;
        }

        public override Builder<IflEntity> CopyFrom(IflEntity entity)
        {
            this.RefLw = entity.RefLw;
            this.IflLw = entity.IflLw;
            this.Ifl = entity.Ifl;
            return base.CopyFrom(entity);
        }
    }
}
