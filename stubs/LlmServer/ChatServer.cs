// Stands in for an OpenAI-compatible chat server (LM Studio, Ollama, the OpenAI API) for CcDict's LLM jobs:
// POST /v1/chat/completions, streamed (SSE) when the request asks. It answers one line per word of the last
// message (comma-separated) with the columns that a "Columns: " line of the system prompt names (tab-separated),
// looked up in a TSV word file whose header line names its columns, the word first; an unknown word gets a line
// with the word alone.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlmServer;

public sealed class ChatServer : IDisposable
{
    const string ColumnsLinePrefix = "Columns: ";

    readonly HttpListener _listener = new();
    readonly Dictionary<string, Dictionary<string, string>> _rows = new(StringComparer.OrdinalIgnoreCase);

    public ChatServer(int port, string wordFile)
    {
        string[] lines = File.ReadAllLines(wordFile);
        string[] header = lines[0].Split('\t');
        foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
        {
            string[] cells = line.Split('\t');
            _rows[cells[0]] = header.Zip(cells).ToDictionary(p => p.First, p => p.Second);
        }

        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => HandleAsync(context)); // one request at a time would let a stuck one stop all
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    async Task HandleAsync(HttpListenerContext context)
    {
        using var response = context.Response;
        if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/v1/chat/completions")
        {
            response.StatusCode = 404;
            return;
        }

        try
        {
            var request = JsonNode.Parse(context.Request.InputStream)!;
            await RespondAsync(response, Answer(request["messages"]!.AsArray()),
                request["stream"]?.GetValue<bool>() == true);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
        {
            response.StatusCode = 400;
        }
    }

    string Answer(JsonArray messages)
    {
        var contents = messages.Select(m => m?["content"]?.GetValue<string>() ?? string.Empty).ToList();
        string[] columns = contents.SelectMany(c => c.Split('\n'))
            .FirstOrDefault(l => l.StartsWith(ColumnsLinePrefix))?[ColumnsLinePrefix.Length..].Trim().Split('\t')
            ?? ["word"];
        var words = contents[^1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        return string.Join('\n', words.Select(word => _rows.TryGetValue(word, out var row)
            ? string.Join('\t', columns.Select(c => c == "word" ? word : row.GetValueOrDefault(c, string.Empty)))
            : word));
    }

    static async Task RespondAsync(HttpListenerResponse response, string answer, bool stream)
    {
        if (!stream)
        {
            response.ContentType = "application/json";
            await WriteAsync(response, JsonSerializer.Serialize(new
            {
                id = "chatcmpl-stand-in",
                @object = "chat.completion",
                choices = new[]
                {
                    new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" },
                },
            }));
            return;
        }

        // One chunk per answer line, then the end marker.
        response.ContentType = "text/event-stream";
        foreach (string chunk in answer.Split('\n').Select((l, i) => i == 0 ? l : "\n" + l))
        {
            await WriteAsync(response, "data: " + JsonSerializer.Serialize(new
            {
                id = "chatcmpl-stand-in",
                @object = "chat.completion.chunk",
                choices = new[] { new { index = 0, delta = new { content = chunk } } },
            }) + "\n\n");
        }

        await WriteAsync(response, "data: [DONE]\n\n");
    }

    static async Task WriteAsync(HttpListenerResponse response, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        await response.OutputStream.WriteAsync(bytes);
        await response.OutputStream.FlushAsync();
    }
}
