/*
 * Turns the source files whose paths contain the FileGrep marker into dictionary entries keyed by
 * entry name. One ParseFile task is started per file, and all of them write into the shared
 * concurrent _dictionary; ProcessDictSrc updates the per-source counts in DictEntryCounts along
 * the way. PostProcessDictionary then lazily turns each stored entry into a StringDataSetEntry: it
 * normalises dashes and apostrophes, reparses the content as HTML and serialises the body back.
 * ConvertToXmlAndJsonFile also writes the unprocessed dictionary and then the final entries as
 * JSON under OutputDir. Static helpers rewrite entity references, markup quirks and transliterated
 * Greek.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using AngleSharp;
using System.Collections.Concurrent;
using AngleSharp.Dom;
using AngleSharp.Xml;
using IxvoNo.Internal;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Extensions;
using IxvoNo.Lexicon;
using AngleSharp.Html.Parser;

namespace IxvoNo.Cli.Lexicon;

/// <summary>
/// Original Source
/// Webster, Noah, 1758-1843.  The Project Gutenberg Etext Webster's Unabridged Dictionary, by Noah Webster
/// https://ftp.gnu.org/gnu/webster/
/// webster.tgz
/// </summary>
public partial class WebsterParser
{
    public WebsterParser(IFileStore fileStore)
    {
        _fileStore = fileStore;
    }

    /// <summary>
    /// Static hooks shared by every instance; each call site uses ?.Invoke, so a hook left unset
    /// silently drops its messages.
    /// </summary>
    public static Action<string>? LogTrace;
    public static Action<string>? LogWarning;
    public static Action<string>? LogError;
    private readonly IFileStore _fileStore;
    /// <summary>
    /// Never cleared, so running a conversion twice on one instance adds into the same dictionary.
    /// </summary>
    private readonly IDictionary<string, IDataSetEntry<string, string>> _dictionary = new ConcurrentDictionary<string, IDataSetEntry<string, string>>();
    /// <summary>
    /// Only file paths containing this substring, compared ordinally and case-sensitively, are
    /// parsed.
    /// </summary>
    private static readonly string FileGrep = "CIDE";
    private static readonly string DictPreLimFileName = "dictPrelim.json";
    /// <summary>
    /// Counts entries per lower-cased source name, incremented by ProcessDictSrc and never reset.
    /// </summary>
    public IDictionary<string, int> DictEntryCounts = new Dictionary<string, int>();

    public string SourceFileDir { get; set; } = "srcFiles";

    public string OutputDir { get; set; } = "output";

    public bool OnlyWebster { get; set; }

    /// <summary>
    /// Replaces each "&lt;name/" token, slash included, by trying these in order: the exact name in
    /// Entities; the first character followed by Accents of the rest; the first character, then
    /// DoubleAccents of the text after two characters, then the second character; fraction markup
    /// for names starting with "frac". Any other name becomes "[name]" and is warned about once per
    /// distinct name.
    /// </summary>
    private static string ReplaceEntities(string input)
    {
        var refUnknowns = new List<string>();
        // The lazy class of word characters and "?" stops at the first slash, so the slash is
        // consumed with the name.
        Regex regex = new("<([\\?\\w]+?)\\/", RegexOptions.Multiline);
        var output = regex.Replace(input, match =>
        {
            var key = match.Groups[1].Value;
            if (CodeTables.Entities.ContainsKey(key))
            {
                return CodeTables.Entities[key];
            }
            if (CodeTables.Accents.ContainsKey(key[1..]))
            {
                return key[..1] + CodeTables.Accents[key[1..]];
            }
            if (CodeTables.DoubleAccents.ContainsKey(key[2..]))
            {
                return key[..1] + CodeTables.DoubleAccents[key[2..]] + key[1..2];
            }
            if (key.IndexOf("frac", StringComparison.Ordinal) == 0)
            {
                // The x form runs first, e.g. "frac1x16" gives numerator 1 over denominator 16, so
                // the pattern below cannot split it differently.
                Regex regexFrac = new("frac(\\d+?)x(\\d+)", RegexOptions.Multiline);
                key = regexFrac.Replace(key, (m) =>
                {
                    var m1 = m.Groups[1].Value;
                    var m2 = m.Groups[2].Value;
                    return $"<frac><sup>{m1}</sup>&frasl;<sub>{m2}</sub></frac>";
                });
                // Without an x the first digit is the numerator and the rest the denominator:
                // "frac34" gives 3 over 4, "frac116" gives 1 over 16.
                Regex regexFrac2 = new("frac(\\d)(\\d+)", RegexOptions.Multiline);
                key = regexFrac2.Replace(key, (m) =>
                {
                    var m1 = m.Groups[1].Value;
                    var m2 = m.Groups[2].Value;
                    return $"<frac><sup>{m1}</sup>&frasl;<sub>{m2}</sub></frac>";
                });
                return key;
            }
            refUnknowns.Add(key);
            return $"[{key}]";
        });
        foreach (var refUnknown in refUnknowns.Distinct())
        {
            LogWarning?.Invoke($"Unknown entities: [{refUnknown}]");
        }
        return output;
    }

    /// <summary>
    /// The order of these steps matters. Full comments are removed before lone "&lt;!--" openers,
    /// and "---=" is replaced before "--". The closing-tag swap moves trailing whitespace before
    /// the tag and runs twice for stacked tags: "&lt;/b&gt;&lt;/i&gt; " becomes "&lt;/b&gt;
    /// &lt;/i&gt;" after the first pass and " &lt;/b&gt;&lt;/i&gt;" after the second.
    /// </summary>
    private static string ReplaceVarious(string input)
    {
        return input.RegexReplace("<!--.*?-->", "", RegexOptions.Multiline)
            .RegexReplace("<!--", "", RegexOptions.Multiline).Replace("<?/", "").RegexReplace("---=", "–", RegexOptions.Multiline)
            .RegexReplace("--", "–", RegexOptions.Multiline).RegexReplace("\\|\\|", "‖", RegexOptions.Multiline)
            .RegexReplace("\\\\'d8", "‖", RegexOptions.Multiline).RegexReplace("\\s*<pr>\\(\\?\\)<\\/pr>", "", RegexOptions.Multiline)
            .RegexReplace("\\s*<pr>\\(�\\)<\\/pr>", "", RegexOptions.Multiline).RegexReplace("<\\/(\\w+?)>(\\s+)", "$2</$1>", RegexOptions.Multiline)
            .RegexReplace("<\\/(\\w+?)>(\\s+)", "$2</$1>", RegexOptions.Multiline).Replace("<source>", "<dictsrc>")
            .Replace("</source>", "</dictsrc>").Replace("<i>b</>", "<i>b</i>").Replace("‖Apophasis", "Apophasis")
            .Replace("<a href=\"http://bcn.boulder.co.us/government/approvalvote/center.html\">", "<a href=\"http://bcn.boulder.co.us/government/approvalvote/center.html\">&#8230;</a>")
            .Replace("<a href=\"http://www.wikipedia.org/wiki/Condorcets_Method\">", "<a href=\"http://www.wikipedia.org/wiki/Condorcets_Method\">&#8230;</a>");
    }

    /// <summary>
    /// Transliterates greedily by longest match: at each position it tries windows of 3, 2 and then
    /// 1 characters against Greek. A lone "s" at the end or before a non-letter becomes final
    /// sigma. Unmatched characters are copied unchanged, and curEntryKey serves only to label the
    /// warning.
    /// </summary>
    private static string GreekToUtf8(string curEntryKey, string input)
    {
        string output = "";
        int startIndex = 0;
        int end = input.Length;
        while (startIndex < end)
        {
            // Inputs shorter than 3 start with a window of their whole length; the Math.Min below
            // clips windows that would run past the end near the tail.
            int searchLen = end > 3 ? 3 : end;
            while (searchLen != 0)
            {
                var checkStr = input.Substring(startIndex, Math.Min(searchLen, end - startIndex));
                if (CodeTables.Greek.ContainsKey(checkStr))
                {
                    // E.g. in "los" or "los," the s is emitted as ς, while in "lose" it uses the
                    // normal Greek table value.
                    if (checkStr == "s" && (startIndex == end - 1 || !char.IsLetter(input[startIndex + 1])))
                    {
                        output += "ς";
                    }
                    else
                    {
                        output += CodeTables.Greek[checkStr];
                    }
                    startIndex += checkStr.Length;
                    break;
                }
                searchLen--;
                // Even a one-character window failed, so the character passes through; hyphens,
                // spaces, commas and periods are expected there and are not warned about.
                if (searchLen == 0)
                {
                    var c = input[startIndex];
                    if (c != '-' && c != ' ' && c != ',' && c != '.')
                    {
                        LogWarning?.Invoke($"{curEntryKey}: No greek entity found in '{input.Substring(startIndex)}' of [{input}]");
                    }
                    output += input[startIndex];
                    startIndex += 1;
                    break;
                }
            }
        }
        return output;
    }

    /// <summary>
    /// WritePreLim runs before the lazy post-processing is enumerated inside SaveToJsonFile, so the
    /// first file still holds the NoEntryKey entry that post-processing removes.
    /// </summary>
    public async Task ConvertToXmlAndJsonFile(CancellationToken ct)
    {
        await ProcessFiles(ct);
        WritePreLim();
        var entries = PostProcessDictionary(_dictionary);
        SaveToJsonFile(entries);
    }

    /// <summary>
    /// The returned sequence is lazy: post-processing, including the removal of NoEntryKey from
    /// _dictionary, happens only when the caller enumerates it.
    /// </summary>
    public async Task<IEnumerable<IDataSetEntry<string, string>>> ConvertToDictionaryData(CancellationToken ct)
    {
        await ProcessFiles(ct);
        return PostProcessDictionary(_dictionary);
    }

    private async Task ProcessFiles(CancellationToken ct)
    {
        var filePaths = _fileStore.GetFiles(SourceFileDir).Where(f => f.Contains(FileGrep));
        LogTrace?.Invoke("Finished reading files in :" + SourceFileDir);
        await ParseFiles(filePaths, ct);
    }

    void WritePreLim()
    {
        var data = JsonSerializer.Serialize(_dictionary, new JsonSerializerOptions { WriteIndented = true });
        // SaveToJsonFile does not create OutputDir itself and relies on this call having run
        // first.
        _fileStore.EnsureFolderExists(OutputDir);
        _fileStore.WriteText(Path.Combine(OutputDir, DictPreLimFileName), data);
    }
    
    void SaveToJsonFile(IEnumerable<IDataSetEntry<string, string>> entries)
    {
        var filePathWrite = "dict.json";
        LogTrace?.Invoke("Starting build JSON...");
        var dataJson = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
        LogTrace?.Invoke("Writing JSON to " + filePathWrite + "...");
        _fileStore.WriteText(Path.Combine(OutputDir, filePathWrite), dataJson);
    }

    /// <summary>
    /// Blocks until every ParseFile task finishes or ct is cancelled, so the returned task is
    /// already complete. Failures and cancellation are logged and rethrown to the caller.
    /// </summary>
    Task ParseFiles(IEnumerable<string> filePaths, CancellationToken ct)
    {
        var tasks = new List<Task>();
        foreach (var filePath in filePaths)
        {
            LogTrace?.Invoke("Parsing file '" + filePath + "'...");
            tasks.Add(ParseFile(filePath, _dictionary, ct));
        }
        try
        {
            Task.WaitAll(tasks.ToArray(), ct);
        }
        catch (Exception exception)
        {
            LogError?.Invoke($"Parse file failed.\n{exception}");
            throw;
        }

        return Task.FromResult(0);
    }

    /// <summary>
    /// For each dictsrc element it counts the trimmed, lower-cased name ("NO_SRC" when empty) and
    /// strips the surrounding brackets. An element that is the paragraph's only source and equals
    /// "1913 webster" is removed. With OnlyWebster set, for "[1913 Webster] + [Other]" both names
    /// are counted and the first is kept because there are two sources; the second is removed and
    /// false is returned at once.
    /// </summary>
    bool ProcessDictSrc(IElement elemP)
    {
        var dictSrcs = elemP.QuerySelectorAll("dictsrc");
        var isFirst = true;
        foreach (var dictSrc in dictSrcs)
        {
            var srcName = dictSrc.TextContent.Trim().ToLowerInvariant();
            srcName = string.IsNullOrEmpty(srcName) ? "NO_SRC" : srcName;
            if (!DictEntryCounts.TryGetValue(srcName, out var curCount))
            {
                DictEntryCounts.Add(srcName, 1);
            }
            else
            {
                DictEntryCounts[srcName] = ++curCount;
            }

            // Only sources after the first also lose a preceding "+" separator.
            RemoveSourceBrackets(dictSrc, !isFirst);

            if (OnlyWebster && !srcName.Contains("1913 webster"))
            {
                dictSrc.Remove();
                return false;
            }

            if (dictSrcs.Length == 1 &&
                srcName.Equals("1913 webster"))
            {
                dictSrc.Remove();
            }

            isFirst = false;
        }
        return true;
    }

    /// <summary>
    /// Works on sibling nodes, so text such as "foo [" is left alone; the trimmed text must be
    /// exactly "[", "+" or "]". E.g. "&lt;br&gt;[&lt;dictsrc&gt;…&lt;/dictsrc&gt;]" leaves only the
    /// dictsrc element.
    /// </summary>
    internal static void RemoveSourceBrackets(IElement elemDictSrc, bool notFirstElem)
    {
        var prevElem = elemDictSrc.PreviousSibling;
        var prevElemText = prevElem?.TextContent.Trim();
        if (prevElemText == "[" ||
            (notFirstElem &&
             prevElemText == "+"))
        {
            var beforeBrElem = prevElem!.PreviousSibling;
            if (beforeBrElem != null && beforeBrElem.NodeName.ToLowerInvariant() == "br")
            {
                beforeBrElem.Parent?.RemoveChild(beforeBrElem);
            }
            prevElem.Parent?.RemoveChild(prevElem);
        }

        var nextElem = elemDictSrc.NextSibling;
        if (nextElem?.TextContent.Trim() == "]")
        {
            nextElem.Parent?.RemoveChild(nextElem);
        }
    }

    /// <summary>
    /// This is an iterator: each entry is built only when requested, and one HtmlParser is reused
    /// for every content string.
    /// </summary>
    static IEnumerable<IDataSetEntry<string, string>> PostProcessDictionary(IDictionary<string, IDataSetEntry<string, string>> dictionary)
    {

        if (dictionary.ContainsKey(NoEntryKey))
        {
            dictionary.Remove(NoEntryKey);
        }

        int count = 0;
        var parser = new HtmlParser();
        foreach (var entry in dictionary)
        {
            var contents = entry.Value.Contents;

            var item = new StringDataSetEntry
            {
                Key = entry.Key
            };

            item.AddLinks(entry.Value.Links);

            foreach (var content in contents ?? Array.Empty<string>())
            {
                var html = content;

                // Two or three hyphens with whitespace on both sides become one em dash between
                // single spaces: "a -- b" gives "a — b".
                html = html.RegexReplace("\\s+[-]{2,3}\\s+", " — ");
                html = html.RegexReplace("\\'", "’");

                var doc = parser.ParseDocument(html);
                // A qau element found inside the element right after a q is moved into that q, and
                // the then-emptied sibling is removed.
                foreach (var q in doc.QuerySelectorAll("q"))
                {
                    var elemNextSib = q.NextElementSibling;
                    var elems = elemNextSib?.QuerySelectorAll("qau");
                    if (elems is { Length: > 0 })
                    {
                        foreach (var qau in elems)
                        {
                            q.AppendElement(qau);
                        }
                        elemNextSib?.Remove();
                    }
                }

                using var textWrite = new StringWriter();
                doc.Body?.ToHtml(textWrite, new XmlMarkupFormatter());
                var bodyHtml = textWrite.ToString();
                // This assumes the serialised body is wrapped as "<body>…</body>": the slice drops
                // those 6 and 7 characters.
                item.AddContent(bodyHtml[6..(bodyHtml.Length - 7)].Trim());
            }

            yield return item;

            // Runs after the yield, so the log line for an entry appears when the consumer
            // requests the next item; entries 0, 1000, 2000 and so on are logged.
            if (count % 1000 == 0)
            {
                LogTrace?.Invoke($"Postprocessing entry {count} {entry.Key}");
            }
            ++count;
        }
    }

    /// <summary>
    /// TagName is upper-case here. Dictionary tags map to HTML: HW to H2, PLAIN to SPAN, IT and XEX
    /// to I. The listed HTML tags stay unchanged, and anything else becomes DIV.
    /// </summary>
    void ChangeTagTypes(AngleSharp.Html.Dom.IHtmlDocument doc)
    {
        var elems = doc.QuerySelectorAll("*");

        foreach (var curElem in elems)
        {
            string newTag;
            switch (curElem.TagName)
            {
                case "HW":
                    newTag = "H2";
                    break;

                case "PLAIN":
                    newTag = "SPAN";
                    break;

                case "IT":
                case "XEX":
                    newTag = "I";
                    break;

                case "BR":
                case "SUP":
                case "SUB":
                case "A":
                case "B":
                case "I":
                case "P":
                    {
                        newTag = curElem.TagName;
                        break;
                    }
                default:
                    newTag = "DIV";
                    break;
            }

            if (newTag == curElem.TagName)
            {
                continue;
            }

            // The old tag name is added to the classes before the attributes are copied, so, for
            // example, <hw> becomes <h2 class="HW">.
            curElem.ClassList.Add(curElem.TagName);

            var curNewElem = doc.CreateElement(newTag);

            foreach (var curAttr in curElem.Attributes)
            {
                curNewElem.Attributes.Append(curAttr);
            }

            curNewElem.InnerHtml = curElem.InnerHtml;

            curElem.Parent?.ReplaceChild(curNewElem, curElem);
        }
    }
}
