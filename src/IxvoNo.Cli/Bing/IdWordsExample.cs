/*
 * Maps JSON example sentences, stored as id-tagged word tokens, and part-of-speech definition
 * pairs, which can be split into the lexicon's multi-definition form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
namespace IxvoNo.Cli.Bing;

public class IdWordsExample
{
    [JsonPropertyName("wds")]
    public List<IdWord> IdWords { get; } = [];

    [JsonPropertyName("lang")]
    public string? Language { get; set; }

    /// <summary>
    /// Joins the tokens with no separator, so any spacing must already be inside each token: tokens
    /// "Hi", " there", " " give "Hi there" after the outer trim.
    /// </summary>
    public string ToSentence()
    {
        var sb = new StringBuilder();
        foreach (var idWord in IdWords)
        {
            sb.Append(idWord.Word);
        }
        return sb.ToString().Trim();
    }
}

public class IdWord
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("wd")]
    public string? Word { get; set; }
}

public class PosDef
{
    [JsonPropertyName("pos")]
    public string? Pos { get; set; }

    [JsonPropertyName("def")]
    public string? Def { get; set; }

    public override string ToString()
    {
        return $@"{Pos}{'\t'}{Def}";
    }

    /// <summary>
    /// Splits Def on the given characters and trims each piece but keeps empty ones, so "a; ;b"
    /// split on ';' gives "a", "", "b"; a null Def yields an empty list.
    /// </summary>
    public IxvoNo.Lexicon.PosMultipleDef ToMultipleDef(params char[] separator)
    {
        var defs = Def?.Split(separator).Select(t => t.Trim()).ToList() ?? new List<string>();
        return new IxvoNo.Lexicon.PosMultipleDef
        {
            Pos = Pos,
            Defs = defs
        };
    }
}
