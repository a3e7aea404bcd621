// Stands in for the Catalyst NLP engine's Document, its sentence spans and tokens.
using IxvoNo.Catalyst.Base;
using IxvoNo.Catalyst.Mosaik.Core;

namespace IxvoNo.Catalyst;

/// <summary>A text to process; a pipeline fills its <see cref="Spans"/>.</summary>
public class Document
{
    public Document(string text, Language language)
    {
        Value = text;
        Language = language;
    }

    public string Value { get; }

    public Language Language { get; }

    /// <summary>The sentences, each a list of tokens.</summary>
    public List<IReadOnlyList<Token>> Spans { get; } = new();
}

public class Token
{
    public Token(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public PartOfSpeech POS { get; set; } = PartOfSpeech.X;
}
