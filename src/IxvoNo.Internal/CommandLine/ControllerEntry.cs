/*
 * Dispatches a command line to a controller action found by reflection in the executing assembly.
 * ProcessArgsAndRun matches the first argument to a controller and the second to an action,
 * case-insensitively, printing help on "help", on no arguments, on an unknown name or on a missing
 * action. BindArgs turns the remaining arguments into parameter values through Convert. A bad
 * value surfaces as an ArgumentException, which is printed with the action's usage and exit code
 * 1.
 */
using System.Reflection;

namespace IxvoNo.Internal.CommandLine;

/// <summary>
/// Runs <c>&lt;Controller&gt; &lt;Action&gt; [--param value]...</c>: the controller is a class named
/// <c>…Controller</c> with a <see cref="HelpAttribute"/>, the action one of its <see cref="ActionAttribute"/> methods.
/// </summary>
public static class ControllerEntry
{
    /// <summary>
    /// Makes the instance for non-static actions. The default needs a public parameterless
    /// constructor; set this before running to resolve controllers from a container instead.
    /// </summary>
    public static Func<Type, object> ResolveControllerFunc { get; set; } = Activator.CreateInstance!;

    /// <summary>
    /// When the provider can answer IServiceProviderIsService, only controller types registered
    /// with it are listed. Otherwise every matching type is listed.
    /// </summary>
    static IEnumerable<Type> Controllers(IServiceProvider services) =>
        Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.Name.EndsWith("Controller") && t.GetCustomAttribute<HelpAttribute>() is not null)
            .Where(t => services.GetService(typeof(IServiceProviderIsService)) is not IServiceProviderIsService s
                || s.IsService(t))
            .OrderBy(t => t.Name);

    /// <summary>
    /// Strips the suffix, so "BookController" is shown and matched as "Book".
    /// </summary>
    static string NameOf(Type controller) => controller.Name[..^"Controller".Length];

    static IEnumerable<MethodInfo> Actions(Type controller) =>
        controller.GetMethods().Where(m => m.GetCustomAttribute<ActionAttribute>() is not null);

    /// <summary>Runs the command in <paramref name="args"/>; returns the exit code.</summary>
    public static async Task<int> ProcessArgsAndRun(IServiceProvider services, string[] args, CancellationToken ct)
    {
        if (args.Length == 0 || args[0].Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            PrintControllers(services);
            return 0;
        }

        var controller = Controllers(services)
            .FirstOrDefault(t => NameOf(t).Equals(args[0], StringComparison.OrdinalIgnoreCase));
        if (controller is null)
        {
            ConEx.Error($"Unknown controller '{args[0]}'.");
            PrintControllers(services);
            return 1;
        }

        if (args.Length == 1)
        {
            PrintActions(controller);
            return 0;
        }

        var action = Actions(controller).FirstOrDefault(m => m.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
        if (action is null)
        {
            ConEx.Error($"Unknown action '{args[1]}' of {NameOf(controller)}.");
            PrintActions(controller);
            return 1;
        }

        object?[] values;
        try
        {
            // With exactly two arguments, args[2..] is empty, so only defaults and the token can
            // fill parameters.
            values = BindArgs(action, args[2..], ct);
        }
        catch (ArgumentException e)
        {
            ConEx.Error(e.Message);
            PrintAction(controller, action);
            return 1;
        }

        // Static actions are invoked without an instance.
        object? result = action.Invoke(action.IsStatic ? null : ResolveControllerFunc(controller), values);
        // A returned Task is awaited so its exceptions reach the caller. Any result value it
        // carries is not read, so a completed action always exits with 0.
        if (result is Task task)
        {
            await task;
        }

        return 0;
    }

    /// <summary>
    /// Named values (<c>--name value</c>, or <c>--flag</c> alone for a bool) and positional values in declared
    /// order; omitted parameters take their defaults and the <see cref="CancellationToken"/> is injected.
    /// </summary>
    static object?[] BindArgs(MethodInfo action, string[] args, CancellationToken ct)
    {
        var parameters = action.GetParameters();
        var given = new Dictionary<ParameterInfo, string?>();
        var positional = new Queue<string>();

        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--"))
            {
                positional.Enqueue(args[i]);
                continue;
            }

            string name = args[i][2..];
            var p = parameters.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown parameter '--{name}'.");
            bool isBool = (Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType) == typeof(bool);
            // A bool flag takes the next argument only if it parses as a bool. For example,
            // "--verbose file.txt" sets verbose to true and leaves "file.txt" as a positional
            // value.
            bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--")
                && (!isBool || bool.TryParse(args[i + 1], out _));
            // A repeated name keeps its last value.
            given[p] = hasValue ? args[++i] : isBool ? "true" : throw new ArgumentException($"'--{name}' needs a value.");
        }

        var values = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            // The token is always injected. A "--name" matching the token parameter is accepted
            // but its text is ignored.
            if (p.ParameterType == typeof(CancellationToken))
            {
                values[i] = ct;
            }
            else if (given.TryGetValue(p, out var text) || positional.TryDequeue(out text))
            {
                values[i] = Convert(text, p);
            }
            else if (p.HasDefaultValue)
            {
                values[i] = p.DefaultValue;
            }
            else
            {
                throw new ArgumentException($"Missing required parameter '--{p.Name}'.");
            }
        }

        // Positional values left after every parameter is filled are an error, not silently
        // dropped.
        if (positional.Count > 0)
        {
            throw new ArgumentException($"Too many values: '{string.Join(" ", positional)}'.");
        }

        return values;
    }

    static object? Convert(string? text, ParameterInfo p)
    {
        var type = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
        try
        {
            // Enum names match case-insensitively. Other types parse with the invariant culture,
            // so "1.5" is read the same on every machine.
            return type.IsEnum ? Enum.Parse(type, text!, true)
                : System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
        {
            // Parse failures are turned into one message naming the value, the type and the
            // parameter for the usage printout.
            throw new ArgumentException($"'{text}' is not a valid {type.Name} for '--{p.Name}'.");
        }
    }

    static string? HelpOf(ICustomAttributeProvider member) =>
        member.GetCustomAttributes(typeof(HelpAttribute), false).OfType<HelpAttribute>().FirstOrDefault()?.Text;

    static void PrintControllers(IServiceProvider services)
    {
        ConEx.EmInfo("Usage: <Controller> <Action> [--<param> <value>]...");
        foreach (var controller in Controllers(services))
        {
            // Pads names to 12 columns so the help texts line up.
            ConEx.Info($"  {NameOf(controller),-12} {HelpOf(controller)}");
        }
    }

    static void PrintActions(Type controller)
    {
        ConEx.EmInfo($"{NameOf(controller)}: {HelpOf(controller)}");
        foreach (var action in Actions(controller))
        {
            PrintAction(controller, action);
        }
    }

    static void PrintAction(Type controller, MethodInfo action)
    {
        ConEx.Info($"  {NameOf(controller)} {action.Name}  {HelpOf(action)}");
        foreach (var p in action.GetParameters().Where(p => p.ParameterType != typeof(CancellationToken)))
        {
            // DefaultValueAttribute text wins over the declared default. A declared null default
            // prints "null", and no default marks the parameter required.
            string? defaultText = p.GetCustomAttribute<DefaultValueAttribute>()?.Description
                ?? (p.HasDefaultValue ? p.DefaultValue?.ToString() ?? "null" : null);
            string type = (Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType).Name;
            ConEx.Info($"      --{p.Name} <{type}>{(defaultText is null ? " (required)" : $" = {defaultText}")}  {HelpOf(p)}");
        }
    }
}
