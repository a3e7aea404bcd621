namespace IxvoNo.Cli.Lexicon;

using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Parser;
using Microsoft.Extensions.Logging;

/// <summary>
/// IKbookParser 工厂接口
/// </summary>
public interface IKbookParserFactory
{
    /// <summary>
    /// 创建 KBook 解析器
    /// </summary>
    /// <param name="bkid">BKID</param>
    /// <param name="discardNote">是否丢弃 token note 字段</param>
    /// <param name="headerBuilder">辞书元数据构建器</param>
    /// <param name="log">日志记录器</param>
    /// <returns>解析器实例</returns>
    ISimpleLexiconSourceParser CreateParser(
        string bkid,
        bool discardNote,
        LexiconHeader.Builder headerBuilder,
        ILogger log);
}
