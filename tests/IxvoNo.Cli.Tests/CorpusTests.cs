/*
 * Tests for the Corpus jobs. Each import case writes a small tab-separated input, runs the action
 * into a new db and counts the rows of its table. Further tests cover zip input, a text marker
 * line merged with the next line, and a read error from a damaged zip entry. The rest check
 * GenColl's collocate counts and ColDef's cell conversions.
 */
using IxvoNo.Cli.Corpus;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Tests;

public class CorpusTests
{
    /// <summary>
    /// The table name is put straight into the SQL; it only ever receives the fixed names used
    /// below.
    /// </summary>
    static long Count(string db, string table)
    {
        using var conn = SqliteHelper.Open(db, read_only: true);
        return conn.QueryScalar<long>($"SELECT COUNT(*) FROM {table}");
    }

    [Theory]
    [InlineData("ImportLexiconTable", "Lexicon", "wID\tword\tlemma\tPoS\n---\t---\t---\t---\n3\tthe\tthe\tat\n17\tdogs\tdog\tnn2\nbad line\n", 2)]
    [InlineData("ImportCohaLexiconTable", "Lexicon", "17\tDogs\tdogs\tdog\tnn2\n", 1)]
    [InlineData("ImportSourcesTable", "Sources", "1001\t2,345\t1990\tSPOK\t107\tABC\tSome title\tPub info\n", 1)]
    [InlineData("ImportCohaSourcesTable", "Sources", "500001\t3200\tFIC\t1850\tTitle\tDoe, Jane\tPub\tFiction\tyes\n", 1)]
    [InlineData("ImportNowSourcesTable", "Sources", "1\t512\t10-01-01\tUS\tnytimes.com\thttp://x/a\tHeadline\n", 1)]
    [InlineData("ImportGloWbeSourcesTable", "Sources", "1\t1234\tUS G\thttp://x/a\tTitle\n", 1)]
    [InlineData("ImportWikiSourcesTable", "Sources", "1\t800\tSome article\n2\t90\tOther\n", 2)]
    [InlineData("ImportSpanSourcesTable", "Sources", "1\t700\tblog\tES\telpais.com\thttp://x/a\tTitulo\n", 1)]
    [InlineData("ImportCorpusTable", "Corpus", "1001\t1\t3\n1001\t2\t17\n1001\t3\t20\n", 3)]
    [InlineData("ImportTextTable", "Text", "@@1001 The dogs barked .\n@@1002\nSecond text\n", 2)]
    [InlineData("ImportWlpTable", "WLP", "1001\t1\tThe\tthe\tat\n1001\t2\tdogs\tdog\tnn2\n", 2)]
    public void Import_jobs_load_tab_separated_lines_into_their_table(string action, string table, string text, long rows)
    {
        string dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "in.txt"), text);
        string db = Path.Combine(dir, "out.db3");

        // Here the paths are passed as named options; later tests pass them by position.
        var (exitCode, output) = Cli.Run("Corpus", action, "--inputs", Path.Combine(dir, "in.txt"), "--dbFilePath", db);

        Assert.Equal(0, exitCode);
        Assert.Contains("SUMMARY", output);
        Assert.Equal(rows, Count(db, table));
    }

    [Fact]
    public void Import_reads_a_zip_and_a_text_line_merged_with_the_next()
    {
        string dir = Cli.TempDir();
        string zip = Path.Combine(dir, "in.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("text.txt").Open()))
        {
            writer.Write("@@7\nMerged text\n");
        }

        string db = Path.Combine(dir, "out.db3");
        // The zip is given where a text file would go; its entry is read as input.
        Cli.Run("Corpus", "ImportTextTable", zip, db);

        using var conn = SqliteHelper.Open(db, read_only: true);
        // The "@@7" marker with no text takes its text from the following line.
        Assert.Equal("Merged text", conn.QueryScalar<string>("SELECT Text FROM Text WHERE TextId = 7"));
    }

    [Fact]
    public void Import_stops_with_the_error_of_a_file_it_cannot_read()
    {
        string dir = Cli.TempDir();
        string zip = Path.Combine(dir, "in.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "bad.txt", "good.txt" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(string.Concat(Enumerable.Range(1, 100).Select(i => $"{i}\t1\t3\n")));
            }
        }
        var bytes = File.ReadAllBytes(zip);
        // In the ZIP format's first local header, 30 fixed bytes are followed by the name and
        // extra fields, whose lengths are at offsets 26 and 28. This index is the first data byte
        // of bad.txt, and 0xFF there makes its deflate stream unreadable.
        bytes[30 + BitConverter.ToUInt16(bytes, 26) + BitConverter.ToUInt16(bytes, 28)] = 0xFF;
        File.WriteAllBytes(zip, bytes);

        // The InvalidDataException propagates out of Cli.Run instead of becoming an exit code.
        Assert.Throws<InvalidDataException>(() => Cli.Run("Corpus", "ImportCorpusTable", zip, Path.Combine(dir, "out.db3")));
    }

    [Fact]
    public void GenColl_counts_collocates_of_each_node_lemma()
    {
        string dir = Cli.TempDir();
        string lexicon = Path.Combine(dir, "lex.db3"), corpus = Path.Combine(dir, "corpus.db3");
        // Word ids: 3 is the, 17 is dogs with lemma dog, 20 is barked with lemma bark.
        File.WriteAllText(Path.Combine(dir, "lex.txt"), "3\tthe\tthe\tat\n17\tdogs\tdog\tnn2\n20\tbarked\tbark\tvvd\n");
        Cli.Run("Corpus", "ImportLexiconTable", Path.Combine(dir, "lex.txt"), lexicon);
        using (var conn = SqliteHelper.Open(corpus))
        {
            // Both rows carry the ids 3, 17, 20 side by side, so in each text "the" precedes dog
            // and bark follows it.
            conn.ExecuteAll("CREATE TABLE CorpusW(a,b,c,d,e,f,g,h,i,j,k);"
                + "INSERT INTO CorpusW VALUES (1001,2,0,0,0,3,17,20,0,0,0),(1002,2,0,0,0,3,17,20,0,0,0);");
        }

        string collocates = Path.Combine(dir, "coll.db3");
        Assert.Equal(0, Cli.Run("Corpus", "GenColl", corpus, lexicon, collocates).ExitCode);

        using var result = SqliteHelper.Open(collocates, read_only: true);
        var rows = result.Query("SELECT Node, Freq, Coll, CollFreq, Distance FROM Collocates ORDER BY Coll",
            r => $"{r.GetString(0)} {r.GetInt32(1)} {r.GetString(2)} {r.GetInt32(3)} {r.GetDouble(4)}");
        // Results are keyed by lemma (dog, bark), not word form. Each collocate is counted once
        // per text: 2 in total, at distance +1 for bark and -1 for the.
        Assert.Equal(["dog 2 bark 2 1", "dog 2 the 2 -1"], rows);
    }

    /// <summary>
    /// Quotes and thousands separators are removed ("1,234" becomes 1234), an empty cell is 0,
    /// "Yes" is 1 and "f" is 0. Values beyond Int32 still convert, so the result goes through
    /// Convert.ToInt64.
    /// </summary>
    [Theory]
    [InlineData("\"1,234\"", 1234)]
    [InlineData("", 0)]
    [InlineData("Yes", 1)]
    [InlineData("f", 0)]
    [InlineData("70000", 70000)]
    [InlineData("5000000000", 5000000000L)]
    public void ColDef_converts_integer_cells(string cell, long expected)
    {
        Assert.Equal(expected, Convert.ToInt64(ColDef.IntCol("n").ToObject(cell)));
    }

    [Fact]
    public void ColDef_maps_null_text_to_null_keeps_text_and_rejects_a_non_number()
    {
        // In an integer column the text "NULL" becomes null, while a text column keeps "null" as
        // written. Trailing letters after digits throw FormatException.
        Assert.Null(ColDef.IntCol("n").ToObject("NULL"));
        Assert.Equal("null", ColDef.TextCol("t").ToObject("null"));
        Assert.Throws<FormatException>(() => ColDef.IntCol("n").ToObject("12abc"));
    }
}
