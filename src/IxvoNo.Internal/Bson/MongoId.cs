/*
 * Builds 12-byte ObjectId values. Each GenerateNewId call writes the current Unix seconds
 * big-endian, then the five per-process random bytes, then the next counter value. ToString
 * renders the result as 24 lower-case hex digits.
 */
using System.Security.Cryptography;

namespace IxvoNo.Internal.Bson;

/// <summary>A BSON ObjectId: 4 bytes of seconds since 1970, 5 random bytes of this process and a 3-byte counter.</summary>
public readonly struct MongoId
{
    static readonly byte[] ProcessRandom = RandomNumberGenerator.GetBytes(5);
    static int _counter = RandomNumberGenerator.GetInt32(0x1000000);

    readonly byte[] _bytes;

    MongoId(byte[] bytes) => _bytes = bytes;

    public static MongoId GenerateNewId()
    {
        var bytes = new byte[12];
        uint seconds = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Interlocked keeps concurrent calls from getting the same value. The mask keeps the low
        // 24 bits, so after 0xFFFFFF the counter wraps to 0.
        int counter = Interlocked.Increment(ref _counter) & 0xFFFFFF;
        bytes[0] = (byte)(seconds >> 24);
        bytes[1] = (byte)(seconds >> 16);
        bytes[2] = (byte)(seconds >> 8);
        bytes[3] = (byte)seconds;
        ProcessRandom.CopyTo(bytes, 4);
        bytes[9] = (byte)(counter >> 16);
        bytes[10] = (byte)(counter >> 8);
        bytes[11] = (byte)counter;
        return new MongoId(bytes);
    }

    public override string ToString() => Convert.ToHexStringLower(_bytes);
}
