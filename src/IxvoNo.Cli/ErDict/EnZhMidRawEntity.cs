/*
 * Mirrors the member names of EnZhMidEntity, but each composite member (definitions, examples,
 * inflections, related words) is a single nullable string instead of a typed list or object. Only
 * the identifier and FreqRatio are not strings. Values are set on the nested Builder, and Build
 * takes an instance from the base Build and copies every member across. CopyFrom loads a builder
 * from an existing entity and then defers to the base CopyFrom.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.ErDict;

public class EnZhMidRawEntity : Entity
{
    /// <summary>
    /// Not copied by the Builder's Build or CopyFrom bodies; that is left to the base calls.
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
    /// Stays a double here, and it is 0 when unset.
    /// </summary>
    public double FreqRatio { get; private set; }
    /// <summary>
    /// From here on, members that are lists or objects in EnZhMidEntity are plain strings. None has
    /// an initializer, so each stays null until set.
    /// </summary>
    public string? ConciseDefs { get; private set; }
    /// <summary>
    /// Mnemonic
    /// </summary>
    public string? Mm { get; private set; }
    public string? Exses { get; private set; }
    public string? Ifls { get; private set; }
    public string? Synonyms { get; private set; }
    public string? Antonyms { get; private set; }
    public string? Collocates { get; private set; }
    public string? Simulars { get; private set; }
    public string? SlDefs { get; private set; }
    public string? TlDefs { get; private set; }
    public string? TlWebDefs { get; private set; }
    public string? TlAuthDefs { get; private set; }
    public string? SlWnDefs { get; private set; }
    public string? TlWnDefs { get; private set; }

    /// <summary>
    /// Declared with new to hide the inherited Entity.Builder, as in EnZhMidEntity.
    /// </summary>
    public new class Builder : Entity.Builder<EnZhMidRawEntity>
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
        public string? ConciseDefs { get; set; }
        /// <summary>
        /// Mnemonic
        /// </summary>
        public string? Mm { get; set; }
        public string? Exses { get; set; }
        public string? Ifls { get; set; }
        public string? Synonyms { get; set; }
        public string? Antonyms { get; set; }
        public string? Collocates { get; set; }
        /// <summary>
        /// Because of the internal setter, code outside this assembly cannot assign Simulars
        /// directly. There it arrives only through CopyFrom; otherwise it builds as null.
        /// </summary>
        public string? Simulars { get; internal set; }
        public string? SlDefs { get; set; }
        public string? TlDefs { get; set; }
        public string? TlWebDefs { get; set; }
        public string? TlAuthDefs { get; set; }
        public string? SlWnDefs { get; set; }
        public string? TlWnDefs { get; set; }

        [return: NotNull]
        public override EnZhMidRawEntity Build()
        {
            // Relies on the base Build for a non-null instance, as the NotNull attribute states.
            // Strings are immutable, so unlike EnZhMidEntity, later edits to the builder never
            // reach an entity already built.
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

        public override Entity.Builder<EnZhMidRawEntity> CopyFrom(EnZhMidRawEntity rawEntity)
        {
            // Copies every string member back, including Simulars, whose internal setter is
            // reachable here, then returns whatever the base CopyFrom returns.
            Obid = rawEntity.Obid;
            RefId = rawEntity.RefId;
            Hw = rawEntity.Hw;
            Lw = rawEntity.Lw;

            Ph = rawEntity.Ph;
            AltPh = rawEntity.AltPh;
            FreqRatio = rawEntity.FreqRatio;

            ConciseDefs = rawEntity.ConciseDefs;

            Mm = rawEntity.Mm;
            Exses = rawEntity.Exses;
            Ifls = rawEntity.Ifls;
            Synonyms = rawEntity.Synonyms;
            Antonyms = rawEntity.Antonyms;
            Collocates = rawEntity.Collocates;
            Simulars = rawEntity.Simulars;
            SlDefs = rawEntity.SlDefs;
            TlDefs = rawEntity.TlDefs;
            TlWebDefs = rawEntity.TlWebDefs;
            TlAuthDefs = rawEntity.TlAuthDefs;
            SlWnDefs = rawEntity.SlWnDefs;
            TlWnDefs = rawEntity.TlWnDefs;

            return base.CopyFrom(rawEntity);
        }
    }
}
