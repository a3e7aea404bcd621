namespace IxvoNo.WordNet;

/// <summary>A lemma's entry in a WordNet 3.0 <c>index.*</c> file.</summary>
public class WnSenseIndex
{
    public string Word { get; private set; } = default!;
    public PartOfSpeech PartOfSpeech { get; private set; } = default!;

    /// <summary>The number of synsets the lemma is in.</summary>
    public int SenseCount { get; private set; }

    /// <summary>The number of senses tagged in the semantic concordances.</summary>
    public int TaggedSenseCount { get; private set; }

    /// <summary>The pointer types the lemma has in any of its synsets.</summary>
    public PointerType[] PointerTypes { get; private set; } = [];

    public int[] SynsetOffsets { get; private set; } = [];

    /// <summary>
    /// Parses <c>lemma pos synset_cnt p_cnt {symbol}... sense_cnt tagsense_cnt {synset_offset}...</c>;
    /// null for a null line.
    /// </summary>
    public static WnSenseIndex? Create(string? indexLine)
    {
        if (indexLine == null) return null;

        string[] fields = indexLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 6) throw new FormatException($"Invalid index line: '{indexLine}'");

        int synsetCount = int.Parse(fields[2]);
        int pointerCount = int.Parse(fields[3]);
        int offsetsStart = 6 + pointerCount;
        if (fields.Length != offsetsStart + synsetCount) throw new FormatException($"Invalid index line: '{indexLine}'");

        return new WnSenseIndex
        {
            Word = fields[0],
            PartOfSpeech = PartOfSpeech.Of(fields[1]),
            PointerTypes = fields[4..(4 + pointerCount)].Select(PointerType.Of).ToArray(),
            SenseCount = int.Parse(fields[4 + pointerCount]),
            TaggedSenseCount = int.Parse(fields[5 + pointerCount]),
            SynsetOffsets = fields[offsetsStart..].Select(int.Parse).ToArray(),
        };
    }
}
