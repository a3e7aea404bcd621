/*
 * A lexicon file's self-description, filled through Builder and serialized by TextLexiconWriter as
 * the first line of a text lexicon. The header's properties have private setters, so Builder.Build
 * is the only shown way to set them.
 */
namespace IxvoNo.Lexicon;

/// <summary>What a lexicon file says about itself: names, languages and its data sets.</summary>
public class LexiconHeader
{
    public string? Signature { get; private set; }
    public string? ShortName { get; private set; }
    public string? Name { get; private set; }
    public string? SourceLangCode { get; private set; }
    public string? TargetLangCode { get; private set; }
    public string? Url { get; private set; }
    public string? License { get; private set; }
    public IReadOnlyList<string> LanguageTable { get; private set; } = [];
    public IReadOnlyDictionary<string, DataSetInfo> DataSetInfos { get; private set; } = new Dictionary<string, DataSetInfo>();

    /// <summary>The header text of the source file the lexicon was built from, if any.</summary>
    public string? SourceHeader { get; private set; }

    public class Builder
    {
        public string? Signature { get; set; }
        public string? ShortName { get; set; }
        public string? Name { get; set; }
        public string? SourceLangCode { get; set; }
        public string? TargetLangCode { get; set; }
        public string? Url { get; set; }
        public string? License { get; set; }
        public List<string> LanguageTable { get; set; } = new();
        public Dictionary<string, DataSetInfo.Builder> DataSetInfos { get; set; } = new();
        public string? SourceHeader { get; set; }

        /// <summary>
        /// Build copies LanguageTable into a new list and builds each DataSetInfo builder into a
        /// new dictionary under the same key. Later edits to the builder's list or dictionary
        /// therefore do not reach a header already built, and each call makes a fresh header.
        /// </summary>
        public LexiconHeader Build() => new()
        {
            Signature = Signature,
            ShortName = ShortName,
            Name = Name,
            SourceLangCode = SourceLangCode,
            TargetLangCode = TargetLangCode,
            Url = Url,
            License = License,
            LanguageTable = LanguageTable.ToList(),
            DataSetInfos = DataSetInfos.ToDictionary(kv => kv.Key, kv => kv.Value.Build()),
            SourceHeader = SourceHeader,
        };
    }
}
