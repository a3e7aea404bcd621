/*
 * Maps one JSON object that pairs a source link with its language-tagged example lines.
 */
using System.Text.Json.Serialization;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.Bing;

public class HrefIdWordsExample
{
    [JsonPropertyName("href")]
    public Href Href { get; set; } = null!;

    [JsonPropertyName("exs")]
    public List<IdWordsExample> Examples { get; } = new();
}
