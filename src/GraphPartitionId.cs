namespace PelraNor.Topology;

/// <summary>Identifier of a graph partition, numbered from 0.</summary>
public readonly record struct GraphPartitionId(uint Value);
