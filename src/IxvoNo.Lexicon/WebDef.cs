namespace IxvoNo.Lexicon;

/// <summary>A definition gathered from the web.</summary>
public class WebDef
{
    public string? Def { get; set; }
}

/// <summary>A link to the source of an example: the site's label and its address.</summary>
public class Href
{
    public string Title { get; set; } = "";

    public string? Url { get; set; }
}
