/*
 * An immutable value that pairs the partitions holding an edge's source and target endpoints.
 * Equality and hashing use both partitions in order, so a pair with swapped endpoints compares
 * unequal. IsCrossPartition flags edges whose endpoints sit on different partitions.
 */
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>
/// Source/target partition homes for an edge. Hash routing co-locates endpoints on one partition.
/// </summary>
public readonly struct GraphEdgePartitionPlacement : IEquatable<GraphEdgePartitionPlacement>
{
    public GraphEdgePartitionPlacement(GraphPartitionId sourcePartition, GraphPartitionId targetPartition)
    {
        SourcePartition = sourcePartition;
        TargetPartition = targetPartition;
    }

    public GraphPartitionId SourcePartition { get; }

    public GraphPartitionId TargetPartition { get; }

    public bool IsCrossPartition => SourcePartition != TargetPartition;

    public bool Equals(GraphEdgePartitionPlacement other) =>
        SourcePartition.Equals(other.SourcePartition) && TargetPartition.Equals(other.TargetPartition);

    public override bool Equals(object? obj) =>
        obj is GraphEdgePartitionPlacement other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(SourcePartition, TargetPartition);

    public static bool operator ==(GraphEdgePartitionPlacement left, GraphEdgePartitionPlacement right) =>
        left.Equals(right);

    public static bool operator !=(GraphEdgePartitionPlacement left, GraphEdgePartitionPlacement right) =>
        !left.Equals(right);
}
