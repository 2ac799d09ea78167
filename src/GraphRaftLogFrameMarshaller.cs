/*
 * Serializes a partition's Raft log to bytes and parses it back, including the file header,
 * command entries, persisted hard state and the checksummed frames that wrap each payload. A file
 * starts with WriteFileHeader's output, checked on read by TryValidateFileHeader. Each record is
 * built by encoding a command or hard-state payload and passing it to WriteFrame with its index
 * and kind. Reading goes the other way: TryReadFrame returns the payload and the byte count
 * consumed so a caller can step to the next frame, then the matching TryDecode method rebuilds the
 * entry or state. All integers are little-endian, and decode failures come back as Result errors
 * rather than exceptions.
 */
namespace PelraNor.Cluster;

using System.Buffers.Binary;
using PelraNor.Topology;
using LorrovexWire.Hashing;
using Robotico.Result;

/// <summary>
/// Stateless helpers, so concurrent callers share nothing beyond the spans they pass in.
/// </summary>
internal static class GraphRaftLogFrameMarshaller
{
    public static void WriteFileHeader(Span<byte> destination)
    {
        if (destination.Length < GraphRaftLogFormatConstants.FileHeaderByteLength)
        {
            throw new ArgumentException("Destination too small for raft log header.", nameof(destination));
        }

        // Clearing the whole header first leaves any bytes after the magic and revision as zero.
        destination[..GraphRaftLogFormatConstants.FileHeaderByteLength].Clear();
        "MISHRAFT"u8.CopyTo(destination);
        // The revision goes right after the eight magic bytes, at offset 8.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], GraphRaftLogFormatConstants.CurrentFormatRevision);
    }

    public static Result TryValidateFileHeader(ReadOnlySpan<byte> source)
    {
        if (source.Length < GraphRaftLogFormatConstants.FileHeaderByteLength)
        {
            return Result.Error(GraphErrors.RaftLog("Raft log too small for header."));
        }

        if (!source[..8].SequenceEqual("MISHRAFT"u8))
        {
            return Result.Error(GraphErrors.RaftLog("Invalid raft log magic (expected MISHRAFT)."));
        }

        var revision = BinaryPrimitives.ReadUInt32LittleEndian(source[8..]);
        // Files carrying either the legacy or the current revision are accepted, so older logs
        // still open.
        if (revision is not (GraphRaftLogFormatConstants.LegacyFormatRevision or GraphRaftLogFormatConstants.CurrentFormatRevision))
        {
            return Result.Error(GraphErrors.RaftLog($"Unsupported raft log format_revision {revision}."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Layout is term (8 bytes), index (8), command length (4), then the command bytes. A 5-byte
    /// command gives a 25-byte payload.
    /// </summary>
    public static byte[] EncodeCommandPayload(GraphRaftLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(entry.Command);

        var payload = new byte[20 + entry.Command.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(payload, entry.Term);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(8), entry.Index);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(16), (uint)entry.Command.Length);
        entry.Command.CopyTo(payload.AsSpan(20));
        return payload;
    }

    public static Result<GraphRaftLogEntry> TryDecodeCommandPayload(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 20)
        {
            return Result.Error<GraphRaftLogEntry>(GraphErrors.RaftLog("Raft command payload truncated."));
        }

        var term = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var index = BinaryPrimitives.ReadUInt64LittleEndian(payload[8..]);
        var commandLength = BinaryPrimitives.ReadUInt32LittleEndian(payload[16..]);
        // Comparing as long keeps a length near uint.MaxValue from going negative, so an oversized
        // declared length is reported as truncation.
        if (payload.Length - 20 < (long)commandLength)
        {
            return Result.Error<GraphRaftLogEntry>(GraphErrors.RaftLog("Raft command bytes truncated."));
        }

        // The declared length must match exactly; surplus bytes are an error rather than being
        // ignored.
        if (payload.Length - 20 != (long)commandLength)
        {
            return Result.Error<GraphRaftLogEntry>(GraphErrors.RaftLog("Raft command payload has trailing bytes."));
        }

        var command = payload.Slice(20, checked((int)commandLength)).ToArray();
        return Result.Success<GraphRaftLogEntry>(new GraphRaftLogEntry(term, index, command));
    }

    /// <summary>
    /// Layout is term (8), role byte, a flag byte (bit 1 set when a leader id follows, bit 2 when a
    /// vote id follows), then each present id as a 2-byte length and its UTF-8 bytes, leader first.
    /// A leader "n1" with no vote gives 10 + 2 + 2 = 14 bytes with flags 1.
    /// </summary>
    public static byte[] EncodeHardStatePayload(GraphPartitionRaftState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        byte[]? leaderBytes = state.LeaderId is { } leader ? System.Text.Encoding.UTF8.GetBytes(leader.Value) : null;
        byte[]? votedBytes = state.VotedFor is { } vote ? System.Text.Encoding.UTF8.GetBytes(vote.Value) : null;

        // The buffer size counts 2 length bytes only for ids that are present, so absent ids take
        // no space.
        var payload = new byte[
            10
            + (leaderBytes is null ? 0 : 2 + leaderBytes.Length)
            + (votedBytes is null ? 0 : 2 + votedBytes.Length)];

        BinaryPrimitives.WriteUInt64LittleEndian(payload, state.Term);
        payload[8] = (byte)state.Role;
        byte hasFlags = 0;
        if (leaderBytes is not null)
        {
            hasFlags |= 1;
        }

        if (votedBytes is not null)
        {
            hasFlags |= 2;
        }

        payload[9] = hasFlags;

        var write = 10;
        if (leaderBytes is not null)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(write), (ushort)leaderBytes.Length);
            write += 2;
            leaderBytes.CopyTo(payload.AsSpan(write));
            write += leaderBytes.Length;
        }

        if (votedBytes is not null)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(write), (ushort)votedBytes.Length);
            write += 2;
            votedBytes.CopyTo(payload.AsSpan(write));
        }

        return payload;
    }

    /// <summary>
    /// The id fields are read in the same order the encoder writes them, leader before vote.
    /// </summary>
    public static Result<GraphPartitionRaftState> TryDecodeHardStatePayload(
        GraphPartitionId partitionId,
        GraphNodeId localNodeId,
        ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 10)
        {
            return Result.Error<GraphPartitionRaftState>(GraphErrors.RaftLog("Raft hard-state payload truncated."));
        }

        var term = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var roleWire = payload[8];
        // Only role values 0 to 2 pass this check. The byte is not used further, because the role
        // is rebuilt below.
        if (roleWire > 2)
        {
            return Result.Error<GraphPartitionRaftState>(GraphErrors.RaftLog($"Unknown raft role {roleWire}."));
        }

        var flags = payload[9];
        var offset = 10;
        GraphNodeId? leader = null;
        GraphNodeId? voted = null;

        // Only bits 1 and 2 are tested; other flag bits are ignored.
        if ((flags & 1) != 0)
        {
            var leaderRead = TryReadNodeId(payload, ref offset);
            if (!leaderRead.IsSuccess(out var leaderId, out var leaderErr))
            {
                return Result.Error<GraphPartitionRaftState>(leaderErr);
            }

            leader = leaderId;
        }

        if ((flags & 2) != 0)
        {
            var voteRead = TryReadNodeId(payload, ref offset);
            if (!voteRead.IsSuccess(out var votedId, out var voteErr))
            {
                return Result.Error<GraphPartitionRaftState>(voteErr);
            }

            voted = votedId;
        }

        // Every byte must be accounted for by the id fields, so leftover data is rejected as with
        // command payloads.
        if (offset != payload.Length)
        {
            return Result.Error<GraphPartitionRaftState>(GraphErrors.RaftLog("Raft hard-state payload has trailing bytes."));
        }

        // The role comes from comparing the stored leader with the local node, not from the
        // persisted role byte. Any node that is not the stored leader decodes as Follower,
        // including one with no leader recorded.
        var role = leader is { } leaderNode && leaderNode == localNodeId
            ? GraphRaftRole.Leader
            : GraphRaftRole.Follower;

        return Result.Success<GraphPartitionRaftState>(
            new GraphPartitionRaftState(partitionId, term, role, leader, voted, localNodeId));
    }

    /// <summary>
    /// Header layout is marker (4), index (8), kind (2), two zero bytes, payload CRC-32 (4) and
    /// payload length (4), with the payload starting at FrameHeaderByteLength. The return value is
    /// the total bytes written, so a caller can advance its write position.
    /// </summary>
    public static int WriteFrame(
        Span<byte> destination,
        ulong index,
        GraphRaftLogEntryKind kind,
        ReadOnlySpan<byte> payload)
    {
        if (destination.Length < GraphRaftLogFormatConstants.FrameHeaderByteLength + payload.Length)
        {
            throw new ArgumentException("Destination too small for raft frame.", nameof(destination));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(destination, GraphRaftLogFormatConstants.FrameMarkerLe);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], index);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[12..], (ushort)kind);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[14..], 0);

        // The checksum covers only the payload, so damage to header fields is caught by the
        // marker, length and kind checks in TryReadFrame instead.
        var crc = LorrovexIeeeCrc32.Compute(payload);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], (uint)payload.Length);
        payload.CopyTo(destination[GraphRaftLogFormatConstants.FrameHeaderByteLength..]);
        return GraphRaftLogFormatConstants.FrameHeaderByteLength + payload.Length;
    }

    /// <summary>
    /// On any failure consumed stays 0, so a caller must not advance past a bad frame by that
    /// amount.
    /// </summary>
    public static Result<(ulong Index, GraphRaftLogEntryKind Kind, byte[] Payload)> TryReadFrame(
        ReadOnlySpan<byte> source,
        out int consumed)
    {
        consumed = 0;
        if (source.Length < GraphRaftLogFormatConstants.FrameHeaderByteLength)
        {
            return Result.Error<(ulong, GraphRaftLogEntryKind, byte[])>(GraphErrors.RaftLog("Raft log frame truncated."));
        }

        var marker = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (marker != GraphRaftLogFormatConstants.FrameMarkerLe)
        {
            return Result.Error<(ulong, GraphRaftLogEntryKind, byte[])>(GraphErrors.RaftLog("Invalid raft log frame marker."));
        }

        var index = BinaryPrimitives.ReadUInt64LittleEndian(source[4..]);
        var kindWire = BinaryPrimitives.ReadUInt16LittleEndian(source[12..]);
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(source[16..]);
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(source[20..]);
        // Capping the length keeps the int cast and the header-plus-payload sum from overflowing.
        if (payloadLength > 0x1FFFFFFFu)
        {
            return Result.Error<(ulong, GraphRaftLogEntryKind, byte[])>(GraphErrors.RaftLog("Raft log payload too large."));
        }

        var total = GraphRaftLogFormatConstants.FrameHeaderByteLength + checked((int)payloadLength);
        if (source.Length < total)
        {
            return Result.Error<(ulong, GraphRaftLogEntryKind, byte[])>(GraphErrors.RaftLog("Raft log frame payload truncated."));
        }

        var payloadSpan = source.Slice(GraphRaftLogFormatConstants.FrameHeaderByteLength, checked((int)payloadLength));
        // The CRC is checked before the kind, so a corrupt payload reports a mismatch even when
        // its kind is also invalid.
        if (LorrovexIeeeCrc32.Compute(payloadSpan) != crc)
        {
            return Result.Error<(ulong, GraphRaftLogEntryKind, byte[])>(GraphErrors.RaftLog("Raft log frame CRC mismatch."));
        }

        // Only kinds 1 and 2 are accepted; the reserved bytes at offset 14 are not checked.
        if (kindWire is not (1 or 2))
        {
            return Result.Error<(ulong, GraphRaftLogEntryKind, byte[])>(GraphErrors.RaftLog($"Unsupported raft log entry kind {kindWire}."));
        }

        consumed = total;
        // The payload is copied out, so the result stays valid after the source buffer is reused.
        return Result.Success<(ulong, GraphRaftLogEntryKind, byte[])>((index, (GraphRaftLogEntryKind)kindWire, payloadSpan.ToArray()));
    }

    /// <summary>
    /// Reads a 2-byte length and that many UTF-8 bytes at offset, and moves offset past both so the
    /// caller can read the next field.
    /// </summary>
    private static Result<GraphNodeId> TryReadNodeId(ReadOnlySpan<byte> payload, ref int offset)
    {
        if (payload.Length - offset < 2)
        {
            return Result.Error<GraphNodeId>(GraphErrors.RaftLog("Raft hard-state node id length truncated."));
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
        offset += 2;
        // A zero length is rejected here, so an encoded id is never empty.
        if (payload.Length - offset < length || length == 0)
        {
            return Result.Error<GraphNodeId>(GraphErrors.RaftLog("Raft hard-state node id truncated or empty."));
        }

        var text = System.Text.Encoding.UTF8.GetString(payload.Slice(offset, length));
        offset += length;
        // Ids made only of whitespace are rejected even though their byte length is nonzero.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Result.Error<GraphNodeId>(GraphErrors.RaftLog("Raft hard-state node id is blank."));
        }

        return Result.Success<GraphNodeId>(new GraphNodeId(text));
    }
}
