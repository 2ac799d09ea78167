/*
 * Checks the cross-partition txn coordinator: how a set of partitions is classified into a mode,
 * how the prepare phase moves, and how a live txn over two partitions behaves when local
 * validation fails at commit. That last test runs against an in-process cluster built in a
 * temporary folder, with a coordinator txn store in the same folder.
 */
using System.Collections.Immutable;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class CoordinatorTests
{
    private static readonly ImmutableArray<GraphPartitionId> Both = [P0, P1];

    [Fact]
    public void Classify_TellsEveryMode()
    {
        var map = ThreeNodeMap("a");
        // Single replicas with a leading both partitions, so a txn over both stays on this node.
        var ledHere = Ok(GraphPartitionMap.TryCreateFromReplicas(Replicas((0, "a", true), (1, "a", true)), "a", 1));
        Assert.Equal(GraphTxnCoordMode.Empty, GraphCrossPartitionTxnCoordinator.Classify(map, null, []));
        Assert.Equal(GraphTxnCoordMode.SinglePartition, GraphCrossPartitionTxnCoordinator.Classify(map, null, [P0]));
        Assert.Equal(GraphTxnCoordMode.CoLocatedCrossPartition, GraphCrossPartitionTxnCoordinator.Classify(ledHere, null, Both));
        // With local node a, partition 1 is led elsewhere. The mode is DistributedDeferred unless
        // the extra flag is true, which gives Distributed.
        Assert.Equal(GraphTxnCoordMode.DistributedDeferred, GraphCrossPartitionTxnCoordinator.Classify(map, null, Both));
        Assert.Equal(GraphTxnCoordMode.Distributed, GraphCrossPartitionTxnCoordinator.Classify(map, null, Both, true));
    }

    [Fact]
    public void Prepare_RefusesDistributedModesAndIsIdempotentOncePrepared()
    {
        var map = ThreeNodeMap("a");
        var phase = GraphTxnCoordPhase.Open;
        // Both distributed modes are refused and the phase stays Open, so requiring Prepared also
        // fails.
        Assert.Equal("MGR_TXN_COORD", Fails(GraphCrossPartitionTxnCoordinator.TryPrepare(map, null, Both, ref phase)).Code);
        Assert.Equal("MGR_TXN_COORD", Fails(GraphCrossPartitionTxnCoordinator.TryPrepare(map, null, Both, ref phase, true)).Code);
        Assert.Equal("MGR_TXN_COORD", Fails(GraphCrossPartitionTxnCoordinator.TryRequirePrepared(phase)).Code);

        Ok(GraphCrossPartitionTxnCoordinator.TryPrepare(map, null, [P0], ref phase));
        Assert.Equal(GraphTxnCoordPhase.Prepared, phase);
        // Once the phase is Prepared, preparing again succeeds even for both partitions.
        Ok(GraphCrossPartitionTxnCoordinator.TryPrepare(map, null, Both, ref phase));
        Ok(GraphCrossPartitionTxnCoordinator.TryRequirePrepared(phase));
    }

    [Fact]
    public void LocalValidationFailingAtCommit_AbortsTheRemotesAndReopensTheTxn()
    {
        using var folder = new TempFolder();
        var transport = new GraphRaftInProcessTransport();
        var nodes = InProcessCluster(transport, folder.Path);
        var map = ThreeNodeMap("a");
        var store = Ok(GraphCoordinatorTxnStore.TryOpen(new LocalFileAccessPort(), Path.Combine(folder.Path, "coordinator.mishtxn")));
        var openTxn = new GraphLiveOpenTxn(1);
        openTxn.Participants.Add(P0);
        openTxn.Participants.Add(P1);
        // This local function is reused to prepare twice. It gives each partition one vertex frame
        // and a local check that always passes.
        Result Prepare() => GraphLiveTxnCoordinatorOps.TryPrepare(
            openTxn, map, null, transport, () => Result.Success(), _ => [(GraphWalPayloadKind.VertexPut, VertexFrame(1, 2))]);

        Ok(Prepare());
        // Local validation fails at commit. The last two callbacks throw, so the test fails if
        // commit goes on to use them.
        Fails(GraphLiveTxnCoordinatorOps.TryCommit(
            1, openTxn, map, transport, store, () => [], _ => Result.Error(GraphErrors.Txn("Invalid frame.")),
            _ => throw new InvalidOperationException(), (_, _, _) => throw new InvalidOperationException(), out _));
        // Node b reports no abort because the failed commit has already aborted its prepared txn.
        Assert.False(Ok(nodes["b"].Database.TryHandleTxnAbort(new GraphTxnAbortRequest(new GraphNodeId("a"), 1))).Aborted);

        Ok(Prepare());
        // The txn is open again and prepares anew, and only b is recorded as a remote leader.
        Assert.Equal([new GraphNodeId("b")], openTxn.PreparedRemoteLeaders);
    }
}
