namespace IxvoNo.Internal.CommandLine;

/// <summary>Marks a controller method as a command.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ActionAttribute : Attribute;

/// <summary>Help text of a controller, an action or a parameter.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Parameter)]
public sealed class HelpAttribute(string text) : Attribute
{
    public string Text { get; } = text;
}

/// <summary>The default value of a parameter as help shows it.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class DefaultValueAttribute(string description) : Attribute
{
    public string Description { get; } = description;
}
