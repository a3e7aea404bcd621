/*
 * A compact dictionary entry that is set only through its nested Builder. Build fills these fields
 * after the IdEntity base builder creates the entity, and CopyFrom loads them from an entity
 * before passing it to the base. Id is not declared here, and LiteLemmaDs reads and writes it
 * through the IdEntity base.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Lexicon;

/// <summary>
/// A light dictionary entry: a lower-case key word, its display title, phonetics, frequency rank and one definition
/// text (in bilingual dicts, PosMultipleDef lines joined with a line break).
/// </summary>
public class LiteLemmaEntity : IdEntity
{
    public override long? Iid { get; protected set; }
    public string? RefId { get; private set; }
    public string? FromLangTag { get; private set; }
    public string? ToLangTag { get; private set; }
    public string? Key { get; private set; }
    public string? Title { get; private set; }
    public string? PhoneticA { get; private set; }
    public string? PhoneticB { get; private set; }
    /// <summary>
    /// A value of 0, which is the column default and what a NULL reads as in LiteLemmaDs, lies
    /// outside the 1 to 30 range that FreqRankUtils.FreqRatioToRank returns.
    /// </summary>
    public int FreqRank { get; private set; }
    public string? Def { get; private set; }

    public class Builder : IdEntityBuilder<LiteLemmaEntity>
    {
        public override long? Iid { get; set; }
        public string? RefId { get; set; }
        public string? FromLangTag { get; set; }
        public string? ToLangTag { get; set; }
        public string? Key { get; set; }
        public string? Title { get; set; }
        public string? PhoneticA { get; set; }
        public string? PhoneticB { get; set; }
        public int FreqRank { get; set; }
        public string? Def { get; set; }

        public override LiteLemmaEntity Build()
        {
            var entity = base.Build();
            entity.RefId = RefId;
            entity.FromLangTag = FromLangTag;
            entity.ToLangTag = ToLangTag;
            entity.Key = Key;
            entity.Title = Title;
            entity.PhoneticA = PhoneticA;
            entity.PhoneticB = PhoneticB;
            entity.FreqRank = FreqRank;
            entity.Def = Def;
            return entity;
        }

        /// <summary>
        /// Copies every field declared here; leaving one out would make a rebuilt entity lose it,
        /// since Build writes all of them.
        /// </summary>
        public override Builder<LiteLemmaEntity> CopyFrom(LiteLemmaEntity entity)
        {
            RefId = entity.RefId;
            FromLangTag = entity.FromLangTag;
            ToLangTag = entity.ToLangTag;
            Key = entity.Key;
            Title = entity.Title;
            PhoneticA = entity.PhoneticA;
            PhoneticB = entity.PhoneticB;
            FreqRank = entity.FreqRank;
            Def = entity.Def;
            return base.CopyFrom(entity);
        }
    }
}
