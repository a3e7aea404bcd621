/*
 * Builds the services, sets UTF-8 console output, then launches the command dispatcher with the
 * arguments.
 */
using System.Text;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli;

public class Program
{
    public static void Main(string[] args)
    {
        var startup = new Startup();
        Console.OutputEncoding = Encoding.UTF8;

        // This is set before Launch, and a controller type that is not registered throws instead
        // of returning null.
        ControllerEntry.ResolveControllerFunc = type => startup.Services.GetService(type)
            ?? throw new InvalidOperationException();

        AsyncCommandLauncher.Launch(
            args,
            (a, c) => ControllerEntry.ProcessArgsAndRun(startup.Services, a, c)
        );
    }
}
