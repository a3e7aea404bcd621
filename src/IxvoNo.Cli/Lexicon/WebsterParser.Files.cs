using AngleSharp.Html.Parser;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.Lexicon;

public partial class WebsterParser
{
    /// <summary>The key of the paragraphs before a file's first headword; PostProcessDictionary drops it.</summary>
    private const string NoEntryKey = "NOTHING";

    /// <summary>
    /// Parses one GCIDE file into <paramref name="dictionary"/>: an entry per <c>&lt;ent&gt;</c> headword, whose
    /// contents are its paragraphs up to the next headword; the other headwords of a paragraph link to its first.
    /// Runs synchronously, as <see cref="ProcessDictSrc"/> counts sources in a plain dictionary.
    /// </summary>
    private Task ParseFile(string filePath, IDictionary<string, IDataSetEntry<string, string>> dictionary,
        CancellationToken ct)
    {
        string text;
        using (var reader = new StreamReader(_fileStore.OpenRead(filePath)))
        {
            text = reader.ReadToEnd();
        }
        var doc = new HtmlParser().ParseDocument(ReplaceEntities(ReplaceVarious(text)));
        ChangeTagTypes(doc);

        var key = NoEntryKey;
        int count = 0;
        foreach (var elemP in doc.QuerySelectorAll("p"))
        {
            ct.ThrowIfCancellationRequested();
            var headwords = elemP.QuerySelectorAll("ent").Select(e => e.TextContent.Trim()).Where(e => e.Length > 0).ToList();
            if (headwords.Count > 0) key = headwords[0];
            if (!ProcessDictSrc(elemP)) continue;
            foreach (var elemGrk in elemP.QuerySelectorAll("grk"))
            {
                elemGrk.TextContent = GreekToUtf8(key, elemGrk.TextContent);
            }

            var content = elemP.InnerHtml.Trim();
            if (content.Length == 0) continue;
            var entry = new StringDataSetEntry { Key = key };
            entry.AddContent(content);
            AddOrMerge(entry);
            foreach (var headword in headwords.Skip(1).Where(h => h != key))
            {
                var link = new StringDataSetEntry { Key = headword };
                link.AddLink(key);
                AddOrMerge(link);
            }
            count++;
        }
        LogTrace?.Invoke($"{count} paragraphs parsed from '{filePath}'.");
        return Task.CompletedTask;

        void AddOrMerge(StringDataSetEntry entry)
        {
            if (dictionary.TryGetValue(entry.Key, out var existing)) existing.MergeWith(entry);
            else dictionary[entry.Key] = entry;
        }
    }
}
