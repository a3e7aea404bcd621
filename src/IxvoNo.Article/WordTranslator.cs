/*
 * Sends a list of words, with a system prompt, to a streamed chat-completions endpoint and
 * collects the answer text, handing each piece to UpdateAction as it arrives. It then turns the
 * answer's lines into a JSON array of MlWord: TranslateToJsonAsync calls ConvertToJson, which
 * calls DecodeDelimiterString once per line. The decoder finds each column by its name in
 * query.Columns, so answers decode correctly only while the prompt asks for the columns in that
 * same order.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using IxvoNo.Internal;

namespace IxvoNo.Article;

/// <summary>
/// Asks an OpenAI-compatible chat API (<c>POST {Endpoint}/chat/completions</c>, streamed) about words and reads
/// its answer lines into <see cref="MlWord"/>s.
/// </summary>
public class WordTranslator(WordTranslatorLlmApiOptions options, WordTranslatorQueryOptions query,
    ILogger<WordTranslator> log) : IWordTranslator
{
    /// <summary>
    /// One client serves every instance. The key is set on each request rather than on the client's
    /// default headers, so instances with different keys do not share one.
    /// </summary>
    static readonly HttpClient Http = new();

    public Action<string>? UpdateAction { get; set; }

    public async Task<string> TranslateToJsonAsync(IEnumerable<string> words, CancellationToken ct = default)
    {
        string userPrompt = string.Join(',', words);
        // No words, or a single empty word, give an empty prompt and return "[]" without any
        // request; two empty words give "," and are still sent.
        if (userPrompt.Length == 0)
        {
            return "[]";
        }

        var body = new
        {
            model = options.Model,
            stream = true,
            messages = new[]
            {
                new { role = "system", content = query.SystemPrompt ?? string.Empty },
                new { role = "user", content = userPrompt },
            },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post,
            options.Endpoint.TrimEnd('/') + "/chat/completions") { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiKey);

        // ResponseHeadersRead returns once the headers arrive, so the body is read as it streams
        // and UpdateAction fires during the answer rather than after it.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Server-sent events: "data: {chunk}" lines, each chunk's choices[].delta.content, until "data: [DONE]".
        var text = new StringBuilder();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (!line.StartsWith("data:"))
            {
                continue;
            }

            string data = line["data:".Length..].Trim();
            if (data == "[DONE]")
            {
                break;
            }

            // A payload that is not JSON, or that has no choices array, throws and ends the whole
            // call.
            using var chunk = JsonDocument.Parse(data);
            foreach (var choice in chunk.RootElement.GetProperty("choices").EnumerateArray())
            {
                // Chunks without text content add nothing, such as a first delta that carries only
                // a role, or a null content.
                if (choice.TryGetProperty("delta", out var delta) &&
                    delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
                {
                    string s = content.GetString()!;
                    text.Append(s);
                    UpdateAction?.Invoke(s);
                }
            }
        }

        string json = ConvertToJson(text.ToString(), out var invalidLines, WordTranslatorFactory.Delimiter);
        foreach (string invalidLine in invalidLines)
        {
            log.LogWarning("Invalid answer line: {Line}", invalidLine);
        }

        return json;
    }

    public MlWord[] DeserializeJson(string json) =>
        JsonSerializer.Deserialize<MlWord[]>(json, JsonSerializerOptionsEx.Default) ?? [];

    public string ConvertToJson(string llmText, out List<string> invalidLines, string delimiter)
    {
        var mws = new List<MlWord>();
        invalidLines = [];
        // Splitting on \n leaves a \r at the end of CRLF lines. The decoder's Trim drops it from
        // the last column, and the copy kept as an invalid line is trimmed too.
        foreach (string line in llmText.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var mw = DecodeDelimiterString(line, delimiter);
            if (mw == null)
            {
                invalidLines.Add(line.TrimEnd('\r'));
            }
            else
            {
                mws.Add(mw);
            }
        }

        return JsonSerializer.Serialize(mws, JsonSerializerOptionsEx.Default);
    }

    /// <summary>
    /// Reads the columns that the system prompt names, in order; missing trailing columns and blank ones are null.
    /// Without a pos column the POS is <see cref="MlWord.UnknownPos"/>.
    /// </summary>
    public MlWord? DecodeDelimiterString(string? line, string delimiter)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        string[] parts = line.Split(delimiter);
        // Fewer parts than columns is allowed; more is not. With the columns word, lemma, pos,
        // ipa, en, the line "run\trun\tverb" decodes with a null ipa and a null en. A six-part
        // line, such as one with a tab inside a column, is rejected.
        if (parts.Length > query.Columns.Length)
        {
            return null;
        }

        string? Column(string name)
        {
            int i = Array.IndexOf(query.Columns, name);
            // A name missing from Columns gives index -1 and so null, as does a column past the
            // end of a short line.
            string? value = i >= 0 && i < parts.Length ? parts[i].Trim() : null;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // When pos was asked for but left blank, the POS is null rather than UnknownPos. Every
        // target language still gets a translation, whose text is null when its column is missing.
        return new MlWord
        {
            Word = Column("word"),
            Lemma = Column("lemma"),
            Pos = query.Columns.Contains("pos") ? Column("pos") : MlWord.UnknownPos,
            Ipa = Column("ipa"),
            Translations = options.TargetLangs.Select(lang => new MlTranslation(lang, Column(lang))).ToArray(),
        };
    }
}
