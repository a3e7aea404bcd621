/*
 * Builds a collocation table from a word-indexed corpus. First a word-id-to-lemma map is read from
 * the lexicon database. Then each corpus row's nine-word window is folded into per-lemma CollNode
 * counts. Finally the counts are written to a freshly recreated Collocates table in a separate
 * database. Create fixes this order because GenColl resolves word ids only through the map that
 * LoadLexiconTable fills; ids left out of that map drop out both as nodes and as collocates. Both
 * loops print progress and poll the cancellation token, and a cancelled run still saves whatever
 * it gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;
using static IxvoNo.Internal.CommandLine.ConEx;

namespace IxvoNo.Cli.Corpus
{
    public class CollocateTableCreator
    {
        private readonly string _collocatesFilePath;
        private readonly string _corpusFilePath;
        private readonly string _lexiconFilePath;
        private static string TableName => "Collocates";
        /// <summary>
        /// Maps word id to trimmed lemma; filled by LoadLexiconTable, and ids rejected by its
        /// filters are absent.
        /// </summary>
        private readonly IDictionary<int, string> _lemmaDict = new Dictionary<int, string>();

        public CollocateTableCreator (string corpusFilePath, string lexiconFilePath, string collocatesFilePath)
        {
            _corpusFilePath = corpusFilePath;
            _lexiconFilePath = lexiconFilePath;
            _collocatesFilePath = collocatesFilePath;
        }

        /// <summary>
        /// A negative maxLines means no limit; otherwise at most that many rows with a known node
        /// lemma are counted.
        /// </summary>
        public void Create (int maxLines = -1, CancellationToken ct = default)
        {
            BlueLn("Loading Lexicon...");
            LoadLexiconTable();

            BlueLn("Creating Collocates...");
            var colls = GenColl(maxLines, ct);

            BlueLn($"Saving {colls.Count} Collocates...");
            SaveCollocatesTable(colls, ct);
        }

        private Dictionary<string, CollNode> GenColl (int maxLines = -1, CancellationToken ct = default)
        {
            var coll_dict = new Dictionary<string, CollNode>();
            using var conn = SqliteHelper.Open(_corpusFilePath, read_only: true);
            var c = 0;
            Magenta($"{c:0000}\t");
            var table_name = "CorpusW";
            var sql = $"SELECT * FROM {table_name}";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                if (maxLines >= 0 && c >= maxLines) break;

                // Columns 2 to 10 hold the word ids of a window: four before the node (m4..m1),
                // the node itself in column 6, and four after (p1..p4). An id missing from the map
                // leaves its variable null, and AddColl ignores null.
                _lemmaDict.TryGetValue(reader.GetInt32(2), out var m4);
                _lemmaDict.TryGetValue(reader.GetInt32(3), out var m3);
                _lemmaDict.TryGetValue(reader.GetInt32(4), out var m2);
                _lemmaDict.TryGetValue(reader.GetInt32(5), out var m1);
                _lemmaDict.TryGetValue(reader.GetInt32(6), out var node_lemma);
                _lemmaDict.TryGetValue(reader.GetInt32(7), out var p1);
                _lemmaDict.TryGetValue(reader.GetInt32(8), out var p2);
                _lemmaDict.TryGetValue(reader.GetInt32(9), out var p3);
                _lemmaDict.TryGetValue(reader.GetInt32(10), out var p4);

                // Rows whose node id has no lemma are skipped without advancing the counter, so
                // maxLines and the progress marks count only accepted rows.
                if (!string.IsNullOrEmpty(node_lemma))
                {
                    if (!coll_dict.TryGetValue(node_lemma, out var node))
                    {
                        node = new CollNode();
                        coll_dict.Add(node_lemma, node);
                    }
                    node.IncCount();
                    node.AddColl(m4, -4);
                    node.AddColl(m3, -3);
                    node.AddColl(m2, -2);
                    node.AddColl(m1, -1);
                    node.AddColl(p1, +1);
                    node.AddColl(p2, +2);
                    node.AddColl(p3, +3);
                    node.AddColl(p4, +4);

                    c++;
                    // Progress output prints a dot every 100,000 counted rows, a space every
                    // million, and a new numbered line every five million.
                    if (c % 100000 == 0)
                    {
                        Magenta(".");
                        // Cancellation is checked only at these 100,000-row marks; breaking out
                        // returns the partial dictionary, which Create still saves.
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    if (c % 1000000 == 0) Magenta(" ");
                    if (c % 5000000 == 0) Magenta($"\n{c / 5000000:0000}\t");
                }
            }

            return coll_dict;
        }

        private void SaveCollocatesTable (Dictionary<string, CollNode> collNodeDictionary, CancellationToken ct)
        {
            using var conn = CreateCollocatesDb(_collocatesFilePath);
            try
            {
                SqliteHelper.RunInTransaction(conn, conn =>
                {
                    var c = 0;
                    foreach (var it in collNodeDictionary)
                    {
                        var node = it.Key;
                        var info = it.Value;
                        const string insert_sql = "INSERT INTO Collocates (Node, Freq, Coll, CollFreq, Distance) VALUES(@Node,@Freq,@Coll,@CollFreq,@Distance)";
                        var node_freq = info.NodeFreq;
                        var list = info.Colls.ToList();
                        // Sorts collocates by frequency, highest first, breaking ties by smaller
                        // absolute summed distance: (5, -3) comes before (5, 8), which comes
                        // before (4, 0).
                        list.Sort((a, b) => a.Value.FreqCount > b.Value.FreqCount ? -1 :
                            a.Value.FreqCount < b.Value.FreqCount ? 1 :
                            Math.Abs(a.Value.TotalDistance) < Math.Abs(b.Value.TotalDistance) ? -1 :
                            Math.Abs(a.Value.TotalDistance) > Math.Abs(b.Value.TotalDistance) ? 1 : 0);
                        var count = 0; var limit_per = 500;

                        foreach (var coll in list)
                        {
                            var coll_node = coll.Key;
                            var coll_freq = coll.Value.FreqCount;
                            // The list is sorted by frequency, highest first, so the first single
                            // occurrence means every remaining collocate is also single.
                            if (coll_freq == 1) break; // only accept coll occurs more than 1 time.

                            // Stores the mean signed offset rounded to three places: a total of -7
                            // over 3 hits gives -2.333.
                            var dist = Math.Round((double)coll.Value.TotalDistance / coll_freq, 3);
                            conn.Execute(insert_sql, ("Node", node), ("Freq", node_freq), ("Coll", coll_node), ("CollFreq", coll_freq), ("Distance", dist));
                            // Caps each node at 500 rows, which the sort makes the most frequent
                            // collocates.
                            if (++count == limit_per) break;
                        }

                        c++;
                        if (c % 10000 == 0)
                        {
                            Magenta(".");
                            // Checked every 10,000 nodes; breaking ends the loop early, and the
                            // index is still built over the rows already written.
                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }
                        }

                        if (c % 100000 == 0)
                        {
                            Magenta(" ");
                        }
                        if (c % 500000 == 0)
                        {
                            Magenta("\n");
                        }
                    }
                });
                MagentaLn("");
                Info("Creating index...");
                CreateIndex(conn);
            }
            catch
            {
                MagentaLn("");
                Error("Save Collocates failed.");
                throw;
            }
        }

        /// <summary>
        /// With the defaults, single-character lemmas are dropped and the first/last-character test
        /// below is applied.
        /// </summary>
        private void LoadLexiconTable (bool includeSingleChar = false, bool trimSymbolAndDigit = true)
        {
            var table_name = "Lexicon";
            var sql = $"SELECT WordId, Lemma FROM {table_name}";
            using var conn = SqliteHelper.Open(_lexiconFilePath, read_only: true);
            var lemmas = conn.Query(sql, reader => (reader.GetInt32(0), reader.GetString(1)));
            foreach (var lemma_rec in lemmas)
            {
                var (id, str) = lemma_rec;
                str = str.Trim();

                if (string.IsNullOrEmpty(str) || (!includeSingleChar && str.Length == 1)) continue;

                if (trimSymbolAndDigit)
                {
                    // First letter must be a letter or '
                    var c1 = str[0];
                    // Only ASCII letters pass this test, so "'tis" and "u.s." are kept while "3d"
                    // and "ab1" are rejected.
                    if (!((c1 >= 'a' && c1 <= 'z') || (c1 >= 'A' && c1 <= 'Z') || (c1 == '\''))) continue;

                    // Last letter must be a letter or '.'
                    var c2 = str[str.Length - 1];
                    if (!((c2 >= 'a' && c2 <= 'z') || (c2 >= 'A' && c2 <= 'Z') || (c2 == '.'))) continue;
                }

                // A later row with the same WordId overwrites the earlier lemma.
                _lemmaDict[id] = str;
            }
        }

        private SqliteConnection CreateCollocatesDb (string filePath)
        {
            var conn = SqliteHelper.Open(filePath, read_only: false);
            // Dropping the table first makes each run replace the previous Collocates data rather
            // than append to it.
            var create_sql = $"DROP TABLE IF EXISTS {TableName}; " +
                $"CREATE TABLE {TableName} (Node Text, Freq Integer, Coll Text, CollFreq Integer, Distance Double)";
            conn.ExecuteAll(create_sql);
            return conn;
        }

        private void CreateIndex (SqliteConnection conn)
        {
            // The table was just recreated and dropping it also removes its indexes, so this name
            // is free when the index is created.
            var create_sql =
            $"CREATE INDEX index_node ON {TableName} (Node);";
            conn.Execute(create_sql);
        }
    }
}
