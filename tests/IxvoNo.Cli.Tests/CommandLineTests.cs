/*
 * Tests the command-line parsing through the Util GenObjectIds action: output format,
 * case-insensitive names, positional values and defaults, usage text with exit code 1 on bad
 * input, and the help listings.
 */
using System.Text.RegularExpressions;

namespace IxvoNo.Cli.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Splits the output into trimmed, non-empty lines, one id each.
    /// </summary>
    static string[] ObjectIds(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [Fact]
    public void GenObjectIds_prints_distinct_ids_one_a_line()
    {
        var (exitCode, output) = Cli.Run("Util", "GenObjectIds", "--count", "3");

        Assert.Equal(0, exitCode);
        var ids = ObjectIds(output);
        Assert.Equal(3, ids.Distinct().Count());
        // Each id is 24 lowercase hex digits.
        Assert.All(ids, id => Assert.Matches(new Regex("^[0-9a-f]{24}$"), id));
    }

    [Fact]
    public void Names_are_case_insensitive_values_positional_and_defaults_apply()
    {
        // Lowercase names still match, and a bare "2" binds to count by position. Without a count,
        // the default of 1 gives one id.
        Assert.Equal(2, ObjectIds(Cli.Run("util", "genobjectids", "2").Output).Length);
        Assert.Equal(2, ObjectIds(Cli.Run("Util", "GenObjectIds", "--COUNT", "2").Output).Length);
        Assert.Single(ObjectIds(Cli.Run("Util", "GenObjectIds").Output));
    }

    /// <summary>
    /// The cases are: an unknown controller, an unknown action, a non-integer value, an unknown
    /// option, and an import given --inputs alone.
    /// </summary>
    [Theory]
    [InlineData("Nope")]
    [InlineData("Util", "Nope")]
    [InlineData("Util", "GenObjectIds", "--count", "x")]
    [InlineData("Util", "GenObjectIds", "--size", "2")]
    [InlineData("Corpus", "ImportWikiSourcesTable", "--inputs", "in.txt")]
    public void A_bad_command_line_prints_usage_and_exits_1(params string[] args)
    {
        var (exitCode, output) = Cli.Run(args);

        Assert.Equal(1, exitCode);
        // Usage text names the controller given, in any case.
        Assert.Contains(args[0], output, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void Help_lists_controllers_and_a_controller_its_actions_with_defaults()
    {
        // No arguments and "help" print the same controller list.
        Assert.Contains("Misc utilities", Cli.Run().Output);
        Assert.Contains("Misc utilities", Cli.Run("help").Output);
        var (exitCode, output) = Cli.Run("Util");
        Assert.Equal(0, exitCode);
        Assert.Contains("GenObjectIds", output);
        Assert.Contains("--count <Int32> = 1", output);
    }
}
