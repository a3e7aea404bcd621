/*
 * Holds one synset definition row, set only through the nested Builder: Build copies the builder's
 * values onto the entity that base.Build returns, and CopyFrom loads an entity's values back into
 * a builder. OmwDbFileCreator fills Offset, Pos, SubId and LangCode from a parsed item and writes
 * Iid as the Defs table's rowid.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.Omw;

public class OmwSynsetDefEntity : Entity
{
    public override long? Iid { get; protected set; }

    public int Offset { get; private set; }
    public string? Pos { get; private set; }
    public string? Def { get; private set; }
    public int SubId { get; private set; }
    public string? LangCode { get; private set; }

    public class Builder : Builder<OmwSynsetDefEntity>
    {
        public override long? Iid { get; set; }

        public int Offset { get; set; }
        public string? Pos { get; set; }
        public string? Def { get; set; }
        public int SubId { get; set; }
        public string? LangCode { get; set; }

        public override OmwSynsetDefEntity Build()
        {
            var entity = base.Build();
            entity.Offset = this.Offset;
            entity.Pos = this.Pos;
            entity.Def = this.Def;
            entity.SubId = this.SubId;
            entity.LangCode = this.LangCode;
            return entity;
        }

        /// <summary>
        /// The class's own fields are copied first, then base.CopyFrom runs and its result is
        /// returned.
        /// </summary>
        public override Builder<OmwSynsetDefEntity> CopyFrom(OmwSynsetDefEntity entity)
        {
            Offset = entity.Offset;
            Pos = entity.Pos;
            Def = entity.Def;
            SubId = entity.SubId;
            LangCode = entity.LangCode;
            return base.CopyFrom(entity);
        }
    }
}
