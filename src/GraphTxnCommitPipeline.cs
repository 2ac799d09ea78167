/*
 * Runs the four steps of a distributed transaction commit in a fixed order: local validation,
 * remote commits, the Raft write, then the local WAL and engine apply. It stops at the first step
 * that returns an error.
 */
using System;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

/// <summary>
/// Orchestrates distributed txn commit validate / remote / Raft / apply steps (unit-test friendly).
/// </summary>
internal static class GraphTxnCommitPipeline
{
    internal static Result TryExecute(
        Func<Result> validateLocal,
        Func<Result> commitRemotes,
        Func<Result> dualWriteRaft,
        Func<Result> applyLocalWalAndEngine)
    {
        ArgumentNullException.ThrowIfNull(validateLocal);
        ArgumentNullException.ThrowIfNull(commitRemotes);
        ArgumentNullException.ThrowIfNull(dualWriteRaft);
        ArgumentNullException.ThrowIfNull(applyLocalWalAndEngine);

        var validated = validateLocal();
        if (validated.IsError(out var validateError))
        {
            return Result.Error(validateError!);
        }

        // Reached only after local validation succeeds. Nothing is undone here when a later step
        // fails, so a Raft error is returned after the remotes have already committed.
        var remotes = commitRemotes();
        if (remotes.IsError(out var remoteError))
        {
            return Result.Error(remoteError!);
        }

        var raft = dualWriteRaft();
        if (raft.IsError(out var raftError))
        {
            return Result.Error(raftError!);
        }

        // The last step's Result is returned as is, whether success or error.
        return applyLocalWalAndEngine();
    }
}
