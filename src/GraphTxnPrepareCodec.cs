using System.Buffers.Binary;
using System.Text;
using PelraNor.Cluster;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Storage;

/// <summary>
/// Little-endian payload of a txn prepare request: partition id (u32), coordinator node id
/// (u16 length plus UTF-8), txn id (u64), then the frames as <see cref="GraphRaftCommandCodec"/>
/// lays them out: a u32 count and, per frame, kind (u16), length (u32) and bytes.
/// </summary>
public static class GraphTxnPrepareCodec
{
    /// <summary>Fails when the payload would pass the RPC frame's payload cap.</summary>
    public static Result<byte[]> TryEncode(GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var frames = GraphRaftCommandCodec.TryEncodeFrames(request.Frames.IsDefault ? [] : request.Frames);
        if (!frames.IsSuccess(out var framesBytes, out var framesError))
        {
            return Result.Error<byte[]>(framesError);
        }

        var nodeIdBytes = Encoding.UTF8.GetBytes(request.CoordinatorNodeId.Value);
        var total = 4L + 2 + nodeIdBytes.Length + 8 + framesBytes.Length;
        if (total > GraphRaftRpcFormatConstants.MaxPayloadByteLength)
        {
            return Result.Error<byte[]>(GraphErrors.RaftRpc("Txn prepare payload too large."));
        }

        var buffer = new byte[total];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, request.PartitionId.Value);
        var offset = 4 + GraphTxnCoordCodec.WriteNodeId(buffer.AsSpan(4), nodeIdBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset), request.CoordinatorTxnId);
        framesBytes.CopyTo(buffer.AsSpan(offset + 8));
        return Result.Success(buffer);
    }

    /// <summary>Refuses a truncated payload, trailing bytes and an empty or blank node id.</summary>
    public static Result<GraphTxnPrepareRequest> TryDecode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4)
        {
            return Result.Error<GraphTxnPrepareRequest>(GraphTxnCoordCodec.Truncated());
        }

        var offset = 4;
        IError? error;
        if (!GraphTxnCoordCodec.TryReadNodeId(payload, ref offset, out var nodeId, out error)
            || !GraphTxnCoordCodec.TryReadTxnId(payload, ref offset, out var txnId, out error))
        {
            return Result.Error<GraphTxnPrepareRequest>(error);
        }

        // The frame codec reads an empty rest as no frames, so the count must be present here.
        if (payload.Length - offset < 4)
        {
            return Result.Error<GraphTxnPrepareRequest>(GraphTxnCoordCodec.Truncated());
        }

        var frames = GraphRaftCommandCodec.TryDecodeFrames(payload[offset..]);
        if (!frames.IsSuccess(out var decoded, out var framesError))
        {
            return Result.Error<GraphTxnPrepareRequest>(framesError);
        }

        return Result.Success(new GraphTxnPrepareRequest(
            new GraphPartitionId(BinaryPrimitives.ReadUInt32LittleEndian(payload)),
            nodeId,
            txnId,
            decoded));
    }
}
