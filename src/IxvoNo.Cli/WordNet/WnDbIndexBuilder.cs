/*
 * Reads the four index files of the given directory in noun, verb, adj, adv order and stores each
 * lemma line as a row of a freshly recreated WnDbIndex table, inside a single
 * SqliteHelper.RunInTransaction call. Each line becomes a WnSenseIndex, and its pointer symbols
 * and synset offsets are joined back into space-separated text. Bad lines are logged and skipped.
 * Build returns the number of lemma lines attempted, or -1 if the whole load throws.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Jieba.Segmenter.Common;
using IxvoNo.WordNet;

namespace IxvoNo.Cli.WordNet;

public class WnDbIndexBuilder(SqliteConnection conn, string wn3Dir)
{
    private const string TableName = "WnDbIndex";

    private const string LemmaCol = "Lemma";
    private const string PosCol = "PoS";
    private const string SynsetCntCol = "SynsetCnt";
    private const string SynsetOffsetsCol = "SynsetOffsets";
    private const string TagSenseCntCol = "TagSenseCnt";
    private const string PtrCntCol = "PtrCnt";
    private const string PtrSymbolsCol = "PtrSymbols";

    private static readonly string[] IndexFileNames = ["index.noun", "index.verb", "index.adj", "index.adv"];

    public int Build(CancellationToken ct)
    {
        // Drops any earlier table first, and runs outside the try, so a failure here escapes Build
        // rather than returning -1.
        CreateDbTable();
        int lineNum = 0;

        try
        {
            SqliteHelper.RunInTransaction(conn, (conn) =>
            {
                foreach (string indexFileName in IndexFileNames)
                {
                    using StreamReader sr = File.OpenText(Path.Combine(wn3Dir, indexFileName));

                    while (!sr.EndOfStream && !ct.IsCancellationRequested)
                    {
                        try
                        {
                            string? line = sr.ReadLine();

                            if (string.IsNullOrEmpty(line))
                            {
                                throw new Exception("EMPTY line");
                            }

                            // Lines starting with two spaces are skipped without being counted.
                            if (line.StartsWith("  "))
                            {
                                continue;
                            }

                            // Counted before Create, so lines that then fail are still in the
                            // returned total.
                            lineNum++;
                            var senseIndex = WnSenseIndex.Create(line);
                            InsertToDbTable(conn, senseIndex);
                        }
                        catch (Exception e)
                        {
                            ConEx.Exception(e);

                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                    }
                }
            });

            return lineNum;
        }
        catch (Exception e)
        {
            ConEx.Exception(e);
            return -1;
        }
    }

    private void CreateDbTable()
    {
        const string sql = """
        DROP TABLE IF EXISTS WnDbIndex;
        CREATE TABLE WnDbIndex (Lemma Text,PoS Text,TagSenseCnt Integer,SynsetCnt Integer,PtrCnt Integer,PtrSymbols Text,SynsetOffsets Text);
        """;

        SqliteHelper.ExecuteAll(conn, sql);
    }

    private void InsertToDbTable(SqliteConnection conn, WnSenseIndex senseIndex)
    {
        // Positional VALUES: p3 must be the tagged sense count and p4 the sense count to match the
        // CREATE TABLE column order.
        const string sql = """
        INSERT INTO WnDbIndex VALUES(@p1,@p2,@p3,@p4,@p5,@p6,@p7);
        """;

        string ptrSymbols = senseIndex.PointerTypes.Select(t => t.Symbol).Join(" ");
        // E.g. offsets 1740 and 2137 are stored as "1740 2137".
        string offsets = senseIndex.SynsetOffsets.Select(t => t.ToString()).Join(" ");

        // Underscores in the lemma become spaces, e.g. "hot_dog" is stored as "hot dog".
        SqliteHelper.Execute(conn, sql,
            ("p1", senseIndex.Word.Replace('_', ' ')),
            ("p2", senseIndex.PartOfSpeech.Symbol),
            ("p3", senseIndex.TaggedSenseCount),
            ("p4", senseIndex.SenseCount),
            ("p5", senseIndex.PointerTypes.Length),
            ("p6", ptrSymbols),
            ("p7", offsets)
        );
    }
}
