using System.Text.Json;
using System.Text.Json.Nodes;
using IxvoNo.Article;
using LlmServer;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoNo.Cli.Tests;

public class CcDictTests : ErDataTests
{
    /// <summary>
    /// The "# comment" and "/skip" lines are dropped by the jobs, leaving three words. GenBatchFile
    /// with two words per request sends "abandon,ability" and "zzz".
    /// </summary>
    const string WordList = "# comment\nabandon\nability\n/skip\nzzz\n";
    /// <summary>
    /// RefId IS NOT NULL prints as 1 or 0, marking entries that point to another entry, such as
    /// abandoned pointing to abandon.
    /// </summary>
    const string EntriesSql = "SELECT Key, Title, RefId IS NOT NULL, PhoneticA, Def FROM Entries";

    string CcDir => Path.Combine(Working, "cc_dicts", "en");
    string DistDir => Path.Combine(Root, "dist", "cc_dicts", "en");

    /// <summary>
    /// When the source differs from the targets, lemma, IPA and POS are switched off, so an answer
    /// line is the word followed by one column per target language. A monolingual line has five
    /// columns: word, lemma, pos, ipa, definition.
    /// </summary>
    static IWordTranslator Translator(string sourceLang, string targetLangs)
    {
        bool bilingual = sourceLang != targetLangs;
        return new WordTranslatorFactory(NullLoggerFactory.Instance).Create(new WordTranslatorLlmApiOptions
        {
            SourceLang = sourceLang, TargetLangs = targetLangs.Split(','),
            NoLemma = bilingual, NoIpa = bilingual, NoPos = bilingual, DisableJsonSchema = true,
        });
    }

    /// <summary>
    /// Prints word|lemma|pos|ipa|lang=text,... or "null" when decoding failed.
    /// </summary>
    static string Show(MlWord? mw) => mw == null
        ? "null"
        : $"{mw.Word}|{mw.Lemma}|{mw.Pos}|{mw.Ipa}|" + string.Join(",", mw.Translations.Select(t => $"{t.Lang}={t.Text}"));

    static string Write(string dir, string name, string text)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, name), text);
        return Path.Combine(dir, name);
    }

    /// <summary>Runs a CcDict job against the LLM stand-in, started on a free port of 127.0.0.1 and stopped after.</summary>
    string RunWithLlm(params string[] args)
    {
        string words = Write(Root, "words.tsv", "word\tlemma\tpos\tipa\ten\tzh\tja\n" +
            "abandon\tabandon\tVERB\t/əˈbændən/\tto leave behind\t放弃\t捨てる\nability\tability\tNOUN\t\tpower\t能力\t能力\n");
        int port = ChatServer.FreePort();
        // The server lives until this method returns, so it stays up for the whole synchronous job
        // run.
        using var server = new ChatServer(port, words);
        server.Start();
        return Run([.. args, "--endPoint", $"http://127.0.0.1:{port}/v1"]);
    }

    /// <summary>
    /// Fields are trimmed (" able " becomes "able"). Missing trailing columns become empty strings,
    /// but a line with more columns than the prompt, or a blank line, gives null. In bilingual mode
    /// Pos comes back as "x".
    /// </summary>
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

        // The CRLF line decodes without a trailing "\r". The empty line is skipped silently, while
        // the three-column line is returned through invalid.
        string json = translator.ConvertToJson("abandon\t放弃\r\n\nability\t能力\nbad\tline\tmore\n", out var invalid, "\t");

        Assert.Equal(["abandon||x||zh=放弃", "ability||x||zh=能力"], translator.DeserializeJson(json).Select(Show));
        Assert.Equal(["bad\tline\tmore"], invalid);
    }

    [Fact]
    public void GenBatchFile_writes_one_request_per_group_of_words()
    {
        Write(Path.Combine(Mid, "wordlist"), "cc_dict_en.txt", WordList + "\n");

        // The count is of words: three words go into two requests.
        Assert.Contains("3 items saved", Run("CcDict", "GenBatchFile", "en", "zh,ja", "--wordsPerRequest", "2"));

        // The target languages are joined with "-" in the output file name.
        var messages = File.ReadLines(Path.Combine(Working, "cc_dict", "cc_dict_en_zh-ja.jsonl"))
            .Select(line => JsonNode.Parse(line)!["body"]!["messages"]!).ToList();
        // Message 1 is the user turn carrying the comma-joined words. Message 0 is the system
        // prompt, whose Columns line is "word" plus the targets, tab-separated.
        Assert.Equal(["abandon,ability", "zzz"], messages.Select(m => (string)m[1]!["content"]!));
        Assert.Equal("user", (string)messages[0][1]!["role"]!);
        Assert.Contains("\nColumns: word\tzh\tja\n", (string)messages[0][0]!["content"]!);
    }

    [Fact]
    public void CheckRawFile_keeps_the_good_lines_sorted_and_files_the_others_by_problem()
    {
        // The input mixes two good lines out of order, a POS written "Adj", a lone word, a
        // six-column line, a blank line and a duplicate of abandon.
        Write(CcDir, "cc_dict_en_en.raw.tsv", "ability\tability\tNOUN\t\tpower\nabandon\tabandon\tVERB\t/ə/\tto leave\n" +
            "able\table\tAdj\t/ˈeɪbəl/\tcan\nzzz\na\tb\tc\td\te\tf\n\nabandon\tabandon\tVERB\t/ə/\tto leave\n");

        // ability's empty IPA is counted here but the line is still kept as good.
        Assert.Contains("No IPA: 1", Run("CcDict", "CheckRawFile", "en", "en"));

        string[] Lines(string kind) => File.ReadAllLines(Path.Combine(CcDir, $"cc_dict_en_en.out{kind}.raw.tsv"));
        // The good lines come out sorted, with the duplicate abandon written once.
        Assert.Equal(["abandon\tabandon\tVERB\t/ə/\tto leave", "ability\tability\tNOUN\t\tpower"], Lines(""));
        Assert.Equal(["a\tb\tc\td\te\tf"], Lines("_Error"));
        Assert.Equal(["zzz"], Lines("_No_Trans"));
        Assert.Equal(["able\table\tAdj\t/ˈeɪbəl/\tcan"], Lines("_Invalid_POS"));
    }

    [Fact]
    public void BuildCcDictFromJsonl_saves_the_answer_lines_into_a_db_per_target()
    {
        // Serializing the answer escapes its tabs and newline so they fit inside the JSON of the
        // batch line.
        string content = JsonSerializer.Serialize("abandon\t放弃\t捨てる\nbad\tline\tof\tfour");
        // The second response has status 500 and an error body, and contributes nothing.
        Write(CcDir, "cc_dict_en_zh-ja_batch_out.jsonl",
            """{"custom_id":"en_zh-ja_1","response":{"status_code":200,"body":{"choices":[{"message":{"content":""" +
            content + "}}]}}}" +
            "\n" + """{"custom_id":"en_zh-ja_2","response":{"status_code":500,"body":{"error":{"message":"x"}}}}""");

        Run("CcDict", "BuildCcDictFromJsonl", "en", "zh,ja");

        // One answer line feeds both dbs: zh gets the first translation and ja the second. Def is
        // the pos "x", a tab, then the text.
        Assert.Equal(["abandon||0||x\t放弃"], Rows(Path.Combine(DistDir, "cc_dict_en_zh.db3"), EntriesSql));
        Assert.Equal(["abandon||0||x\t捨てる"], Rows(Path.Combine(DistDir, "cc_dict_en_ja.db3"), EntriesSql));
        // The four-column line can't be decoded for two targets and is written to the invalid
        // file.
        Assert.Equal(["bad\tline\tof\tfour"], File.ReadAllLines(Path.Combine(CcDir, "cc_dict_en_zh-ja_batch_invalid.tsv")));
    }

    [Fact]
    public void BuildCcDictFromTsv_builds_the_source_db_then_a_target_db_fixed_from_it()
    {
        Write(CcDir, "cc_dict_en_en.raw.tsv", "abandon\tabandon\tVERB\t/ə/\tto leave\nAbandoned\tabandon\tADJ\t/əd/\tleft\n");
        Write(CcDir, "cc_dict_en_zh.raw.tsv", "abandoned\t被抛弃的\n");

        // en is built before zh, so the zh build can take its missing fields from the en db.
        Run("CcDict", "BuildCcDictFromTsv", "en", "en");
        Run("CcDict", "BuildCcDictFromTsv", "en", "zh");

        string en = Path.Combine(DistDir, "cc_dict_en_en.db3");
        // "Abandoned" is keyed lowercase with the original kept as Title. Its lemma differs, so
        // RefId points at abandon's Id. The slashes around the IPA are dropped.
        Assert.Equal(["abandon||0|ə|VERB\tto leave", "abandoned|Abandoned|1|əd|ADJ\tleft"], Rows(en, EntriesSql));
        Assert.Equal(Rows(en, "SELECT Id FROM Entries WHERE Key = 'abandon'"),
            Rows(en, "SELECT RefId FROM Entries WHERE Key = 'abandoned'"));
        // The zh entry takes Title, RefId, PhoneticA and POS from the en db, keeping its own
        // translation.
        Assert.Equal(["abandoned|Abandoned|1|əd|ADJ\t被抛弃的"], Rows(Path.Combine(DistDir, "cc_dict_en_zh.db3"), EntriesSql));
    }

    [Theory]
    [InlineData(null, "abandoned|Abandoned|1|əd|ADJ\t被抛弃的")]
    [InlineData("PhoneticA", "abandoned||0|əd|x\t被抛弃的")]
    [InlineData("title,Def", "abandoned|Abandoned|0||ADJ\tleft")]
    public void FixCcDict_takes_the_chosen_fields_from_the_reference(string? fields, string expected)
    {
        Write(CcDir, "cc_dict_en_en.raw.tsv", "Abandoned\tabandon\tADJ\t/əd/\tleft\n");
        Write(CcDir, "cc_dict_en_zh.raw.tsv", "abandoned\t被抛弃的\n");
        // zh is built before en exists, so it stays unfixed until FixCcDict runs.
        Run("CcDict", "BuildCcDictFromTsv", "en", "zh");
        Run("CcDict", "BuildCcDictFromTsv", "en", "en");

        string[] args = ["CcDict", "FixCcDict", "en", "--inFile", "cc_dict_en_zh.db3", "--refFile", "cc_dict_en_en.db3"];
        Run(fields == null ? args : [.. args, "--fields", fields]);

        Assert.Equal([expected], Rows(Path.Combine(DistDir, "cc_dict_en_zh.db3"), EntriesSql));
    }

    [Fact]
    public void BuildCcDict_asks_the_llm_and_saves_a_db_per_target()
    {
        Write(Path.Combine(Mid, "wordlist"), "cc_dict_en.txt", WordList);

        Assert.Contains("2 items without definition", RunWithLlm("CcDict", "BuildCcDict", "en", "zh,ja"));

        const string sql = "SELECT Id, Key, Def FROM Entries";
        var zh = Rows(Path.Combine(CcDir, "cc_dict_en_zh.db3"), sql);
        // r[25..] skips the 24-character Id and its "|".
        Assert.Equal(["abandon|x\t放弃", "ability|x\t能力", "zzz|x\t"], zh.Select(r => r[25..]));
        // Both target dbs give each word the same Id.
        Assert.Equal(zh.Select(r => r[..25]), Rows(Path.Combine(CcDir, "cc_dict_en_ja.db3"), sql).Select(r => r[..25]));
        Assert.Matches("^[0-9a-f]{24}$", zh[0][..24]);
    }

    [Fact]
    public void RetrieveWords_writes_the_llm_answer_lines_to_the_raw_file()
    {
        Write(Path.Combine(Mid, "wordlist"), "cc_dict_en.txt", WordList);
        Directory.CreateDirectory(CcDir);

        RunWithLlm("CcDict", "RetrieveWords", "en", "en");

        // A monolingual answer line has all five columns. zzz comes back as the word alone.
        Assert.Equal(["abandon\tabandon\tVERB\t/əˈbændən/\tto leave behind", "ability\tability\tNOUN\t\tpower", "zzz"],
            File.ReadAllLines(Path.Combine(CcDir, "cc_dict_en_en.raw.tsv")));
    }

    [Fact]
    public void ExtractRootWords_lists_the_root_words_of_the_language_dictionaries()
    {
        // The input is a Hunspell .dic (first line is the word count) with an .aff defining flag
        // S. Only en and en-GB words reach the output, flags stripped and sorted; fr is left out.
        string dicts = Path.Combine(Root, "resources", "3rdparty", "wooorm_dictionaries", "dictionaries");
        foreach (var (lang, dic) in new[] { ("en", "2\nhello/S\nworld\n"), ("en-GB", "1\ncolour/S\n"), ("fr", "1\nbonjour\n") })
        {
            Write(Path.Combine(dicts, lang), "index.dic", dic);
            Write(Path.Combine(dicts, lang), "index.aff", "SET UTF-8\nSFX S Y 1\nSFX S 0 s .\n");
        }

        Run("CcDict", "ExtractRootWords");

        Assert.Equal(["colour", "hello", "world"], File.ReadAllLines(Path.Combine(Working, "cc_dict_en.txt")));
    }

    [Fact]
    public void GenWordList_splits_the_words_into_valid_and_invalid_lists()
    {
        // Hw is used when present ("Hello" rather than "hello"), and the typographic apostrophe
        // becomes ASCII. Here, the words with a space or a digit go to the invalid list.
        Sql(Path.Combine(Mid, "EnZhMid.db3"), """
            CREATE TABLE Entries (id, Lw, Hw, RefId, Ph, AltPh, ratio, ccDefs, Mm, Exses, Ifls, Synonyms, Antonyms,
             Collocates, Simulars, SlDefs, TlDefs, TlWebDefs, TlAuthDefs, SlWnDefs, TlWnDefs);
            INSERT INTO Entries(id, Lw, Hw) VALUES ('o1','hello','Hello'), ('o2','ice cream',NULL), ('o3','mp3',NULL),
             ('o4','rock’n’roll',NULL);
            """);

        Run("CcDict", "GenWordList");

        Assert.Equal(["Hello", "rock'n'roll"], File.ReadAllLines(Path.Combine(Working, "cc_dict_en.txt")));
        Assert.Equal(["ice cream", "mp3"], File.ReadAllLines(Path.Combine(Working, "cc_dict_en-invalid.txt")));
    }
}
