/*
 * Sends Raft and transaction RPCs over real loopback TCP to a listener that wraps a composite
 * handler of a peer and a database. Also checks that the listener, the transport and the endpoint
 * map refuse bad arguments, that the RPC frame marshaller refuses damaged frames, that the
 * dispatcher refuses response kinds, and that the in-process transport routes to registered
 * handlers.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Net;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Database;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class TransportTests
{
    private static readonly GraphNodeId A = new("a"), B = new("b");
    /// <summary>
    /// Port 0 lets the operating system choose a free port, and each listener's LocalEndpoint
    /// reports the port it actually got.
    /// </summary>
    private static readonly IPEndPoint AnyLoopbackPort = new(IPAddress.Loopback, 0);

    [Fact]
    public void Tcp_CarriesRaftAndTxnRpcsToACompositeHandler()
    {
        using var folder = new TempFolder();
        // Local node b leads partition 1 and follows on partition 0.
        var map = ThreeNodeMap("b");
        var peer = Ok(GraphRaftPeerRuntime.TryCreate(map));
        var database = Ok(GraphDatabase.TryOpen(new LocalFileAccessPort(), folder.Path, map));
        using var listener = Ok(GraphRaftTcpListener.TryStart(AnyLoopbackPort, new GraphCompositeRpcHandler(peer, database)));
        // Starting and then disposing a listener gives an endpoint where nothing listens, mapped
        // to "x" so that connecting to it fails.
        var closed = Ok(GraphRaftTcpListener.TryStart(AnyLoopbackPort, peer));
        var closedEndpoint = closed.LocalEndpoint;
        closed.Dispose();
        var endpoints = Ok(GraphRaftTcpEndpointMap.TryCreate([(B, listener.LocalEndpoint), (new GraphNodeId("x"), closedEndpoint)]));
        var transport = Ok(GraphRaftTcpTransport.TryCreate(endpoints, TimeSpan.FromSeconds(5)));

        // Term 2 is above b's term, so b grants the vote.
        Assert.True(Ok(transport.TryRequestVote(B, new GraphRaftRequestVoteRequest(P0, 2, A, 0, 0))).VoteGranted);
        // One entry at term 2 and index 1 with leader commit 1, so b's match index becomes 1.
        var append = Ok(transport.TryAppendEntries(B, new GraphRaftAppendEntriesRequest(P0, 2, A, 0, 0, [new GraphRaftLogEntry(2, 1, [3])], 1)));
        Assert.Equal((true, 1UL), (append.Success, append.MatchIndex));

        // The payload holds vertex id 1 followed by the byte 4.
        ImmutableArray<(GraphWalPayloadKind, byte[])> frames = [(GraphWalPayloadKind.VertexPut, VertexFrame(1, 4))];
        Assert.True(Ok(transport.TryTxnPrepare(B, new GraphTxnPrepareRequest(P1, A, 1, frames))).Prepared);
        Assert.True(Ok(transport.TryTxnCommit(B, new GraphTxnCommitRequest(A, 1))).Committed);
        // b leads partition 1, so the prepare and commit make vertex 1 readable in b's database.
        Assert.Equal(new byte[] { 4 }, Ok(database.TryGetVertex(1)));
        Assert.True(Ok(transport.TryTxnPrepare(B, new GraphTxnPrepareRequest(P1, A, 2, frames))).Prepared);
        // Transaction 2 is prepared the same way and then aborted.
        Assert.True(Ok(transport.TryTxnAbort(B, new GraphTxnAbortRequest(A, 2))).Aborted);
        // Partition 0 is led by a, not b, so the reply says not prepared instead of failing.
        Assert.False(Ok(transport.TryTxnPrepare(B, new GraphTxnPrepareRequest(P0, A, 3, frames))).Prepared);

        // "unknown" has no endpoint, and "x" has one with nothing listening; both fail with the
        // RPC code.
        Assert.Equal("MGR_RAFT_RPC", Fails(transport.TryTxnAbort(new GraphNodeId("unknown"), new GraphTxnAbortRequest(A, 2))).Code);
        Assert.Equal("MGR_RAFT_RPC", Fails(transport.TryRequestVote(new GraphNodeId("x"), new GraphRaftRequestVoteRequest(P0, 3, A, 0, 0))).Code);
    }

    [Fact]
    public void Tcp_RefusesTimeoutsOutOfRangeAndDuplicateEndpoints()
    {
        var peer = Ok(GraphRaftPeerRuntime.TryCreate(ThreeNodeMap("a")));
        // A listener timeout of three minutes is refused as out of range.
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphRaftTcpListener.TryStart(AnyLoopbackPort, peer, TimeSpan.FromMinutes(3))).Code);
        var endpoints = Ok(GraphRaftTcpEndpointMap.TryCreate([(A, AnyLoopbackPort)]));
        // A zero transport timeout is refused, and so is a node listed twice in the endpoint map.
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphRaftTcpTransport.TryCreate(endpoints, TimeSpan.Zero)).Code);
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphRaftTcpEndpointMap.TryCreate([(A, AnyLoopbackPort), (A, AnyLoopbackPort)])).Code);
    }

    [Fact]
    public void FrameMarshaller_RefusesABadMarkerACrcMismatchAndAnOversizedPayload()
    {
        var frame = new byte[GraphRaftRpcFormatConstants.FrameHeaderByteLength + 2];
        // Sequence 9, a two-byte payload, and a buffer of exactly header plus payload.
        GraphRaftRpcFrameMarshaller.WriteFrame(frame, 9, GraphRaftRpcMessageKind.TxnAbortRequest, [1, 2]);
        var read = Ok(GraphRaftRpcFrameMarshaller.TryReadFrame(frame, out var consumed));
        // consumed equals the whole buffer, so the reader takes exactly one frame.
        Assert.Equal((9UL, GraphRaftRpcMessageKind.TxnAbortRequest, frame.Length), (read.Sequence, read.Kind, consumed));

        byte[] damaged = [.. frame];
        damaged[^1] ^= 1;
        Assert.Contains("CRC", Fails(GraphRaftRpcFrameMarshaller.TryReadFrame(damaged, out _)).Message);
        byte[] badMarker = [.. frame];
        badMarker[0] ^= 1;
        Assert.Contains("marker", Fails(GraphRaftRpcFrameMarshaller.TryReadFrame(badMarker, out _)).Message);
        byte[] oversized = [.. frame];
        // Bytes 20 to 23 are overwritten as a little-endian u32 set one above the maximum payload
        // length.
        BinaryPrimitives.WriteUInt32LittleEndian(oversized.AsSpan(20), GraphRaftRpcFormatConstants.MaxPayloadByteLength + 1);
        Assert.Contains("too large", Fails(GraphRaftRpcFrameMarshaller.TryReadFrame(oversized, out _)).Message);
    }

    [Fact]
    public void Dispatcher_RefusesAResponseKind()
    {
        var peer = Ok(GraphRaftPeerRuntime.TryCreate(ThreeNodeMap("a")));
        var payload = GraphRaftRpcMessageCodec.EncodeRequestVoteResponse(new GraphRaftRequestVoteResponse(1, true));
        // The dispatcher accepts only request kinds, so a request-vote response payload is
        // refused.
        Assert.Contains("unexpected kind", Fails(GraphRaftRpcDispatcher.TryHandleRequest(peer, GraphRaftRpcMessageKind.RequestVoteResponse, payload)).Message);
    }

    [Fact]
    public void InProcess_RoutesToTheRegisteredHandler()
    {
        var transport = new GraphRaftInProcessTransport();
        var peers = RaftPeers(transport);
        Ok(peers["b"].TryHandleRequestVote(new GraphRaftRequestVoteRequest(P0, 4, A, 0, 0)));
        // b moved to term 4 above, so its reply to a term 1 request carries term 4, which shows
        // the transport reached b's peer.
        Assert.Equal(4UL, Ok(transport.TryRequestVote(B, new GraphRaftRequestVoteRequest(P0, 1, A, 0, 0))).Term);
        // An id with no registered handler fails with the RPC code.
        Assert.Equal("MGR_RAFT_RPC", Fails(transport.TryRequestVote(new GraphNodeId("x"), new GraphRaftRequestVoteRequest(P0, 1, A, 0, 0))).Code);
    }
}
