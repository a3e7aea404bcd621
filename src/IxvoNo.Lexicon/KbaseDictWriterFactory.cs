namespace IxvoNo.Lexicon;

/// <summary>Registered in Startup for the Kbase dictionary writers; no job of this program calls it.</summary>
public interface IKbaseDictWriterFactory
{
}

public class KbaseDictWriterFactory : IKbaseDictWriterFactory
{
}
