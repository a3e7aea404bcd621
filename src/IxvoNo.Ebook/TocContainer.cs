namespace IxvoNo.Ebook;

/// <summary>An entry of an ebook's table of contents.</summary>
public interface ITocItem
{
    string Title { get; }

    /// <summary>The path of the entry's document inside the ebook; null for a heading with no link.</summary>
    string? DocumentPath { get; }
}

/// <summary>One level of an ebook's table of contents.</summary>
public class TocContainer
{
    public TocContainer(IReadOnlyList<ITocItem> tocItems)
    {
        TocItems = tocItems;
    }

    public IReadOnlyList<ITocItem> TocItems { get; }
}

/// <summary>A table of contents entry; its <see cref="TocContainer.TocItems"/> are its sub-entries.</summary>
public class TocItem : TocContainer, ITocItem
{
    public TocItem(string title, string? documentPath, IReadOnlyList<ITocItem> tocItems) : base(tocItems)
    {
        Title = title;
        DocumentPath = documentPath;
    }

    public string Title { get; }

    public string? DocumentPath { get; }
}
