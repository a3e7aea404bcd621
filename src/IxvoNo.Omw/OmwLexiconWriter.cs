/*
 * Writes an OMW lexicon to a new SQLite file. The factory builds the header, and CreateLexiconFile
 * deletes any file at the path and creates the schema. It then inserts, in one transaction, the
 * header row, one Lemmas row per (lemma, synset) pair and one SynsetItems row per item, and logs
 * both counts at the end. The reader's queries filter on the two indexed columns, Lemma and
 * Offset.
 */
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Omw;

public interface IOmwLexiconWriterFactory
{
    OmwLexiconWriter CreateWriter(OmwLexiconHeader.Builder header,
        IReadOnlyDictionary<string, List<OmwLemmaContent>> lemmaEntries, IEnumerable<OmwSynsetEntry> synsetEntries);
}

public class OmwLexiconWriterFactory(IFileStore fs, ILogger<OmwLexiconWriter> log) : IOmwLexiconWriterFactory
{
    public OmwLexiconWriter CreateWriter(OmwLexiconHeader.Builder header,
        IReadOnlyDictionary<string, List<OmwLemmaContent>> lemmaEntries, IEnumerable<OmwSynsetEntry> synsetEntries) =>
        new(fs, log, header.Build(), lemmaEntries, synsetEntries);
}

/// <summary>
/// Writes an OMW lexicon (<c>.omw</c>): a SQLite file with the tables Header, Lemmas (Lemma, LangCode, Pos,
/// Offset) and SynsetItems (Offset, Pos, LangCode, Attribute, SubId, Content); Pos is a PartOfSpeechDef byte.
/// </summary>
public class OmwLexiconWriter(IFileStore fs, ILogger<OmwLexiconWriter> log, OmwLexiconHeader header,
    IReadOnlyDictionary<string, List<OmwLemmaContent>> lemmaEntries, IEnumerable<OmwSynsetEntry> synsetEntries)
{
    /// <summary>Creates the file, replacing one that is there.</summary>
    public void CreateLexiconFile(string path)
    {
        string nativePath = fs.NativePath(path);
        // The tables are created without IF NOT EXISTS, so an old file must be removed first or
        // its CREATE TABLE statements would fail.
        if (File.Exists(nativePath)) File.Delete(nativePath);
        using var conn = SqliteHelper.Open(nativePath);
        conn.ExecuteAll("""
            CREATE TABLE Header (Name Text, LangCode Text, Url Text, License Text);
            CREATE TABLE Lemmas (Lemma Text, LangCode Text, Pos Integer, Offset Integer);
            CREATE TABLE SynsetItems (Offset Integer, Pos Integer, LangCode Text, Attribute Integer, SubId Integer, Content Text);
            CREATE INDEX IX_Lemmas_Lemma ON Lemmas (Lemma);
            CREATE INDEX IX_SynsetItems_Offset ON SynsetItems (Offset);
            """);

        int lemmaCount = 0, itemCount = 0;
        conn.RunInTransaction(c =>
        {
            c.Execute("INSERT INTO Header VALUES(@p1,@p2,@p3,@p4)",
                ("p1", header.Name), ("p2", header.LangCode), ("p3", header.Url), ("p4", header.License));

            using var lemmaCmd = c.CreateInsertCommand("Lemmas", "Lemma", "LangCode", "Pos", "Offset");
            // Each lemma gives one row per synset it is in: a lemma with three entries writes
            // three rows repeating its text, and an empty list writes none. Rows follow the
            // dictionary's enumeration order, which becomes the rowid order that LookupLemmas
            // returns.
            foreach (var (lemma, contents) in lemmaEntries)
            {
                foreach (var content in contents)
                {
                    lemmaCmd.Parameters["@Lemma"].Value = lemma;
                    lemmaCmd.Parameters["@LangCode"].Value = (object?)content.LangCode ?? DBNull.Value;
                    lemmaCmd.Parameters["@Pos"].Value = content.PosByte;
                    lemmaCmd.Parameters["@Offset"].Value = content.SynsetOffset;
                    lemmaCmd.ExecuteNonQuery();
                    lemmaCount++;
                }
            }

            using var itemCmd = c.CreateInsertCommand("SynsetItems", "Offset", "Pos", "LangCode", "Attribute", "SubId", "Content");
            foreach (var entry in synsetEntries)
            {
                foreach (var item in entry.Contents)
                {
                    itemCmd.Parameters["@Offset"].Value = entry.Key.Offset;
                    // Pos holds the PartOfSpeechFlag value as a byte, and LookupSynsets filters it
                    // with a bitwise AND, so storing a symbol or any other code here would make
                    // lookups miss.
                    itemCmd.Parameters["@Pos"].Value = entry.Key.Pos;
                    itemCmd.Parameters["@LangCode"].Value = (object?)item.LangCode ?? DBNull.Value;
                    // The enum is stored as its int value (Lemma 0, Defination 1, Example 2) and
                    // cast back by the reader, so reordering OmwItemAttribute changes the meaning
                    // of files already written.
                    itemCmd.Parameters["@Attribute"].Value = (int)item.Attribute;
                    itemCmd.Parameters["@SubId"].Value = item.SubId;
                    itemCmd.Parameters["@Content"].Value = item.Content;
                    itemCmd.ExecuteNonQuery();
                    itemCount++;
                }
            }
        });

        log.LogInformation("{Path}: {LemmaCount} lemmas, {ItemCount} synset items", nativePath, lemmaCount, itemCount);
    }
}
