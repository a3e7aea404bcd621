namespace IxvoNo.Cli.ErDict;

/// <summary>
/// IIflDs 工厂接口
/// </summary>
public interface IIflDsFactory
{
    IIflDs CreateDs(string dbFilePath);
}
