/*
 * Wires a Raft peer and a graph database, both opened from the same three-node map with local node
 * b, into a composite RPC handler. The tests check that node ids must agree, that committed log
 * commands reach the database only through an accepted append, and that the bare peer refuses txn
 * RPCs.
 */
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Database;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class CompositeHandlerTests : IDisposable
{
    private static readonly GraphNodeId A = new("a");
    private readonly TempFolder _folder = new();
    private readonly GraphRaftPeerRuntime _peer = Ok(GraphRaftPeerRuntime.TryCreate(ThreeNodeMap("b")));
    private readonly GraphDatabase _database;

    public CompositeHandlerTests()
    {
        _database = Ok(GraphDatabase.TryOpen(new LocalFileAccessPort(), _folder.Path, ThreeNodeMap("b")));
        Ok(_database.TryAttachPeer(_peer));
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void NodeIds_MustMatch()
    {
        var other = Ok(GraphRaftPeerRuntime.TryCreate(ThreeNodeMap("a")));
        // The peer's map has local node a while the database's has b, so the constructor throws.
        Assert.Throws<ArgumentException>(() => new GraphCompositeRpcHandler(other, _database));
    }

    [Fact]
    public void CommittedCommands_AreAppliedOnlyAfterAnAcceptedAppend()
    {
        var command = Ok(GraphRaftCommandCodec.TryEncodeFrames([(GraphWalPayloadKind.VertexPut, VertexFrame(6, 8))]));
        // The entry is appended directly to the peer, bypassing the handler, so its command is not
        // yet in the database.
        Ok(_peer.TryHandleAppendEntries(new GraphRaftAppendEntriesRequest(P0, 1, A, 0, 0, [new GraphRaftLogEntry(1, 1, command)], 1)));
        var handler = new GraphCompositeRpcHandler(_peer, _database);

        // The peer holds no entry at previous index 4, so the append is rejected, and vertex 6
        // must still be missing.
        Assert.False(Ok(handler.TryHandleAppendEntries(new GraphRaftAppendEntriesRequest(P0, 1, A, 4, 1, [], 1))).Success);
        Fails(_database.TryGetVertex(6));
        // Previous index 1 and term 1 match the stored entry, so the append is accepted. The
        // committed command then writes vertex 6 with bytes 8, and last applied becomes 1.
        Assert.True(Ok(handler.TryHandleAppendEntries(new GraphRaftAppendEntriesRequest(P0, 1, A, 1, 1, [], 1))).Success);
        Assert.Equal(new byte[] { 8 }, Ok(_database.TryGetVertex(6)));
        Assert.Equal(1UL, _peer.GetLastApplied(P0));
    }

    [Fact]
    public void PlainRaftPeer_AnswersTxnRpcsWithErrors()
    {
        IGraphRaftRpcHandler plain = _peer;
        // Without a database, each txn RPC fails with MGR_TXN_COORD.
        Assert.Equal("MGR_TXN_COORD", Fails(plain.TryHandleTxnPrepare(new GraphTxnPrepareRequest(P1, A, 1, []))).Code);
        Assert.Equal("MGR_TXN_COORD", Fails(plain.TryHandleTxnCommit(new GraphTxnCommitRequest(A, 1))).Code);
        Assert.Equal("MGR_TXN_COORD", Fails(plain.TryHandleTxnAbort(new GraphTxnAbortRequest(A, 1))).Code);
    }
}
