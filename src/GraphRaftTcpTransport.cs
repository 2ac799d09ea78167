/*
 * Sends Raft and distributed-transaction RPCs to peer nodes over TCP, opening a new connection for
 * every request. Each public Try method encodes its request, hands the payload to TryExchange
 * along with the request kind and the response kind it expects, and decodes the returned body with
 * the matching codec. TryExchange resolves the target, connects, writes one frame, reads one frame
 * and checks its kind. Socket, IO and disposal failures come back as Error results. The only state
 * shared across calls is the endpoint map and the timeout, both fixed at creation.
 */
using System;
using System.IO;
using System.Net.Sockets;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Storage;

namespace PelraNor.Cluster;

/// <summary>
/// Client side of Lorrovex-Raft TCP transport. One request per short connection.
/// </summary>
public sealed class GraphRaftTcpTransport : IGraphRaftRpcTransport
{
    /// <summary>
    /// Resolves a GraphNodeId to the host and port to connect to. It is read-only after
    /// construction and is consulted once per request.
    /// </summary>
    private readonly GraphRaftTcpEndpointMap _endpoints;
    /// <summary>
    /// Used twice per request: as the cancellation deadline for connecting, and as the socket send
    /// and receive timeouts.
    /// </summary>
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Private, so instances come only from TryCreate, which has already checked the timeout range.
    /// </summary>
    private GraphRaftTcpTransport(GraphRaftTcpEndpointMap endpoints, TimeSpan timeout)
    {
        _endpoints = endpoints;
        _timeout = timeout;
    }

    /// <summary>Creates a TCP transport with the specified endpoint map and timeout.</summary>
    /// <param name="endpoints">Static host:port map per <see cref="GraphNodeId" />.</param>
    /// <param name="timeout">Per-request connect and read/write timeout. Must be ≤ 2 minutes.</param>
    /// <returns><see cref="Error" /> when timeout is out of range.</returns>
    public static Result<GraphRaftTcpTransport> TryCreate(
        GraphRaftTcpEndpointMap endpoints,
        TimeSpan? timeout = null)
    {
        // A null map throws, unlike an out-of-range timeout, which is reported as an Error result.
        ArgumentNullException.ThrowIfNull(endpoints);
        var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(5);
        // The accepted range is (0, 2 minutes]. A null timeout becomes 5 s and passes, zero or a
        // negative value fails, and exactly 2 minutes passes. The upper bound keeps the
        // millisecond value cast to int in TryExchange small (at most 120000).
        if (effectiveTimeout <= TimeSpan.Zero || effectiveTimeout > TimeSpan.FromMinutes(2))
        {
            return Result.Error<GraphRaftTcpTransport>(
                GraphErrors.RaftRpc("Raft TCP timeout must be in (0, 2 minutes]."));
        }

        return Result.Success<GraphRaftTcpTransport>(
            new GraphRaftTcpTransport(endpoints, effectiveTimeout));
    }

    /// <inheritdoc />
    public Result<GraphRaftRequestVoteResponse> TryRequestVote(
        GraphNodeId target,
        GraphRaftRequestVoteRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var payload = GraphRaftRpcMessageCodec.EncodeRequestVoteRequest(request);
        var exchange = TryExchange(
            target,
            GraphRaftRpcMessageKind.RequestVoteRequest,
            GraphRaftRpcMessageKind.RequestVoteResponse,
            payload);
        // Connection, framing and response-kind failures from TryExchange are passed on unchanged.
        // Only a successful body reaches the decoder, which can still fail on a malformed payload.
        if (!exchange.IsSuccess(out var body, out var decodeError))
        {
            return Result.Error<GraphRaftRequestVoteResponse>(decodeError!);
        }

        return GraphRaftRpcMessageCodec.TryDecodeRequestVoteResponse(body!);
    }

    /// <inheritdoc />
    public Result<GraphRaftAppendEntriesResponse> TryAppendEntries(
        GraphNodeId target,
        GraphRaftAppendEntriesRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var payload = GraphRaftRpcMessageCodec.EncodeAppendEntriesRequest(request);
        var exchange = TryExchange(
            target,
            GraphRaftRpcMessageKind.AppendEntriesRequest,
            GraphRaftRpcMessageKind.AppendEntriesResponse,
            payload);
        if (!exchange.IsSuccess(out var body, out var decodeError))
        {
            return Result.Error<GraphRaftAppendEntriesResponse>(decodeError!);
        }

        return GraphRaftRpcMessageCodec.TryDecodeAppendEntriesResponse(body!);
    }

    /// <inheritdoc />
    public Result<GraphTxnPrepareResponse> TryTxnPrepare(
        GraphNodeId target,
        GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Prepare encoding returns a Result, so a request that cannot be encoded fails here before
        // any connection is opened.
        var encoded = GraphTxnRpcMessageCodec.TryEncodePrepareRequest(request);
        if (!encoded.IsSuccess(out var payload, out var encodeError))
        {
            return Result.Error<GraphTxnPrepareResponse>(encodeError!);
        }

        var exchange = TryExchange(
            target,
            GraphRaftRpcMessageKind.TxnPrepareRequest,
            GraphRaftRpcMessageKind.TxnPrepareResponse,
            payload!);
        if (!exchange.IsSuccess(out var body, out var decodeError))
        {
            return Result.Error<GraphTxnPrepareResponse>(decodeError!);
        }

        return GraphTxnRpcMessageCodec.TryDecodePrepareResponse(body!);
    }

    /// <inheritdoc />
    public Result<GraphTxnCommitResponse> TryTxnCommit(
        GraphNodeId target,
        GraphTxnCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var payload = GraphTxnRpcMessageCodec.EncodeCommitRequest(request);
        var exchange = TryExchange(
            target,
            GraphRaftRpcMessageKind.TxnCommitRequest,
            GraphRaftRpcMessageKind.TxnCommitResponse,
            payload);
        if (!exchange.IsSuccess(out var body, out var decodeError))
        {
            return Result.Error<GraphTxnCommitResponse>(decodeError!);
        }

        return GraphTxnRpcMessageCodec.TryDecodeCommitResponse(body!);
    }

    /// <inheritdoc />
    public Result<GraphTxnAbortResponse> TryTxnAbort(
        GraphNodeId target,
        GraphTxnAbortRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var payload = GraphTxnRpcMessageCodec.EncodeAbortRequest(request);
        var exchange = TryExchange(
            target,
            GraphRaftRpcMessageKind.TxnAbortRequest,
            GraphRaftRpcMessageKind.TxnAbortResponse,
            payload);
        if (!exchange.IsSuccess(out var body, out var decodeError))
        {
            return Result.Error<GraphTxnAbortResponse>(decodeError!);
        }

        return GraphTxnRpcMessageCodec.TryDecodeAbortResponse(body!);
    }

    private Result<byte[]> TryExchange(
        GraphNodeId target,
        GraphRaftRpcMessageKind requestKind,
        GraphRaftRpcMessageKind expectedResponseKind,
        ReadOnlySpan<byte> requestPayload)
    {
        var resolved = _endpoints.TryGetEndpoint(target);
        if (!resolved.IsSuccess(out var endpoint, out var resolveError))
        {
            return Result.Error<byte[]>(resolveError!);
        }

        try
        {
            // The client and the token source are both disposed when the method returns, on every
            // path, so the connection is closed after the single request and response.
            using var client = new TcpClient();
            // The deadline starts when the source is created and is only passed to ConnectAsync.
            // Reads and writes rely on the socket timeouts set below.
            using var cts = new System.Threading.CancellationTokenSource(_timeout);

            try
            {
                // Blocks the calling thread until the connect finishes or the deadline cancels it.
                // Other connect failures fall through to the outer catch clauses.
                client.ConnectAsync(endpoint!, cts.Token).AsTask()
                    .ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                return Result.Error<byte[]>(
                    GraphErrors.RaftRpc($"Raft TCP connect timed out to '{target.Value}'."));
            }

            // Disables Nagle batching so the small request frame goes out without delay. With the
            // default 5 s timeout, each socket timeout is 5000 ms.
            client.NoDelay = true;
            client.ReceiveTimeout = (int)_timeout.TotalMilliseconds;
            client.SendTimeout = (int)_timeout.TotalMilliseconds;

            var stream = client.GetStream();
            // Exactly one request frame is written and one response frame is read on this
            // connection.
            var writeResult = GraphRaftTcpStreamIo.WriteFrame(
                stream,
                0UL,
                requestKind,
                requestPayload);
            if (writeResult.IsError(out var writeError))
            {
                return Result.Error<byte[]>(writeError!);
            }

            var readResult = GraphRaftTcpStreamIo.TryReadFrame(stream);
            if (!readResult.IsSuccess(out var frame, out var readError))
            {
                return Result.Error<byte[]>(readError!);
            }

            // A well-formed frame of the wrong kind is rejected before any payload decoding, for
            // example an AppendEntriesResponse sent back for a RequestVote. Each public method
            // therefore decodes only bodies of its own response type.
            if (frame.Kind != expectedResponseKind)
            {
                return Result.Error<byte[]>(GraphErrors.RaftRpc(
                    $"Raft TCP unexpected response kind {(ushort)frame.Kind}."));
            }

            return Result.Success<byte[]>(frame.Payload);
        }
        catch (SocketException ex)
        {
            // Only these three exception types become Error results. The cancellation catch covers
            // only the connect call, and any other exception propagates to the caller.
            return Result.Error<byte[]>(
                GraphErrors.RaftRpc($"Raft TCP socket error: {ex.Message}"));
        }
        catch (IOException ex)
        {
            return Result.Error<byte[]>(
                GraphErrors.RaftRpc($"Raft TCP IO error: {ex.Message}"));
        }
        catch (ObjectDisposedException ex)
        {
            return Result.Error<byte[]>(
                GraphErrors.RaftRpc($"Raft TCP disposed: {ex.Message}"));
        }
    }
}
