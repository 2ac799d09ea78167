namespace PelraNor.Cluster;

/// <summary>Fixed framing constants for Wire RPC encoding.</summary>
public static class GraphRaftRpcFormatConstants
{
    /// <summary>ASCII <c>MRPC</c> interpreted as little-endian UINT32.</summary>
    public const uint FrameMarkerLe = 0x4350524D;

    /// <summary>
    /// Every frame starts with a 24-byte header, so a read needs at least this many bytes before
    /// the payload length can be checked.
    /// </summary>
    public const int FrameHeaderByteLength = 24;
    /// <summary>
    /// Payload cap is 1,048,576 bytes (1024 * 1024); the header is not counted in this limit.
    /// </summary>
    public const int MaxPayloadByteLength = 1024 * 1024;
}
