using System.Text.Json.Serialization;

namespace IxvoNo.Cli.CcDict;

/// <summary>The body of an OpenAI chat-completion request, as a batch file line carries it.</summary>
public class ModelMessages
{
    [JsonPropertyName("model")] public string Model { get; set; } = "gpt-4o-mini";

    /// <summary>
    /// No initializer, so an unset value is sent as "max_tokens": 0.
    /// </summary>
    [JsonPropertyName("max_tokens")] public int MaxTokens { get; set; }

    [JsonPropertyName("messages")] public List<RoleContent> Messages { get; set; } = [];
}

/// <summary>One chat message: a role ("system", "user", "assistant") and its text.</summary>
public class RoleContent
{
    [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;

    /// <summary>
    /// Nullable so that a message whose content is absent or JSON null still deserializes.
    /// </summary>
    [JsonPropertyName("content")] public string? Content { get; set; }

    public static RoleContent SystemRoleContent(string content) => new() { Role = "system", Content = content };

    public static RoleContent UserRoleContent(string content) => new() { Role = "user", Content = content };
}

/// <summary>The chat-completion response body of one batch result line.</summary>
public class ResultBody
{
    /// <summary>
    /// Starts empty, so a result body with no "choices" property deserializes to an empty list, not
    /// null.
    /// </summary>
    [JsonPropertyName("choices")] public List<ResultChoice> Choices { get; set; } = [];
}

public class ResultChoice
{
    [JsonPropertyName("message")] public RoleContent? Message { get; set; }
}
