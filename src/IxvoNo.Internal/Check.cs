namespace IxvoNo.Internal;

public static class Check
{
    /// <summary>Returns <paramref name="value"/>; throws when it is null or empty.</summary>
    public static string NotEmpty(this string? value, string? paramName = null) =>
        string.IsNullOrEmpty(value) ? throw new ArgumentException("Value must not be empty.", paramName) : value;

    /// <summary>Returns <paramref name="value"/>; throws when it is null or holds a null.</summary>
    public static IReadOnlyList<T> HasNoNulls<T>(IReadOnlyList<T>? value, string? paramName = null) =>
        value is null || value.Any(x => x is null)
            ? throw new ArgumentException("Value must not be or hold null.", paramName)
            : value;
}
