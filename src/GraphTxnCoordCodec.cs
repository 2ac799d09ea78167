/*
 * Turns txn commit and abort requests into bytes and back. Both requests share one layout, so the
 * bytes alone do not say which of the two they carry. Encoding sizes the buffer exactly, writes
 * the length-prefixed node id, then the u64 txn id. Decoding walks a single offset through
 * TryReadNodeId and then TryReadTxnId, and refuses any bytes left over. The prepare codec reuses
 * the node id reader, the txn id reader and Truncated, so its errors carry the same MGR_RAFT_RPC
 * code.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Storage;

/// <summary>
/// Little-endian payloads of txn commit and abort requests: coordinator node id as a u16 length
/// plus UTF-8, then the coordinator txn id (u64).
/// </summary>
public static class GraphTxnCoordCodec
{
    public static byte[] EncodeCommit(GraphTxnCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Encode(request.CoordinatorNodeId, request.CoordinatorTxnId);
    }

    public static Result<GraphTxnCommitRequest> TryDecodeCommit(ReadOnlySpan<byte> payload)
    {
        if (!TryDecode(payload).IsSuccess(out var decoded, out var error))
        {
            return Result.Error<GraphTxnCommitRequest>(error);
        }

        return Result.Success(new GraphTxnCommitRequest(decoded.NodeId, decoded.TxnId));
    }

    public static byte[] EncodeAbort(GraphTxnAbortRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Encode(request.CoordinatorNodeId, request.CoordinatorTxnId);
    }

    public static Result<GraphTxnAbortRequest> TryDecodeAbort(ReadOnlySpan<byte> payload)
    {
        if (!TryDecode(payload).IsSuccess(out var decoded, out var error))
        {
            return Result.Error<GraphTxnAbortRequest>(error);
        }

        return Result.Success(new GraphTxnAbortRequest(decoded.NodeId, decoded.TxnId));
    }

    /// <summary>Writes the UTF-8 node id with its u16 length prefix and returns the bytes written.</summary>
    internal static int WriteNodeId(Span<byte> destination, byte[] nodeIdBytes)
    {
        // The destination must hold 2 + nodeIdBytes.Length bytes. For node id "a" this writes 01
        // 00 61 and returns 3.
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)nodeIdBytes.Length);
        nodeIdBytes.CopyTo(destination[2..]);
        return 2 + nodeIdBytes.Length;
    }

    /// <summary>Reads a node id written by <see cref="WriteNodeId"/>; an empty or blank id is refused.</summary>
    internal static bool TryReadNodeId(
        ReadOnlySpan<byte> payload,
        ref int offset,
        out GraphNodeId nodeId,
        [NotNullWhen(false)] out IError? error)
    {
        nodeId = default;
        error = null;
        // The check measures what is left from the offset, not from the start, so this reader also
        // works after a leading field such as the prepare request's partition id.
        if (payload.Length - offset < 2)
        {
            error = Truncated();
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
        offset += 2;
        // A zero length is refused before any text is read. The offset has already moved past the
        // prefix here, but callers drop it once the read fails.
        if (length == 0 || payload.Length - offset < length)
        {
            error = GraphErrors.RaftRpc("Txn RPC node id truncated or empty.");
            return false;
        }

        var text = Encoding.UTF8.GetString(payload.Slice(offset, length));
        offset += length;
        // A run of whitespace, such as the single byte 0x20, decodes to a blank string and is
        // refused like an empty id.
        if (string.IsNullOrWhiteSpace(text))
        {
            error = GraphErrors.RaftRpc("Txn RPC node id is blank.");
            return false;
        }

        nodeId = new GraphNodeId(text);
        return true;
    }

    /// <summary>Reads the coordinator txn id (u64) at the offset.</summary>
    internal static bool TryReadTxnId(
        ReadOnlySpan<byte> payload,
        ref int offset,
        out ulong txnId,
        [NotNullWhen(false)] out IError? error)
    {
        txnId = 0;
        error = null;
        // Needs 8 bytes from the offset. For example, a payload of 01 00 61 followed by only 7
        // bytes fails here with Truncated.
        if (payload.Length - offset < 8)
        {
            error = Truncated();
            return false;
        }

        txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload[offset..]);
        offset += 8;
        return true;
    }

    internal static IError Truncated() => GraphErrors.RaftRpc("Txn RPC payload truncated.");

    private static IError Trailing() => GraphErrors.RaftRpc("Txn RPC payload has trailing bytes.");

    private static byte[] Encode(GraphNodeId coordinatorNodeId, ulong coordinatorTxnId)
    {
        var nodeIdBytes = Encoding.UTF8.GetBytes(coordinatorNodeId.Value);
        // The buffer is sized exactly. For node id "a" it is 2 + 1 + 8 = 11 bytes, so the txn id
        // starts at offset 3.
        var buffer = new byte[2 + nodeIdBytes.Length + 8];
        var offset = WriteNodeId(buffer, nodeIdBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset), coordinatorTxnId);
        return buffer;
    }

    private static Result<(GraphNodeId NodeId, ulong TxnId)> TryDecode(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        IError? error;
        // Both reads share one error variable and the || chain stops at the first failure, so the
        // error returned is that of the first read that failed.
        if (!TryReadNodeId(payload, ref offset, out var nodeId, out error)
            || !TryReadTxnId(payload, ref offset, out var txnId, out error))
        {
            return Result.Error<(GraphNodeId, ulong)>(error);
        }

        // Every byte must be consumed. An 11-byte encoding with one extra byte ends at offset 11
        // against a length of 12, so it fails with Trailing.
        if (offset != payload.Length)
        {
            return Result.Error<(GraphNodeId, ulong)>(Trailing());
        }

        return Result.Success((nodeId, txnId));
    }
}
