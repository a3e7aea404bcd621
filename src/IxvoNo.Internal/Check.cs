namespace IxvoNo.Internal;

public static class Check
{
    /// <summary>Returns <paramref name="value"/>; throws when it is null or empty.</summary>
    public static string NotEmpty(this string? value, string? paramName = null) =>
        string.IsNullOrEmpty(value) ? throw new ArgumentException("Value must not be empty.", paramName) : value;
}
