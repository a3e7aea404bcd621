using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using IxvoNo.Lexicon;

namespace IxvoNo.Cli.Bing;

/// <summary>
/// Reads the saved pages of the Bing dictionary: a word page (bing.com/dict/search?q=word) and a page of web
/// example sentences (10 a page).
/// </summary>
public class BingDictHtmlParser
{
    private readonly HtmlParser _parser = new();

    /// <summary>The entry of a word page, or null when the page has no headword (e.g. a "did you mean" page).</summary>
    public BingDictEntryEntity? ParseHtml(string html)
    {
        var doc = _parser.ParseDocument(html);

        var headword = Text(doc.QuerySelector("#headword h1") ?? doc.QuerySelector("#headword"));
        if (string.IsNullOrEmpty(headword))
        {
            return null;
        }

        var word = doc.QuerySelector("#sb_form_q")?.GetAttribute("value")?.Trim();

        return new BingDictEntryEntity.Builder
        {
            Word = string.IsNullOrEmpty(word) ? headword : word,
            Headword = headword,
            PhoneticUs = NullIfEmpty(Text(doc.QuerySelector(".hd_area .hd_prUS"))),
            PhoneticUk = NullIfEmpty(Text(doc.QuerySelector(".hd_area .hd_pr"))),
            PosDefs = doc.QuerySelectorAll(".qdef > ul > li")
                .Select(li => new PosDef { Pos = Text(li.QuerySelector(".pos")), Def = Text(li.QuerySelector(".def")) })
                .ToList(),
            Inflections = ParseInflections(doc),
            Synonyms = ParseRelativeWords(doc, "#synoid"),
            Antonyms = ParseRelativeWords(doc, "#antoid"),
            Colls = ParseRelativeWords(doc, "#colid"),
            EcAuthDef = ParseAuthDef(doc),
            EcDefs = ParsePosMultipleDefs(doc, "#crossid"),
            EeDefs = ParsePosMultipleDefs(doc, "#homoid"),
            WebDefs = doc.QuerySelectorAll("#webid tr .p1-1").Select(e => new WebDef { Def = Text(e) }).ToList(),
            Similars = doc.QuerySelectorAll(".p1-3-1_dymp").Select(Text).Distinct().ToList(),
            Examples = ParseExamples(doc.QuerySelectorAll("#sentenceSeg .se_li")),
        }.Build();
    }

    /// <summary>
    /// The examples of a web example page, or null when it has none. The word and the page number come from the
    /// file name: <c>word_page.html</c> (page 1 when the name has no number).
    /// </summary>
    public BingMidWebExsEntity? ParseHtmlForExamples(string html, string fileName)
    {
        var doc = _parser.ParseDocument(html);
        var examples = ParseExamples(doc.QuerySelectorAll(".se_li"));
        if (examples.Count == 0)
        {
            return null;
        }

        var name = Path.GetFileNameWithoutExtension(fileName);
        var page = 1;
        var underscore = name.LastIndexOf('_');
        if (underscore > 0 && int.TryParse(name[(underscore + 1)..], out var number))
        {
            page = number;
            name = name[..underscore];
        }

        return new BingMidWebExsEntity.Builder { Word = name, Page = page, Examples = examples }.Build();
    }

    /// <summary>"Past tense：saved  Present participle：saving": each link is a form, labelled by the span before it.</summary>
    private static List<Inflection> ParseInflections(IDocument doc)
    {
        return doc.QuerySelectorAll(".hd_if a")
            .Select(a => new Inflection
            {
                Type = a.PreviousElementSibling?.LocalName == "span" ? Text(a.PreviousElementSibling) : null,
                Headword = Text(a)
            })
            .ToList();
    }

    private static List<RelativeWords> ParseRelativeWords(IDocument doc, string sectionSelector)
    {
        return doc.QuerySelectorAll($"{sectionSelector} .df_div2")
            .Select(group => new RelativeWords
            {
                Pos = Text(group.QuerySelector(".de_title1, .de_title2")),
                Words = group.QuerySelectorAll(".col_fl a").Select(Text).ToList()
            })
            .ToList();
    }

    /// <summary>One row per POS; each numbered definition in it is one def.</summary>
    private static List<PosMultipleDef> ParsePosMultipleDefs(IDocument doc, string sectionSelector)
    {
        return doc.QuerySelectorAll($"{sectionSelector} tr.def_row")
            .Select(row => new PosMultipleDef
            {
                Pos = Text(row.QuerySelector(".pos")),
                Defs = row.QuerySelectorAll(".de_li1 .p1-1").Select(Text).ToList()
            })
            .ToList();
    }

    /// <summary>
    /// The authoritative E-C section: per POS (<c>.each_seg</c>) its senses (<c>.li_pos .se_lis</c>) and idioms
    /// (<c>.li_id .idm_seg</c>), each with a definition (<c>.def_pa</c>: English <c>.val</c>, Chinese <c>.bil</c>)
    /// and examples (<c>.li_ex</c>). Null when the page has no such section.
    /// </summary>
    private static AuthDef? ParseAuthDef(IDocument doc)
    {
        var section = doc.QuerySelector("#authid");
        if (section == null)
        {
            return null;
        }

        return new AuthDef
        {
            PosVerboseDefs = section.QuerySelectorAll(".each_seg")
                .Select(seg => new PosVerboseDef
                {
                    Pos = Text(seg.QuerySelector(".pos_lin .pos")),
                    VerboseDefs = seg.QuerySelectorAll(".li_pos .se_lis")
                        .Select(se => new VerboseDef { Def = ParseDefPa(se), BlExamples = ParseBilingualExamples(se) })
                        .ToList(),
                    IdiomDefs = seg.QuerySelectorAll(".li_id .idm_seg")
                        .Select(idm => new IdiomDef
                        {
                            Idiom = Text(idm.QuerySelector(".idm_s")),
                            Def = ParseDefPa(idm),
                            Examples = ParseBilingualExamples(idm)
                        })
                        .ToList()
                })
                .ToList()
        };
    }

    private static BilingualText? ParseDefPa(IElement parent)
    {
        var defPa = parent.QuerySelector(".def_pa");
        return defPa == null
            ? null
            : new BilingualText { SourceText = Text(defPa.QuerySelector(".val")), TargetText = Text(defPa.QuerySelector(".bil")) };
    }

    private static List<BilingualText> ParseBilingualExamples(IElement parent)
    {
        return parent.QuerySelectorAll(".li_ex")
            .Select(ex => new BilingualText
            {
                SourceText = Text(ex.QuerySelector(".val_ex")),
                TargetText = Text(ex.QuerySelector(".bil_ex"))
            })
            .ToList();
    }

    /// <summary>
    /// Each sentence (<c>.se_li</c>): its English, Chinese and pinyin lines (<c>.sen_en</c>, <c>.sen_cn</c>,
    /// <c>.sen_py</c>) as word-id groups, and its source link (<c>.sen_li a</c>).
    /// </summary>
    private static List<HrefIdWordsExample> ParseExamples(IEnumerable<IElement> sentences)
    {
        var examples = new List<HrefIdWordsExample>();

        foreach (var sentence in sentences)
        {
            var link = sentence.QuerySelector(".sen_li a");
            var example = new HrefIdWordsExample
            {
                Href = new Href { Title = Text(link), Url = link?.GetAttribute("href") }
            };

            foreach (var (selector, lang) in new[] { (".sen_en", "en"), (".sen_cn", "cn"), (".sen_py", "pinyin") })
            {
                var line = sentence.QuerySelector(selector);
                if (line != null)
                {
                    example.Examples.Add(ParseIdWords(line, lang));
                }
            }

            examples.Add(example);
        }

        return examples;
    }

    /// <summary>
    /// The words of one line in order: an element is a word with its alignment id (its <c>id</c> attribute, the
    /// same in the English and the Chinese line); other text is a word with an empty id. White space goes with the
    /// word before it (leading white space is dropped), so
    /// the words joined give the sentence back.
    /// </summary>
    private static IdWordsExample ParseIdWords(IElement line, string lang)
    {
        var example = new IdWordsExample { Language = lang };

        foreach (var node in line.ChildNodes)
        {
            var text = node.TextContent;
            if (node is not (IElement or IText) || text.Length == 0)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                if (example.IdWords.Count > 0)
                {
                    example.IdWords[^1].Word += text;
                }

                continue;
            }

            example.IdWords.Add(new IdWord { Id = (node as IElement)?.GetAttribute("id") ?? "", Word = text });
        }

        return example;
    }

    private static string Text(IElement? element) => element?.TextContent.Trim() ?? "";

    private static string? NullIfEmpty(string text) => text.Length == 0 ? null : text;
}
