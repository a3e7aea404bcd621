/*
 * Runs command lines in-process through ControllerEntry and returns the exit code with everything
 * written to Console.Out, which is redirected to a StringWriter for the duration. Controllers are
 * resolved from one shared Startup's services. The assembly attribute turns off parallel runs,
 * since the console, the current directory and environment variables are shared by all tests.
 */
using IxvoNo.Internal.CommandLine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxvoNo.Cli.Tests;

/// <summary>Runs commands through <see cref="ControllerEntry"/> as Program joins it, capturing the console.</summary>
public static class Cli
{
    static readonly Startup Startup = new();

    public static (int ExitCode, string Output) Run(params string[] args) => Run(CancellationToken.None, args);

    public static (int ExitCode, string Output) Run(CancellationToken ct, params string[] args)
    {
        // A controller type the services can't supply throws instead of returning null.
        ControllerEntry.ResolveControllerFunc = type => Startup.Services.GetService(type)
            ?? throw new InvalidOperationException();
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            // The run is waited on synchronously.
            int exitCode = ControllerEntry.ProcessArgsAndRun(Startup.Services, args, ct)
                .GetAwaiter().GetResult();
            return (exitCode, output.ToString());
        }
        finally
        {
            // The original writer is restored even if the job throws, so later tests still write
            // to the real console.
            Console.SetOut(original);
        }
    }

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string TempDir()
    {
        // A GUID in "N" format, 32 hex digits, gives every call a distinct folder.
        string dir = Path.Combine(Path.GetTempPath(), "ixvono-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
