// Stands in for the Catalyst NLP engine's pipeline and its sentence detector and tokenizer.
using System.Text.RegularExpressions;

namespace IxvoNo.Catalyst;

/// <summary>One step of a <see cref="Pipeline"/>.</summary>
public interface IProcess
{
    void Process(Document doc);
}

/// <summary>Runs its steps, in order, over a document.</summary>
public class Pipeline
{
    private readonly IReadOnlyList<IProcess> _steps;

    public Pipeline(IEnumerable<IProcess> steps)
    {
        _steps = steps.ToList();
    }

    public Document ProcessSingle(Document doc)
    {
        foreach (var step in _steps)
        {
            step.Process(doc);
        }

        return doc;
    }
}

/// <summary>
/// Splits a document's text into sentences of tokens: words (with inner apostrophes and hyphens),
/// numbers (with inner '.' or ','), and any other character alone. A sentence ends after '.', '!',
/// '?' or '…' and the punctuation that follows them with no space between.
/// </summary>
public partial class SentenceTokenizer : IProcess
{
    [GeneratedRegex(@"\p{Nd}+(?:[.,]\p{Nd}+)+|[\p{L}\p{M}\p{Nd}]+(?:['’-][\p{L}\p{M}\p{Nd}]+)*|\S")]
    private static partial Regex TokenRegex();

    public void Process(Document doc)
    {
        doc.Spans.Clear();
        var sentence = new List<Token>();
        var ended = false;
        var lastEnd = 0;

        foreach (Match m in TokenRegex().Matches(doc.Value))
        {
            var attached = m.Index == lastEnd && char.IsPunctuation(m.Value[0]);
            if (ended && !attached)
            {
                doc.Spans.Add(sentence);
                sentence = new List<Token>();
                ended = false;
            }

            sentence.Add(new Token(m.Value));
            ended |= m.Value is "." or "!" or "?" or "…";
            lastEnd = m.Index + m.Length;
        }

        if (sentence.Count > 0)
        {
            doc.Spans.Add(sentence);
        }
    }
}
