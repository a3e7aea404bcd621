using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.Bing;

/// <summary>
/// A Bing examples entry.
/// </summary>
public class BingExsEntity: IdEntity {
    /// <summary>
    /// Gets or sets the iid.
    /// </summary>
    /// <value>
    /// The iid.
    /// </value>
    public override long? Iid { get; protected set; }

    /// <summary>
    /// Text is the lookup key in BingExsDs, where a unique index allows only one row per value.
    /// </summary>
    public string? Text { get; private set; }

    public string? Trans { get; private set; }

    public string? Trans1 { get; private set; }

    public string? Src { get; private set; }

    /// <summary>
    /// Id is inherited from the base builder and is not copied here. Any new field must be set in
    /// both Build and CopyFrom.
    /// </summary>
    public class Builder: IdEntity.IdEntityBuilder<BingExsEntity> {
        /// <summary>
        /// Gets or sets the iid.
        /// </summary>
        /// <value>
        /// The iid.
        /// </value>
        public override long? Iid { get; set; }

        public string? Text { get; set; }

        public string? Trans { get; set; }

        public string? Trans1 { get; set; }

        public string? Src { get; set; }

        /// <inheritdoc/>
        public override BingExsEntity Build() {
            BingExsEntity entity = base.Build();
            entity.Text = Text;
            entity.Trans = Trans;
            entity.Trans1 = Trans1;
            entity.Src = Src;
            return entity;
        }

        /// <inheritdoc/>
        public override Entity.Builder<BingExsEntity> CopyFrom(BingExsEntity entity) {
            Text = entity.Text;
            Trans = entity.Trans;
            Trans1 = entity.Trans1;
            Src = entity.Src;
            return base.CopyFrom(entity);
        }
    }
}
