/*
 * Serializes and parses the payloads of the RequestVote and AppendEntries Raft exchanges, each as
 * a request and a response. Encoders compute the exact buffer size first, then write fields in a
 * fixed order while advancing a running offset. Decoders read the same order through the TryRead
 * helpers, which share and advance one offset and return false instead of throwing when bytes run
 * out. Node ids travel through WriteBytes and TryReadNodeId as a two-byte length followed by UTF-8
 * text. Decoders return an error Result rather than throw on short payloads or leftover bytes, and
 * the response decoders demand an exact length and a flag byte of 0 or 1.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

/// <summary>
/// Payload codecs for Raft RPC requests and responses. Framing is in
/// <c>GraphRaftRpcFrameMarshaller</c>; this layer only lays out the per-type fields.
/// All multibyte values are little-endian. Node ids are UTF-8 with a UInt16 length
/// prefix. Integer fields are fixed-width on purpose.
/// </summary>
internal static class GraphRaftRpcMessageCodec
{
    /// <summary>
    /// Wire layout is partition id (4), term (8), candidate id (2-byte length plus UTF-8), last log
    /// index (8) and last log term (8). For candidate "n1" the buffer is 4+8+2+2+8+8 = 32 bytes.
    /// </summary>
    public static byte[] EncodeRequestVoteRequest(GraphRaftRequestVoteRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var candidateBytes = Encoding.UTF8.GetBytes(request.CandidateId.Value);
        var buf = new byte[4 + 8 + 2 + candidateBytes.Length + 8 + 8];
        var o = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(o), request.PartitionId.Value);
        o += 4;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), request.Term);
        o += 8;
        WriteBytes(buf, ref o, candidateBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), request.LastLogIndex);
        o += 8;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), request.LastLogTerm);
        // The offset is not advanced after this final field because the buffer is exactly full.
        return buf;
    }

    /// <summary>
    /// Reads fields in the same order EncodeRequestVoteRequest writes them, and the || chain stops
    /// at the first failed read. Only TryReadNodeId sets error, so a failure in any fixed-width
    /// field falls back to the generic truncation error.
    /// </summary>
    public static Result<GraphRaftRequestVoteRequest> TryDecodeRequestVoteRequest(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        IError? error = null;
        if (!TryReadUInt32(payload, ref offset, out var partitionId) ||
            !TryReadUInt64(payload, ref offset, out var term) ||
            !TryReadNodeId(payload, ref offset, out var candidateId, out error) ||
            !TryReadUInt64(payload, ref offset, out var lastLogIndex) ||
            !TryReadUInt64(payload, ref offset, out var lastLogTerm))
        {
            return Result.Error<GraphRaftRequestVoteRequest>(error ?? Truncated("RequestVote request"));
        }

        // A payload that parses but has bytes left over is rejected, so a layout mismatch between
        // peers is not silently accepted.
        if (offset != payload.Length)
        {
            return Result.Error<GraphRaftRequestVoteRequest>(Trailing("RequestVote request"));
        }

        return Result.Success<GraphRaftRequestVoteRequest>(new GraphRaftRequestVoteRequest(
            new GraphPartitionId(partitionId), term, candidateId, lastLogIndex, lastLogTerm));
    }

    /// <summary>
    /// Fixed 9-byte layout: the term fills bytes 0–7 and VoteGranted is 1 or 0 at byte 8.
    /// </summary>
    public static byte[] EncodeRequestVoteResponse(GraphRaftRequestVoteResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        var buf = new byte[9];
        BinaryPrimitives.WriteUInt64LittleEndian(buf, response.Term);
        buf[8] = (byte)(response.VoteGranted ? 1 : 0);
        return buf;
    }

    public static Result<GraphRaftRequestVoteResponse> TryDecodeRequestVoteResponse(ReadOnlySpan<byte> payload)
    {
        // The exact-length check covers both a truncated payload and trailing bytes.
        if (payload.Length != 9)
        {
            return Result.Error<GraphRaftRequestVoteResponse>(GraphErrors.RaftRpc("RequestVote response payload length invalid."));
        }

        var term = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var flag = payload[8];
        // Only 0 and 1 are accepted, so a corrupted flag byte is not read as true.
        if (flag is not (0 or 1))
        {
            return Result.Error<GraphRaftRequestVoteResponse>(GraphErrors.RaftRpc("RequestVote response VoteGranted flag invalid."));
        }

        return Result.Success<GraphRaftRequestVoteResponse>(new GraphRaftRequestVoteResponse(term, flag == 1));
    }

    /// <summary>
    /// Layout is partition id, term, leader id, prev log index, prev log term, leader commit and
    /// entry count (4). Then, for each entry, come term (8), index (8), command length (4) and the
    /// command bytes. Leader commit comes before the entries on the wire, although it follows them
    /// in the request's constructor.
    /// </summary>
    public static byte[] EncodeAppendEntriesRequest(GraphRaftAppendEntriesRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Enumerating a default ImmutableArray throws, so a default Entries is encoded as zero
        // entries.
        var entries = request.Entries.IsDefault ? ImmutableArray<GraphRaftLogEntry>.Empty : request.Entries;
        var leaderBytes = Encoding.UTF8.GetBytes(request.LeaderId.Value);

        // header + entries
        var size = 4 + 8 + 2 + leaderBytes.Length + 8 + 8 + 8 + 4;
        // The size is summed before allocation so the buffer is exact. With leader "n1" and one
        // 3-byte command, the 44 header bytes plus 8+8+4+3 = 23 give 67. Null commands throw here,
        // before anything is written.
        foreach (var entry in entries)
        {
            ArgumentNullException.ThrowIfNull(entry.Command);
            size += 8 + 8 + 4 + entry.Command.Length;
        }

        var buf = new byte[size];
        var o = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(o), request.PartitionId.Value);
        o += 4;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), request.Term);
        o += 8;
        WriteBytes(buf, ref o, leaderBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), request.PrevLogIndex);
        o += 8;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), request.PrevLogTerm);
        o += 8;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), request.LeaderCommit);
        o += 8;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(o), (uint)entries.Length);
        o += 4;

        foreach (var entry in entries)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), entry.Term);
            o += 8;
            BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o), entry.Index);
            o += 8;
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(o), (uint)entry.Command.Length);
            o += 4;
            entry.Command.CopyTo(buf.AsSpan(o));
            o += entry.Command.Length;
        }

        return buf;
    }

    /// <summary>
    /// Mirrors the encoder's field order. A header failure reports the node-id error if one was
    /// set, and otherwise a truncation error.
    /// </summary>
    public static Result<GraphRaftAppendEntriesRequest> TryDecodeAppendEntriesRequest(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        IError? error = null;
        if (!TryReadUInt32(payload, ref offset, out var partitionId) ||
            !TryReadUInt64(payload, ref offset, out var term) ||
            !TryReadNodeId(payload, ref offset, out var leaderId, out error) ||
            !TryReadUInt64(payload, ref offset, out var prevLogIndex) ||
            !TryReadUInt64(payload, ref offset, out var prevLogTerm) ||
            !TryReadUInt64(payload, ref offset, out var leaderCommit) ||
            !TryReadUInt32(payload, ref offset, out var entryCount))
        {
            return Result.Error<GraphRaftAppendEntriesRequest>(error ?? Truncated("AppendEntries request"));
        }

        // The count is capped at 10,000 before it sizes the builder, so a corrupt count cannot
        // force a huge allocation and the int cast stays in range.
        if (entryCount > 10_000)
        {
            return Result.Error<GraphRaftAppendEntriesRequest>(GraphErrors.RaftRpc("AppendEntries entry count too large."));
        }

        var builder = ImmutableArray.CreateBuilder<GraphRaftLogEntry>((int)entryCount);
        for (uint i = 0; i < entryCount; i++)
        {
            if (!TryReadUInt64(payload, ref offset, out var entryTerm) ||
                !TryReadUInt64(payload, ref offset, out var entryIndex) ||
                !TryReadUInt32(payload, ref offset, out var length))
            {
                return Result.Error<GraphRaftAppendEntriesRequest>(Truncated("AppendEntries entry"));
            }

            // Each command is limited to 1,048,576 bytes and must also fit in the bytes still
            // unread.
            if (length > 1_048_576u || payload.Length - offset < (long)length)
            {
                return Result.Error<GraphRaftAppendEntriesRequest>(GraphErrors.RaftRpc("AppendEntries command truncated or too large."));
            }

            // ToArray copies the bytes, so the entry keeps no reference into the caller's span.
            var command = payload.Slice(offset, (int)length).ToArray();
            offset += (int)length;
            builder.Add(new GraphRaftLogEntry(entryTerm, entryIndex, command));
        }

        // Entries must consume the rest of the payload exactly; any bytes after the last entry are
        // rejected.
        if (offset != payload.Length)
        {
            return Result.Error<GraphRaftAppendEntriesRequest>(Trailing("AppendEntries request"));
        }

        return Result.Success<GraphRaftAppendEntriesRequest>(new GraphRaftAppendEntriesRequest(
            new GraphPartitionId(partitionId), term, leaderId, prevLogIndex, prevLogTerm,
            builder.ToImmutable(), leaderCommit));
    }

    /// <summary>
    /// Fixed 17-byte layout: the term fills bytes 0–7, the Success flag is byte 8 and the match
    /// index fills bytes 9–16.
    /// </summary>
    public static byte[] EncodeAppendEntriesResponse(GraphRaftAppendEntriesResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        var buf = new byte[8 + 1 + 8];
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(0), response.Term);
        buf[8] = (byte)(response.Success ? 1 : 0);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(9), response.MatchIndex);
        return buf;
    }

    public static Result<GraphRaftAppendEntriesResponse> TryDecodeAppendEntriesResponse(ReadOnlySpan<byte> payload)
    {
        // The exact-length check covers both truncation and trailing bytes.
        if (payload.Length != 8 + 1 + 8)
        {
            return Result.Error<GraphRaftAppendEntriesResponse>(GraphErrors.RaftRpc("AppendEntries response payload length invalid."));
        }

        var term = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var flag = payload[8];
        if (flag is not (0 or 1))
        {
            return Result.Error<GraphRaftAppendEntriesResponse>(GraphErrors.RaftRpc("AppendEntries response Success flag invalid."));
        }

        // The match index is read from offset 9, directly after the flag byte.
        var matchIndex = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(9));
        return Result.Success<GraphRaftAppendEntriesResponse>(new GraphRaftAppendEntriesResponse(term, flag == 1, matchIndex));
    }

    // -- primitive helpers ------------------------------------------------

    private static void WriteBytes(byte[] buffer, ref int offset, byte[] value)
    {
        // Writes a UInt16 length prefix, then the raw bytes, and advances offset past both. For
        // "n1" that is 02 00 followed by the two text bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), (ushort)value.Length);
        offset += 2;
        value.CopyTo(buffer.AsSpan(offset));
        offset += value.Length;
    }

    private static bool TryReadUInt32(ReadOnlySpan<byte> payload, ref int offset, out uint value)
    {
        // Each numeric reader checks the remaining length first and leaves offset unchanged on
        // failure. It returns false so callers can chain reads with ||.
        if (payload.Length - offset < 4) { value = default; return false; }
        value = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset));
        offset += 4;
        return true;
    }

    private static bool TryReadUInt64(ReadOnlySpan<byte> payload, ref int offset, out ulong value)
    {
        if (payload.Length - offset < 8) { value = default; return false; }
        value = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(offset));
        offset += 8;
        return true;
    }

    /// <summary>
    /// Unlike the numeric readers, this one reports its own error through error. The decoders
    /// prefer that error over their generic truncation message.
    /// </summary>
    private static bool TryReadNodeId(ReadOnlySpan<byte> payload, ref int offset, out GraphNodeId nodeId, out IError? error)
    {
        nodeId = default;
        error = null;
        if (payload.Length - offset < 2)
        {
            error = Truncated("node id");
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset));
        offset += 2;
        // A zero length is rejected together with the truncated case, so an empty id never reaches
        // GraphNodeId.
        if (length == 0 || payload.Length - offset < length)
        {
            error = GraphErrors.RaftRpc("Raft RPC node id truncated or empty.");
            return false;
        }

        var text = Encoding.UTF8.GetString(payload.Slice(offset, length));
        offset += length;
        // Non-empty bytes can still decode to whitespace only, so the decoded text is checked as
        // well.
        if (string.IsNullOrWhiteSpace(text))
        {
            error = GraphErrors.RaftRpc("Raft RPC node id is blank.");
            return false;
        }

        nodeId = new GraphNodeId(text);
        return true;
    }

    /// <summary>
    /// Both error factories use the MGR_RAFT_RPC code with Internal severity and differ only in
    /// their message.
    /// </summary>
    private static SimpleError Truncated(string what)
        => new SimpleError(
            $"Raft RPC {what} payload truncated.",
            "MGR_RAFT_RPC",
            ErrorSeverity.Internal);

    private static SimpleError Trailing(string what)
        => new SimpleError(
            $"Raft RPC {what} payload has trailing bytes.",
            "MGR_RAFT_RPC",
            ErrorSeverity.Internal);
}
