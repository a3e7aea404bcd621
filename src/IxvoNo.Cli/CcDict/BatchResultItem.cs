/*
 * Shapes one parsed line of a batch result: its id, the custom id that links it back to the
 * request item, and the response with status code, request id and body.
 */
using System.Text.Json.Serialization;

namespace IxvoNo.Cli.CcDict;

public class BatchResultItem
{
    [JsonPropertyName("id")] public string Id { get; set; }

    [JsonPropertyName("custom_id")] public string CustomId { get; set; }

    [JsonPropertyName("response")] public BatchResultResponse Response { get; set; }
}

public class BatchResultResponse
{
    [JsonPropertyName("status_code")] public int StatusCode { get; set; }

    [JsonPropertyName("request_id")] public string RequestId { get; set; }

    [JsonPropertyName("body")] public ResultBody Body { get; set; }
}
