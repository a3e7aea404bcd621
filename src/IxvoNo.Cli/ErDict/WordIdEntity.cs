/*
 * Holds a word-id entity whose text fields are stored lowercased and which is created through its
 * nested Builder. Build takes the instance from the base builder, then sets each string field
 * lowercased (nulls stay null) along with FreqRatio. CopyFrom loads an existing entity's fields
 * into the builder and then lets the base copy its own state. Together they let an entity be
 * copied, edited and rebuilt.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.ErDict;

public class WordIdEntity : Entity
{
    public override long? Iid { get; protected set; }
    public string? Obid { get; private set; }
    public string? Lw { get; private set; }
    public string? RefId { get; private set; }
    public string? RefLw { get; private set; }
    public double FreqRatio { get; private set; }

    /// <summary>
    /// An entity counts as empty only if Obid is also blank, besides the base check.
    /// </summary>
    public override bool IsEmpty => base.IsEmpty && string.IsNullOrWhiteSpace(Obid);
    public new static WordIdEntity Empty { get; } = new ();

    public WordIdEntity() : base() { }

    public class Builder : Entity.Builder<WordIdEntity>
    {
        public override long? Iid { get; set; }
        public string? Obid { get; set; }
        public string? RefId { get; set; }
        public string? RefLw { get; set; }
        public string? Lw { get; set; }
        public double FreqRatio { get; set; }

        public override WordIdEntity Build ()
        {
            var entity = base.Build();
            entity.Obid = Obid?.ToLowerInvariant();
            entity.RefId = RefId?.ToLowerInvariant();
            entity.RefLw = RefLw?.ToLowerInvariant();
            entity.Lw = Lw?.ToLowerInvariant();
            entity.FreqRatio = FreqRatio;
            return entity;
        }

        public override Entity.Builder<WordIdEntity> CopyFrom (WordIdEntity entity)
        {
            Obid = entity.Obid;
            RefId = entity.RefId;
            RefLw = entity.RefLw;
            Lw = entity.Lw;
            FreqRatio = entity.FreqRatio;
            return base.CopyFrom(entity);
        }
    }
}
