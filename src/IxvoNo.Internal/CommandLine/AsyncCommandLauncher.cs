namespace IxvoNo.Internal.CommandLine;

public static class AsyncCommandLauncher
{
    /// <summary>
    /// Runs <paramref name="run"/> to its end; Ctrl+C cancels its token. A <c>Task&lt;int&gt;</c> result is the
    /// exit code; an exception is printed and exits with 1.
    /// </summary>
    public static void Launch(string[] args, Func<string[], CancellationToken, Task> run)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            var task = run(args, cts.Token);
            task.GetAwaiter().GetResult();
            if (task is Task<int> exitCode) Environment.ExitCode = exitCode.Result;
        }
        catch (Exception e)
        {
            ConEx.Exception(e);
            Environment.ExitCode = 1;
        }
    }
}
