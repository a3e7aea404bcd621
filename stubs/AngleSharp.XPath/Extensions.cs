// Stands in for the AngleSharp.XPath package (its SelectSingleNode/SelectNodes extensions), which no registry
// here serves. Only child-step paths are read: "/a:b/c:d" from the document, "./a:b" and "././a:b" from the node.
using System.Xml;
using System.Xml.XPath;
using AngleSharp.Dom;

namespace AngleSharp.XPath;

public static class Extensions
{
    /// <summary>The first node that <paramref name="xpath"/> selects from <paramref name="element"/>, or null.</summary>
    public static INode? SelectSingleNode(this IElement element, string xpath, IXmlNamespaceResolver resolver)
        => SelectNodes(element, xpath, resolver).FirstOrDefault();

    /// <summary>The nodes, in document order, that <paramref name="xpath"/> selects from <paramref name="element"/>.</summary>
    public static List<INode> SelectNodes(this IElement element, string xpath, IXmlNamespaceResolver resolver)
    {
        var steps = xpath.Split('/');
        var fromRoot = steps[0].Length == 0;
        List<INode> nodes = [fromRoot ? element.Owner! : element];
        foreach (var step in fromRoot ? steps[1..] : steps)
        {
            if (step == ".") continue;
            var (ns, localName) = ParseName(step, xpath, resolver);
            nodes = nodes.SelectMany(n => n.ChildNodes.OfType<IElement>()
                    .Where(e => e.LocalName == localName && e.NamespaceUri == ns))
                .ToList<INode>();
        }

        return nodes;
    }

    static (string? Ns, string LocalName) ParseName(string step, string xpath, IXmlNamespaceResolver resolver)
    {
        if (step.Length == 0 || step.IndexOfAny(['[', '@', '*', '(', ' ']) >= 0 || step.Contains("::"))
            throw new NotSupportedException($"Only child steps are supported: '{xpath}'.");

        var colon = step.IndexOf(':');
        if (colon < 0) return (null, step);
        var prefix = step[..colon];
        var ns = resolver.LookupNamespace(prefix)
            ?? throw new XPathException($"Namespace prefix '{prefix}' is not defined.");
        return (ns, step[(colon + 1)..]);
    }
}
