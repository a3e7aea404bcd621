/*
 * Pairs a publisher name with an integer id.
 */
namespace IxvoNo.Cli.Gutenberg;

public class PublisherEntity
{
    public int Iid { get; set; }
    public string? Name { get; set; }
}
