/*
 * Routes one incoming request, given as a message kind and a raw payload, to the matching method
 * on IGraphRaftRpcHandler and returns the reply kind with its encoded bytes. TryHandleRequest
 * picks one of five private helpers by kind. Each helper decodes the payload with the Raft or
 * transaction codec, calls the handler, and encodes the handler's response. Any decode or handler
 * failure short-circuits into an error Result, so no reply payload is produced for it.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>
/// Has no fields; all state lives in the handler passed to each call.
/// </summary>
internal static class GraphRaftRpcDispatcher
{
    /// <summary>
    /// For example, a RequestVoteRequest payload yields (RequestVoteResponse, encoded
    /// GraphRaftRequestVoteResponse).
    /// </summary>
    internal static Result<(GraphRaftRpcMessageKind Kind, byte[] Payload)> TryHandleRequest(
        IGraphRaftRpcHandler handler,
        GraphRaftRpcMessageKind kind,
        ReadOnlySpan<byte> payload)
    {
        // A null handler throws at once instead of becoming an error Result like the other
        // failures.
        ArgumentNullException.ThrowIfNull(handler);

        // Response kinds are named enum values that are never answered here, so they get a
        // distinct "unexpected" message. Any other value falls to the "unknown" arm. Both messages
        // report the kind as its ushort number.
        return kind switch
        {
            GraphRaftRpcMessageKind.RequestVoteRequest => HandleRequestVote(handler, payload),
            GraphRaftRpcMessageKind.AppendEntriesRequest => HandleAppendEntries(handler, payload),
            GraphRaftRpcMessageKind.TxnPrepareRequest => HandleTxnPrepare(handler, payload),
            GraphRaftRpcMessageKind.TxnCommitRequest => HandleTxnCommit(handler, payload),
            GraphRaftRpcMessageKind.TxnAbortRequest => HandleTxnAbort(handler, payload),
            GraphRaftRpcMessageKind.RequestVoteResponse or
            GraphRaftRpcMessageKind.AppendEntriesResponse or
            GraphRaftRpcMessageKind.TxnPrepareResponse or
            GraphRaftRpcMessageKind.TxnCommitResponse or
            GraphRaftRpcMessageKind.TxnAbortResponse =>
                Result.Error<(GraphRaftRpcMessageKind, byte[])>(
                    GraphErrors.RaftRpc($"Raft TCP server received unexpected kind {(ushort)kind}.")),
            _ => Result.Error<(GraphRaftRpcMessageKind, byte[])>(
                GraphErrors.RaftRpc($"Raft TCP server received unknown kind {(ushort)kind}."))
        };
    }

    /// <summary>
    /// Decode, handle, then encode. If decoding fails, the handler is never called.
    /// </summary>
    private static Result<(GraphRaftRpcMessageKind Kind, byte[] Payload)> HandleRequestVote(
        IGraphRaftRpcHandler handler,
        ReadOnlySpan<byte> payload)
    {
        var decoded = GraphRaftRpcMessageCodec.TryDecodeRequestVoteRequest(payload);
        if (!decoded.IsSuccess(out var request, out var error))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(error);

        // A handler error is passed through unchanged, and nothing is encoded for it.
        var result = handler.TryHandleRequestVote(request);
        if (!result.IsSuccess(out var response, out var err))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(err);

        return Result.Success((
            GraphRaftRpcMessageKind.RequestVoteResponse,
            GraphRaftRpcMessageCodec.EncodeRequestVoteResponse(response)));
    }

    /// <summary>
    /// Follows the same decode, handle and encode sequence as HandleRequestVote, using the
    /// AppendEntries codec methods.
    /// </summary>
    private static Result<(GraphRaftRpcMessageKind Kind, byte[] Payload)> HandleAppendEntries(
        IGraphRaftRpcHandler handler,
        ReadOnlySpan<byte> payload)
    {
        var decoded = GraphRaftRpcMessageCodec.TryDecodeAppendEntriesRequest(payload);
        if (!decoded.IsSuccess(out var request, out var error))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(error);

        var result = handler.TryHandleAppendEntries(request);
        if (!result.IsSuccess(out var response, out var err))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(err);

        return Result.Success((
            GraphRaftRpcMessageKind.AppendEntriesResponse,
            GraphRaftRpcMessageCodec.EncodeAppendEntriesResponse(response)));
    }

    /// <summary>
    /// Transaction requests use GraphTxnRpcMessageCodec in both directions but still reply under a
    /// GraphRaftRpcMessageKind, so they share the same frame kinds as Raft traffic.
    /// </summary>
    private static Result<(GraphRaftRpcMessageKind Kind, byte[] Payload)> HandleTxnPrepare(
        IGraphRaftRpcHandler handler,
        ReadOnlySpan<byte> payload)
    {
        var decoded = GraphTxnRpcMessageCodec.TryDecodePrepareRequest(payload);
        if (!decoded.IsSuccess(out var request, out var error))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(error);

        var result = handler.TryHandleTxnPrepare(request);
        if (!result.IsSuccess(out var response, out var err))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(err);

        return Result.Success((
            GraphRaftRpcMessageKind.TxnPrepareResponse,
            GraphTxnRpcMessageCodec.EncodePrepareResponse(response)));
    }

    /// <summary>
    /// Follows the same pattern as HandleTxnPrepare, using the commit codec methods and handler
    /// call.
    /// </summary>
    private static Result<(GraphRaftRpcMessageKind Kind, byte[] Payload)> HandleTxnCommit(
        IGraphRaftRpcHandler handler,
        ReadOnlySpan<byte> payload)
    {
        var decoded = GraphTxnRpcMessageCodec.TryDecodeCommitRequest(payload);
        if (!decoded.IsSuccess(out var request, out var error))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(error);

        var result = handler.TryHandleTxnCommit(request);
        if (!result.IsSuccess(out var response, out var err))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(err);

        return Result.Success((
            GraphRaftRpcMessageKind.TxnCommitResponse,
            GraphTxnRpcMessageCodec.EncodeCommitResponse(response)));
    }

    /// <summary>
    /// The reply kind is fixed by each helper rather than chosen by the handler, so the reply kind
    /// always matches the request that was received.
    /// </summary>
    private static Result<(GraphRaftRpcMessageKind Kind, byte[] Payload)> HandleTxnAbort(
        IGraphRaftRpcHandler handler,
        ReadOnlySpan<byte> payload)
    {
        var decoded = GraphTxnRpcMessageCodec.TryDecodeAbortRequest(payload);
        if (!decoded.IsSuccess(out var request, out var error))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(error);

        var result = handler.TryHandleTxnAbort(request);
        if (!result.IsSuccess(out var response, out var err))
            return Result.Error<(GraphRaftRpcMessageKind, byte[])>(err);

        return Result.Success((
            GraphRaftRpcMessageKind.TxnAbortResponse,
            GraphTxnRpcMessageCodec.EncodeAbortResponse(response)));
    }
}
