/*
 * Opens an OMW lexicon SQLite file, optionally copying it into an in-memory database. It answers
 * lemma and synset lookups over the Lemmas and SynsetItems tables that OmwLexiconWriter creates.
 * The reader holds the connection and closes it on Dispose, and results come back in rowid order,
 * which is the order the writer inserted them.
 */
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;
using IxvoNo.WordNet;
using Microsoft.Data.Sqlite;

namespace IxvoNo.Omw;

public class OmwLexiconFactory(IFileStore fs, ILogger<OmwLexiconReader> log)
{
    /// <summary>Opens a lexicon made by <see cref="OmwLexiconWriter"/>; with <paramref name="preload"/> it is copied into memory.</summary>
    public IOmwLexiconReader OpenLexicon(string lexiconFilePath, bool preload = false)
    {
        var conn = SqliteHelper.Open(fs.NativePath(lexiconFilePath), true);
        if (preload)
        {
            // The file connection is disposed when this block ends, after BackupDatabase has
            // copied the whole database into the memory connection, so a preloaded reader keeps no
            // file open.
            using var fileConn = conn;
            conn = new SqliteConnection("Data Source=:memory:");
            conn.Open();
            fileConn.BackupDatabase(conn);
        }

        log.LogDebug("{Path} opened", lexiconFilePath);
        return new OmwLexiconReader(conn);
    }
}

public interface IOmwLexiconReader : IDisposable
{
    /// <summary>The synsets that <paramref name="lemma"/> (exact text) is in.</summary>
    IReadOnlyList<OmwLemmaContent> LookupLemmas(string lemma);

    /// <summary>
    /// The items of a synset. Adjectives and satellites share the offsets of data.adj, so either finds both.
    /// </summary>
    IReadOnlyList<OmwSynsetItem> LookupSynsets(int synsetOffset, PartOfSpeechFlag pos);
}

public class OmwLexiconReader(SqliteConnection conn) : IOmwLexiconReader
{
    public IReadOnlyList<OmwLemmaContent> LookupLemmas(string lemma) =>
        conn.Query("SELECT LangCode, Pos, Offset FROM Lemmas WHERE Lemma = @lemma ORDER BY rowid",
            r => new OmwLemmaContent { LangCode = (r[0] as string)!, PosByte = r.GetByte(1), SynsetOffset = r.GetInt32(2) },
            ("lemma", lemma));

    public IReadOnlyList<OmwSynsetItem> LookupSynsets(int synsetOffset, PartOfSpeechFlag pos)
    {
        const PartOfSpeechFlag adjectives = PartOfSpeechFlag.Adjective | PartOfSpeechFlag.AdjectiveSatellite;
        // Widens either adjective flag to both: Adjective (4) becomes 12, so the bitwise filter
        // below matches rows stored with Pos 4 or 8, while Noun (1) stays 1. A pos of None (0)
        // matches no row and gives an empty list.
        if ((pos & adjectives) != 0) pos |= adjectives;

        return conn.Query("SELECT LangCode, Attribute, SubId, Content FROM SynsetItems WHERE Offset = @offset AND (Pos & @pos) != 0 ORDER BY rowid",
            r => new OmwSynsetItem
            {
                LangCode = r[0] as string,
                Attribute = (OmwItemAttribute)r.GetInt32(1),
                SubId = r.GetInt32(2),
                Content = r.GetString(3),
            },
            ("offset", synsetOffset), ("pos", (int)pos));
    }

    public void Dispose() => conn.Dispose();
}
