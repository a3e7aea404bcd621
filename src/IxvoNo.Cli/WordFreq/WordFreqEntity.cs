/*
 * Holds one word-frequency record: the word in Lw, an overall Ratio and five further ratios, with
 * Iid used as the rowid by WordFreqDs. Values are set only through the nested Builder: Build
 * copies the builder's properties onto the entity that base.Build returns, and CopyFrom loads an
 * entity back into a builder so a changed copy can be built. WordFreqDs.ReadEntity fills a builder
 * from query columns, and CreateOrUpdateAll reads these properties into its insert parameters.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.WordFreq;

public class WordFreqEntity : Entity
{
    public override long? Iid { get; protected set; }

    public string? Lw { get; private set; }
    public double Ratio { get; private set; }
    public double CocaRatio { get; private set; }
    public double CohaRatio { get; private set; }
    public double NowRatio { get; private set; }
    public double GlowbeRatio { get; private set; }
    public double WikiRatio { get; private set; }

    public class Builder : Builder<WordFreqEntity>
    {
        public override long? Iid { get; set; }

        public string? Lw { get; set; }
        public double Ratio { get; set; }
        public double CocaRatio { get; set; }
        public double CohaRatio { get; set; }
        public double NowRatio { get; set; }
        public double GlowbeRatio { get; set; }
        public double WikiRatio { get; set; }

        public override WordFreqEntity Build()
        {
            var entity = base.Build();
            entity.Lw = this.Lw;
            entity.Ratio = this.Ratio;
            entity.CocaRatio = this.CocaRatio;
            entity.CohaRatio = this.CohaRatio;
            entity.NowRatio = this.NowRatio;
            entity.GlowbeRatio = this.GlowbeRatio;
            entity.WikiRatio = this.WikiRatio;
            return entity;
        }

        /// <summary>
        /// The class's own properties are copied first, then base.CopyFrom runs and its result is
        /// returned.
        /// </summary>
        public override Builder<WordFreqEntity> CopyFrom(WordFreqEntity entity)
        {
            Lw = entity.Lw;
            Ratio = entity.Ratio;
            CocaRatio = entity.CocaRatio;
            CohaRatio = entity.CohaRatio;
            NowRatio = entity.NowRatio;
            GlowbeRatio = entity.GlowbeRatio;
            WikiRatio = entity.WikiRatio;
            return base.CopyFrom(entity);
        }
    }
}
