using System.Collections.Generic;
using System.Collections.Immutable;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>
/// Distinct partitions touched by a distributed transaction (leader coordinator).
/// </summary>
public sealed class GraphTxnParticipantSet
{
    /// <summary>
    /// The sorted set removes duplicate partitions and orders ids ascending, so Count ignores
    /// repeated Add calls and the array order is the same whatever order partitions were added in.
    /// </summary>
    private readonly SortedSet<uint> _partitionIds = new();

    /// <summary>Gets the number of distinct participant partitions.</summary>
    public int Count => _partitionIds.Count;

    /// <summary>True when more than one partition participates.</summary>
    public bool IsCrossPartition => _partitionIds.Count > 1;

    /// <summary>Adds a participant partition identifier.</summary>
    public void Add(GraphPartitionId partitionId)
    {
        _partitionIds.Add(partitionId.Value);
    }

    /// <summary>Returns participant ids in deterministic order.</summary>
    public ImmutableArray<GraphPartitionId> ToImmutableArray()
    {
        var builder = ImmutableArray.CreateBuilder<GraphPartitionId>(_partitionIds.Count);
        foreach (var id in _partitionIds)
        {
            builder.Add(new GraphPartitionId(id));
        }

        // MoveToImmutable needs the builder filled to exactly its capacity, which holds because
        // one entry is added per set element.
        return builder.MoveToImmutable();
    }
}
