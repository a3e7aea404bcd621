/*
 * Pairs a bookshelf's Iid and title with the number of ebooks on it.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.Gutenberg
{
    public class BookshelfEntity : IidTitleEntity
    {
        public BookshelfEntity(int iid, string title) : base(iid, title) { }
        public int ItemCount { get; set; }
    }
}
