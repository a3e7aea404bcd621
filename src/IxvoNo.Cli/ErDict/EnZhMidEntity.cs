/*
 * Holds one dictionary record in typed form (definition lists, examples, inflections, related-word
 * groups and a few strings) behind private setters, so its values can only be filled through the
 * nested Builder. Callers set the builder's public members and call Build, which takes an instance
 * from the base Build and copies each member onto it. CopyFrom goes the other way: it loads a
 * builder from an existing entity so it can be changed and rebuilt. Both directions copy
 * references, so lists and objects are shared, not cloned.
 */
using System.Diagnostics.CodeAnalysis;
using IxvoNo.Cli.Bing;
using IxvoNo.Internal.DataStore;
using IxvoNo.Lexicon;
using IxvoNo.WordNet;

namespace IxvoNo.Cli.ErDict;

public class EnZhMidEntity : Entity
{
    /// <summary>
    /// Neither the Builder's Build nor its CopyFrom body assigns this identifier; any transfer of
    /// it is left to the base implementations they call.
    /// </summary>
    public override long? Iid { get; protected set; }

    /// <summary>
    /// ObjectiveId in ECDICT
    /// </summary>
    public string? Obid { get; private set; }

    public string? Lw { get; private set; }
    public string? Hw { get; private set; }
    public string? RefId { get; private set; }
    public string? Ph { get; private set; }
    public string? AltPh { get; private set; }
    /// <summary>
    /// A double, so an entity built without setting it carries 0.
    /// </summary>
    public double FreqRatio { get; private set; }
    public List<PosDef>? ConciseDefs { get; private set; }

    /// <summary>
    /// Mnemonic
    /// </summary>
    public string? Mm { get; private set; }
    public List<ExsEntity>? Exses { get; private set; }
    /// <summary>
    /// These collections start as empty lists, so an entity built without touching them holds empty
    /// lists rather than null; the nullable lists stay null when unset.
    /// </summary>
    public List<Inflection> Ifls { get; private set; } = new List<Inflection>();
    public List<RelativeWords> Synonyms { get; private set; } = new List<RelativeWords>();
    public List<RelativeWords> Antonyms { get; private set; } = new List<RelativeWords>();
    public List<RelativeWords> Collocates { get; private set; } = new List<RelativeWords>();
    public List<string> Simulars { get; private set; } = new List<string>();
    public List<PosMultipleDef>? SlDefs { get; private set; }
    public List<PosMultipleDef>? TlDefs { get; private set; }
    public List<WebDef>? TlWebDefs { get; private set; }
    public AuthDef? TlAuthDefs { get; private set; }
    public List<PosMultipleDef>? SlWnDefs { get; private set; }
    public List<PosMultipleDef>? TlWnDefs { get; private set; }

    /// <summary>
    /// Declared with new to hide the Builder inherited from Entity, so EnZhMidEntity.Builder names
    /// this type.
    /// </summary>
    public new class Builder : Entity.Builder<EnZhMidEntity>
    {
        public override long? Iid { get; set; }

        /// <summary>
        /// ObjectiveId in ECDICT
        /// </summary>
        public string? Obid { get; set; }

        public string? Lw { get; set; }
        public string? Hw { get; set; }
        public string? RefId { get; set; }
        public string? Ph { get; set; }
        public string? AltPh { get; set; }
        public double FreqRatio { get; set; }
        public List<PosDef>? ConciseDefs { get; set; }
        /// <summary>
        /// Mnemonic
        /// </summary>
        public string? Mm { get; set; }
        /// <summary>
        /// A public field rather than a property, unlike its neighbours; Build and CopyFrom still
        /// copy it like the rest.
        /// </summary>
        public List<ExsEntity>? Exses;
        public List<Inflection> Ifls { get; set; } = new List<Inflection>();
        public List<RelativeWords> Synonyms { get; set; } = new List<RelativeWords>();
        public List<RelativeWords> Antonyms { get; set; } = new List<RelativeWords>();
        public List<RelativeWords> Collocates { get; set; } = new List<RelativeWords>();
        /// <summary>
        /// The internal setter lets only code in this assembly replace the list; any caller can
        /// still add items to the existing one.
        /// </summary>
        public List<string> Simulars { get; internal set; } = new List<string>();
        public List<PosMultipleDef>? SlDefs { get; set; }
        public List<PosMultipleDef>? TlDefs { get; set; }
        public List<WebDef>? TlWebDefs { get; set; }
        public AuthDef? TlAuthDefs { get; set; }
        public List<PosMultipleDef>? SlWnDefs { get; set; }
        public List<PosMultipleDef>? TlWnDefs { get; set; }

        [return: NotNull]
        public override EnZhMidEntity Build()
        {
            // The base Build supplies the instance. The NotNull return attribute lets nullable
            // analysis treat the result as non-null, and the assignments below would throw if it
            // were null.
            var entity = base.Build();
            entity.Obid = Obid;
            entity.RefId = RefId;
            entity.Hw = Hw;
            entity.Lw = Lw;

            entity.Ph = Ph;
            entity.AltPh = AltPh;
            entity.FreqRatio = FreqRatio;

            entity.ConciseDefs = ConciseDefs;

            entity.Mm = Mm;
            // These are reference assignments, so the entity and the builder now share the same
            // list and object instances. Adding to a list through the builder after Build also
            // changes the built entity.
            entity.Exses = Exses;
            entity.Ifls = Ifls;
            entity.Synonyms = Synonyms;
            entity.Antonyms = Antonyms;
            entity.Collocates = Collocates;
            entity.Simulars = Simulars;
            entity.SlDefs = SlDefs;
            entity.TlDefs = TlDefs;
            entity.TlWebDefs = TlWebDefs;
            entity.TlAuthDefs = TlAuthDefs;
            entity.SlWnDefs = SlWnDefs;
            entity.TlWnDefs = TlWnDefs;

            return entity;
        }

        public override Entity.Builder<EnZhMidEntity> CopyFrom(EnZhMidEntity midEntity)
        {
            // Copies each entity member back into the builder by reference, mirroring Build, then
            // hands off to the base CopyFrom and returns its result.
            Obid = midEntity.Obid;
            RefId = midEntity.RefId;
            Hw = midEntity.Hw;
            Lw = midEntity.Lw;

            Ph = midEntity.Ph;
            AltPh = midEntity.AltPh;
            FreqRatio = midEntity.FreqRatio;

            ConciseDefs = midEntity.ConciseDefs;

            Mm = midEntity.Mm;
            Exses = midEntity.Exses;
            Ifls = midEntity.Ifls;
            Synonyms = midEntity.Synonyms;
            Antonyms = midEntity.Antonyms;
            Collocates = midEntity.Collocates;
            Simulars = midEntity.Simulars;
            SlDefs = midEntity.SlDefs;
            TlDefs = midEntity.TlDefs;
            TlWebDefs = midEntity.TlWebDefs;
            TlAuthDefs = midEntity.TlAuthDefs;
            SlWnDefs = midEntity.SlWnDefs;
            TlWnDefs = midEntity.TlWnDefs;

            return base.CopyFrom(midEntity);
        }
    }
}
