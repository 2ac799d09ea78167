/*
 * Runs transactions against a three-node in-process cluster in which each node pairs a Raft peer
 * with a graph database on one shared transport. A transaction goes through begin, vertex puts,
 * prepare and commit in that order, and the tests read the result back on every node. They cover
 * single-partition commits that reach followers, cross-partition commits by two-phase commit, a
 * prepare that is refused, and a coordinator reopened after a failed remote commit that finishes
 * the commit. A standalone database then shows that Raft failover and rebalance decide which
 * partitions can prepare locally.
 */
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Database;
using PelraNor.Storage;
using PelraNor.Topology;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class DatabaseTests : IDisposable
{
    /// <summary>
    /// Each node's database lives in a subfolder named after the node, so all cluster state sits
    /// under this one folder.
    /// </summary>
    private readonly TempFolder _folder = new();
    /// <summary>
    /// All three nodes share this transport, and tests unregister a node's handler on it to make
    /// that node unreachable.
    /// </summary>
    private readonly GraphRaftInProcessTransport _transport = new();
    private readonly Dictionary<string, ClusterNode> _nodes;

    public DatabaseTests()
    {
        // xUnit builds a new instance for each test, so every test starts with a fresh cluster and
        // folder.
        _nodes = InProcessCluster(_transport, _folder.Path);
    }

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Looks up a node's database by id "a", "b" or "c".
    /// </summary>
    private GraphDatabase Db(string node) => _nodes[node].Database;

    [Fact]
    public void SinglePartitionTxn_CommitsAndReachesFollowersThroughReplication()
    {
        // Vertex 2 falls in partition 0 (2 mod 2 = 0), which a leads, so the whole transaction
        // stays inside one partition.
        Ok(Db("a").TryBeginTxn());
        Ok(Db("a").TryPutVertex(2, [7]));
        Ok(Db("a").TryPrepareTxn());
        Ok(Db("a").TryCommitTxn());

        foreach (var node in _nodes.Values)
        {
            // b and c return the value as well as a, so the commit was replicated and not only
            // applied at a.
            Assert.Equal(new byte[] { 7 }, Ok(node.Database.TryGetVertex(2)));
        }
    }

    [Fact]
    public void CrossPartitionTxn_CommitsByTwoPhaseCommitOnEveryNode()
    {
        Ok(Db("a").TryBeginTxn());
        // Vertex 0 falls in partition 0, led by a, and vertex 1 in partition 1, led by b, so
        // prepare has to reach b remotely.
        Ok(Db("a").TryPutVertex(0, [1]));
        Ok(Db("a").TryPutVertex(1, [2]));
        Ok(Db("a").TryPrepareTxn());
        Ok(Db("a").TryCommitTxn());

        foreach (var node in _nodes.Values)
        {
            Assert.Equal(new byte[] { 1 }, Ok(node.Database.TryGetVertex(0)));
            Assert.Equal(new byte[] { 2 }, Ok(node.Database.TryGetVertex(1)));
        }
    }

    [Fact]
    public void RefusedPrepare_FailsAndAbortsTheRemotesAlreadyPrepared()
    {
        // a takes partition 1 from b without c hearing of it, so c still sends its prepare to b.
        Ok(_nodes["a"].Peer.TryCampaign(new GraphPartitionId(1), _transport, new HashSet<GraphNodeId> { new("c") }));
        // c coordinates, but neither partition 0 (led by a) nor partition 1 (now led by a) is led
        // by c.
        var txnId = Ok(Db("c").TryBeginTxn());
        Ok(Db("c").TryPutVertex(0, [1]));
        Ok(Db("c").TryPutVertex(1, [2]));

        Assert.Equal("MGR_CLUSTER", Fails(Db("c").TryPrepareTxn()).Code);
        // a answers a second abort of the same transaction with Aborted false, which shows that
        // its earlier prepare for partition 0 was already aborted when the prepare failed.
        Assert.False(Ok(Db("a").TryHandleTxnAbort(new GraphTxnAbortRequest(new("c"), txnId))).Aborted);
    }

    [Fact]
    public void TxnOrder_IsEnforced()
    {
        Ok(Db("a").TryBeginTxn());
        // A second begin while a transaction is open is refused, and a commit without a prepare
        // names the missing step.
        Assert.Equal("MGR_TXN", Fails(Db("a").TryBeginTxn()).Code);
        Assert.Contains("Call TryPrepareTxn first", Fails(Db("a").TryCommitTxn()).Message);
    }

    [Fact]
    public void FailedRemoteCommit_IsFinishedByAReopenedCoordinator()
    {
        // The id is kept so the reopened coordinator's next id can be checked against it.
        var txnId = Ok(Db("a").TryBeginTxn());
        Ok(Db("a").TryPutVertex(0, [1]));
        Ok(Db("a").TryPutVertex(1, [2]));
        Ok(Db("a").TryPrepareTxn());
        // Prepare has already succeeded at b, so removing b makes only the remote commit fail.
        _transport.Unregister(new GraphNodeId("b"));
        Fails(Db("a").TryCommitTxn());
        // b still cannot read vertex 1, because its prepared write was never committed.
        Fails(Db("b").TryGetVertex(1));

        // b is registered again before the reopen so that the reopened coordinator can reach it.
        _transport.Register(_nodes["b"].Handler);
        // Opening a second database over a's folder replays the persisted commit decision and
        // finishes the commit both locally and at b.
        var reopened = Ok(GraphDatabase.TryOpen(new LocalFileAccessPort(), Path.Combine(_folder.Path, "a"), ThreeNodeMap("a"), _transport));
        Assert.Equal(new byte[] { 1 }, Ok(reopened.TryGetVertex(0)));
        Assert.Equal(new byte[] { 2 }, Ok(Db("b").TryGetVertex(1)));
        // Ids continue from the persisted state instead of starting over.
        Assert.Equal(txnId + 1, Ok(reopened.TryBeginTxn()));
    }

    [Fact]
    public void EnabledRaft_FailoverAndRebalanceDecideWhereTxnsPrepare()
    {
        var database = Ok(GraphDatabase.TryOpen(new LocalFileAccessPort(), Path.Combine(_folder.Path, "solo"), ThreeNodeMap("a")));
        Ok(database.TryEnableRaft(null));
        // As PlacementTests shows, failing partition 0 over from a gives its leadership to another
        // replica, so a prepare that touches vertex 0 is refused here.
        Ok(database.TryFailover(new GraphPartitionId(0), new GraphNodeId("a")));
        Ok(database.TryBeginTxn());
        Ok(database.TryPutVertex(0, [1]));
        Assert.Equal("MGR_TXN_COORD", Fails(database.TryPrepareTxn()).Code);
        // The rollback closes the open transaction, so the next begin is not refused.
        Ok(database.TryRollbackTxn());

        // The first listed node becomes leader, so a now leads partition 1 locally.
        Ok(database.TryRebalancePartition(new GraphPartitionId(1), ["a", "b", "c"]));
        Assert.True(database.PartitionMap.IsLocalLeader(new GraphPartitionId(1)));
        Ok(database.TryBeginTxn());
        Ok(database.TryPutVertex(1, [2]));
        Ok(database.TryPrepareTxn());
        Ok(database.TryCommitTxn());
        Assert.Equal(new byte[] { 2 }, Ok(database.TryGetVertex(1)));
    }
}
