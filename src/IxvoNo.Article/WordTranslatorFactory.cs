using System.Text;
using IxvoNo.Catalyst.Base;

namespace IxvoNo.Article;

public class WordTranslatorFactory(ILoggerFactory loggerFactory) : IWordTranslatorFactory
{
    /// <summary>The delimiter the system prompt asks the model to put between the columns of a line.</summary>
    public const string Delimiter = "\t";

    /// <summary>Begins the prompt line that names the columns, joined by <see cref="Delimiter"/>.</summary>
    public const string ColumnsLinePrefix = "Columns: ";

    public IWordTranslator Create(WordTranslatorLlmApiOptions options) =>
        new WordTranslator(options, BuildQueryOptions(options), loggerFactory.CreateLogger<WordTranslator>());

    /// <summary>
    /// The system prompt: one line per word, the word, then lemma, POS and IPA unless turned off, then one text
    /// per target language, joined by <see cref="Delimiter"/>; the columns named in one line.
    /// </summary>
    public WordTranslatorQueryOptions BuildQueryOptions(WordTranslatorLlmApiOptions options)
    {
        string source = options.SourceLang;
        var columns = new List<string> { "word" };
        var explained = new StringBuilder();
        explained.AppendLine("word: the word exactly as given.");
        if (!options.NoLemma)
        {
            columns.Add("lemma");
            explained.AppendLine("lemma: its dictionary form.");
        }

        if (!options.NoPos)
        {
            columns.Add("pos");
            explained.AppendLine($"pos: its most common part of speech, one of {string.Join(", ", Enum.GetNames<PartOfSpeech>())}.");
        }

        if (!options.NoIpa)
        {
            columns.Add("ipa");
            explained.AppendLine("ipa: its pronunciation in IPA between slashes, e.g. /wɜːd/.");
        }

        foreach (string lang in options.TargetLangs)
        {
            columns.Add(lang);
            explained.AppendLine(lang == source
                ? $"{lang}: a concise definition of its most common senses, in {lang}."
                : $"{lang}: its most common translations, concise, in {lang}.");
        }

        string prompt =
            $"You write a concise dictionary of {source} words. The user sends a comma-separated list of them. " +
            "For each word, in the order given, answer one line with these columns, separated by a tab:\n" +
            ColumnsLinePrefix + string.Join(Delimiter, columns) + "\n" +
            explained +
            "Answer with those lines only: no header, no numbering, no blank lines, no tabs inside a column.";

        return new WordTranslatorQueryOptions { SystemPrompt = prompt, Columns = columns.ToArray() };
    }
}
