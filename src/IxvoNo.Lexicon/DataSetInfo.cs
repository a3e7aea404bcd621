using System.Text.Json.Serialization;

namespace IxvoNo.Lexicon;

/// <summary>How one data set of a lexicon is made: its languages, whether entries link, and its indexes.</summary>
public class DataSetInfo
{
    public DataSetConfig Config { get; private set; } = new();
    public IReadOnlyDictionary<string, IndexInfo> IndexInfos { get; private set; } = new Dictionary<string, IndexInfo>();

    public class Builder
    {
        public DataSetConfig Config { get; } = new();
        public Dictionary<string, IndexInfo> IndexInfos { get; set; } = new();

        public DataSetInfo Build() => new()
        {
            Config = new DataSetConfig
            {
                HasLinks = Config.HasLinks, SourceLangCode = Config.SourceLangCode, TargetLangCode = Config.TargetLangCode,
            },
            IndexInfos = new Dictionary<string, IndexInfo>(IndexInfos),
        };
    }
}

public class DataSetConfig
{
    public bool HasLinks { get; set; }
    public string? SourceLangCode { get; set; }
    public string? TargetLangCode { get; set; }
}

public class IndexInfo
{
    public IndexConfig Config { get; set; } = new();
}

public class IndexConfig
{
    public IndexType Type { get; set; }
}

[JsonConverter(typeof(JsonStringEnumConverter<IndexType>))]
public enum IndexType
{
    /// <summary>Entries sorted by key (ordinal), searched by halves.</summary>
    Binary,
}

public static class LexiconDef
{
    public const string DefaultDataSetName = "default";
    public const string DefaultPrimaryIndexName = "primary";

    /// <summary>The signature a lexicon file of format <paramref name="version"/> starts its header with.</summary>
    public static string MakeSignature(int version) => $"IxvoNo.Lexicon/{version}";
}
