namespace IxvoNo.Article;

/// <summary>How to reach an OpenAI-compatible chat API and what to ask it for.</summary>
public class WordTranslatorLlmApiOptions
{
    /// <summary>The API family; "openai" (chat completions) is the one spoken.</summary>
    public string ApiName { get; set; } = "openai";

    public string ApiKey { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    /// <summary>Base URL ending in <c>/v1</c>; requests go to <c>{Endpoint}/chat/completions</c>.</summary>
    public string Endpoint { get; set; } = string.Empty;

    public string SourceLang { get; set; } = string.Empty;

    public string[] TargetLangs { get; set; } = [];

    public bool NoLemma { get; set; }

    public bool NoIpa { get; set; }

    public bool NoPos { get; set; }

    /// <summary>No <c>response_format</c> schema is sent: the model answers in delimiter lines.</summary>
    public bool DisableJsonSchema { get; set; }
}

public class WordTranslatorQueryOptions
{
    public string? SystemPrompt { get; set; }

    /// <summary>The column names of an answer line, in order: word, lemma, pos, ipa (as asked), the target langs.</summary>
    public string[] Columns { get; set; } = [];
}
