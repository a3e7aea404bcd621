/*
 * Defines the fixed set of WordNet pointer types, each pairing an id with the symbol used in index
 * and data lines and a readable label. The private constructor keeps All as the only source of
 * instances, and Of maps a parsed symbol back to its shared instance.
 */
namespace IxvoNo.WordNet;

/// <summary>A WordNet 3.0 pointer type (wninput(5WN)).</summary>
public class PointerType
{
    /// <summary>
    /// Ids run 1 to 26 in list order, and every symbol is distinct; the "\\" literal is a single
    /// backslash.
    /// </summary>
    public static IEnumerable<PointerType> All { get; } =
    [
        new(1, "!", "Antonym"),
        new(2, "@", "Hypernym"),
        new(3, "@i", "Instance Hypernym"),
        new(4, "~", "Hyponym"),
        new(5, "~i", "Instance Hyponym"),
        new(6, "#m", "Member holonym"),
        new(7, "#s", "Substance holonym"),
        new(8, "#p", "Part holonym"),
        new(9, "%m", "Member meronym"),
        new(10, "%s", "Substance meronym"),
        new(11, "%p", "Part meronym"),
        new(12, "=", "Attribute"),
        new(13, "+", "Derivationally related form"),
        new(14, ";c", "Domain of synset - TOPIC"),
        new(15, "-c", "Member of this domain - TOPIC"),
        new(16, ";r", "Domain of synset - REGION"),
        new(17, "-r", "Member of this domain - REGION"),
        new(18, ";u", "Domain of synset - USAGE"),
        new(19, "-u", "Member of this domain - USAGE"),
        new(20, "*", "Entailment"),
        new(21, ">", "Cause"),
        new(22, "&", "Similar to"),
        new(23, "<", "Participle of verb"),
        new(24, "\\", "Pertainym (pertains to noun) / Derived from adjective"),
        new(25, "^", "Also see"),
        new(26, "$", "Verb Group"),
    ];

    PointerType(int id, string symbol, string label)
    {
        Id = id;
        Symbol = symbol;
        Label = label;
    }

    public int Id { get; }
    public string Symbol { get; }
    public string Label { get; }

    internal static PointerType Of(string symbol) =>
        All.FirstOrDefault(t => t.Symbol == symbol) ?? throw new FormatException($"Invalid pointer symbol: '{symbol}'");
}
