using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace IxvoNo.Internal.DataStore;

/// <summary>A stored item; <see cref="Iid"/> is its row id, null before it is stored.</summary>
public abstract class Entity
{
    public abstract long? Iid { get; protected set; }

    [JsonIgnore]
    public virtual bool IsEmpty => !Iid.HasValue;

    public abstract class Builder<T> where T : Entity, new()
    {
        public abstract long? Iid { get; set; }

        public virtual T Build()
        {
            var entity = new T();
            entity.Iid = Iid;
            return entity;
        }

        public virtual Builder<T> CopyFrom(T entity)
        {
            Iid = entity.Iid;
            return this;
        }
    }
}

/// <summary>An entity with a string id besides its row id.</summary>
public abstract class IdEntity : Entity
{
    public string? Id { get; protected set; }

    /// <summary>The row id as an int (0 before it is stored).</summary>
    [JsonIgnore]
    public int IntId => (int)(Iid ?? 0);

    public abstract class IdEntityBuilder<T> : Builder<T> where T : IdEntity, new()
    {
        public string? Id { get; set; }

        public override T Build()
        {
            var entity = base.Build();
            entity.Id = Id;
            return entity;
        }

        public override Builder<T> CopyFrom(T entity)
        {
            Id = entity.Id;
            return base.CopyFrom(entity);
        }
    }
}

/// <summary>A row of an id and a title.</summary>
public class IidTitleEntity(int iid, string title)
{
    public int Iid { get; } = iid;

    public string Title { get; } = title;
}

public static class EntityExtensions
{
    public static bool IsNullOrEmpty([NotNullWhen(false)] this Entity? entity) => entity is null || entity.IsEmpty;
}
