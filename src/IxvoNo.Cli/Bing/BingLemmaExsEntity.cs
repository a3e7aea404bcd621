using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.Bing;

/// <summary>
/// A Bing dictionary lemma examples entry.
/// </summary>
public class BingLemmaExsEntity: Entity {
    /// <summary>
    /// Gets or sets the iid.
    /// </summary>
    /// <value>
    /// The iid.
    /// </value>
    public override long? Iid { get; protected set; }

    public string? Lemma { get; private set; }

    /// <summary>
    /// ExsId and Ordinal are non-nullable, so a builder that never sets them yields 0 rather than
    /// null.
    /// </summary>
    public int ExsId { get; private set; }

    public int Ordinal { get; private set; }

    /// <summary>
    /// A field added here must be copied in both Build and CopyFrom, or it is lost on rebuild.
    /// </summary>
    public class Builder: Entity.Builder<BingLemmaExsEntity> {
        /// <summary>
        /// Gets or sets the iid.
        /// </summary>
        /// <value>
        /// The iid.
        /// </value>
        public override long? Iid { get; set; }


        public string? Lemma { get; set; }


        public int ExsId { get; set; }


        public int Ordinal { get; set; }

        /// <inheritdoc/>
        public override BingLemmaExsEntity Build() {
            BingLemmaExsEntity entity = base.Build();
            entity.Lemma = Lemma;
            entity.ExsId = ExsId;
            entity.Ordinal = Ordinal;
            return entity;
        }

        /// <inheritdoc/>
        public override Entity.Builder<BingLemmaExsEntity> CopyFrom(BingLemmaExsEntity entity) {
            Lemma = entity.Lemma;
            ExsId = entity.ExsId;
            Ordinal = entity.Ordinal;
            return base.CopyFrom(entity);
        }
    }
}
