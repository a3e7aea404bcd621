namespace IxvoNo.Cli.WordFreq;

/// <summary>
/// IWordFreqDs 工厂接口
/// </summary>
public interface IWordFreqDsFactory
{
    IWordFreqDs CreateDs(string dbFilePath);
}
