/*
 * Prints newly generated ObjectIds to the console, one per line; a count of zero or less prints
 * nothing, and cancellation stops the loop before the next id.
 */
using IxvoNo.Internal.Bson;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli.Controllers;

[Help("Misc utilities")]
public class UtilController
{
    [Action]
    [Help("Generate ObjectIds")]
    public Task GenObjectIds(int count = 1, CancellationToken ct = default)
    {
        for (int i = 0; i < count; i++)
        {
            if (ct.IsCancellationRequested) break;
            ConEx.Ln(MongoId.GenerateNewId().ToString());
        }

        return Task.FromResult(0);
    }
}
