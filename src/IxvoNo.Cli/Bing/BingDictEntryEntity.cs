/*
 * Holds one dictionary entry whose properties all have private setters, so values reach an entity
 * only through the nested Builder. Callers fill the Builder's public properties and call Build,
 * which takes an instance from base.Build and copies each property onto it. CopyFrom runs the
 * other way, loading an existing entity into the builder so it can be edited and rebuilt. Lists
 * pass by reference in both directions and are never cloned.
 */
using IxvoNo.Internal.DataStore;
using IxvoNo.Lexicon;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace IxvoNo.Cli.Bing;

public class BingDictEntryEntity : Entity
{
    public override long? Iid { get; protected set; }

    public string Word { get; private set; }
    public string Headword { get; private set; }
    public string PhoneticUs { get; private set; }
    public string PhoneticUk { get; private set; }
    /// <summary>
    /// List properties start empty, so a new entity exposes no null collection unless Build assigns
    /// one.
    /// </summary>
    public List<PosDef> PosDefs { get; private set; } = new();
    public List<Inflection> Inflections { get; private set; } = new();
    public List<RelativeWords> Synonyms { get; private set; } = new();
    public List<RelativeWords> Antonyms { get; private set; } = new();
    public List<RelativeWords> Colls { get; private set; } = new();
    /// <summary>
    /// EcAuthDef has no initializer, like the strings, and stays null until Build sets it.
    /// </summary>
    public AuthDef EcAuthDef { get; private set; }
    public List<PosMultipleDef> EcDefs { get; private set; } = new();
    public List<PosMultipleDef> EeDefs { get; private set; } = new();
    public List<WebDef> WebDefs { get; private set; } = new();
    public List<string> Similars { get; private set; } = new();
    public List<HrefIdWordsExample> Examples { get; private set; } = new();

    public BingDictEntryEntity()
    {
    }

    public class Builder : Entity.Builder<BingDictEntryEntity>
    {
        public override long? Iid { get; set; }


        public string Word { get; set; }
        public string Headword { get; set; }
        public string PhoneticUs { get; set; }
        public string PhoneticUk { get; set; }
        public List<PosDef> PosDefs { get; set; } = new();
        public List<Inflection> Inflections { get; set; } = new();
        public List<RelativeWords> Synonyms { get; set; } = new();
        public List<RelativeWords> Antonyms { get; set; } = new();
        public List<RelativeWords> Colls { get; set; } = new();
        public AuthDef EcAuthDef { get; set; }
        public List<PosMultipleDef> EcDefs { get; set; } = new();
        public List<PosMultipleDef> EeDefs { get; set; } = new();
        public List<WebDef> WebDefs { get; set; } = new();
        public List<string> Similars { get; set; } = new();
        public List<HrefIdWordsExample> Examples { get; set; } = new();


        public override BingDictEntryEntity Build()
        {
            // The instance comes from base.Build rather than new, and the entry-specific
            // properties are copied onto it afterwards.
            var entity = base.Build();

            entity.Word = Word;
            entity.Headword = Headword;
            entity.PhoneticUs = PhoneticUs;
            entity.PhoneticUk = PhoneticUk;
            // Lists are assigned, not copied, so entity and builder share them: adding to the
            // builder's PosDefs after Build also changes the built entity.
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

        /// <summary>
        /// Reverse of Build: the builder now shares the source entity's lists, so editing them here
        /// changes that entity even before any rebuild.
        /// </summary>
        public override Entity.Builder<BingDictEntryEntity> CopyFrom(BingDictEntryEntity entity)
        {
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

            // Base CopyFrom runs last, and its return value is passed straight back to the caller.
            return base.CopyFrom(entity);
        }
    }
}
