/*
 * Maps vertex ids to partitions by taking the id modulo the partition count and answers leadership
 * questions per partition. When Raft state is supplied it replaces the static map's leader
 * information, and otherwise the map decides. The edge helpers apply the vertex logic to both
 * endpoints. The Require methods turn "not the local leader" into an error that names the current
 * leader.
 */
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

/// <summary>
/// Maps vertex and edge keys to partitions and enforces local leadership for writes.
/// </summary>
public static class GraphPartitionPlacement
{
    public static Result<GraphPartitionId> TryResolve(GraphPartitionMap map, ulong vertexId)
    {
        ArgumentNullException.ThrowIfNull(map);
        // With zero partitions the modulo below would divide by zero, so an error is returned
        // instead.
        if (map.PartitionCount == 0)
        {
            return Result.Error<GraphPartitionId>(GraphErrors.Partition("Partition map has no partitions."));
        }

        // The remainder is always smaller than PartitionCount. For example, with 8 partitions,
        // vertex 19 maps to partition 3 and vertex 8 maps to partition 0.
        var id = unchecked((uint)(vertexId % (ulong)map.PartitionCount));
        return Result.Success<GraphPartitionId>(new GraphPartitionId(id));
    }

    public static Result<GraphEdgePartitionPlacement> TryResolveEdge(
        GraphPartitionMap map,
        ulong sourceVertexId,
        ulong targetVertexId)
    {
        ArgumentNullException.ThrowIfNull(map);

        // The source is resolved first, and if it fails its error is returned without the target
        // being tried. Both endpoints can fall in the same partition.
        var sourceResult = TryResolve(map, sourceVertexId);
        if (!sourceResult.IsSuccess(out var sourcePartition, out var sourceError))
        {
            return Result.Error<GraphEdgePartitionPlacement>(sourceError);
        }

        var targetResult = TryResolve(map, targetVertexId);
        if (!targetResult.IsSuccess(out var targetPartition, out var targetError))
        {
            return Result.Error<GraphEdgePartitionPlacement>(targetError);
        }

        return Result.Success<GraphEdgePartitionPlacement>(new GraphEdgePartitionPlacement(sourcePartition, targetPartition));
    }

    /// <summary>
    /// Raft leader when consensus state is attached; otherwise the static partition map leader.
    /// </summary>
    public static Result<GraphNodeId> TryGetEffectiveLeader(
        GraphPartitionMap map,
        GraphPartitionId partitionId,
        GraphRaftClusterState? raft = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        // When Raft state is attached, its answer is returned as it is, even an error; the map is
        // not used as a fallback.
        if (raft is not null)
        {
            return raft.TryGetLeader(partitionId);
        }

        return map.TryGetLeader(partitionId);
    }

    /// <summary>True when this node may accept leader-only writes for the partition.</summary>
    public static bool IsEffectiveLocalLeader(
        GraphPartitionMap map,
        GraphPartitionId partitionId,
        GraphRaftClusterState? raft = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        if (raft is not null)
        {
            return raft.IsLocalLeader(partitionId);
        }

        return map.IsLocalLeader(partitionId);
    }

    public static Result TryRequireLocalLeader(
        GraphPartitionMap map,
        ulong vertexId,
        GraphRaftClusterState? raft = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        var resolved = TryResolve(map, vertexId);
        if (!resolved.IsSuccess(out var partition, out var error))
        {
            return Result.Error(error);
        }

        if (!IsEffectiveLocalLeader(map, partition, raft))
        {
            // The leader lookup only feeds the error message. If it fails, the message shows "?"
            // in place of a leader.
            var leaderResult = TryGetEffectiveLeader(map, partition, raft);
            var leaderText = leaderResult.IsSuccess(out var leader, out _)
                ? leader.Value
                : "?";
            return Result.Error(GraphErrors.Cluster(
                $"Local node '{map.LocalNodeId.Value}' is not the leader for partition {partition.Value} " +
                $"(leader '{leaderText}'). Raft write forwarding is not implemented yet."));
        }

        return Result.Success();
    }

    public static Result TryRequireLocalLeadersForEdge(
        GraphPartitionMap map,
        ulong sourceVertexId,
        ulong targetVertexId,
        GraphRaftClusterState? raft = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        // The source is checked first. If both endpoints fail the check, only the source's error
        // is reported.
        var sourceResult = TryRequireLocalLeader(map, sourceVertexId, raft);
        if (!sourceResult.IsSuccess())
        {
            return sourceResult;
        }

        return TryRequireLocalLeader(map, targetVertexId, raft);
    }
}
