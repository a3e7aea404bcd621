namespace IxvoNo.WordNet;

[Flags]
public enum PartOfSpeechFlag
{
    None = 0,
    Noun = 1,
    Verb = 2,
    Adjective = 4,
    AdjectiveSatellite = 8,
    Adverb = 16,
}

/// <summary>A WordNet part of speech: its name, its one-letter symbol (n, v, a, s, r) and its dict file suffix.</summary>
public class PartOfSpeech
{
    static readonly PartOfSpeech[] Parts =
    [
        new(PartOfSpeechFlag.Noun, "noun", "n", "noun"),
        new(PartOfSpeechFlag.Verb, "verb", "v", "verb"),
        new(PartOfSpeechFlag.Adjective, "adjective", "a", "adj"),
        new(PartOfSpeechFlag.AdjectiveSatellite, "adjective satellite", "s", "adj"),
        new(PartOfSpeechFlag.Adverb, "adverb", "r", "adv"),
    ];

    PartOfSpeech(PartOfSpeechFlag flag, string name, string symbol, string fileSuffix)
    {
        Flag = flag;
        Name = name;
        Symbol = symbol;
        FileSuffix = fileSuffix;
    }

    public string Name { get; }
    public string Symbol { get; }

    internal PartOfSpeechFlag Flag { get; }

    /// <summary>The suffix of its <c>index.*</c> and <c>data.*</c> files; satellites live in the adjective files.</summary>
    internal string FileSuffix { get; }

    public static PartOfSpeech Of(PartOfSpeechFlag flag) =>
        Parts.FirstOrDefault(t => t.Flag == flag) ?? throw new ArgumentException($"Invalid part of speech: {flag}");

    /// <summary>By symbol (<c>n</c>, <c>v</c>, <c>a</c>, <c>s</c>, <c>r</c>), name or file suffix, any case.</summary>
    public static PartOfSpeech Of(string s) =>
        Parts.FirstOrDefault(t => t.Symbol.Equals(s, StringComparison.OrdinalIgnoreCase)
            || t.Name.Equals(s, StringComparison.OrdinalIgnoreCase)
            || t.FileSuffix.Equals(s, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Invalid part of speech: '{s}'");
}

/// <summary>A part of speech stored as a byte holds its <see cref="PartOfSpeechFlag"/> value.</summary>
public static class PartOfSpeechDef
{
    public static PartOfSpeechFlag ByteToFlag(byte pos) => PartOfSpeech.Of((PartOfSpeechFlag)pos).Flag;

    public static char FlagToChar(PartOfSpeechFlag flag) => PartOfSpeech.Of(flag).Symbol[0];

    public static char ByteToChar(byte pos) => FlagToChar(ByteToFlag(pos));
}
