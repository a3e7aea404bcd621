using Microsoft.Data.Sqlite;
using IxvoNo.Cli.Corpus;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;
using System.Text.Json;

namespace IxvoNo.Cli.Bing;

/// <summary>
/// Rebuilds the BingDict table from either a source SQLite database of HTML pages or HTML files on
/// disk, one row per parsed entry.
/// </summary>
public class BingDictCreator
{
    private readonly string tableName = "BingDict";

    private const string HeadWordCol = "HeadWord";
    private const string WordCol = "Word";
    private const string PhoneticUsCol = "PhoneticUs";
    private const string PhoneticUkCol = "PhoneticUk";
    private const string PosDefsCol = "PosDefs";
    private const string InflectionsCol = "Inflections";
    private const string SynonymsCol = "Synonyms";
    private const string AntonymsCol = "Antonyms";
    private const string CollsCol = "Colls";
    private const string AuthEcDefsCol = "AuthEcDefs";
    private const string EcDefsCol = "EcDefs";
    private const string EeDefsCol = "EeDefs";
    private const string WebDefsCol = "WebDefs";
    private const string ExamplesCol = "Examples";
    private const string SimilarsCol = "Similars";
    /// <summary>
    /// Must list the same columns as the CREATE TABLE in CreateTable; SetInsertParameters looks up
    /// each one as "@" plus the column name.
    /// </summary>
    private static readonly string[] InsertColumns =
    [
        HeadWordCol, WordCol, PhoneticUsCol, PhoneticUkCol, PosDefsCol, InflectionsCol, SynonymsCol, AntonymsCol, CollsCol, AuthEcDefsCol,
        EcDefsCol, EeDefsCol, WebDefsCol, ExamplesCol, SimilarsCol
    ];

    private void CreateTable(SqliteConnection conn)
    {
        // Dropping first means every build replaces earlier rows. The columns carry no declared
        // types, so SQLite stores whatever each parameter holds.
        var sql = $"DROP TABLE IF EXISTS {tableName};\n" + $@"CREATE TABLE {tableName} " +
            $@"({HeadWordCol}, {WordCol}, {PhoneticUsCol}, {PhoneticUkCol}, {PosDefsCol}, {InflectionsCol}, {SynonymsCol}, {AntonymsCol}, {CollsCol}, {AuthEcDefsCol}, {EcDefsCol}, {EeDefsCol}, {WebDefsCol}, {ExamplesCol}, {SimilarsCol});";

        SqliteHelper.ExecuteAll(conn, sql);
    }

    private static void SetInsertParameters(SqliteCommand cmd, BingDictEntryEntity dictContent)
    {
        // A null string becomes SQL NULL through DBNull.Value.
        cmd.Parameters[$"@{HeadWordCol}"].Value = (object?)dictContent.Headword  ?? DBNull.Value;
        cmd.Parameters[$"@{WordCol}"].Value = (object?)dictContent.Word  ?? DBNull.Value;
        cmd.Parameters[$"@{PhoneticUsCol}"].Value = (object?)dictContent.PhoneticUs  ?? DBNull.Value;
        cmd.Parameters[$"@{PhoneticUkCol}"].Value = (object?)dictContent.PhoneticUk  ?? DBNull.Value;
        // A null list is written as the JSON text "null", not as SQL NULL.
        cmd.Parameters[$"@{PosDefsCol}"].Value = JsonSerializer.Serialize(dictContent.PosDefs);
        cmd.Parameters[$"@{InflectionsCol}"].Value = JsonSerializer.Serialize(dictContent.Inflections);
        cmd.Parameters[$"@{SynonymsCol}"].Value = JsonSerializer.Serialize(dictContent.Synonyms);
        cmd.Parameters[$"@{AntonymsCol}"].Value = JsonSerializer.Serialize(dictContent.Antonyms);
        cmd.Parameters[$"@{CollsCol}"].Value = JsonSerializer.Serialize(dictContent.Colls);
        // EcAuthDef is stored in the AuthEcDefs column.
        cmd.Parameters[$"@{AuthEcDefsCol}"].Value = JsonSerializer.Serialize(dictContent.EcAuthDef);
        cmd.Parameters[$"@{EcDefsCol}"].Value = JsonSerializer.Serialize(dictContent.EcDefs);
        cmd.Parameters[$"@{EeDefsCol}"].Value = JsonSerializer.Serialize(dictContent.EeDefs);
        cmd.Parameters[$"@{WebDefsCol}"].Value = JsonSerializer.Serialize(dictContent.WebDefs);
        cmd.Parameters[$"@{ExamplesCol}"].Value = JsonSerializer.Serialize(dictContent.Examples);
        cmd.Parameters[$"@{SimilarsCol}"].Value = JsonSerializer.Serialize(dictContent.Similars);
    }

    public void BuildFromDbFile(string sourceDbFilePath, string dbFilePath, int maxItems = -1,
        CancellationToken ct = default)
    {
        using var sourceConn = SqliteHelper.Open(sourceDbFilePath, true);
        using var conn = SqliteHelper.Open(dbFilePath);
        CreateTable(conn);

        var parser = new BingDictHtmlParser();

        var count = 0;
        try
        {
            SqliteHelper.RunInTransaction(conn, c =>
            {
                var allContents = ReadHtmlContent(sourceConn);

                using var insertCmd = SqliteHelper.CreateInsertCommand(c, tableName, InsertColumns);
                // Draws the progress display for zero items before the first entry.
                ConEx.DotProgress(count, ct: ct);
                foreach (var htmlFileNameContent in allContents)
                {
                    // A negative maxItems means no limit. Only inserted rows are counted, so with
                    // maxItems 100 exactly 100 rows are saved even if pages were skipped.
                    if (maxItems >= 0 && count >= maxItems)
                        break;
                    var name = htmlFileNameContent.Item1;
                    var content = htmlFileNameContent.Item2;

                    var dictContent = parser.ParseHtml(content);

                    if (dictContent == null)
                    {
                        ConEx.Warn($"No input word found in '{name}'");
                        // DotProgress is not reached on this path, so cancellation is checked
                        // here.
                        if (ct.IsCancellationRequested)
                            break;
                        continue;
                    }

                    SetInsertParameters(insertCmd, dictContent);
                    insertCmd.ExecuteNonQuery();
                    // count is increased before the call, so the first insert reports 1. A false
                    // result ends the loop.
                    if (!ConEx.DotProgress(++count, ct: ct))
                        break;
                }
            });
        }
        catch (Exception)
        {
            // Ends the progress line before the error, which is then rethrown.
            ConEx.Ln();
            ConEx.Error("Failed.");
            throw;
        }

        ConEx.Ln();
        ConEx.EmInfo($"{count} items saved.");
    }

    private IEnumerable<(string, string)> ReadHtmlContent(SqliteConnection conn)
    {
        return SqliteHelper.Query(conn, "SELECT FileName, Content From HtmlFiles",
            reader => (reader.GetString(0), reader.GetString(1)));
    }

    public void BuildFromFile(string filePathOrDir, string dbFilePath, int maxItems = -1,
        CancellationToken ct = default)
    {
        // Used only to shorten entry paths for warnings. For "data/html/a.html" this is
        // "data/html", and the warning shows "a.html".
        var dir = Path.GetDirectoryName(filePathOrDir);

        using var conn = SqliteHelper.Open(dbFilePath);
        CreateTable(conn);

        var parser = new BingDictHtmlParser();

        SqliteHelper.RunInTransaction(conn, c =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(c, tableName, InsertColumns);

            FileReader.ReadFiles(filePathOrDir, (num, entryPath, ct1) =>
            {
                // num comes from ReadFiles and is not a count of inserted rows kept here.
                if (maxItems >= 0 && num >= maxItems)
                    return false;

                var rawFile = entryPath.EntryPath[(dir.Length + 1)..];
                using (var sr = entryPath.StreamReader)
                {
                    var content = sr.ReadToEnd();

                    var dictContent = parser.ParseHtml(content);

                    if (dictContent == null)
                    {
                        ConEx.Warn($"No input word found in '{rawFile}'");
                        // Returning false stops ReadFiles once cancellation is requested.
                        return !ct.IsCancellationRequested;
                    }

                    SetInsertParameters(cmd, dictContent);
                    cmd.ExecuteNonQuery();
                }

                // Uses the token ReadFiles passes in, not ct.
                return ConEx.DotProgress(num, ct: ct1);
            }, ct);
        });
        ConEx.Ln();
    }
}
