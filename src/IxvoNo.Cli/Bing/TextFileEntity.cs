/*
 * Entity holding a text file's path and content; its nested builder sets these two fields after
 * the base builder creates the instance, and copies them from an existing entity.
 */
using IxvoNo.Internal.DataStore;
namespace IxvoNo.Cli.Bing;

public class TextFileEntity : Entity
{
    public override long? Iid { get; protected set; }
    public string? FilePath { get; private set; }
    public string? Content { get; private set; }

    public class Builder : Entity.Builder<TextFileEntity>
    {
        public override long? Iid { get; set; }
        public string? FilePath { get; set; }
        public string? Content { get; set; }

        public override TextFileEntity Build()
        {
            // The base builder creates the instance first; the private setters can be called here
            // because the builder is a nested class.
            var e = base.Build();
            e.FilePath = FilePath;
            e.Content = Content;
            return e;
        }

        public override Entity.Builder<TextFileEntity> CopyFrom(TextFileEntity entity)
        {
            FilePath = entity.FilePath;
            Content = entity.Content;
            // Copies this type's own fields, then returns the base result so that the inherited
            // fields are copied too.
            return base.CopyFrom(entity);
        }
    }
}
