namespace PelraNor.Cluster;

/// <summary>
/// Response to Raft <c>TxnPrepareRequest</c>.
/// </summary>
/// <param name="Prepared">True when the participant fsynced its prepare stub.</param>
/// <param name="ErrorCode">Stable error code when <paramref name="Prepared" /> is false.</param>
public sealed record GraphTxnPrepareResponse(bool Prepared, string ErrorCode = "");
