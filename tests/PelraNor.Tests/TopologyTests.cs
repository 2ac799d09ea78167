/*
 * Tests building partition maps from replica lists, refusing invalid input, per-partition lookups
 * in map order, and rebalancing one partition's replica order into a new map.
 */
using PelraNor.Topology;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class TopologyTests
{
    [Fact]
    public void TryCreateFromReplicas_RefusesInvalidMaps()
    {
        var good = Replicas((0, "a", true), (0, "b", false));
        // The local node id is blank.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(good, " ", 2)).Code);
        // The partition count is zero.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(good, "a", 0)).Code);
        // The replica list is empty.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas([], "a", 2)).Code);
        // Partition 1 lies outside a count of 1, which allows only partition 0.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(Replicas((1, "a", true)), "a", 1)).Code);
        // A replica has an empty node id.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(Replicas((0, "", true)), "a", 1)).Code);
        // The count is 3, but only partition 0 has replicas.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(good, "a", 3)).Code);
        // The same node appears twice in one partition.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(Replicas((0, "a", true), (0, "a", false)), "a", 2)).Code);
        // Partition 0 has two leaders.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(Replicas((0, "a", true), (0, "b", true)), "a", 2)).Code);
        // Partition 0 has no leader.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionMap.TryCreateFromReplicas(Replicas((0, "a", false), (0, "b", false)), "a", 2)).Code);
    }

    [Fact]
    public void Lookups_AnswerPerPartitionInMapOrder()
    {
        var map = ThreeNodeMap("b");
        // ThreeNodeMap holds partitions 0 and 1.
        Assert.Equal(2, map.PartitionCount);
        Assert.Equal(new GraphNodeId("a"), Ok(map.TryGetLeader(new GraphPartitionId(0))));
        Assert.True(map.IsLocalLeader(new GraphPartitionId(1)));
        Assert.False(map.IsLocalLeader(new GraphPartitionId(0)));
        // An unknown partition gives false here, while TryGetLeader and TryGetReplicas fail for it
        // below.
        Assert.False(map.IsLocalLeader(new GraphPartitionId(2)));
        // Replicas come back in the order they were listed for partition 1: b, c, a.
        Assert.Equal(["b", "c", "a"], Ok(map.TryGetReplicas(new GraphPartitionId(1))).Select(r => r.NodeId.Value));
        Assert.Equal("MGR_PARTITION", Fails(map.TryGetLeader(new GraphPartitionId(2))).Code);
        Assert.Equal("MGR_PARTITION", Fails(map.TryGetReplicas(new GraphPartitionId(2))).Code);
    }

    [Fact]
    public void Rebalance_MovesOnePartitionAndLetsTheFirstListedLead()
    {
        var map = ThreeNodeMap("a");
        // The first listed node, c, leads partition 0. Partition 1 and the local node id stay as
        // they were.
        var moved = Ok(GraphPartitionRebalance.TryMovePartitionReplicas(map, new GraphPartitionId(0), ["c", "a", "b"]));
        Assert.Equal(["c", "a", "b"], Ok(moved.TryGetReplicas(new GraphPartitionId(0))).Select(r => r.NodeId.Value));
        Assert.Equal(new GraphNodeId("c"), Ok(moved.TryGetLeader(new GraphPartitionId(0))));
        Assert.Equal(new GraphNodeId("b"), Ok(moved.TryGetLeader(new GraphPartitionId(1))));
        Assert.Equal(map.LocalNodeId, moved.LocalNodeId);

        // Refused in turn: unknown partition 5, a node listed twice, and an empty list.
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionRebalance.TryMovePartitionReplicas(map, new GraphPartitionId(5), ["a", "b", "c"])).Code);
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionRebalance.TryMovePartitionReplicas(map, new GraphPartitionId(0), ["a", "a", "b"])).Code);
        Assert.Equal("MGR_PARTITION", Fails(GraphPartitionRebalance.TryMovePartitionReplicas(map, new GraphPartitionId(1), [])).Code);
    }
}
