namespace IxvoNo.Article;

public interface IWordTranslator
{
    /// <summary>Receives the answer text as it streams in, chunk by chunk.</summary>
    Action<string>? UpdateAction { get; set; }

    /// <summary>Asks the LLM about <paramref name="words"/>; returns the JSON of the <see cref="MlWord"/>s answered.</summary>
    Task<string> TranslateToJsonAsync(IEnumerable<string> words, CancellationToken ct = default);

    MlWord[] DeserializeJson(string json);

    /// <summary>
    /// The JSON of the <see cref="MlWord"/>s decoded from the lines of <paramref name="llmText"/>; the non-blank
    /// lines that do not decode go to <paramref name="invalidLines"/>.
    /// </summary>
    string ConvertToJson(string llmText, out List<string> invalidLines, string delimiter);

    /// <summary>One answer line into an <see cref="MlWord"/>; null for a blank line or one with too many columns.</summary>
    MlWord? DecodeDelimiterString(string? line, string delimiter);
}
