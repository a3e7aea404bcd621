using IxvoNo.Cli.Corpus;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Gutenberg;

/// <summary>
/// Rebuilds every table from the RDF files. Each Init drops the existing table, so earlier contents
/// are lost.
/// </summary>
public class GpCatalogMetadataDbBuilder(string dbFilePath)
{
    public string DbFilePath { get; } = dbFilePath;

    public int InputItemCount { get; private set; }
    public int OutputItemCount { get; private set; }
    /// <summary>
    /// Counts only entities that parsed and then threw while inserting. Files that parse to null
    /// add nothing to either count.
    /// </summary>
    public int FailedItemCount => InputItemCount - OutputItemCount;

    public void Build(string sourceFilePath, int limit, int countPerDot,
        CancellationToken ct)
    {
        using var conn = SqliteHelper.Open(DbFilePath);
        SqliteHelper.RunInTransaction(conn, conn1 =>
            Build(conn1, sourceFilePath, limit, countPerDot, ct));
    }

    private void Build(Microsoft.Data.Sqlite.SqliteConnection conn,
        string sourceFilePath, int limit, int countPerDot, CancellationToken ct)
    {
        ConEx.DotProgress(0, false, ct);
        // Tables
        var mainTable = new EbookTable(conn, "Ebooks");
        mainTable.Init();
        var authorTable = new AuthorTable(conn, "Authors");
        authorTable.Init();
        var authorRelationshipTable =
            new EbookAuthorRsTable(conn, "Ebooks_Authors");
        authorRelationshipTable.Init();
        var bookshelfTable = new BookshelfTable(conn, "Bookshelves");
        bookshelfTable.Init();
        var bookshelfRelationshipTable = new GpRelationshipTable(
            conn, "Ebooks_Bookshelves");
        bookshelfRelationshipTable.Init();
        var subjectTable = new SubjectTable(conn, "Subjects");
        subjectTable.Init();
        var subjectRelationshipTable = new GpRelationshipTable(
            conn, "Ebooks_Subjects");
        subjectRelationshipTable.Init();

        var rdfParser = new GpEbookRdfFileParser();
        var dbMapping = new GpEbookTableGpEbookEntityMapping();
        FileReader.ReadFiles(sourceFilePath, (itemCount, entry, ct1) =>
        {
            // A negative limit means no limit. itemCount is supplied by ReadFiles.
            if (limit >= 0 && itemCount >= limit)
                return false;

            // This assumes each entry path begins with sourceFilePath plus one separator. The
            // relative path is used only in the warning.
            var filePathRel = entry.EntryPath.Substring(sourceFilePath.Length + 1);

            PgEbookEntity? ebookEntity;
            using (var reader = entry.StreamReader)
            {
                var fileContent = reader.ReadToEnd();
                ebookEntity = rdfParser.Parse(fileContent);
                if (ebookEntity == null)
                {
                    ConEx.Warn($@"No input word found in '{filePathRel}'");
                }
                else
                {
                    try
                    {
                        // The ebook row is inserted before its relations. If a later insert
                        // throws, rows already written for this ebook stay, because the catch only
                        // logs.
                        mainTable.InsertRow(ebookEntity, dbMapping);
                        var authors = authorTable.InsertRows(
                            ebookEntity.Authors);
                        foreach (var a in authors)
                            authorRelationshipTable.InsertRow((ebookEntity.Iid,
                                a, "crt"));
                        var introAuthors = authorTable.InsertRows(
                            ebookEntity.IntroAuthors);
                        foreach (var a in introAuthors)
                            authorRelationshipTable.InsertRow((ebookEntity.Iid,
                                a, "aui"));
                        var translators = authorTable.InsertRows(
                            ebookEntity.Translators);
                        foreach (var a in translators)
                            authorRelationshipTable.InsertRow((ebookEntity.Iid,
                                a, "trl"));
                        var editors = authorTable.InsertRows(
                            ebookEntity.Editors);
                        foreach (var a in editors)
                            authorRelationshipTable.InsertRow((ebookEntity.Iid,
                                a, "edt"));
                        // Bookshelf and subject Iids are assigned in memory here. Their rows are
                        // written only by the Save calls after the loop.
                        if (ebookEntity.Bookshelves != null)
                        {
                            var iids = bookshelfTable.Add(ebookEntity
                                .Bookshelves);
                            bookshelfRelationshipTable.Add(ebookEntity.Iid,
                                iids);
                        }

                        if (ebookEntity.Subjects != null)
                        {
                            var iids = subjectTable.Add(ebookEntity.Subjects);
                            subjectRelationshipTable.Add(ebookEntity.Iid,
                                iids);
                        }

                        OutputItemCount++;
                    }
                    catch (Exception e)
                    {
                        ConEx.Exception(e);
                    }
                    
                    InputItemCount++;
                    // DotProgress's result decides whether ReadFiles goes on to the next file.
                    return ConEx.DotProgress(InputItemCount, false, ct1,
                        countPerDot);
                }
            }

            // Reached only when parsing returned null.
            return !ct.IsCancellationRequested;
        }, ct);

        // Must run after every file is read, so that all Iids are assigned and the counts are
        // complete.
        bookshelfTable.Save(bookshelfRelationshipTable.CountIid1);
        bookshelfRelationshipTable.Save();
        subjectTable.Save();
        subjectRelationshipTable.Save();
        
        ConEx.Ln(false);
        ConEx.EmInfo($@"{OutputItemCount} items saved.");
    }
}
