namespace IxvoNo.Lexicon.Parser;

/// <summary>Parses a lexicon source into data sets of entries, described by <see cref="HeaderBuilder"/>.</summary>
public interface ISimpleLexiconSourceParser
{
    LexiconHeader.Builder? HeaderBuilder { get; }
    IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>> EntriesTable { get; }

    Task ParseAsync(CancellationToken ct);
}

public abstract class LexiconSourceParser
{
    public LexiconHeader.Builder? HeaderBuilder { get; set; }
    public ILogger? Log { get; set; }

    public abstract Task ParseAsync(CancellationToken ct);
}

public class LexiconSourceParserException(string message) : Exception(message);
