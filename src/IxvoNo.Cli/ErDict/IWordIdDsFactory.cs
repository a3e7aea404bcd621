namespace IxvoNo.Cli.ErDict;

/// <summary>
/// IWordIdDs 工厂接口
/// </summary>
public interface IWordIdDsFactory
{
    IWordIdDs CreateDs(string dbFilePath);
}
