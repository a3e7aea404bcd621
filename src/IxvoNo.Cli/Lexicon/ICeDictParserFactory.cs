/*
 * Declares a factory that builds lexicon source parsers for a source file.
 */
namespace IxvoNo.Cli.Lexicon;

using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Parser;
using Microsoft.Extensions.Logging;

/// <summary>
/// ICeDictParser 工厂接口
/// </summary>
public interface ICeDictParserFactory
{
    /// <summary>
    /// The caller passes in the header builder and logger along with the file path.
    /// </summary>
    ISimpleLexiconSourceParser CreateParser(string sourceFilePath, LexiconHeader.Builder headerBuilder, ILogger log);
}
