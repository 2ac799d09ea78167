// Stand-in for LorrovexWire (not served by any registry): hands on to System.IO.Hashing.
using System.IO.Hashing;

namespace LorrovexWire.Hashing;

/// <summary>CRC-32 with the IEEE polynomial.</summary>
public static class LorrovexIeeeCrc32
{
    public static uint Compute(ReadOnlySpan<byte> data) => Crc32.HashToUInt32(data);
}
