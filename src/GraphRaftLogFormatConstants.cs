namespace PelraNor.Cluster;

/// <summary>
/// Byte layout for the Raft log file (revisions 1 and 2).
/// </summary>
public static class GraphRaftLogFormatConstants
{
    /// <summary>Fixed file header length in bytes.</summary>
    public const int FileHeaderByteLength = 16;

    /// <summary>Current format revision.</summary>
    public const uint CurrentFormatRevision = 2;

    /// <summary>Legacy format revision.</summary>
    public const uint LegacyFormatRevision = 1;

    /// <summary>Per-frame header length in bytes (revision 2).</summary>
    public const int FrameHeaderByteLength = 24;

    /// <summary>Little-endian frame marker (bytes spell ASCII "RAFT").</summary>
    public const uint FrameMarkerLe = 0x54464152;
}
