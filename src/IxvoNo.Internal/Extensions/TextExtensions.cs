using System.Net;
using System.Text.RegularExpressions;

namespace IxvoNo.Internal.Extensions;

public static class TextExtensions
{
    /// <summary>The parts of <paramref name="s"/> between the separators, trimmed, empty ones left out.</summary>
    public static List<string> SplitAndTrim(this string s, params char[] separators) =>
        s.Split(separators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// <paramref name="html"/> without its tags, trimmed; with <paramref name="decodeEntities"/> its character
    /// references (<c>&amp;amp;</c>, <c>&amp;#39;</c>, ...) turned into the characters.
    /// </summary>
    public static string StripHtml(this string html, bool decodeEntities)
    {
        var text = Regex.Replace(html, "<[^>]*>", "");
        return (decodeEntities ? WebUtility.HtmlDecode(text) : text).Trim();
    }
}
