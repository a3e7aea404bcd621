// Stands in for the Catalyst NLP engine's OpenNLP model adapters: a plain word<TAB>TAG list takes the place
// of the OpenNLP binary models.
using IxvoNo.Catalyst.Base;
using IxvoNo.Catalyst.Mosaik.Core;

namespace IxvoNo.Catalyst.Models.Adapters;

/// <summary>How much a pipeline does: Light runs the OpenNLP steps only, Balanced adds an ONNX step when there is one.</summary>
public enum NlpTier
{
    Light,
    Balanced,
}

/// <summary>Holds the tag lists found in the models directories registered.</summary>
public class OpenNlpModelRegistry
{
    /// <summary>Word to tag, from every <c>*.tsv</c> file (<c>word&lt;TAB&gt;TAG</c> lines) registered; the first tag of a word wins.</summary>
    public Dictionary<string, PartOfSpeech> Tags { get; } = new(StringComparer.Ordinal);

    public void RegisterModelsDirectory(string dir)
    {
        foreach (var path in Directory.GetFiles(dir, "*.tsv").Order(StringComparer.Ordinal))
        {
            var lineNo = 0;
            foreach (var line in File.ReadLines(path))
            {
                lineNo++;
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var cols = line.Split('\t');
                if (cols.Length != 2 || !Enum.TryParse<PartOfSpeech>(cols[1].Trim(), ignoreCase: true, out var pos)
                    || !Enum.IsDefined(pos))
                {
                    throw new InvalidDataException($"{path}:{lineNo}: expected 'word<TAB>TAG', got '{line}'");
                }

                Tags.TryAdd(cols[0].Trim(), pos);
            }
        }
    }
}

/// <summary>Builds the pipeline for a language and tier from the registered models.</summary>
public class NlpPipelineFactory
{
    private readonly OpenNlpModelRegistry _registry;
    private readonly Func<Language, IProcess?> _onnxPipelineFactory;

    /// <param name="fileStore">The file store the engine reads models through; unused: the stand-in reads its tag
    /// lists at registration and, built apart from IxvoNo.Internal, takes it as a plain object.</param>
    public NlpPipelineFactory(object fileStore, OpenNlpModelRegistry registry, Func<Language, IProcess?> onnxPipelineFactory)
    {
        _registry = registry;
        _onnxPipelineFactory = onnxPipelineFactory;
    }

    public Pipeline CreatePipeline(Language lang, NlpTier tier)
    {
        var steps = new List<IProcess> { new SentenceTokenizer(), new TagListTagger(_registry.Tags) };
        if (tier == NlpTier.Balanced && _onnxPipelineFactory(lang) is { } onnxStep)
        {
            steps.Add(onnxStep);
        }

        return new Pipeline(steps);
    }
}

/// <summary>
/// Tags each token from the tag list (as written, else lower-cased); a token not listed is PUNCT when all
/// punctuation, SYM when all symbols and punctuation, NUM when digits with '.' or ',' between, X otherwise.
/// </summary>
public class TagListTagger : IProcess
{
    private readonly IReadOnlyDictionary<string, PartOfSpeech> _tags;

    public TagListTagger(IReadOnlyDictionary<string, PartOfSpeech> tags)
    {
        _tags = tags;
    }

    public void Process(Document doc)
    {
        foreach (var token in doc.Spans.SelectMany(s => s))
        {
            token.POS = _tags.TryGetValue(token.Value, out var pos) || _tags.TryGetValue(token.Value.ToLowerInvariant(), out pos)
                ? pos
                : ShapeTag(token.Value);
        }
    }

    private static PartOfSpeech ShapeTag(string value)
    {
        if (value.All(char.IsPunctuation))
        {
            return PartOfSpeech.PUNCT;
        }

        if (value.All(c => char.IsSymbol(c) || char.IsPunctuation(c)))
        {
            return PartOfSpeech.SYM;
        }

        return char.IsDigit(value[0]) && value.All(c => char.IsDigit(c) || c is '.' or ',') ? PartOfSpeech.NUM : PartOfSpeech.X;
    }
}
