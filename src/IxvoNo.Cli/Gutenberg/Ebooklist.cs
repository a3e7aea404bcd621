/*
 * Describes one ebook list written to JSON: list metadata, its items and URL templates.
 * ApplyTemplates fills any empty item Id, CoverUrl and Url by substituting {iid}, {id} and
 * {baseUrl}.
 */
namespace IxvoNo.Cli.Gutenberg
{
    public class Ebooklist
    {
        public int Iid { get; set; }

        public string Id { get; set; }

        public string Title { get; set; } = string.Empty;

        public Dictionary<string, string> TitleTrs { get; set; } = new();

        public string Provider { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public Dictionary<string, string> DescriptionTrs { get; set; } = new();

        public List<string> BaseUrls { get; set; } = new();

        public List<EbooklistItem> Items { get; set; } = new();

        public string? IdTmpl { get; set; }

        public string? CoverUrlTmpl { get; set; }

        public string? UrlTmpl { get; set; }

        public void ApplyTemplates()
        {
            foreach (var item in Items)
            {
                // Id is filled first so that {id} in the cover and URL templates sees it. With
                // IdTmpl "pg{iid}", item Iid 12 gets Id pg12, and the cover becomes the base URL
                // followed by /12/pg12.cover.medium.jpg.
                if (string.IsNullOrEmpty(item.Id))
                    item.Id = FillTemplate(IdTmpl, item);

                if (string.IsNullOrEmpty(item.CoverUrl))
                    item.CoverUrl = FillTemplate(CoverUrlTmpl, item);

                if (string.IsNullOrEmpty(item.Url))
                    item.Url = FillTemplate(UrlTmpl, item);
            }
        }

        private string FillTemplate(string? template, EbooklistItem item)
        {
            // A missing template gives an empty string, and {baseUrl} uses only the first base
            // URL, or nothing when the list is empty.
            if (string.IsNullOrEmpty(template))
                return string.Empty;

            return template
                .Replace("{iid}", $"{item.Iid}")
                .Replace("{id}", item.Id)
                .Replace("{baseUrl}", BaseUrls.FirstOrDefault() ?? "");
        }
    }
}
