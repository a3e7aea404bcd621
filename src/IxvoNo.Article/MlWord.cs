namespace IxvoNo.Article;

/// <summary>A word as the LLM described it: its lemma, POS, IPA and one text per target language.</summary>
public class MlWord
{
    /// <summary>The POS of a word whose POS was not asked for.</summary>
    public const string UnknownPos = "x";

    public string? Word { get; set; }

    public string? Lemma { get; set; }

    public string? Pos { get; set; }

    public string? Ipa { get; set; }

    public MlTranslation[] Translations { get; set; } = [];
}

/// <summary>A word's text in one target language (a definition when it is the source language).</summary>
public record struct MlTranslation(string Lang, string? Text);
