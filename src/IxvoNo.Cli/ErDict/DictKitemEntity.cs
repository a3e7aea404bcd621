/*
 * Holds one dictionary item in properties that only its nested Builder can set. Entities are made
 * by filling a Builder and calling Build, or by calling CopyFrom on an existing entity and then
 * changing fields.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;

public class DictKitemEntity : Entity
{
  public override long? Iid { get; protected set; }

  public string? Id { get; private set; }
  public string? Rid { get; private set; }
  public string? Question { get; private set; }
  public string? Phonetic { get; private set; }
  public string? Answer { get; private set; }
  public string? Notes { get; private set; }
  /// <summary>
  /// An item counts as empty only when the base rules say so and Id is null, empty or whitespace.
  /// </summary>
  public override bool IsEmpty => base.IsEmpty && string.IsNullOrWhiteSpace(Id);

  public DictKitemEntity()
  {
  }

  /// <summary>
  /// One shared instance, so every caller gets the same object.
  /// </summary>
  public static DictKitemEntity Empty { get; } = new();

  public class Builder : Entity.Builder<DictKitemEntity>
  {
    public override long? Iid { get; set; }

    public string? Id
    {
      get;
      set;
    }

    public string? Rid { get; set; }
    public string? Question { get; set; }
    public string? Phonetic { get; set; }
    public string? Answer { get; set; }
    public string? Notes { get; set; }


    public override DictKitemEntity Build()
    {
      // The base creates the instance, and the six fields are copied onto it afterwards.
      var e = base.Build();
      e.Id = Id;
      e.Rid = Rid;
      e.Question = Question;
      e.Phonetic = Phonetic;
      e.Answer = Answer;
      e.Notes = Notes;
      return e;
    }

    public override Entity.Builder<DictKitemEntity> CopyFrom(DictKitemEntity entity)
    {
      Id = entity.Id;
      Rid = entity.Rid;
      Question = entity.Question;
      Phonetic = entity.Phonetic;
      Answer = entity.Answer;
      Notes = entity.Notes;
      // Base copying runs last, and its builder is returned for chaining.
      return base.CopyFrom(entity);
    }
  }
}
