/*
 * Storage entity for one WordNet index entry: a lemma with its part of speech, synset count and
 * offsets, tagged sense count and pointer symbols. It has the usual builder for creating and
 * copying instances.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.WordNet;

public class WnDbIndexEntity : Entity
{
    public override long? Iid { get; protected set; }

    public string Lemma { get; set; } = default!;
    public string Pos { get; set; } = default!;
    public int SynsetCnt { get; set; }
    /// <summary>
    /// Offsets are stored as one string rather than a list, so SynsetCnt is a separate count and is
    /// not checked against it.
    /// </summary>
    public string SynsetOffsets { get; set; } = default!;
    public int TagSenseCnt { get; set; }
    public int PtrCnt { get; set; }
    public string PtrSymbols { get; set; } = default!;

    public new class Builder : Entity.Builder<WnDbIndexEntity>
    {
        public override long? Iid { get; set; }
        public string Lemma { get; set; } = default!;
        public string Pos { get; set; } = default!;
        public int SynsetCnt { get; set; }
        public string SynsetOffsets { get; set; } = default!;
        public int TagSenseCnt { get; set; }
        public int PtrCnt { get; set; }
        public string PtrSymbols { get; set; } = default!;

        /// <summary>
        /// The base builder supplies the instance, and the seven index fields are copied onto it.
        /// </summary>
        public override WnDbIndexEntity Build()
        {
            WnDbIndexEntity entity = base.Build();

            entity.Lemma = Lemma;
            entity.Pos = Pos;
            entity.SynsetCnt = SynsetCnt;
            entity.SynsetOffsets = SynsetOffsets;
            entity.TagSenseCnt = TagSenseCnt;
            entity.PtrCnt = PtrCnt;
            entity.PtrSymbols = PtrSymbols;

            return entity;
        }

        /// <summary>
        /// Copies the seven fields into the builder, then passes the entity to the base CopyFrom
        /// and returns its result.
        /// </summary>
        public override Builder<WnDbIndexEntity> CopyFrom(WnDbIndexEntity entity)
        {
            Lemma = entity.Lemma;
            Pos = entity.Pos;
            SynsetCnt = entity.SynsetCnt;
            SynsetOffsets = entity.SynsetOffsets;
            TagSenseCnt = entity.TagSenseCnt;
            PtrCnt = entity.PtrCnt;
            PtrSymbols = entity.PtrSymbols;

            return base.CopyFrom(entity);
        }
    }
}
