namespace PelraNor.Topology;

/// <summary>Stable identifier of a cluster node, compared ordinally.</summary>
public readonly record struct GraphNodeId(string Value);
