/*
 * Extension that joins any sequence's items with a separator.
 */
namespace IxvoNo.Internal.CommandLine;

public static class Enumerables
{
    public static string Join<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);
}
