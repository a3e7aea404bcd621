using IxvoNo.Article;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.CcDict;

/// <summary>
/// Fixes a <see cref="LiteLemmaEntity"/> entry using a reference dataset (e.g. LiteLemma.mpk).
/// Replaces only the properties listed in <paramref name="fields"/> with the values from the reference entry,
/// if a matching key is found in the reference dataset.
/// </summary>
public class LiteLemmaEntityFixer
{
    private readonly LiteLemmaDs? _refDs;
    private readonly IReadOnlyList<string> _fields;

    public LiteLemmaEntityFixer(LiteLemmaDs? refDs, IReadOnlyList<string> fields)
    {
        _refDs = refDs;
        _fields = fields;
    }

    /// <summary>
    /// Returns a new entity equal to <paramref name="entity"/> but with the properties listed in fields
    /// replaced by the values from the matching entry in the reference dataset.
    /// If no reference dataset is provided, or no matching key is found, the original entity is returned as-is.
    /// </summary>
    public LiteLemmaEntity FixEntity(LiteLemmaEntity entity)
    {
        if (_refDs == null) return entity;
        if (_fields.Count == 0) return entity;

        LiteLemmaEntity? refEntity = _refDs.FindOneByKey(entity.Key);

        // A missing or empty reference entry leaves the entity unchanged rather than blanking its
        // fields.
        if (refEntity == null || refEntity.IsEmpty) return entity;

        // Copying first keeps every unlisted field at its original value and leaves the input
        // entity untouched.
        var builder = new LiteLemmaEntity.Builder();
        builder.CopyFrom(entity);

        // Field names match case-insensitively, and unknown names are ignored.
        if (_fields.Contains("Id", StringComparer.InvariantCultureIgnoreCase)) builder.Id = refEntity.Id;
        if (_fields.Contains("RefId", StringComparer.InvariantCultureIgnoreCase)) builder.RefId = refEntity.RefId;
        if (_fields.Contains("Title", StringComparer.InvariantCultureIgnoreCase)) builder.Title = refEntity.Title;
        if (_fields.Contains("Key", StringComparer.InvariantCultureIgnoreCase)) builder.Key = refEntity.Key;

        // An empty or null reference phonetic never overwrites an existing value; the same holds
        // for PhoneticB.
        if (_fields.Contains("PhoneticA", StringComparer.InvariantCultureIgnoreCase) &&
            !string.IsNullOrEmpty(refEntity.PhoneticA))
            builder.PhoneticA = refEntity.PhoneticA;

        if (_fields.Contains("PhoneticB", StringComparer.InvariantCultureIgnoreCase) &&
            !string.IsNullOrEmpty(refEntity.PhoneticB))
            builder.PhoneticB = refEntity.PhoneticB;

        if (_fields.Contains("FreqRank", StringComparer.InvariantCultureIgnoreCase)) builder.FreqRank = refEntity.FreqRank;
        if (_fields.Contains("Def", StringComparer.InvariantCultureIgnoreCase)) builder.Def = refEntity.Def;

        // When the POS field is listed and (only) the POS is 'x', try to fix the POS from the 'pos' field in the _refDs
        if (_fields.Contains("POS", StringComparer.InvariantCultureIgnoreCase))
        {
            // Parses builder.Def, not entity.Def, so when "Def" is also listed this already holds
            // the reference text and the POS step has nothing left to fix.
            List<PosMultipleDef> defs = PosMultipleDef.ParseList(builder.Def).ToList();
            List<PosMultipleDef> refDefs = PosMultipleDef.ParseList(refEntity.Def).ToList();

            // Only single-definition entries are fixed, because with several definitions there is
            // no sure pairing between the two lists.
            if (defs.Count == 1 && refDefs.Count == 1)
            {
                PosMultipleDef def = defs[0];
                PosMultipleDef refDef = refDefs[0];

                if (def.Pos == MlWord.UnknownPos && refDef.Pos != MlWord.UnknownPos)
                {
                    def.Pos = refDef.Pos;
                    builder.Def = def.ToString();
                }
            }
        }

        return builder.Build();
    }

    /// <summary>All fields that can be fixed from a reference dataset.</summary>
    public static string[] AllFields { get; } =
        ["Id", "RefId", "Title", "Key", "PhoneticA", "PhoneticB", "FreqRank", "Def"];

    /// <summary>All fields that can be fixed from a reference dataset, except 'Def'.</summary>
    public static string[] AllFieldsButDef { get; } =
        ["Id", "RefId", "Title", "Key", "PhoneticA", "PhoneticB", "FreqRank", "POS"];
}
