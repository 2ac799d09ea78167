/*
 * Round-trips the Raft command, Raft RPC and txn RPC codecs, and checks that each one refuses a
 * payload cut short by one byte or extended by one zero byte. Frame codec failures carry MGR_RAFT,
 * while RPC message codec failures carry MGR_RAFT_RPC.
 */
using PelraNor.Cluster;
using PelraNor.Topology;
using PelraNor.Wal;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class CodecTests
{
    private static readonly GraphNodeId A = new("a");

    [Fact]
    public void RaftCommandCodec_RoundTripsAndRefusesTruncatedOrTrailingInput()
    {
        // The second frame has an empty payload, which must survive the round trip as its own
        // frame.
        var bytes = Ok(GraphRaftCommandCodec.TryEncodeFrames([(GraphWalPayloadKind.VertexPut, VertexFrame(1, 2)), (GraphWalPayloadKind.VertexPut, [])]));
        var frames = Ok(GraphRaftCommandCodec.TryDecodeFrames(bytes));
        Assert.Equal(2, frames.Length);
        Assert.Equal(VertexFrame(1, 2), frames[0].Payload);
        // Dropping the last byte leaves a frame shorter than its declared length, which is
        // refused.
        Assert.Equal("MGR_RAFT", Fails(GraphRaftCommandCodec.TryDecodeFrames(bytes.AsSpan(0, bytes.Length - 1))).Code);
        Assert.Equal("MGR_RAFT", Fails(GraphRaftCommandCodec.TryDecodeFrames([.. bytes, 0])).Code);
    }

    [Fact]
    public void RaftRpcMessageCodec_RoundTripsAndRefusesTruncatedOrTrailingInput()
    {
        var vote = new GraphRaftRequestVoteRequest(P1, 3, A, 4, 2);
        Assert.Equal(vote, Ok(GraphRaftRpcMessageCodec.TryDecodeRequestVoteRequest(GraphRaftRpcMessageCodec.EncodeRequestVoteRequest(vote))));
        var voteResponse = new GraphRaftRequestVoteResponse(3, true);
        Assert.Equal(voteResponse, Ok(GraphRaftRpcMessageCodec.TryDecodeRequestVoteResponse(GraphRaftRpcMessageCodec.EncodeRequestVoteResponse(voteResponse))));
        var appendResponse = new GraphRaftAppendEntriesResponse(3, true, 9);
        Assert.Equal(appendResponse, Ok(GraphRaftRpcMessageCodec.TryDecodeAppendEntriesResponse(GraphRaftRpcMessageCodec.EncodeAppendEntriesResponse(appendResponse))));

        var append = new GraphRaftAppendEntriesRequest(P0, 3, A, 1, 1, [new GraphRaftLogEntry(3, 2, [5, 6])], 2);
        var appendBytes = GraphRaftRpcMessageCodec.EncodeAppendEntriesRequest(append);
        var decoded = Ok(GraphRaftRpcMessageCodec.TryDecodeAppendEntriesRequest(appendBytes));
        // The entries are blanked on both sides and the single entry's command bytes are checked
        // on their own, since record equality would not compare those bytes by content.
        Assert.Equal(append with { Entries = [] }, decoded with { Entries = [] });
        Assert.Equal(new byte[] { 5, 6 }, Assert.Single(decoded.Entries).Command);
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphRaftRpcMessageCodec.TryDecodeAppendEntriesRequest(appendBytes.AsSpan(0, appendBytes.Length - 1))).Code);
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphRaftRpcMessageCodec.TryDecodeRequestVoteRequest([.. GraphRaftRpcMessageCodec.EncodeRequestVoteRequest(vote), 0])).Code);
    }

    [Fact]
    public void TxnRpcMessageCodec_RoundTripsResponsesAndRefusesTruncatedOrTrailingInput()
    {
        // A failed prepare response carries an error code string, and the round trip must keep
        // both fields.
        var prepared = new GraphTxnPrepareResponse(false, "MGR_CLUSTER");
        var bytes = GraphTxnRpcMessageCodec.EncodePrepareResponse(prepared);
        Assert.Equal(prepared, Ok(GraphTxnRpcMessageCodec.TryDecodePrepareResponse(bytes)));
        Assert.Equal(new GraphTxnCommitResponse(true), Ok(GraphTxnRpcMessageCodec.TryDecodeCommitResponse(GraphTxnRpcMessageCodec.EncodeCommitResponse(new GraphTxnCommitResponse(true)))));
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphTxnRpcMessageCodec.TryDecodePrepareResponse(bytes.AsSpan(0, bytes.Length - 1))).Code);
        // One extra zero byte after a valid abort response must be refused as trailing input.
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphTxnRpcMessageCodec.TryDecodeAbortResponse([.. GraphTxnRpcMessageCodec.EncodeAbortResponse(new GraphTxnAbortResponse(true)), 0])).Code);
    }
}
