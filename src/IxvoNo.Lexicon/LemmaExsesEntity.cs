/*
 * Built and copied only through the nested Builder, which sets Lemma and ExsIds after the base
 * builder creates the entity.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Lexicon;

/// <summary>A lemma and the Iids of its example sentences (<see cref="ExsEntity"/>), in order.</summary>
public class LemmaExsesEntity : Entity
{
    public override long? Iid { get; protected set; }
    public string? Lemma { get; private set; }
    public List<int> ExsIds { get; private set; } = [];

    public class Builder : Builder<LemmaExsesEntity>
    {
        public override long? Iid { get; set; }
        public string? Lemma { get; set; }
        public List<int> ExsIds { get; set; } = [];

        public override LemmaExsesEntity Build()
        {
            var entity = base.Build();
            entity.Lemma = Lemma;
            // The list is assigned, not copied, so the builder and the built entity share it.
            // Adding to the builder's ExsIds after Build also changes the entity, and CopyFrom
            // shares the list back the same way.
            entity.ExsIds = ExsIds;
            return entity;
        }

        public override Builder<LemmaExsesEntity> CopyFrom(LemmaExsesEntity entity)
        {
            Lemma = entity.Lemma;
            ExsIds = entity.ExsIds;
            return base.CopyFrom(entity);
        }
    }
}
