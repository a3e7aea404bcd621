using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxvoNo.Internal;

public static class JsonSerializerOptionsEx
{
    /// <summary>
    /// Case-insensitive names, unescaped non-ASCII text, and read-only collections filled in place when read.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };
}

public static class JsonUtils
{
    /// <summary>The JSON of <paramref name="value"/>, or null for null.</summary>
    public static string? Serialize(object? value) =>
        value is null ? null : JsonSerializer.Serialize(value, JsonSerializerOptionsEx.Default);

    /// <summary>The value of <paramref name="json"/>, or default for null or empty text.</summary>
    public static T? Deserialize<T>(string? json) =>
        string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, JsonSerializerOptionsEx.Default);
}

public static class PathExt
{
    public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
}

public static class LoggerExtensions
{
    public static void Trace0(this ILogger log, string message) => log.LogTrace("{Message}", message);

    public static void Warn0(this ILogger log, string message) => log.LogWarning("{Message}", message);

    public static void Error0(this ILogger log, string message) => log.LogError("{Message}", message);
}
