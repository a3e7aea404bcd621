/*
 * Holds one raw Bing dictionary record as fifteen nullable strings plus the Iid, in an object
 * whose data setters are private so that it can only be filled through the nested Builder. A
 * caller sets the builder's properties, and Build then creates the entity through the base builder
 * and copies each value across. CopyFrom goes the other way: it loads a builder from an existing
 * entity so the entity can be changed and rebuilt. Any new field must be added to the entity, the
 * builder, Build and CopyFrom, or it will be dropped in one direction.
 */
using IxvoNo.Internal.DataStore;

namespace IxvoNo.Cli.Bing;

/// <summary>
/// A Bing dictionary entry.
/// </summary>
public class BingDictRawEntity: Entity {
    /// <summary>
    /// Gets or sets the iid.
    /// </summary>
    /// <value>
    /// The iid.
    /// </value>
    public override long? Iid { get; protected set; }

    /// <summary>
    /// The setter is private, like those of the other data properties below; the nested Builder can
    /// still assign it because a nested class may reach private members of its containing class.
    /// </summary>
    public string? Word { get; private set; }

    public string? Headword { get; private set; }

    public string? PhoneticUs { get; private set; }

    public string? PhoneticUk { get; private set; }

    public string? PosDefs { get; private set; }

    public string? Inflections { get; private set; }

    public string? Synonyms { get; private set; }

    public string? Antonyms { get; private set; }

    public string? Colls { get; private set; }

    public string? EcAuthDef { get; private set; }

    public string? EcDefs { get; private set; }

    public string? EeDefs { get; private set; }

    public string? WebDefs { get; private set; }

    public string? Similars { get; private set; }

    public string? Examples { get; private set; }

    public class Builder: Entity.Builder<BingDictRawEntity> {
        /// <summary>
        /// Gets or sets the iid.
        /// </summary>
        /// <value>
        /// The iid.
        /// </value>
        public override long? Iid { get; set; }

        public string? Word { get; set; }

        public string? Headword { get; set; }

        public string? PhoneticUs { get; set; }

        public string? PhoneticUk { get; set; }

        public string? PosDefs { get; set; }

        public string? Inflections { get; set; }

        public string? Synonyms { get; set; }

        public string? Antonyms { get; set; }

        public string? Colls { get; set; }

        public string? EcAuthDef { get; set; }

        public string? EcDefs { get; set; }

        public string? EeDefs { get; set; }

        public string? WebDefs { get; set; }

        public string? Similars { get; set; }

        public string? Examples { get; set; }

        /// <inheritdoc/>
        public override BingDictRawEntity Build() {
            // base.Build supplies the new instance, and every value is then copied from the
            // builder, so any builder property left unset becomes null on the entity.
            BingDictRawEntity entity = base.Build();
            entity.Word = Word;
            entity.Headword = Headword;
            entity.PhoneticUs = PhoneticUs;
            entity.PhoneticUk = PhoneticUk;
            entity.PosDefs = PosDefs;
            entity.Inflections = Inflections;
            entity.Synonyms = Synonyms;
            entity.Antonyms = Antonyms;
            entity.Colls = Colls;
            entity.EcAuthDef = EcAuthDef;
            entity.EcDefs = EcDefs;
            entity.EeDefs = EeDefs;
            entity.WebDefs = WebDefs;
            entity.Similars = Similars;
            entity.Examples = Examples;
            return entity;
        }

        /// <inheritdoc/>
        public override Entity.Builder<BingDictRawEntity> CopyFrom(BingDictRawEntity entity) {
            Word = entity.Word;
            Headword = entity.Headword;
            PhoneticUs = entity.PhoneticUs;
            PhoneticUk = entity.PhoneticUk;
            PosDefs = entity.PosDefs;
            Inflections = entity.Inflections;
            Synonyms = entity.Synonyms;
            Antonyms = entity.Antonyms;
            Colls = entity.Colls;
            EcAuthDef = entity.EcAuthDef;
            EcDefs = entity.EcDefs;
            EeDefs = entity.EeDefs;
            WebDefs = entity.WebDefs;
            Similars = entity.Similars;
            Examples = entity.Examples;
            // The data fields are copied first, then base.CopyFrom is called and its result
            // returned, so calls can be chained on the builder.
            return base.CopyFrom(entity);
        }
    }
}
