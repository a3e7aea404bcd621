// Stands in for an OpenAI-compatible chat server (LM Studio, Ollama, the OpenAI API) for CcDict's LLM jobs.
// Usage: LlmServer <port> <words.tsv>; serves http://127.0.0.1:<port>/v1 until Ctrl+C.
using LlmServer;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Usage: LlmServer <port> <words.tsv>");
    return 1;
}

using var server = new ChatServer(port, args[1]);
server.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/v1 (Ctrl+C stops)");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
