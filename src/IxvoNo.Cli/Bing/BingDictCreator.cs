using Microsoft.Data.Sqlite;
using IxvoNo.Cli.Corpus;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;
using System.Text.Json;

namespace IxvoNo.Cli.Bing;

public class BingDictCreator
{
    private readonly string tableName = "BingDict";

    private const string Col1 = "HeadWord";
    private const string Col2 = "Word";
    private const string Col3 = "PhoneticUs";
    private const string Col4 = "PhoneticUk";
    private const string Col5 = "PosDefs";
    private const string Col6 = "Inflections";
    private const string Col7 = "Synonyms";
    private const string Col8 = "Antonyms";
    private const string Col9 = "Colls";
    private const string Col10 = "AuthEcDefs";
    private const string Col11 = "EcDefs";
    private const string Col12 = "EeDefs";
    private const string Col13 = "WebDefs";
    private const string Col14 = "Examples";
    private const string Col15 = "Similars";
    private static readonly string[] InsertColumns =
    [
        Col1, Col2, Col3, Col4, Col5, Col6, Col7, Col8, Col9, Col10,
        Col11, Col12, Col13, Col14, Col15
    ];

    private void CreateTable(SqliteConnection conn)
    {
        var sql = $"DROP TABLE IF EXISTS {tableName};\n" + $@"CREATE TABLE {tableName} " +
            $@"({Col1}, {Col2}, {Col3}, {Col4}, {Col5}, {Col6}, {Col7}, {Col8}, {Col9}, {Col10}, {Col11}, {Col12}, {Col13}, {Col14}, {Col15});";

        SqliteHelper.ExecuteAll(conn, sql);
    }

    private static void SetInsertParameters(SqliteCommand cmd, BingDictEntryEntity dictContent)
    {
        cmd.Parameters[$"@{Col1}"].Value = (object?)dictContent.Headword  ?? DBNull.Value;
        cmd.Parameters[$"@{Col2}"].Value = (object?)dictContent.Word  ?? DBNull.Value;
        cmd.Parameters[$"@{Col3}"].Value = (object?)dictContent.PhoneticUs  ?? DBNull.Value;
        cmd.Parameters[$"@{Col4}"].Value = (object?)dictContent.PhoneticUk  ?? DBNull.Value;
        cmd.Parameters[$"@{Col5}"].Value = (object?)JsonSerializer.Serialize(dictContent.PosDefs)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col6}"].Value = (object?)JsonSerializer.Serialize(dictContent.Inflections)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col7}"].Value = (object?)JsonSerializer.Serialize(dictContent.Synonyms)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col8}"].Value = (object?)JsonSerializer.Serialize(dictContent.Antonyms)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col9}"].Value = (object?)JsonSerializer.Serialize(dictContent.Colls)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col10}"].Value = (object?)JsonSerializer.Serialize(dictContent.EcAuthDef)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col11}"].Value = (object?)JsonSerializer.Serialize(dictContent.EcDefs)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col12}"].Value = (object?)JsonSerializer.Serialize(dictContent.EeDefs)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col13}"].Value = (object?)JsonSerializer.Serialize(dictContent.WebDefs)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col14}"].Value = (object?)JsonSerializer.Serialize(dictContent.Examples)  ?? DBNull.Value;
        cmd.Parameters[$"@{Col15}"].Value = (object?)JsonSerializer.Serialize(dictContent.Similars)  ?? DBNull.Value;
    }

    public void BuildFromDbFile(string sourceDbFilePath, string dbFilePath, int maxItems = -1,
        CancellationToken ct = default)
    {
        using var sourceConn = SqliteHelper.Open(sourceDbFilePath, true);
        using var conn = SqliteHelper.Open(dbFilePath);
        CreateTable(conn);

        var parser = new BingDictHtmlParser();

        var num = 0;
        try
        {
            SqliteHelper.RunInTransaction(conn, c =>
            {
                var allContents = ReadHtmlContent(sourceConn);

                using var insertCmd = SqliteHelper.CreateInsertCommand(c, tableName, InsertColumns);
                ConEx.DotProgress(num, ct: ct);
                foreach (var htmlFileNameContent in allContents)
                {
                    if (maxItems >= 0 && num >= maxItems)
                        break;
                    var name = htmlFileNameContent.Item1;
                    var content = htmlFileNameContent.Item2;

                    var dictContent = parser.ParseHtml(content)!;

                    if (dictContent == null)
                    {
                        ConEx.Warn($"No input word found in '{name}'");
                        if (ct.IsCancellationRequested)
                            break;
                        continue;
                    }

                    SetInsertParameters(insertCmd, dictContent);
                    insertCmd.ExecuteNonQuery();
                    if (!ConEx.DotProgress(++num, ct: ct))
                        break;
                }
            });
        }
        catch (Exception)
        {
            ConEx.Ln();
            ConEx.Error("Failed.");
            throw;
        }

        ConEx.Ln();
        ConEx.EmInfo($"{num} items saved.");
    }

    private IEnumerable<(string, string)> ReadHtmlContent(SqliteConnection conn)
    {
        return SqliteHelper.Query(conn, "SELECT FileName, Content From HtmlFiles",
            reader => (reader.GetString(0), reader.GetString(1)));
    }

    public void BuildFromFile(string filePathOrDir, string dbFilePath, int maxItems = -1,
        CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(filePathOrDir);

        using var conn = SqliteHelper.Open(dbFilePath);
        CreateTable(conn);

        var parser = new BingDictHtmlParser();

        SqliteHelper.RunInTransaction(conn, c =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(c, tableName, InsertColumns);

            FileReader.ReadFiles(filePathOrDir, (num, entryPath, ct1) =>
            {
                if (maxItems >= 0 && num >= maxItems)
                    return false;

                var rawFile = entryPath.EntryPath[(dir.Length + 1)..];
                using (var sr = entryPath.StreamReader)
                {
                    var content = sr.ReadToEnd();

                    var dictContent = parser.ParseHtml(content)!;

                    if (dictContent == null)
                    {
                        ConEx.Warn($"No input word found in '{rawFile}'");
                        return !ct.IsCancellationRequested;
                    }

                    SetInsertParameters(cmd, dictContent!);
                    cmd.ExecuteNonQuery();
                }

                return ConEx.DotProgress(num, ct: ct1);
            }, ct);
        });
        ConEx.Ln();
    }
}
