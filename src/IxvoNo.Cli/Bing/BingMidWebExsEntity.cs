/*
 * Holds one word's scraped examples with private setters, so instances come from the nested
 * Builder, whose Build fills an entity created by the base builder and whose CopyFrom loads an
 * entity's values back for editing.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.Bing;

public class BingMidWebExsEntity : Entity
{
    public class Builder : Entity.Builder<BingMidWebExsEntity>
    {
        public override long? Iid { get; set; }
        public string? Word { set; get; }
        public int Page { set; get; }
        public List<HrefIdWordsExample> Examples { set; get; } = new();

        public override BingMidWebExsEntity Build()
        {
            var entity = base.Build();
            entity.Word = Word;
            entity.Page = Page;
            // The entity receives the builder's own list, so later changes to either are seen by
            // both.
            entity.Examples = Examples;
            return entity;
        }

        public override Builder<BingMidWebExsEntity> CopyFrom(BingMidWebExsEntity entity)
        {
            Word = entity.Word;
            Page = entity.Page;
            Examples = entity.Examples;
            // Word, Page and Examples are copied here, and the base CopyFrom is left to handle the
            // rest.
            return base.CopyFrom(entity);
        }
    }

    public override long? Iid { get; protected set; }
    public string? Word { get; private set; }
    public int Page { get; private set; }
    public List<HrefIdWordsExample> Examples { get; private set; } = new();

    public BingMidWebExsEntity()
    {
    }
}
