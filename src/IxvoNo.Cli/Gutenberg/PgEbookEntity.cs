/*
 * Holds one ebook's metadata as settable properties, filled by the RDF parser or by the ebook
 * table reader. Missing data is null rather than an empty list, except Downloads, which defaults
 * to 0.
 */
namespace IxvoNo.Cli.Gutenberg;

/// <summary>
/// Entity used for gutenberg ebook rdf files.
/// </summary>
public class PgEbookEntity
{
    public int Iid { get; set; }
    public string? Title { get; set; }
    public IReadOnlyList<string>? AltTitles { get; set; }
    public IReadOnlyList<AuthorEntity>? Authors { get; set; }
    public IReadOnlyList<AuthorEntity>? IntroAuthors { get; set; }
    public IReadOnlyList<AuthorEntity>? Translators { get; set; }
    public IReadOnlyList<AuthorEntity>? Editors { get; set; }
    public string? Publisher { get; set; }
    /// <summary>
    /// Derived rather than stored: the first language, or null when Languages is null or empty.
    /// </summary>
    public string? Language => Languages?.Count > 0 ? Languages[0] : null;
    public IReadOnlyList<string>? Languages { get; set; }
    public string? TableOfContents { get; set; }
    public string? LoCNo { get; set; }
    public List<(string Name, string MemberOf)>? Subjects { get; set; }
    public List<string>? Bookshelves { get; set; }
    public string? Category { get; set; }
    public string? ReleaseDate { get; set; }
    public int Downloads { get; set; }
    public string? Copyright { get; set; }
    public List<string>? Notes { get; set; }
}
