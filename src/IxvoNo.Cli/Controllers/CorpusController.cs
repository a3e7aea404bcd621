using System;
using System.Threading.Tasks;
using IxvoNo.Cli.Corpus;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli.Controllers;

/// <summary>
/// Commands for corpus
/// </summary>
[Help("Corpus utilities")]
public class CorpusController
{
    #region ImportLexiconTable

    /// <summary>
    /// Parse lexicon table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import lexicon table.")]
    public async Task ImportLexiconTable(
        string inputs, 
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        var creator = new CorpusTableCreator("Lexicon",
            maxLines,
            [
                ColDef.IntCol("WordId", true),
                ColDef.TextCol("Word"),
                ColDef.TextCol("Lemma"),
                ColDef.TextCol("PoS")
            ]);
        // Passing ct to Task.Run means an already cancelled token stops the import from starting
        // at all. CreateTable gets the same token to stop partway through.
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion
    #region ImportCohaLexiconTable
    /// <summary>
    /// Parse lexicon table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import COHA lexicon table.")]
    public async Task ImportCohaLexiconTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // This uses the same table name as ImportLexiconTable, with an extra WordLC column between
        // Word and Lemma.
        var creator = new CorpusTableCreator("Lexicon",
            maxLines,
            [
                ColDef.IntCol("WordId", true),
                ColDef.TextCol("Word"),
                ColDef.TextCol("WordLC"),
                ColDef.TextCol("Lemma"),
                ColDef.TextCol("PoS")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion

    #region ImportSourcesTable

    /// <summary>
    /// Parse source table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import sources table.")]
    public async Task ImportSourcesTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        var creator = new CorpusTableCreator("Sources",
            maxLines,
            [
                ColDef.IntCol("TextId", true),
                ColDef.IntCol("Words"),
                ColDef.IntCol("Year"),
                ColDef.TextCol("Genre"),
                ColDef.TextCol("SubGenre"),
                ColDef.TextCol("Source"),
                ColDef.TextCol("Title"),
                ColDef.TextCol("PubInfo")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion
    #region ImportCohaSourcesTable
    /// <summary>
    /// Parse source table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import COHA sources table.")]
    public async Task ImportCohaSourcesTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // In this column list Genre comes before Year, the reverse of ImportSourcesTable. It also
        // adds Author, Classification and a bool Fixed column.
        var creator = new CorpusTableCreator("Sources",
            maxLines,
            [
                ColDef.IntCol("TextId", true),
                ColDef.IntCol("Words"),
                ColDef.TextCol("Genre"),
                ColDef.IntCol("Year"),
                ColDef.TextCol("Title"),
                ColDef.TextCol("Author"),
                ColDef.TextCol("PubInfo"),
                ColDef.TextCol("Classification"),
                ColDef.BoolCol("Fixed")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion
    #region ImportNowSourcesTable

    /// <summary>
    /// Parse source table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import NOW sources table.")]
    public async Task ImportNowSourcesTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // Date is kept as a text column here, not an int like Year in the other source imports.
        var creator = new CorpusTableCreator("Sources",
            maxLines,
            [
                ColDef.IntCol("TextId", true),
                ColDef.IntCol("Words"),
                ColDef.TextCol("Date"),
                ColDef.TextCol("Country"),
                ColDef.TextCol("Website"),
                ColDef.TextCol("Url"),
                ColDef.TextCol("Title")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion

    #region ImportGloWbeSourcesTable

    /// <summary>
    /// Parse source table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import GloWbE sources table.")]
    public async Task ImportGloWbeSourcesTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // Country and genre share one text column, Country_Genre. ImportSpanSourcesTable keeps
        // them as separate columns.
        var creator = new CorpusTableCreator("Sources",
            maxLines,
            [
                ColDef.IntCol("TextId", true),
                ColDef.IntCol("Words"),
                ColDef.TextCol("Country_Genre"),
                ColDef.TextCol("Url"),
                ColDef.TextCol("Title")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion
    #region ImportWikiSourcesTable

    /// <summary>
    /// Parse source table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import WIKI sources table.")]
    public async Task ImportWikiSourcesTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // This is the smallest source layout: only TextId, Words and Title, all under the shared
        // "Sources" table name.
        var creator = new CorpusTableCreator("Sources",
            maxLines,
            [
                ColDef.IntCol("TextId", true),
                ColDef.IntCol("Words"),
                ColDef.TextCol("Title")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion

    #region ImportSpanSourcesTable

    /// <summary>
    /// Parse source table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import SPAN sources table.")]
    public async Task ImportSpanSourcesTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        var creator = new CorpusTableCreator("Sources",
            maxLines,
            [
                ColDef.IntCol("TextId", true),
                ColDef.IntCol("Words"),
                ColDef.TextCol("Genre"),
                ColDef.TextCol("Country"),
                ColDef.TextCol("Website"),
                ColDef.TextCol("Url"),
                ColDef.TextCol("Title")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion


    #region ImportCorpusTable

    /// <summary>
    /// Parse corpus table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import corpus table.")]
    public async Task ImportCorpusTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // Here the true flag is on Id, the second column, and not on the leading TextId column.
        var creator = new CorpusTableCreator("Corpus",
            maxLines,
            [
                ColDef.IntCol("TextId"),
                ColDef.IntCol("Id", true),
                ColDef.IntCol("WordId")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion
    #region ImportTextTable

    /// <summary>
    /// Parse text table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import text table.")]
    public async Task ImportTextTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // The Text table has just two columns. This matches the at most two values that the header
        // callback below returns for each line.
        var creator = new CorpusTableCreator("Text",
            maxLines,
            [
                ColDef.IntCol("TextId", true),
                ColDef.TextCol("Text"),
            ]);
        await Task.Run(() =>
            {
                // Unlike the other imports, this call passes both callbacks to CreateTable instead
                // of null.
                creator.CreateTable(inputs, dbFilePath,
                    values =>
                    {
                        if (values.Length == 0) return -1;
                        // A row that is empty, or holds only an '@'-prefixed token, returns -1.
                        // Every other row returns 1 after its first value loses all leading '#'
                        // and '@' characters, so "#@12" becomes "12". The array is changed in
                        // place.
                        if (values.Length == 1 && values[0].StartsWith("@")) return -1;
                        values[0] = values[0].TrimStart('#', '@');
                        return 1;
                    },
                    // we need special header parsing
                    line =>
                    {
                        // A null line gives an empty array, the same result as a line with no
                        // usable title.
                        if (line == null) return [];
                        string id, title;
                        // The line is split at the first space only, so the title keeps any later
                        // spaces: "@@7 A short story" gives ["@@7", "A short story"]. A leading
                        // space gives an empty id: " abc" gives ["", "abc"].
                        var idx = line.IndexOf(" ", StringComparison.InvariantCultureIgnoreCase);
                        if (idx < 0)
                        {
                            id = line;
                            title = string.Empty;
                        }
                        else
                        {
                            id = line.Substring(0, idx);
                            // A single trailing space leaves no title text, so the title is empty
                            // instead of taken from past the end.
                            title = idx == line.Length - 1 ? string.Empty : line.Substring(idx + 1);
                        }

                        // A line without a title is kept only when its id starts with "@", as a
                        // one-element array. That is exactly the shape the row callback above
                        // returns -1 for. A plain "foo" or an empty line gives an empty array.
                        if (string.IsNullOrWhiteSpace(title))
                        {
                            if (!id.StartsWith("@")) return [];
                            return [id];
                        }

                        return [id, title];
                    },
                    ct);
            },
            ct);
    }
    #endregion
    #region ImportWlpTable

    /// <summary>
    /// Parse wlp table
    /// </summary>
    /// <param name="inputs">inputs to split with comma</param>
    /// <param name="dbFilePath">db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import wlp table.")]
    public async Task ImportWlpTable(
        string inputs,
        string dbFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // As in ImportCorpusTable, the true flag is on the second column, WordId, and not on
        // TextId.
        var creator = new CorpusTableCreator("WLP",
            maxLines,
            [
                ColDef.IntCol("TextId"),
                ColDef.IntCol("WordId", true),
                ColDef.TextCol("Word"),
                ColDef.TextCol("Lemma"),
                ColDef.TextCol("PoS")
            ]);
        await Task.Run(() => { creator.CreateTable(inputs, dbFilePath, null, null, ct); },
            ct);
    }
    #endregion
    #region GenColl

    /// <summary>
    /// Parse generic colls
    /// </summary>
    /// <param name="corpusFilePath">wlp db file path</param>
    /// <param name="lexiconFilePath">lexicon db file path</param>
    /// <param name="collocatesFilePath">output db file path</param>
    /// <param name="maxLines">max lines</param>
    /// <param name="ct">Cancellation Token</param>
    [Action(), Help("Import GenColl table.")]
    public Task GenColl(
        string corpusFilePath,
        string lexiconFilePath,
        string collocatesFilePath,
        int maxLines = -1,
        System.Threading.CancellationToken ct = default)
    {
        // This runs on the caller's thread, so the import work is already finished when the
        // completed task is returned. Cancellation reaches only Create through ct.
        var creator = new CollocateTableCreator(corpusFilePath, lexiconFilePath, collocatesFilePath);
        creator.Create(maxLines, ct);
        // ReSharper disable once MethodSupportsCancellation
        return Task.FromResult(0);
    }
    #endregion
}
