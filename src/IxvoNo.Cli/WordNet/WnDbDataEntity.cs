/*
 * Storage entity for one WordNet synset record: the offset, lexicographer file number, synset
 * type, its words and pointers stored as strings with separate counts, optional frames, and the
 * gloss. The nested builder assembles an entity from its own settable properties and can be
 * refilled from an existing one.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.WordNet;

public class WnDbDataEntity : Entity
{
    public override long? Iid { get; protected set; }

    public int SynsetOffset { get; set; }
    public int LexFileNum { get; set; }
    public string SynsetType { get; set; } = default!;
    /// <summary>
    /// Nothing here checks that WordCnt matches Words or that PtrCnt matches Ptrs; both values are
    /// copied as given.
    /// </summary>
    public int WordCnt { get; set; }
    public string Words { get; set; } = default!;
    public int PtrCnt { get; set; }
    public string Ptrs { get; set; } = default!;
    /// <summary>
    /// This is the only nullable text field, and a null passes unchanged through Build and
    /// CopyFrom.
    /// </summary>
    public string? Frames { get; set; }
    public string Gloss { get; set; } = default!;

    public new class Builder : Entity.Builder<WnDbDataEntity>
    {
        public override long? Iid { get; set; }
        public int SynsetOffset { get; set; }
        public int LexFileNum { get; set; }
        public string SynsetType { get; set; } = default!;
        public int WordCnt { get; set; }
        public string Words { get; set; } = default!;
        public int PtrCnt { get; set; }
        public string Ptrs { get; set; } = default!;
        public string? Frames { get; set; }
        public string Gloss { get; set; } = default!;

        public override WnDbDataEntity Build()
        {
            // The base builder creates the instance, and each of the nine data fields is then
            // copied over.
            WnDbDataEntity entity = base.Build();

            entity.SynsetOffset = SynsetOffset;
            entity.LexFileNum = LexFileNum;
            entity.SynsetType = SynsetType;
            entity.WordCnt = WordCnt;
            entity.Words = Words;
            entity.PtrCnt = PtrCnt;
            entity.Ptrs = Ptrs;
            entity.Frames = Frames;
            entity.Gloss = Gloss;

            return entity;
        }

        public override Builder<WnDbDataEntity> CopyFrom(WnDbDataEntity entity)
        {
            SynsetOffset = entity.SynsetOffset;
            LexFileNum = entity.LexFileNum;
            SynsetType = entity.SynsetType;
            WordCnt = entity.WordCnt;
            Words = entity.Words;
            PtrCnt = entity.PtrCnt;
            Ptrs = entity.Ptrs;
            Frames = entity.Frames;
            Gloss = entity.Gloss;

            return base.CopyFrom(entity);
        }
    }
}
