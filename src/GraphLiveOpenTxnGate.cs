using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Rejects concurrent writers and identity advancement while an embedded transaction is open.
/// </summary>
internal static class GraphLiveOpenTxnGate
{
    /// <summary>
    /// Succeeds only when no transaction is open; the operation name is used only in the error text
    /// and must not be blank.
    /// </summary>
    internal static Result TryRequireIdle(GraphLiveOpenTxn? openTxn, string operation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);

        if (openTxn == null)
            return Result.Success();

        return Result.Error(
            GraphErrors.Txn(
                $"Cannot {operation} with an open transaction."));
    }
}
