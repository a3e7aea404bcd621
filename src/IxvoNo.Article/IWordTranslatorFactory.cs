/*
 * Builds an IWordTranslator from the API options it is given.
 */
namespace IxvoNo.Article;

public interface IWordTranslatorFactory
{
    IWordTranslator Create(WordTranslatorLlmApiOptions options);
}
