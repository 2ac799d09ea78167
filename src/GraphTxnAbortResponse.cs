namespace PelraNor.Cluster;

/// <summary>
/// Response to Raft <c>TxnAbortRequest</c>.
/// </summary>
/// <param name="Aborted">True when the participant discarded pending WAL state.</param>
/// <param name="ErrorCode">Stable error code when <paramref name="Aborted" /> is false.</param>
public sealed record GraphTxnAbortResponse(bool Aborted, string ErrorCode = "");
