/*
 * Tests partition placement over ThreeNodeMap's two partitions. Vertex ids and edge ends resolve
 * by id modulo the partition count. When Raft state is passed in, it decides the leader instead of
 * the map, and a write that needs a partition led elsewhere fails with the name of that leader.
 */
using PelraNor.Cluster;
using PelraNor.Topology;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class PlacementTests
{
    [Fact]
    public void VerticesAndEdges_ResolveByModulo()
    {
        var map = ThreeNodeMap("a");
        // 7 mod 2 = 1.
        Assert.Equal(P1, Ok(GraphPartitionPlacement.TryResolve(map, 7)));
        // 4 resolves to partition 0 and 7 to partition 1, so the edge crosses partitions, while 4
        // and 6 both resolve to partition 0.
        var spanning = Ok(GraphPartitionPlacement.TryResolveEdge(map, 4, 7));
        Assert.Equal((P0, P1), (spanning.SourcePartition, spanning.TargetPartition));
        Assert.True(spanning.IsCrossPartition);
        Assert.False(Ok(GraphPartitionPlacement.TryResolveEdge(map, 4, 6)).IsCrossPartition);
    }

    [Fact]
    public void AttachedRaftState_DecidesTheLeaderInsteadOfTheMap()
    {
        var map = ThreeNodeMap("b");
        // Failing partition 0 over from a makes b, the local node, its effective leader once the
        // Raft state is passed in.
        var raft = Ok(Ok(GraphRaftClusterState.TryBootstrap(map)).TryFailover(P0, new GraphNodeId("a")));
        Assert.Equal(new GraphNodeId("a"), Ok(GraphPartitionPlacement.TryGetEffectiveLeader(map, P0)));
        Assert.Equal(new GraphNodeId("b"), Ok(GraphPartitionPlacement.TryGetEffectiveLeader(map, P0, raft)));
        Assert.False(GraphPartitionPlacement.IsEffectiveLocalLeader(map, P0));
        Assert.True(GraphPartitionPlacement.IsEffectiveLocalLeader(map, P0, raft));
        // Under Raft, b leads partition 0, and the map has b leading partition 1, so both ends of
        // edge 0 to 1 are local.
        Ok(GraphPartitionPlacement.TryRequireLocalLeadersForEdge(map, 0, 1, raft));
    }

    [Fact]
    public void WriteOnAPartitionLedElsewhere_NamesTheLeader()
    {
        var map = ThreeNodeMap("b");
        // Vertex 1 is in partition 1, which b leads, but vertex 2 is in partition 0, led by a, so
        // the check fails and names a.
        var error = Fails(GraphPartitionPlacement.TryRequireLocalLeadersForEdge(map, 1, 2));
        Assert.Equal("MGR_CLUSTER", error.Code);
        Assert.Contains("(leader 'a')", error.Message);
    }
}
