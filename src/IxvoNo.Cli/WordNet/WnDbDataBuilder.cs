/*
 * Reads the four part-of-speech data files of the given directory in noun, verb, adj, adv order
 * and stores each synset line as a row of a freshly recreated WnDbData table, inside a single
 * SqliteHelper.RunInTransaction call. Each line is parsed into a WnSynset, and its word, pointer
 * and frame lists are flattened back into space-separated text columns. Bad lines are logged and
 * skipped. Build returns the number of synset lines attempted, or -1 if the whole load throws.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;
using IxvoNo.Jieba.Segmenter.Common;
using IxvoNo.WordNet;

namespace IxvoNo.Cli.WordNet;

public class WnDbDataBuilder(SqliteConnection conn, string wn3Dir)
{
    private const string TableName = "WnDbData";

    private const string SynsetOffsetCol = "SynsetOffset";
    private const string LexFileNumCol = "LexFileNum";
    private const string SynsetTypeCol = "SynsetType";
    private const string WordCntCol = "WordCnt";
    private const string WordsCol = "Words";
    private const string PtrCntCol = "PtrCnt";
    private const string PtrsCol = "Ptrs";
    private const string FramesCol = "Frames";
    private const string GlossCol = "Gloss";

    private static readonly string[] DataFileNames = ["data.noun", "data.verb", "data.adj", "data.adv"];

    public int Build(CancellationToken ct)
    {
        CreateDbTable();
        int lineNum = 0;

        try
        {
            SqliteHelper.RunInTransaction(conn, (conn) =>
            {
                foreach (string dataFileName in DataFileNames)
                {
                    using StreamReader sr = File.OpenText(Path.Combine(wn3Dir, dataFileName));

                    while (!sr.EndOfStream && !ct.IsCancellationRequested)
                    {
                        try
                        {
                            string? line = sr.ReadLine();

                            if (string.IsNullOrEmpty(line))
                            {
                                throw new Exception("EMPTY line");
                            }

                            // Lines starting with two spaces are skipped without being counted or
                            // parsed.
                            if (line.StartsWith("  "))
                            {
                                continue;
                            }

                            // Counted before parsing, so lines that fail to parse are included in
                            // the returned total.
                            lineNum++;
                            var wnSynset = WnSynset.Parse(line);
                            InsertToDbTable(conn, wnSynset);
                        }
                        catch (Exception e)
                        {
                            ConEx.Exception(e);

                            if (ct.IsCancellationRequested)
                            {
                                // Leaves only the current file's loop; each remaining file is
                                // still opened, but its while condition stops reading at once.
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
        DROP TABLE IF EXISTS WnDbData;
        CREATE TABLE WnDbData (SynsetOffset Integer,LexFileNum Integer,SynsetType Text,WordCnt Integer,Words Text,PtrCnt Integer,Ptrs Text,Frames Text,Gloss Text);
        """;

        SqliteHelper.ExecuteAll(conn, sql);
    }

    private void InsertToDbTable(SqliteConnection conn, WnSynset synset)
    {
        const string sql = """
        INSERT INTO WnDbData VALUES(@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9);
        """;

        // Each word becomes "lemma hexid", e.g. Word "dog" with UniqueId 10 gives "dog A".
        string? words = synset.Words
            .Select(t => $"{t.Word} {t.UniqueId:X}")
            .Join(" ");

        // Each pointer gives its symbol, target offset and part-of-speech symbol, then source and
        // dest as two lowercase hex digits each, e.g. Source 1 and Dest 10 give "010a".
        string? ptrs = synset.Pointers
            .Select(t => $"{t.PointerType.Symbol} {t.TargetOffset} {t.PartOfSpeech.Symbol} {t.Source:x2}{t.Dest:x2}")
            .Join(" ");

        // E.g. two frames numbered 1 and 8 with To 0 and 3 give "02 + 01 00 + 08 03"; a synset
        // without frames passes null.
        string? frames = synset.Frames.Count is 0 ? null
            : $"{synset.Frames.Count:D2} {synset.Frames
                .Select(t => $"+ {t.Frame.FrameNum:D2} {t.To:x2}")
                .Join(" ")}";

        // Satellite adjectives are stored with type "s" instead of their part-of-speech symbol;
        // the parameter order must match the CREATE TABLE columns.
        SqliteHelper.Execute(conn, sql,
            ("p1", synset.Hereiam),
            ("p2", synset.Fnum),
            ("p3", synset.AdjSynSetType == AdjSynSetType.Satellite ? "s" : synset.PartOfSpeech.Symbol),
            ("p4", synset.Words.Length),
            ("p5", words),
            ("p6", synset.Pointers.Length),
            ("p7", ptrs),
            ("p8", frames),
            ("p9", synset.Definition)
        );
    }
}
