/*
 * Loads the sense index file from the given directory into a freshly recreated SenseIdx table, one
 * row per line, inside a single SqliteHelper.RunInTransaction call. A bad line is logged and
 * reading goes on. Build returns the count of non-empty lines read, or -1 if the whole load
 * throws.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.WordNet;

public class SenseIdxTableBuilder(SqliteConnection conn, string wn3Dir)
{
    private const string TableName = "SenseIdx";
    private const string SenseIdxFileName = "index.sense";

    public int Build(CancellationToken ct)
    {
        string senseIdxFilePath = Path.Combine(wn3Dir, SenseIdxFileName);
        // Runs outside the try, so a failure here escapes Build instead of returning -1.
        CreateDbTable();
        int lineNum = 0;

        try
        {
            SqliteHelper.RunInTransaction(conn, (conn) =>
            {
                using StreamReader sr = File.OpenText(senseIdxFilePath);

                // Cancellation is checked before each line, and a stopped load still returns its
                // partial count rather than -1.
                while (!sr.EndOfStream && !ct.IsCancellationRequested)
                {
                    try
                    {
                        string? line = sr.ReadLine();

                        if (string.IsNullOrEmpty(line))
                        {
                            // Thrown so the shared catch logs it; the loop then continues with the
                            // next line.
                            throw new Exception("EMPTY line");
                        }

                        // lineNum is incremented before parsing, so a line that then fails to
                        // parse still counts.
                        SenseIdxItem senseIdxItem = SenseIdxItem.Parse(++lineNum, line);
                        InsertToDbTable(conn, senseIdxItem);
                    }
                    catch (Exception e)
                    {
                        ConEx.Exception(e);

                        if (ct.IsCancellationRequested)
                        {
                            return;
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
        DROP TABLE IF EXISTS SenseIdx;
        CREATE TABLE SenseIdx (SenseId Integer Primary Key,SenseKey Text,SynsetOffset Integer,SenseNumber Integer,TagCnt Integer);
        """;

        SqliteHelper.ExecuteAll(conn, sql);
    }

    private void InsertToDbTable(SqliteConnection conn, SenseIdxItem senseIdxItem)
    {
        // Positional VALUES: the parameters must follow the CREATE TABLE column order.
        const string sql = """
        INSERT INTO SenseIdx VALUES(@p1,@p2,@p3,@p4,@p5);
        """;

        SqliteHelper.Execute(conn, sql,
            ("p1", senseIdxItem.SenseId),
            ("p2", senseIdxItem.SenseKey),
            ("p3", senseIdxItem.SynsetOffset),
            ("p4", senseIdxItem.SenseNumber),
            ("p5", senseIdxItem.TagCnt)
        );
    }
}
