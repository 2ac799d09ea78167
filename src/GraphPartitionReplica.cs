namespace PelraNor.Topology;

/// <summary>One replica of a partition on a node; exactly one replica of a partition leads.</summary>
public sealed record GraphPartitionReplica(GraphPartitionId PartitionId, GraphNodeId NodeId, bool IsLeader);
