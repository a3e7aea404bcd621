/*
 * Gives an example text an integer id by deriving from IdEntity and adds its Text through a nested
 * builder that extends the base builder. Build lets the base create the entity, then sets Text;
 * CopyFrom copies Text before handing the base fields to the base.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.ErDict
{
    /// <summary>
    /// Externalized sample - id wrapper
    /// </summary>
    public class ExsIdEntity : IdEntity
    {
        /// <summary>
        /// Helper builder
        /// </summary>
        public class Builder : IdEntity.IdEntityBuilder<ExsIdEntity>
        {
            public override long? Iid { get; set; }
            /// <summary>Example text</summary>
            public string Text { get; set; }

            public override ExsIdEntity Build()
            {
                // Text has a private setter, which this nested builder can still assign.
                var entity = base.Build();
                entity.Text = Text;
                return entity;
            }
            
            public override Entity.Builder<ExsIdEntity> CopyFrom(ExsIdEntity entity)
            {
                Text = entity.Text;
                return base.CopyFrom(entity);
            }
        }

        public override long? Iid { get; protected set; }

        /// <summary>
        /// Text
        /// </summary>
        public string Text { get; private set; }
    }
}
