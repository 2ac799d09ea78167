namespace PelraNor.Cluster;

/// <summary>
/// Response to Raft <c>TxnCommitRequest</c>.
/// </summary>
/// <param name="Committed">True when the participant applied commit locally.</param>
/// <param name="ErrorCode">Stable error code when <paramref name="Committed" /> is false.</param>
public sealed record GraphTxnCommitResponse(bool Committed, string ErrorCode = "");
