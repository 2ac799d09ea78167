using System.Collections.Immutable;
using Robotico.Result;

namespace PelraNor.Topology;

/// <summary>Moves one partition's replicas to other nodes.</summary>
public static class GraphPartitionRebalance
{
    /// <summary>
    /// The partition's replicas become the listed nodes in list order, the first one leading; other
    /// partitions keep theirs. The new map keeps the local node and the replication factor.
    /// </summary>
    public static Result<GraphPartitionMap> TryMovePartitionReplicas(
        GraphPartitionMap map,
        GraphPartitionId partitionId,
        IReadOnlyList<string> newReplicaNodeIds)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(newReplicaNodeIds);
        if (!map.TryGetReplicas(partitionId).IsSuccess(out _, out var error))
        {
            return Result.Error<GraphPartitionMap>(error);
        }

        // An empty list would drop the partition from the map instead of failing its count check.
        if (newReplicaNodeIds.Count != map.ReplicationFactor)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.Partition(
                $"Partition {partitionId.Value} needs {map.ReplicationFactor} replica node ids."));
        }

        var replicas = map.Replicas.Where(replica => replica.PartitionId != partitionId).ToList();
        for (var i = 0; i < newReplicaNodeIds.Count; i++)
        {
            replicas.Add(new GraphPartitionReplica(partitionId, new GraphNodeId(newReplicaNodeIds[i]), IsLeader: i == 0));
        }

        return GraphPartitionMap.TryCreateFromReplicas([.. replicas], map.LocalNodeId.Value, map.ReplicationFactor);
    }
}
