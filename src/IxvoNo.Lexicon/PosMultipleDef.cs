namespace IxvoNo.Lexicon;

/// <summary>The definitions of one part of speech.</summary>
public class PosMultipleDef
{
    private const char PosSeparator = '\t';
    private const string DefSeparator = "；";

    public string? Pos { get; set; }

    public List<string> Defs { get; set; } = new();

    /// <summary>One line: the POS (empty when unknown), a tab, then the definitions joined by '；'.</summary>
    public override string ToString()
    {
        return $"{Pos}{PosSeparator}{string.Join(DefSeparator, Defs)}";
    }

    /// <summary>Reads the lines written by <see cref="ToString"/>, one per POS; blank lines are skipped.</summary>
    public static IEnumerable<PosMultipleDef> ParseList(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        foreach (var line in text.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var tab = line.IndexOf(PosSeparator);
            var pos = tab < 0 ? null : line[..tab];
            var defs = tab < 0 ? line : line[(tab + 1)..];

            yield return new PosMultipleDef
            {
                Pos = string.IsNullOrEmpty(pos) ? null : pos,
                Defs = defs.Split(DefSeparator).Where(t => t.Length > 0).ToList()
            };
        }
    }
}
