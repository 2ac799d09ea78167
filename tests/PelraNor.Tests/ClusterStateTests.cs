/*
 * Checks the cluster's partition Raft state built from three-node maps. The tests cover bootstrap
 * terms and leaders, forward failover with wraparound and skipped nodes, refused failovers,
 * rebinding after a rebalance, and rebuilding a partition map from the state.
 */
using PelraNor.Cluster;
using PelraNor.Topology;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class ClusterStateTests
{
    private static readonly GraphNodeId A = new("a"), B = new("b"), C = new("c");

    private static GraphPartitionRaftState Partition0(GraphRaftClusterState state) => Ok(state.TryGetPartitionState(P0));

    [Fact]
    public void Bootstrap_StartsEveryPartitionAtTermOneWithTheMapsLeader()
    {
        var state = Ok(GraphRaftClusterState.TryBootstrap(ThreeNodeMap("b")));
        // With local node b, partition 0 starts at term 1 led by a, so b sees itself as a
        // follower.
        Assert.Equal((1UL, A, GraphRaftRole.Follower), (Partition0(state).Term, Partition0(state).LeaderId!.Value, Partition0(state).Role));
        // In this map, b leads partition 1.
        Assert.True(state.IsLocalLeader(P1));
    }

    [Fact]
    public void Failover_RotatesForwardWrapsAndSkipsUnavailableNodes()
    {
        var state = Ok(GraphRaftClusterState.TryBootstrap(ThreeNodeMap("a")));
        // Each failover moves leadership forward in replica order and raises the term by one.
        var toB = Ok(state.TryFailover(P0, A));
        Assert.Equal((2UL, B), (Partition0(toB).Term, Partition0(toB).LeaderId!.Value));
        var toC = Ok(toB.TryFailover(P0, B));
        // Failing over from c wraps back to a. After three failovers the term is 4, and a, being
        // the local node, becomes Leader.
        var wrapped = Ok(toC.TryFailover(P0, C));
        Assert.Equal((4UL, A, GraphRaftRole.Leader), (Partition0(wrapped).Term, Partition0(wrapped).LeaderId!.Value, Partition0(wrapped).Role));
        // Failing over from the original state with b unavailable skips to c. Term 1 on the
        // original state shows that failover leaves it unchanged.
        var skipping = Ok(state.TryFailover(P0, A, new HashSet<GraphNodeId> { B }));
        Assert.Equal(C, Partition0(skipping).LeaderId);
        Assert.Equal(1UL, Partition0(state).Term);
    }

    [Fact]
    public void Failover_RefusesAStaleLeaderAndAPartitionWithNoOtherReplica()
    {
        var state = Ok(GraphRaftClusterState.TryBootstrap(ThreeNodeMap("a")));
        // Naming b as the failing leader is refused because a leads partition 0.
        Assert.Equal("MGR_RAFT", Fails(state.TryFailover(P0, B)).Code);
        // The failover is refused when every other replica is unavailable, and likewise for a
        // single-replica partition.
        Assert.Equal("MGR_RAFT", Fails(state.TryFailover(P0, A, new HashSet<GraphNodeId> { B, C })).Code);
        var single = Ok(GraphRaftClusterState.TryBootstrap(
            Ok(GraphPartitionMap.TryCreateFromReplicas(Replicas((0, "a", true)), "a", 1))));
        Assert.Equal("MGR_RAFT", Fails(single.TryFailover(P0, A)).Code);
    }

    [Fact]
    public void RebindAfterRebalance_RaisesTheTermOnlyWhenTheLeaderChanges()
    {
        var map = ThreeNodeMap("a");
        var state = Ok(GraphRaftClusterState.TryBootstrap(map));
        var sameLeader = Ok(GraphPartitionRebalance.TryMovePartitionReplicas(map, P0, ["a", "c", "b"]));
        // The moved replicas keep a first, so the leader is unchanged and the term stays 1.
        Assert.Equal(1UL, Partition0(Ok(state.TryRebindAfterRebalance(sameLeader, P0))).Term);
        var newLeader = Ok(GraphPartitionRebalance.TryMovePartitionReplicas(map, P0, ["c", "a", "b"]));
        var rebound = Ok(state.TryRebindAfterRebalance(newLeader, P0));
        // c now leads, so the term rises to 2. Local node a is a follower.
        Assert.Equal((2UL, C, GraphRaftRole.Follower), (Partition0(rebound).Term, Partition0(rebound).LeaderId!.Value, Partition0(rebound).Role));
        Assert.Same(newLeader, rebound.Topology);
    }

    [Fact]
    public void MaterializedMap_FollowsAFailover()
    {
        var state = Ok(Ok(GraphRaftClusterState.TryBootstrap(ThreeNodeMap("a"))).TryFailover(P0, A));
        var map = Ok(state.TryMaterializePartitionMap());
        // The rebuilt map reflects the failover for partition 0. Partition 1 keeps b as leader,
        // and the local node stays a.
        Assert.Equal(B, Ok(map.TryGetLeader(P0)));
        Assert.Equal(B, Ok(map.TryGetLeader(P1)));
        Assert.Equal(A, map.LocalNodeId);
    }
}
