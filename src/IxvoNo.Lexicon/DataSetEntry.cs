namespace IxvoNo.Lexicon;

/// <summary>One entry of a data set: its key, its contents, and the keys of the entries it links to.</summary>
public interface IDataSetEntry<TKey, TValue>
{
    TKey Key { get; }
    IReadOnlyList<TValue>? Contents { get; }
    IReadOnlyList<TKey>? Links { get; }

    /// <summary>Appends the contents of <paramref name="other"/>, and those of its links not linked yet.</summary>
    void MergeWith(IDataSetEntry<TKey, TValue> other);
}

public class DataSetEntry<TKey, TValue> : IDataSetEntry<TKey, TValue>
{
    readonly List<TValue> _contents = new();
    readonly List<TKey> _links = new();

    public TKey Key { get; set; }
    public IReadOnlyList<TValue>? Contents => _contents;
    public IReadOnlyList<TKey>? Links => _links;

    public void AddContent(TValue content) => _contents.Add(content);

    public void AddContents(IEnumerable<TValue> contents) => _contents.AddRange(contents);

    public void AddLink(TKey key)
    {
        if (!_links.Contains(key)) _links.Add(key);
    }

    public void AddLinks(IEnumerable<TKey>? keys)
    {
        foreach (var key in keys ?? []) AddLink(key);
    }

    public void MergeWith(IDataSetEntry<TKey, TValue> other)
    {
        AddContents(other.Contents ?? []);
        AddLinks(other.Links);
    }
}

public class StringDataSetEntry : DataSetEntry<string, string>
{
}
