/*
 * Holds one author record: a numeric id, a name, alias and web-page lists, and birth and death
 * dates kept as plain strings.
 */
namespace IxvoNo.Cli.Gutenberg
{
    public class AuthorEntity
    {
        public AuthorEntity()
        {
        }

        public int Iid { get; set; }
        public string Name { get; set; }
        public IReadOnlyList<string> Aliases { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public IReadOnlyList<string> WebPages { get; set; }
    }
}
