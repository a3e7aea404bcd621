namespace IxvoNo.Lexicon;

/// <summary>The definitions of an authoritative bilingual dictionary, per part of speech.</summary>
public class AuthDef
{
    public List<PosVerboseDef>? PosVerboseDefs { get; set; }
}

public class PosVerboseDef
{
    public string? Pos { get; set; }

    public List<VerboseDef>? VerboseDefs { get; set; }

    public List<IdiomDef>? IdiomDefs { get; set; }
}

/// <summary>One sense: its definition in both languages and its bilingual examples.</summary>
public class VerboseDef
{
    public BilingualText? Def { get; set; }

    public List<BilingualText> BlExamples { get; set; } = new();
}

public class IdiomDef
{
    public string? Idiom { get; set; }

    public BilingualText? Def { get; set; }

    public List<BilingualText> Examples { get; set; } = new();
}

public class BilingualText
{
    public string? SourceText { get; set; }

    public string? TargetText { get; set; }
}
