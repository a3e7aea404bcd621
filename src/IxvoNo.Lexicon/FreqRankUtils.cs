namespace IxvoNo.Lexicon;

public static class FreqRankUtils
{
    /// <summary>The rank given to a word with no frequency at all.</summary>
    private const int MaxRank = 30;

    /// <summary>
    /// The frequency rank of a word whose frequency ratio (occurrences per million words) is
    /// <paramref name="freqRatio"/>: how many times 1,000,000 must be halved to fall to the ratio, from 1 for the
    /// commonest words up to <see cref="MaxRank"/>; a larger rank for a rarer word.
    /// </summary>
    public static int FreqRatioToRank(this double freqRatio)
    {
        if (freqRatio <= 0)
        {
            return MaxRank;
        }

        var rank = (int)Math.Ceiling(Math.Log2(1_000_000 / freqRatio));
        return Math.Clamp(rank, 1, MaxRank);
    }
}
