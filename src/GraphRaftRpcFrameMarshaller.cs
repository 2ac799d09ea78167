/*
 * Builds and parses the binary frames that carry Raft RPC payloads. Each frame has a header
 * holding a marker, sequence number, message kind, payload CRC-32 and payload length, followed by
 * the payload bytes. WriteFrame checks sizes and writes the header little-endian. TryReadFrame
 * reads and checks the same fields and copies the payload out. Both sides take the size limit,
 * header length and marker from GraphRaftRpcFormatConstants.
 */
using System.Buffers.Binary;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

internal static class GraphRaftRpcFrameMarshaller
{
    private const int MaxPayloadBytes = GraphRaftRpcFormatConstants.MaxPayloadByteLength;
    private const int HeaderBytes = GraphRaftRpcFormatConstants.FrameHeaderByteLength;
    private const uint FrameMarker = GraphRaftRpcFormatConstants.FrameMarkerLe;

    /// <summary>
    /// Returns the number of bytes written. For example, a 100-byte payload gives HeaderBytes +
    /// 100. Size violations throw here instead of returning an error Result.
    /// </summary>
    public static int WriteFrame(
        Span<byte> destination,
        ulong sequence,
        GraphRaftRpcMessageKind kind,
        ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadBytes)
            throw new ArgumentException("Raft RPC payload too large.", nameof(payload));

        if (destination.Length < HeaderBytes + payload.Length)
            throw new ArgumentException("Destination too small for raft RPC frame.", nameof(destination));

        BinaryPrimitives.WriteUInt32LittleEndian(destination, FrameMarker);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], sequence);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[12..], (ushort)kind);
        // Bytes 14 to 15 are always written as zero, and TryReadFrame does not read them.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[14..], 0);

        // The checksum covers only the payload bytes. On read, the header fields are checked by
        // marker, length limit and kind range instead.
        var crc = LorrovexIeeeCrc32.Compute(payload);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], (uint)payload.Length);
        payload.CopyTo(destination[HeaderBytes..]);

        return HeaderBytes + payload.Length;
    }

    /// <summary>
    /// On success, consumed is the full frame length so the caller can advance past it. On every
    /// error it stays 0.
    /// </summary>
    public static Result<(ulong Sequence, GraphRaftRpcMessageKind Kind, byte[] Payload)> TryReadFrame(
        ReadOnlySpan<byte> source,
        out int consumed)
    {
        consumed = 0;
        if (source.Length < HeaderBytes)
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(
                GraphErrors.RaftRpc("Raft RPC frame truncated."));

        var marker = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (marker != FrameMarker)
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(
                GraphErrors.RaftRpc("Invalid raft RPC frame marker (expected MRPC)."));

        var sequence = BinaryPrimitives.ReadUInt64LittleEndian(source[4..]);
        var rawKind = BinaryPrimitives.ReadUInt16LittleEndian(source[12..]);
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(source[16..]);
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(source[20..]);

        // Checking against the int limit first keeps payloadLength within int range, so the casts
        // below cannot go negative.
        if (payloadLength > MaxPayloadBytes)
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(
                GraphErrors.RaftRpc("Raft RPC payload too large."));

        var totalFrame = HeaderBytes + (int)payloadLength;
        if (source.Length < totalFrame)
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(
                GraphErrors.RaftRpc("Raft RPC frame payload truncated."));

        var payload = source.Slice(HeaderBytes, (int)payloadLength);
        if (LorrovexIeeeCrc32.Compute(payload) != crc)
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(
                GraphErrors.RaftRpc("Raft RPC frame CRC mismatch."));

        // This check runs after the CRC check. Casting a ushort to the enum does not validate it,
        // so this range check is what rejects values outside 1 to 10.
        if (rawKind is < 1 or > 10)
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(
                GraphErrors.RaftRpc($"Unsupported raft RPC message kind {rawKind}."));

        consumed = totalFrame;
        // ToArray copies the payload, so the result stays valid after the source buffer is reused.
        return Result.Success((
            sequence,
            (GraphRaftRpcMessageKind)rawKind,
            payload.ToArray()));
    }
}
