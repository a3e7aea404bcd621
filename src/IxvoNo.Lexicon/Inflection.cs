namespace IxvoNo.Lexicon;

/// <summary>An inflected form of a headword, with its label as the dictionary shows it (e.g. "Past tense：").</summary>
public class Inflection
{
    public string? Type { get; set; }

    public string? Headword { get; set; }
}

/// <summary>Words related to a headword (synonyms, antonyms or collocations) under one POS or pattern.</summary>
public class RelativeWords
{
    public string? Pos { get; set; }

    public List<string> Words { get; set; } = new();
}
