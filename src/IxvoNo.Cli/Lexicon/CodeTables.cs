/*
 * Maps GCIDE markup to Unicode text: whole entity names to characters, accent suffixes to
 * combining marks that follow the base letter, and Latin transliterations of Greek to Greek
 * letters. Entities, Accents and DoubleAccents are fixed tables. Greek is computed once, when the
 * type initializes, by BuildGreek from the private letter, vowel, breathing and accent tables.
 */
using System.Text;

namespace IxvoNo.Cli.Lexicon;

/// <summary>
/// GCIDE's character tables: its <c>&lt;name/</c> entities, the accent suffixes of <c>&lt;amac/</c>-like entities
/// (one letter, then the accent) and of <c>&lt;oomac/</c>-like ones (two letters under one accent), and the
/// transliteration of Greek in <c>&lt;grk&gt;</c>.
/// </summary>
public static class CodeTables
{
    /// <summary>
    /// Keys match case-sensitively, so ae and AE give different letters. br and hr give markup
    /// rather than a character, and some names are aliases, such as dag and dagger, or min and
    /// prime.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Entities = new Dictionary<string, string>
    {
        ["br"] = "<br/>", ["hr"] = "<hr/>",
        ["ae"] = "æ", ["AE"] = "Æ", ["oe"] = "œ", ["OE"] = "Œ", ["aemac"] = "ǣ", ["AEmac"] = "Ǣ", ["oemac"] = "œ̄",
        ["aecr"] = "æ̆", ["oecr"] = "œ̆", ["edh"] = "ð", ["EDH"] = "Ð", ["thorn"] = "þ", ["THORN"] = "Þ",
        ["szlig"] = "ß", ["oslash"] = "ø", ["Oslash"] = "Ø", ["ng"] = "ŋ",
        ["mdash"] = "—", ["ndash"] = "–", ["ldquo"] = "“", ["rdquo"] = "”", ["lsquo"] = "‘", ["rsquo"] = "’",
        ["laquo"] = "«", ["raquo"] = "»", ["iexcl"] = "¡", ["iquest"] = "¿", ["ellipsis"] = "…",
        ["middot"] = "·", ["bullet"] = "•", ["prime"] = "′", ["dprime"] = "″", ["min"] = "′", ["sec"] = "″",
        ["deg"] = "°", ["pound"] = "£", ["cent"] = "¢", ["dollar"] = "$", ["yen"] = "¥", ["sect"] = "§",
        ["para"] = "¶", ["dagger"] = "†", ["dag"] = "†", ["Dagger"] = "‡", ["ddag"] = "‡", ["hand"] = "☞",
        ["asterism"] = "⁂", ["star"] = "☆", ["ast"] = "*", ["copy"] = "©", ["reg"] = "®", ["tm"] = "™",
        ["times"] = "×", ["divide"] = "÷", ["plusmn"] = "±", ["minus"] = "−", ["root"] = "√", ["cuberoot"] = "∛",
        ["infin"] = "∞", ["sum"] = "∑", ["prop"] = "∝", ["ang"] = "∠", ["perp"] = "⊥", ["there4"] = "∴",
        ["sup1"] = "¹", ["sup2"] = "²", ["sup3"] = "³", ["sub1"] = "₁", ["sub2"] = "₂", ["sub3"] = "₃",
        ["flat"] = "♭", ["sharp"] = "♯", ["natural"] = "♮", ["male"] = "♂", ["female"] = "♀",
        ["ounce"] = "℥", ["dram"] = "ʒ", ["scruple"] = "℈", ["lb"] = "℔", ["pause"] = "𝄐",
        ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["epsilon"] = "ε", ["zeta"] = "ζ",
        ["eta"] = "η", ["theta"] = "θ", ["iota"] = "ι", ["kappa"] = "κ", ["lambda"] = "λ", ["mu"] = "μ",
        ["nu"] = "ν", ["xi"] = "ξ", ["omicron"] = "ο", ["pi"] = "π", ["rho"] = "ρ", ["sigma"] = "σ",
        ["tau"] = "τ", ["upsilon"] = "υ", ["phi"] = "φ", ["chi"] = "χ", ["psi"] = "ψ", ["omega"] = "ω",
        ["Gamma"] = "Γ", ["Delta"] = "Δ", ["Theta"] = "Θ", ["Lambda"] = "Λ", ["Xi"] = "Ξ", ["Pi"] = "Π",
        ["Sigma"] = "Σ", ["Phi"] = "Φ", ["Psi"] = "Ψ", ["Omega"] = "Ω",
    };

    /// <summary>Accent suffix to its combining mark: <c>acr</c> is a with a breve.</summary>
    public static readonly IReadOnlyDictionary<string, string> Accents = new Dictionary<string, string>
    {
        ["mac"] = "\u0304", ["cr"] = "\u0306", ["dot"] = "\u0307", ["dd"] = "\u0323", ["um"] = "\u0308",
        ["uml"] = "\u0308", ["acute"] = "\u0301", ["grave"] = "\u0300", ["cir"] = "\u0302", ["circ"] = "\u0302",
        ["til"] = "\u0303", ["tilde"] = "\u0303", ["ced"] = "\u0327", ["ring"] = "\u030A", ["caron"] = "\u030C",
    };

    /// <summary>Accent suffix to its combining mark over two letters: <c>oomac</c> is oo under one macron.</summary>
    public static readonly IReadOnlyDictionary<string, string> DoubleAccents = new Dictionary<string, string>
    {
        ["mac"] = "\u035E", ["cr"] = "\u035D",
    };

    /// <summary>
    /// One Latin letter stands for each Greek letter, with case kept; for example q gives θ, c
    /// gives χ, h gives η and w gives ω. s always gives σ, never the final ς.
    /// </summary>
    static readonly Dictionary<string, string> GreekLetters = new()
    {
        ["a"] = "α", ["b"] = "β", ["g"] = "γ", ["d"] = "δ", ["e"] = "ε", ["z"] = "ζ", ["h"] = "η", ["q"] = "θ",
        ["i"] = "ι", ["k"] = "κ", ["l"] = "λ", ["m"] = "μ", ["n"] = "ν", ["x"] = "ξ", ["o"] = "ο", ["p"] = "π",
        ["r"] = "ρ", ["s"] = "σ", ["t"] = "τ", ["u"] = "υ", ["f"] = "φ", ["c"] = "χ", ["y"] = "ψ", ["w"] = "ω",
        ["A"] = "Α", ["B"] = "Β", ["G"] = "Γ", ["D"] = "Δ", ["E"] = "Ε", ["Z"] = "Ζ", ["H"] = "Η", ["Q"] = "Θ",
        ["I"] = "Ι", ["K"] = "Κ", ["L"] = "Λ", ["M"] = "Μ", ["N"] = "Ν", ["X"] = "Ξ", ["O"] = "Ο", ["P"] = "Π",
        ["R"] = "Ρ", ["S"] = "Σ", ["T"] = "Τ", ["U"] = "Υ", ["F"] = "Φ", ["C"] = "Χ", ["Y"] = "Ψ", ["W"] = "Ω",
    };

    /// <summary>
    /// Each vowel here must be a key of GreekLetters, because BuildGreek indexes it directly; a
    /// missing one would throw while the type initializes.
    /// </summary>
    const string GreekVowels = "aehiouwAEHIOUW";

    /// <summary>Breathings written before a vowel: <c>'</c> smooth, <c>"</c> rough.</summary>
    static readonly Dictionary<string, string> GreekBreathings = new() { ["'"] = "\u0313", ["\""] = "\u0314" };

    /// <summary>Accents written after a vowel: <c>`</c> acute, <c>~</c> circumflex.</summary>
    static readonly Dictionary<string, string> GreekAccents = new() { ["`"] = "\u0301", ["~"] = "\u0342" };

    /// <summary>
    /// Transliteration (one to three characters) to Greek: letters, and vowels with a breathing before
    /// and/or an accent after them (<c>'a`</c> is ἄ).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Greek = BuildGreek();

    /// <summary>
    /// Static initializers run in text order, so Greek must stay declared after the tables this
    /// method reads. To the 48 letters it adds 8 keys per vowel (2 with an accent, 2 with a
    /// breathing, 4 with both), 112 for the 14 vowels, for 160 keys in all. Each added key holds a
    /// non-letter mark, so none replaces a letter.
    /// </summary>
    static Dictionary<string, string> BuildGreek()
    {
        var greek = new Dictionary<string, string>(GreekLetters);
        foreach (char vowel in GreekVowels)
        {
            string v = vowel.ToString(), letter = GreekLetters[v];
            foreach (var (accent, accentMark) in GreekAccents)
            {
                // NFC merges the letter and its mark into one precomposed character where Unicode
                // has one, so lookups return the composed form.
                greek[v + accent] = (letter + accentMark).Normalize(NormalizationForm.FormC);
            }
            foreach (var (breathing, breathingMark) in GreekBreathings)
            {
                // The breathing comes before the vowel in the key, but its mark follows the letter
                // in the output, as combining marks must: "'a" gives α plus U+0313.
                greek[breathing + v] = (letter + breathingMark).Normalize(NormalizationForm.FormC);
                foreach (var (accent, accentMark) in GreekAccents)
                {
                    // Breathing and accent marks share a combining class, so normalization keeps
                    // their order; putting the breathing before the accent lets NFC compose "'a`"
                    // into ἄ.
                    greek[breathing + v + accent] = (letter + breathingMark + accentMark).Normalize(NormalizationForm.FormC);
                }
            }
        }
        return greek;
    }
}
