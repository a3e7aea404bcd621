namespace IxvoNo.Omw;

public enum OmwItemAttribute
{
    Lemma,
    Defination,
    Example,
}

/// <summary>A lemma, definition or example of a synset; <see cref="SubId"/> numbers the synset's definitions and examples.</summary>
public class OmwSynsetItem
{
    public string? LangCode { get; init; }
    public OmwItemAttribute Attribute { get; init; }
    public string Content { get; init; } = default!;
    public int SubId { get; init; }
}

/// <summary>A synset's items; the key is (part-of-speech byte, synset offset).</summary>
public class OmwSynsetEntry((byte Pos, int Offset) key)
{
    public (byte Pos, int Offset) Key { get; } = key;
    public List<OmwSynsetItem> Contents { get; } = [];
}

/// <summary>A synset a lemma is in.</summary>
public class OmwLemmaContent
{
    public string LangCode { get; init; } = default!;

    /// <summary>The part of speech as a <see cref="IxvoNo.WordNet.PartOfSpeechDef"/> byte.</summary>
    public byte PosByte { get; init; }

    public int SynsetOffset { get; init; }
}

/// <summary>The header line of an OMW tab file: <c># name&lt;TAB&gt;lang&lt;TAB&gt;url&lt;TAB&gt;licence</c>.</summary>
public class OmwLexiconHeader
{
    public string? Name { get; private set; }
    public string? LangCode { get; private set; }
    public string? Url { get; private set; }
    public string? License { get; private set; }

    public class Builder
    {
        public string? Name { get; set; }
        public string? LangCode { get; set; }
        public string? Url { get; set; }
        public string? License { get; set; }

        public OmwLexiconHeader Build() => new()
        {
            Name = Name,
            LangCode = LangCode,
            Url = Url,
            License = License,
        };
    }
}
