namespace IxvoNo.Lexicon;

/// <summary>The synonyms, antonyms and collocations of a word, stored together as one JSON definition.</summary>
public class Relatives
{
    public List<RelativeWords>? Synonyms { get; set; }
    public List<RelativeWords>? Antonyms { get; set; }
    public List<RelativeWords>? Collocates { get; set; }
}
