/*
 * An example-sentence record (id, text, translation, source) that is filled only through its
 * nested Builder. Build takes the entity from the base builder and then sets the four fields.
 * CopyFrom loads the four fields back from an entity and then passes it to the base for the rest.
 * [JsonInclude] lets System.Text.Json read and write these properties even though their setters
 * are not public.
 */
using System.Text.Json.Serialization;
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Lexicon;

/// <summary>An example sentence with its translation and source; stored as a row and as JSON.</summary>
public class ExsEntity : Entity
{
    [JsonInclude]
    public override long? Iid { get; protected set; }

    [JsonInclude]
    public string? Id { get; private set; }

    [JsonInclude]
    public string? Text { get; private set; }

    [JsonInclude]
    public string? Trans { get; private set; }

    [JsonInclude]
    public string? Src { get; private set; }

    /// <summary>
    /// Being nested, this class can reach the private setters, which is how entities get their
    /// values.
    /// </summary>
    public class Builder : Builder<ExsEntity>
    {
        public override long? Iid { get; set; }
        public string? Id { get; set; }
        public string? Text { get; set; }
        public string? Trans { get; set; }
        public string? Src { get; set; }

        public override ExsEntity Build()
        {
            var entity = base.Build();
            entity.Id = Id;
            entity.Text = Text;
            entity.Trans = Trans;
            entity.Src = Src;
            return entity;
        }

        public override Builder<ExsEntity> CopyFrom(ExsEntity entity)
        {
            Id = entity.Id;
            Text = entity.Text;
            Trans = entity.Trans;
            Src = entity.Src;
            return base.CopyFrom(entity);
        }
    }
}
