/*
 * Sends the follow-up messages of a two-phase commit from a coordinator to remote leaders over the
 * Raft RPC transport. Abort goes to every prepared remote and ignores failures. Commit walks the
 * remote leaders in order and stops at the first transport error or rejection, so leaders later in
 * the list get no commit request.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Storage;
using PelraNor.Topology;

namespace PelraNor.Cluster;

internal static class GraphClusterTxnRemoteOps
{
    internal static void AbortPreparedRemotes(
        IGraphRaftRpcTransport transport,
        GraphNodeId coordinatorNodeId,
        ulong coordinatorTxnId,
        IReadOnlyList<GraphNodeId> preparedRemotes)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(preparedRemotes);
        var abort = new GraphTxnAbortRequest(coordinatorNodeId, coordinatorTxnId);
        foreach (var remote in preparedRemotes)
        {
            // The abort result is discarded, so one unreachable remote does not stop the loop from
            // reaching the rest.
            _ = transport.TryTxnAbort(remote, abort);
        }
    }

    internal static Result TryCommitRemoteLeaders(
        IGraphRaftRpcTransport? transport,
        GraphNodeId coordinatorNodeId,
        ulong coordinatorTxnId,
        IReadOnlyList<GraphNodeId> remoteLeaders)
    {
        ArgumentNullException.ThrowIfNull(remoteLeaders);
        // An empty list succeeds before the transport is checked, so a transaction with no remote
        // leaders needs no transport.
        if (remoteLeaders.Count == 0)
            return Result.Success();
        if (transport == null)
        {
            return Result.Error(
                GraphErrors.TxnCoord("Distributed commit lost cluster RPC transport after prepare."));
        }

        var commit = new GraphTxnCommitRequest(coordinatorNodeId, coordinatorTxnId);
        foreach (var remote in remoteLeaders)
        {
            var response = transport.TryTxnCommit(remote, commit);
            if (!response.IsSuccess(out var ack, out var error))
                return Result.Error(error);
            if (!ack!.Committed)
            {
                // A rejection with a blank error code falls back to a generic coordinator code, so
                // the returned error always carries a code.
                var code = string.IsNullOrWhiteSpace(ack.ErrorCode)
                    ? "MGR_TXN_COORD"
                    : ack.ErrorCode;
                return Result.Error(new SimpleError(
                    $"Remote commit rejected by '{remote.Value}'.",
                    code));
            }
        }

        return Result.Success();
    }
}
