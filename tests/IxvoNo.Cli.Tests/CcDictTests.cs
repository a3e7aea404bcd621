using IxvoNo.Article;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoNo.Cli.Tests;

public class CcDictTests
{
    static IWordTranslator Translator(string sourceLang, string targetLangs)
    {
        bool bilingual = sourceLang != targetLangs;
        return new WordTranslatorFactory(NullLoggerFactory.Instance).Create(new WordTranslatorLlmApiOptions
        {
            SourceLang = sourceLang, TargetLangs = targetLangs.Split(','),
            NoLemma = bilingual, NoIpa = bilingual, NoPos = bilingual, DisableJsonSchema = true,
        });
    }

    static string Show(MlWord? mw) => mw == null
        ? "null"
        : $"{mw.Word}|{mw.Lemma}|{mw.Pos}|{mw.Ipa}|" + string.Join(",", mw.Translations.Select(t => $"{t.Lang}={t.Text}"));

    [Theory]
    [InlineData("en", "abandoned\tabandon\tADJ\t/əˈbændənd/\tleft behind", "\t", "abandoned|abandon|ADJ|/əˈbændənd/|en=left behind")]
    [InlineData("en", " able \t\tADJ", "\t", "able||ADJ||en=")]
    [InlineData("en", "\tabandon\tVERB\t/x/\tto leave", "\t", "|abandon|VERB|/x/|en=to leave")]
    [InlineData("en", "a\tb\tc\td\te\tf", "\t", "null")]
    [InlineData("zh,ja", "abandon|放弃|捨てる", "|", "abandon||x||zh=放弃,ja=捨てる")]
    [InlineData("zh,ja", "zzz", "\t", "zzz||x||zh=,ja=")]
    [InlineData("zh,ja", "abandon\t放弃\t捨てる\textra", "\t", "null")]
    [InlineData("zh,ja", "  ", "\t", "null")]
    public void DecodeDelimiterString_reads_the_prompt_columns_in_order(string targetLangs, string line,
        string delimiter, string expected)
    {
        Assert.Equal(expected, Show(Translator("en", targetLangs).DecodeDelimiterString(line, delimiter)));
    }

    [Fact]
    public void ConvertToJson_skips_blank_lines_and_collects_the_undecodable_ones()
    {
        var translator = Translator("en", "zh");

        string json = translator.ConvertToJson("abandon\t放弃\r\n\nability\t能力\nbad\tline\tmore\n", out var invalid, "\t");

        Assert.Equal(["abandon||x||zh=放弃", "ability||x||zh=能力"], translator.DeserializeJson(json).Select(Show));
        Assert.Equal(["bad\tline\tmore"], invalid);
    }
}
