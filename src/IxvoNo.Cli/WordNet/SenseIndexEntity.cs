/*
 * Storage entity with the same sense-index fields as SenseIdxItem, plus a nested builder that
 * creates instances and copies values between builder and entity.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.WordNet;

public class SenseIndexEntity : Entity
{
    public override long? Iid { get; protected set; }

    public string SenseKey { get; set; } = default!;
    public int SynsetOffset { get; set; }
    public int SenseNumber { get; set; }
    public int TagCnt { get; set; }

    public new class Builder : Entity.Builder<SenseIndexEntity>
    {
        public override long? Iid { get; set; }
        public string SenseKey { get; set; } = default!;
        public int SynsetOffset { get; set; }
        public int SenseNumber { get; set; }
        public int TagCnt { get; set; }

        public override SenseIndexEntity Build()
        {
            // The base builder produces the instance, and this override then copies the four sense
            // fields onto it.
            SenseIndexEntity entity = base.Build();

            entity.SenseKey = SenseKey;
            entity.SynsetOffset = SynsetOffset;
            entity.SenseNumber = SenseNumber;
            entity.TagCnt = TagCnt;

            return entity;
        }

        public override Builder<SenseIndexEntity> CopyFrom(SenseIndexEntity entity)
        {
            // Fills the builder from an existing entity, then hands off to the base CopyFrom and
            // returns its result.
            SenseKey = entity.SenseKey;
            SynsetOffset = entity.SynsetOffset;
            SenseNumber = entity.SenseNumber;
            TagCnt = entity.TagCnt;

            return base.CopyFrom(entity);
        }
    }
}
