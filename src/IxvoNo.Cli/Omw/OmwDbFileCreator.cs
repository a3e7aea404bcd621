/*
 * Reads a tab-separated OMW file through a parser, turns each synset's items into lemma,
 * definition and example rows, and writes them into three SQLite tables. CreateAsync opens the
 * database, creates the tables if needed and parses the whole file. It then walks the parsed
 * synsets and buffers rows in three lists. Local flush functions write each list in one
 * transaction and then clear it. The lists are flushed every 1000 synsets and once more after the
 * loop, so no buffered row is left out, and the per-kind counters serve both as row ids and as the
 * totals printed at the end.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxvoNo.Internal;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Omw;
using IxvoNo.WordNet;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxvoNo.Cli.Omw;

public class OmwDbFileCreator
{
    /// <summary>
    /// Service container; only IFileStore is resolved from it, once per CreateAsync call.
    /// </summary>
    readonly IServiceProvider _ioC;

    public OmwDbFileCreator(IServiceProvider ioC)
    {
        _ioC = ioC;
    }

    /// <summary>
    /// The tab file is opened through the file store, while dbFilePath goes straight to
    /// SqliteHelper; only dbFilePath is null-checked here, and the token reaches both parsing and
    /// progress output.
    /// </summary>
    public async Task CreateAsync(string tabFilePath, string dbFilePath, ILogger? log = null, CancellationToken ct = default)
    {
        if (dbFilePath == null) throw new ArgumentNullException(nameof(dbFilePath));

        // Row buffers that grow between flushes; each flush empties the list it writes.
        var lemmas = new List<OmwSynsetLemmaEntity>();
        var defs = new List<OmwSynsetDefEntity>();
        var examples = new List<OmwSynsetExampleEntity>();

        // count is the number of synsets seen; the other three are both per-table totals and the
        // last row id handed out, since each new entity takes the pre-incremented value starting
        // at 1.
        var count = 0;
        var lemmaCount = 0;
        var defCount = 0;
        var exampleCount = 0;
        using var conn = SqliteHelper.Open(dbFilePath);

        // Tables must exist before the first flush inserts into them; IF NOT EXISTS lets a run
        // against an existing database file reuse its tables.
        InitTables(conn);

        var fileStore = _ioC.GetRequiredService<IFileStore>();

        // The whole tab file is parsed before any row is built, and the parser is disposed only
        // after the final flush at the end of this block.
        using (var parser = new OmwTabParserFactory().CreateParser(fileStore.OpenRead(tabFilePath), log))
        {

            await parser.ParseAsync(ct);

            ConEx.DotProgress(count, false, ct);

            // Writes every buffered lemma in a single transaction, then clears the list; an empty
            // list returns early without opening a transaction. The three flush functions capture
            // the enclosing lists, so they must run inside this method.
            void serialLemmas(SqliteConnection c)
            {
                if (lemmas.Count == 0) return;

                SqliteHelper.RunInTransaction(c, tc =>
                {
                    foreach (var l in lemmas)
                    {
                        // INSERT OR REPLACE with an explicit rowid overwrites a row with the same
                        // rowid instead of adding one, and because ids restart at 1 each run, a
                        // rerun against the same file replaces rows with matching ids. A null Iid
                        // becomes NULL, for which SQLite picks the rowid itself; null strings are
                        // stored as NULL.
                        SqliteHelper.Execute(tc,
                        @"INSERT OR REPLACE INTO Lemmas (rowid, Offset, Pos, Lemma, LangCode) VALUES(@rowid, @Offset, @Pos, @Lemma, @LangCode)",
                        [
                            ("rowid", (object?)l.Iid ?? DBNull.Value),
                            ("Offset", l.Offset),
                            ("Pos", l.Pos ?? (object)DBNull.Value),
                            ("Lemma", l.Lemma ?? (object)DBNull.Value),
                            ("LangCode", l.LangCode ?? (object)DBNull.Value),
                        ]);

                    }
                });

                // Clearing only after the transaction keeps written rows from being inserted again
                // by the next flush; if the transaction throws, this line is not reached.
                lemmas.Clear();
            }
            // Same pattern as serialLemmas for the Defs table, adding the item's SubId.
            void serialDefs(SqliteConnection c)
            {
                if (defs.Count == 0) return;

                SqliteHelper.RunInTransaction(c, tc =>
                {
                    foreach (var def in defs)
                    {
                        SqliteHelper.Execute(tc,
                            @"INSERT OR REPLACE INTO Defs (rowid, Offset, Pos, Def, SubId, LangCode) VALUES(@rowid, @Offset, @Pos, @Def, @SubId, @LangCode)",
                        [
                            ("rowid", (object?)def.Iid ?? DBNull.Value),
                            ("Offset", def.Offset),
                            ("Pos", def.Pos ?? (object)DBNull.Value),
                            ("Def", def.Def ?? (object)DBNull.Value),
                            ("SubId", def.SubId),
                            ("LangCode", def.LangCode ?? (object)DBNull.Value),
                        ]);
                    }
                });

                defs.Clear();
            }
            // Same pattern for the Examples table, also storing SubId.
            void serialExamples(SqliteConnection c)
            {
                if (examples.Count == 0) return;

                SqliteHelper.RunInTransaction(c, tc =>
                {
                    foreach (var example in examples)
                    {
                        SqliteHelper.Execute(tc,
                            @"INSERT OR REPLACE INTO Examples (rowid, Offset, Pos, Example, SubId, LangCode) VALUES(@rowid, @Offset, @Pos, @Example, @SubId, @LangCode)",
                        [
                            ("rowid", (object?)example.Iid ?? DBNull.Value),
                            ("Offset", example.Offset),
                            ("Pos", example.Pos ?? (object)DBNull.Value),
                            ("Example", example.Example ?? (object)DBNull.Value),
                            ("SubId", example.SubId),
                            ("LangCode", example.LangCode ?? (object)DBNull.Value),
                        ]);
                    }
                });

                examples.Clear();
            }

            foreach (var synset in parser.SynsetEntries)
            {
                // Pos is stored as the one-character text that PartOfSpeechDef.ByteToChar gives
                // for the key's byte; every row built from this synset shares this Pos and Offset.
                var wordNetPos = PartOfSpeechDef.ByteToChar(synset.Key.Pos).ToString();
                var offset = synset.Key.Offset;
                // A synset with null Contents adds no rows but still counts toward count and the
                // flush interval.
                if (synset.Contents != null)
                {
                    foreach (var item in synset.Contents)
                    {
                        var langCode = item.LangCode;
                        // Each item goes to at most one list by its attribute, and each kind
                        // numbers its own ids: two lemmas then one definition get lemma ids 1 and
                        // 2 and definition id 1.
                        if (item.Attribute == OmwItemAttribute.Lemma)
                        {
                            lemmas.Add(new OmwSynsetLemmaEntity.Builder
                            {
                                Iid = ++lemmaCount,
                                Offset = offset,
                                Pos = wordNetPos,
                                Lemma = item.Content,
                                LangCode = langCode,
                            }.Build());
                        }
                        else if (item.Attribute == OmwItemAttribute.Defination)
                        {
                            defs.Add(new OmwSynsetDefEntity.Builder
                            {
                                Iid = ++defCount,
                                Offset = offset,
                                Pos = wordNetPos,
                                Def = item.Content,
                                SubId = item.SubId,
                                LangCode = langCode,
                            }.Build());
                        }
                        else if (item.Attribute == OmwItemAttribute.Example)
                        {
                            examples.Add(new OmwSynsetExampleEntity.Builder
                            {
                                Iid = ++exampleCount,
                                Offset = offset,
                                Pos = wordNetPos,
                                Example = item.Content,
                                SubId = item.SubId,
                                LangCode = langCode,
                            }.Build());
                        }
                        else
                        {
                            // Items with any other attribute are printed as JSON to the console
                            // and are not stored or counted.
                            var json = JsonSerializer.Serialize(item, JsonSerializerOptionsEx.Default);
                            ConEx.Error("Invalid tabItem.\n" + json);
                        }
                    }
                }

                ConEx.DotProgress(++count, false, ct);

                // Flushes after synset 1000, 2000 and so on, so the buffers hold rows from at most
                // 1000 synsets; all three tables are flushed together.
                if (count % 1000 == 0)
                {
                    serialLemmas(conn);
                    serialDefs(conn);
                    serialExamples(conn);
                }
            }
            // Writes what remains after the loop: with 2500 synsets, the rows of the last 500 are
            // written here, and with an exact multiple of 1000 the lists are empty and each flush
            // returns at once.
            serialLemmas(conn);
            serialDefs(conn);
            serialExamples(conn);
        }

        // Prints the synset count and each row total that is above zero, and a warning only when
        // none of the three kinds produced a row.
        ConEx.Ln();
        ConEx.InfoText($"{count} synsets");
        if (lemmaCount > 0)
        {
            ConEx.EmInfoText($" {lemmaCount} lemmas");
        }
        if (defCount > 0)
        {
            ConEx.EmInfoText($" {defCount} definitions");
        }
        if (exampleCount > 0)
        {
            ConEx.EmInfoText($" {exampleCount} examples");
        }
        if (lemmaCount == 0 && defCount == 0 && exampleCount == 0)
        {
            ConEx.WarnText(" [No data]");
        }
        ConEx.Ln();
    }

    /// <summary>
    /// The tables declare no key column; the rowid that the flush functions insert explicitly
    /// serves as each row's id, and no index is created.
    /// </summary>
    private static void InitTables(SqliteConnection conn)
    {
        var sql = @"
            CREATE TABLE IF NOT EXISTS Lemmas (
                Offset Integer,
                Pos Text,
                Lemma Text,
                LangCode Text
            );
            CREATE TABLE IF NOT EXISTS Defs (
                Offset Integer,
                Pos Text,
                Def Text,
                SubId Integer,
                LangCode Text
            );
            CREATE TABLE IF NOT EXISTS Examples (
                Offset Integer,
                Pos Text,
                Example Text,
                SubId Integer,
                LangCode Text
            );";

        SqliteHelper.ExecuteAll(conn, sql);
    }
}
