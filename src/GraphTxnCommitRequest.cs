using PelraNor.Topology;

namespace PelraNor.Storage;

/// <summary>A coordinator's commit of a transaction its participant prepared.</summary>
public sealed record GraphTxnCommitRequest(GraphNodeId CoordinatorNodeId, ulong CoordinatorTxnId);
