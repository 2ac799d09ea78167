/*
 * Replays the coordinator commit decisions still active in the coordinator store. A decision can
 * move through two phases in one pass. First, a logged commit decision is sent to its remote
 * leaders and marked remotes-done. Then the local frames are applied if the local log has not
 * reached that transaction, and the decision is forgotten. The first error returns at once,
 * without forgetting that decision or any later one.
 */
using System.Collections.Immutable;
using Robotico.Result;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Cluster;

internal static class GraphCoordinatorCommitRecovery
{
    internal static Result TryRecover(
        GraphCoordinatorTxnStore store,
        IGraphRaftRpcTransport? transport,
        GraphNodeId localNodeId,
        Func<ulong> getLastCommittedTxnId,
        Func<ulong, ImmutableArray<(GraphWalPayloadKind Kind, byte[] Frame)>, Result> applyLocal,
        Action<ulong> advanceNextTxnId)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(getLastCommittedTxnId);
        ArgumentNullException.ThrowIfNull(applyLocal);
        ArgumentNullException.ThrowIfNull(advanceNextTxnId);

        var decisions = store.CaptureActiveDecisions();
        foreach (var decision in decisions)
        {
            var kind = decision.Phase;
            if (kind == GraphCoordinatorTxnEntryKind.CommitDecisionLogged)
            {
                // Without a transport, logged commit decisions are skipped and stay active; the
                // method can still return success.
                if (transport == null)
                    continue;
                var remotesCommit = GraphClusterTxnRemoteOps.TryCommitRemoteLeaders(
                    transport,
                    localNodeId,
                    decision.CoordinatorTxnId,
                    decision.RemoteLeaders);
                if (remotesCommit.IsError(out var remotesCommitError))
                    return Result.Error(remotesCommitError!);
                var remotesDone = store.TryPersistRemotesDone(decision.CoordinatorTxnId);
                if (remotesDone.IsError(out var remotesDoneError))
                    return Result.Error(remotesDoneError!);
                // Falling through to the next phase in the same iteration finishes the decision
                // without a second recovery pass.
                kind = GraphCoordinatorTxnEntryKind.RemotesCommittedAwaitingLocal;
            }

            if (kind == GraphCoordinatorTxnEntryKind.RemotesCommittedAwaitingLocal)
            {
                // The committed-id check keeps frames from being applied twice. For example, with
                // last committed id 42 and decision id 40, the frames are taken as already applied
                // and the entry is only forgotten. A decision with no local frames is also just
                // forgotten.
                if (getLastCommittedTxnId() < decision.CoordinatorTxnId
                    && decision.LocalFrames.Length > 0)
                {
                    var local = applyLocal(decision.CoordinatorTxnId, decision.LocalFrames);
                    if (local.IsError(out var localError))
                        return Result.Error(localError!);
                    advanceNextTxnId(decision.CoordinatorTxnId);
                }

                var forget = store.TryForget(decision.CoordinatorTxnId);
                if (forget.IsError(out var forgetError))
                    return Result.Error(forgetError!);
            }
        }

        return Result.Success();
    }
}
