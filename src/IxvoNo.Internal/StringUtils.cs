using System.Security.Cryptography;
using System.Text;

namespace IxvoNo.Internal;

public static class StringUtils
{
    /// <summary>
    /// A deterministic ObjectId-shaped id (24 lower-case hex digits): the first 12 bytes of the MD5 of
    /// <paramref name="salt"/> followed by <paramref name="text"/>, in UTF-8.
    /// </summary>
    public static string GenMd5ObjectId(string text, string salt) =>
        Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(salt + text)), 0, 12);
}
