namespace IxvoNo.Cli.Lexicon;

using IxvoNo.Lexicon.LexiconHeader;
using IxvoNo.Lexicon.Parser;
using Microsoft.Extensions.Logging;

/// <summary>
/// ICeDictParser 工厂接口
/// </summary>
public interface ICeDictParserFactory
{
    ISimpleLexiconSourceParser CreateParser(string sourceFilePath, Builder headerBuilder, ILogger log);
}
