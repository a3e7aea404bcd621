/*
 * Helpers for ordinal case-insensitive string equality and regex replacement, plus an in-place
 * random shuffle of any list.
 */
using System.Text.RegularExpressions;

namespace IxvoNo.Internal.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Two nulls count as equal, while a null and any string do not.
    /// </summary>
    public static bool EqualsNoCase(this string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static string RegexReplace(this string input, string pattern, string replacement,
        RegexOptions options = RegexOptions.None) => Regex.Replace(input, pattern, replacement, options);

    /// <summary>Shuffles the list in place.</summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // Next(i + 1) draws j from 0 to i inclusive, so an item may stay put: with Count 3,
            // i=2 draws from 0–2, then i=1 from 0–1.
            int j = Random.Shared.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
