using PelraNor.Topology;

namespace PelraNor.Storage;

/// <summary>A coordinator's abort of a transaction its participant prepared.</summary>
public sealed record GraphTxnAbortRequest(GraphNodeId CoordinatorNodeId, ulong CoordinatorTxnId);
