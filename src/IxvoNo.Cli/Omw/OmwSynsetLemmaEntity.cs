/*
 * Holds one lemma row with an offset, a part of speech, a lemma string and a language code. These
 * values can only be set through the nested Builder.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.Omw;

public class OmwSynsetLemmaEntity : Entity
{
    public override long? Iid { get; protected set; }
    public int Offset { get; private set; }
    public string Pos { get; private set; }
    public string Lemma { get; private set; }
    public string LangCode { get; private set; }

    public class Builder : Entity.Builder<OmwSynsetLemmaEntity>
    {
        public override long? Iid { get; set; } = null;
        public int Offset { get; set; }
        public string Pos { get; set; }
        public string Lemma { get; set; }
        public string LangCode { get; set; }

        /// <summary>
        /// The base creates the instance and sets its inherited state. Only the four fields
        /// declared here are copied on top.
        /// </summary>
        public override OmwSynsetLemmaEntity Build()
        {
            var result = base.Build();
            result.Offset = Offset;
            result.Pos = Pos;
            result.Lemma = Lemma;
            result.LangCode = LangCode;
            return result;
        }

        /// <summary>
        /// Copies the four fields first, then hands the inherited state to base.CopyFrom and
        /// returns what it returns.
        /// </summary>
        public override Entity.Builder<OmwSynsetLemmaEntity> CopyFrom(OmwSynsetLemmaEntity entity)
        {
            Offset = entity.Offset;
            Pos = entity.Pos;
            Lemma = entity.Lemma;
            LangCode = entity.LangCode;
            return base.CopyFrom(entity);
        }
    }
}
