/*
 * EbooklistCreator fills Iid, title, languages and the names for each role.
 * Ebooklist.ApplyTemplates sets an empty Id, CoverUrl and Url from the list templates. Null
 * members are left out of the JSON that EbooklistCreator writes.
 */
namespace IxvoNo.Cli.Gutenberg
{
    /// <summary>
    /// Target format for making JSON file for Ebooklist.
    /// </summary>
    public class EbooklistItem
    {
        public int Iid { get; set; }

        public string? Id { get; set; }

        public string Title { get; set; }

        public Dictionary<string, string> TitleTrs { get; set; }

        public List<string> Languages { get; set; }

        public List<string> Authors { get; set; }

        public Dictionary<string, List<string>> AuthorsTrs { get; set; }

        public List<string> Translators { get; set; }

        public List<string> Editors { get; set; }

        public string Description { get; set; }

        public Dictionary<string, string> DescriptionTrs { get; set; }

        public string? CoverUrl { get; set; }

        public string? Url { get; set; }
    }
}
