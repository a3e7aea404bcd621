/*
 * Holds one parsed sense-index line and parses it from text; the caller supplies the numeric id.
 */
namespace IxvoNo.Cli.WordNet;

public class SenseIdxItem
{
    public SenseIdxItem(int senseId, string senseKey, int synsetOffset, int senseNumber, int tagCnt)
    {
        SenseId = senseId;
        SenseKey = senseKey;
        SynsetOffset = synsetOffset;
        SenseNumber = senseNumber;
        TagCnt = tagCnt;
    }

    public int SenseId { get; }
    public string SenseKey { get; }
    public int SynsetOffset { get; }
    public int SenseNumber { get; }
    public int TagCnt { get; }

    public static SenseIdxItem Parse(int senseId, string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            throw new Exception("EMPTY line");
        }

        // The line is split on single spaces and must hold exactly four fields: "abc 100 2 5" with
        // id 7 gives (7, abc, 100, 2, 5). A doubled or trailing space adds a field and throws, and
        // a non-numeric field makes Convert.ToInt32 throw.
        string[] parts = line.Split(' ');

        if (parts.Length is not 4)
        {
            throw new Exception($"Invalid line: '{line}'");
        }

        string senseKey = parts[0];
        string synsetOffsetStr = parts[1];
        string senseNumberStr = parts[2];
        string tagCntStr = parts[3];

        return new SenseIdxItem(
            senseId,
            senseKey,
            Convert.ToInt32(synsetOffsetStr),
            Convert.ToInt32(senseNumberStr),
            Convert.ToInt32(tagCntStr)
        );
    }
}
