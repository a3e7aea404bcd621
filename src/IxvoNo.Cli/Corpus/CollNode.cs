/*
 * Accumulates, for one node lemma, how often it occurred and, for each collocate, its hit count
 * and the sum of its signed offsets from the node.
 */
using System.Collections.Generic;

namespace IxvoNo.Cli.Corpus;

public class CollNode
{
    public int NodeFreq { get; private set; }
    private readonly Dictionary<string, (int FreqCount, long TotalDistance)> _colls = new();
    public IReadOnlyDictionary<string, (int FreqCount, long TotalDistance)> Colls => _colls;

    public void IncCount ()
    {
        NodeFreq++;
    }

    public void AddColl (string coll, int distance)
    {
        if (string.IsNullOrWhiteSpace(coll))
            return;

        var count = 0;
        long sum = 0;
        if (_colls.TryGetValue(coll, out var v))
        {
            (count, sum) = v;
        }
        // Two hits at offset -2 yield (2, -4).
        _colls[coll] = (count + 1, sum + distance);
    }
}
