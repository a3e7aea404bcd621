/*
 * Describes one line of a chat-completions batch request, using the batch format's JSON names; the
 * constructor fixes the method to POST and the URL to the completions path.
 */
using System.Text.Json.Serialization;

namespace IxvoNo.Cli.CcDict;

public class BatchRequestItem
{
    public BatchRequestItem(string customId)
    {
        CustomId = customId;
        Method = "POST";
        Url = "/v1/chat/completions";
    }

    [JsonPropertyName("custom_id")] public string CustomId { get; set; }

    [JsonPropertyName("method")] public string Method { get; set; }

    [JsonPropertyName("url")] public string Url { get; set; }

    [JsonPropertyName("body")] public ModelMessages Body { get; set; } = null!;
}
