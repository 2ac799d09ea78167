using System.Collections.Immutable;
using Robotico.Result;

namespace PelraNor.Topology;

/// <summary>
/// Validated placement of partition replicas on nodes, seen from one local node. Immutable;
/// <see cref="TryCreateFromReplicas"/> is the only way to build one.
/// </summary>
public sealed class GraphPartitionMap
{
    private GraphPartitionMap(
        GraphNodeId localNodeId,
        int partitionCount,
        int replicationFactor,
        ImmutableArray<GraphPartitionReplica> replicas)
    {
        LocalNodeId = localNodeId;
        PartitionCount = partitionCount;
        ReplicationFactor = replicationFactor;
        Replicas = replicas;
    }

    public GraphNodeId LocalNodeId { get; }

    public int PartitionCount { get; }

    public int ReplicationFactor { get; }

    /// <summary>Every replica, in the order the map was created with.</summary>
    public ImmutableArray<GraphPartitionReplica> Replicas { get; }

    public Result<GraphNodeId> TryGetLeader(GraphPartitionId partitionId)
    {
        if (!TryGetReplicas(partitionId).IsSuccess(out var replicas, out var error))
        {
            return Result.Error<GraphNodeId>(error);
        }

        return Result.Success(replicas.Single(replica => replica.IsLeader).NodeId);
    }

    /// <summary>An unknown partition is not led locally.</summary>
    public bool IsLocalLeader(GraphPartitionId partitionId) =>
        TryGetLeader(partitionId).IsSuccess(out var leader, out _) && leader == LocalNodeId;

    /// <summary>The partition's replicas in map order; failover rotates through this order.</summary>
    public Result<ImmutableArray<GraphPartitionReplica>> TryGetReplicas(GraphPartitionId partitionId)
    {
        if (partitionId.Value >= (uint)PartitionCount)
        {
            return Result.Error<ImmutableArray<GraphPartitionReplica>>(
                GraphErrors.Partition($"Unknown partition id {partitionId.Value}."));
        }

        return Result.Success(Replicas.Where(replica => replica.PartitionId == partitionId).ToImmutableArray());
    }

    /// <summary>
    /// Partition ids must run 0..N-1, and each partition needs exactly
    /// <paramref name="replicationFactor"/> replicas on distinct nodes, one of them leading.
    /// </summary>
    public static Result<GraphPartitionMap> TryCreateFromReplicas(
        ImmutableArray<GraphPartitionReplica> replicas,
        string localNodeId,
        int replicationFactor)
    {
        if (string.IsNullOrWhiteSpace(localNodeId))
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.Partition("Local node id is required."));
        }

        if (replicationFactor < 1)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.Partition("Replication factor must be at least 1."));
        }

        if (replicas.IsDefaultOrEmpty)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.Partition("Partition map requires at least one replica."));
        }

        var byPartition = new SortedDictionary<uint, List<GraphPartitionReplica>>();
        foreach (var replica in replicas)
        {
            ArgumentNullException.ThrowIfNull(replica);
            if (string.IsNullOrWhiteSpace(replica.NodeId.Value))
            {
                return Result.Error<GraphPartitionMap>(GraphErrors.Partition("Replica node id is required."));
            }

            if (!byPartition.TryGetValue(replica.PartitionId.Value, out var list))
            {
                list = [];
                byPartition[replica.PartitionId.Value] = list;
            }

            list.Add(replica);
        }

        // The keys are distinct and sorted, so the largest equals Count - 1 only when they are 0..N-1.
        if (byPartition.Keys.Last() != (uint)(byPartition.Count - 1))
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.Partition("Partition ids must run from 0 without gaps."));
        }

        foreach (var (partition, list) in byPartition)
        {
            if (list.Count != replicationFactor
                || list.Select(replica => replica.NodeId).Distinct().Count() != list.Count
                || list.Count(replica => replica.IsLeader) != 1)
            {
                return Result.Error<GraphPartitionMap>(GraphErrors.Partition(
                    $"Partition {partition} needs {replicationFactor} replicas on distinct nodes with exactly one leader."));
            }
        }

        return Result.Success(new GraphPartitionMap(
            new GraphNodeId(localNodeId),
            byPartition.Count,
            replicationFactor,
            replicas));
    }
}
