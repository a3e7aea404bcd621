using IxvoNo.Internal;

namespace IxvoNo.Lexicon;

public static class KbiidGenerator
{
    /// <summary>
    /// The id of the knowledge base of a language (tags compared case-insensitively); ids of its items are
    /// salted with it, so the same text in two languages gets two ids.
    /// </summary>
    public static string GenKbiid(string langTag) => StringUtils.GenMd5ObjectId(langTag.ToLowerInvariant(), string.Empty);
}
