using System.Globalization;

namespace IxvoNo.WordNet;

public enum AdjSynSetType
{
    None,
    Head,
    Satellite,
}

/// <summary>A word of a synset: the lemma as written in the data file (underscores kept) and its lex_id.</summary>
public class WnWord(string word, int uniqueId)
{
    public string Word { get; } = word;
    public int UniqueId { get; } = uniqueId;
}

/// <summary>A pointer; <see cref="Source"/> and <see cref="Dest"/> are word numbers, 0 for the whole synset.</summary>
public class WnPointer(PointerType pointerType, int targetOffset, PartOfSpeech partOfSpeech, int source, int dest)
{
    public PointerType PointerType { get; } = pointerType;
    public int TargetOffset { get; } = targetOffset;
    public PartOfSpeech PartOfSpeech { get; } = partOfSpeech;
    public int Source { get; } = source;
    public int Dest { get; } = dest;
}

/// <summary>A generic verb frame, by its number in the WordNet frame list.</summary>
public class VerbFrame(int frameNum)
{
    public int FrameNum { get; } = frameNum;
}

/// <summary>A verb frame of a synset; <see cref="To"/> is the word number it applies to, 0 for all words.</summary>
public class WnFrame(VerbFrame frame, int to)
{
    public VerbFrame Frame { get; } = frame;
    public int To { get; } = to;
}

/// <summary>A synset, one line of a WordNet 3.0 <c>data.*</c> file.</summary>
public class WnSynset
{
    /// <summary>The synset offset, the byte offset of its line.</summary>
    public int Hereiam { get; private set; }

    /// <summary>The lexicographer file number.</summary>
    public int Fnum { get; private set; }

    /// <summary>Adjective for satellites too; <see cref="AdjSynSetType"/> tells them apart.</summary>
    public PartOfSpeech PartOfSpeech { get; private set; } = default!;

    public AdjSynSetType AdjSynSetType { get; private set; }
    public WnWord[] Words { get; private set; } = [];
    public WnPointer[] Pointers { get; private set; } = [];
    public ICollection<WnFrame> Frames { get; } = new List<WnFrame>();

    /// <summary>The gloss, null when the line has none.</summary>
    public string? Definition { get; private set; }

    /// <summary>
    /// Parses <c>offset lex_filenum ss_type w_cnt {word lex_id}... p_cnt {symbol offset pos source/target}...
    /// [f_cnt {+ f_num w_num}...] | gloss</c>; adjective markers such as <c>(p)</c> are dropped from the words.
    /// </summary>
    public static WnSynset Parse(string dataLine)
    {
        // Only the first '|' splits the line, so any later '|' stays in the gloss. The gloss is
        // cut off before splitting, so its spaces do not shift the fields.
        int bar = dataLine.IndexOf('|');
        string[] fields = (bar < 0 ? dataLine : dataLine[..bar]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int i = 0;
        // Running out of fields gives a FormatException that names the line, not an index error.
        string Next() => i < fields.Length ? fields[i++] : throw new FormatException($"Invalid data line: '{dataLine}'");

        var synset = new WnSynset
        {
            Hereiam = int.Parse(Next()),
            Fnum = int.Parse(Next()),
            Definition = bar < 0 ? null : dataLine[(bar + 1)..].Trim(),
        };
        var pos = PartOfSpeech.Of(Next());
        synset.AdjSynSetType = pos.Flag switch
        {
            PartOfSpeechFlag.Adjective => AdjSynSetType.Head,
            PartOfSpeechFlag.AdjectiveSatellite => AdjSynSetType.Satellite,
            _ => AdjSynSetType.None,
        };
        // Satellites ('s') are stored as adjectives and told apart only by AdjSynSetType.
        synset.PartOfSpeech = synset.AdjSynSetType == AdjSynSetType.Satellite ? PartOfSpeech.Of(PartOfSpeechFlag.Adjective) : pos;

        // w_cnt and lex_id are hexadecimal, so "0a" means 10 words. p_cnt (below) is decimal.
        synset.Words = new WnWord[Hex(Next())];
        for (int w = 0; w < synset.Words.Length; w++)
        {
            synset.Words[w] = new WnWord(RemoveAdjMarker(Next()), Hex(Next()));
        }

        synset.Pointers = new WnPointer[int.Parse(Next())];
        for (int p = 0; p < synset.Pointers.Length; p++)
        {
            var pointerType = PointerType.Of(Next());
            int targetOffset = int.Parse(Next());
            var targetPos = PartOfSpeech.Of(Next());
            int sourceTarget = Hex(Next());
            // source/target is four hex digits: the high two give the source word, the low two the
            // target. "0102" gives 1 and 2, and "0000" points from the whole synset.
            synset.Pointers[p] = new WnPointer(pointerType, targetOffset, targetPos, sourceTarget >> 8, sourceTarget & 0xff);
        }

        // Only verb lines carry frames, so they are read only when fields remain after the
        // pointers.
        if (i < fields.Length)
        {
            int frameCount = int.Parse(Next());
            for (int f = 0; f < frameCount; f++)
            {
                if (Next() != "+") throw new FormatException($"Invalid verb frame in data line: '{dataLine}'");
                // f_num is decimal, while w_num is hexadecimal like the other word numbers.
                synset.Frames.Add(new WnFrame(new VerbFrame(int.Parse(Next())), Hex(Next())));
            }
        }

        return synset;
    }

    static int Hex(string s) => int.Parse(s, NumberStyles.HexNumber);

    static readonly string[] AdjMarkers = ["(a)", "(p)", "(ip)"];

    static string RemoveAdjMarker(string word)
    {
        // At most one marker is removed, for example "long(a)" becomes "long".
        string? marker = AdjMarkers.FirstOrDefault(word.EndsWith);
        return marker == null ? word : word[..^marker.Length];
    }
}
