/*
 * Runs two-phase commit for a live transaction whose writes span graph partitions. TryPrepare
 * classifies the participants: when every one is led here, the cross-partition coordinator
 * prepares them in place, and otherwise TryPrepareDistributed sends prepare requests over the RPC
 * transport and stores the leaders that voted yes on openTxn.PreparedRemoteLeaders. TryCommit then
 * branches on that list. When the list is not empty, it stores a commit decision before committing
 * the remotes, and then dual-writes to Raft and applies locally. When the list is empty, it runs
 * the local commit pipeline. The caller should drop the open transaction only when clearOpenTxn
 * comes back true.
 */
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;
using System.Collections.Immutable;

namespace PelraNor.Cluster;

internal static class GraphLiveTxnCoordinatorOps
{
    internal static Result TryPrepare(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        Func<Result> validateLocalFrames,
        Func<GraphPartitionId, ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>> framesForPartition)
    {
        ArgumentNullException.ThrowIfNull(openTxn);
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(validateLocalFrames);
        ArgumentNullException.ThrowIfNull(framesForPartition);
        // A transaction that is already prepared returns success at once, so a repeated call sends
        // no second round of prepare requests.
        if (openTxn.Phase == GraphTxnCoordPhase.Prepared)
        {
            return Result.Success();
        }

        var participants = openTxn.Participants.ToImmutableArray();
        // Classify looks at which participants are led here and whether a transport exists.
        // DistributedDeferred means that some participant is led elsewhere but there is no
        // transport to reach it.
        var mode = GraphCrossPartitionTxnCoordinator.Classify(partitionMap, raft, participants, transport is not null);
        if (mode == GraphTxnCoordMode.DistributedDeferred)
        {
            return Result.Error(GraphErrors.TxnCoord(
                "Cannot prepare: at least one participant partition is not led locally. Attach a cluster RPC transport for distributed 2PC (ADR 0061)."));
        }

        if (mode == GraphTxnCoordMode.Distributed)
        {
            return TryPrepareDistributed(
                openTxn,
                partitionMap,
                raft!,
                transport!,
                participants,
                validateLocalFrames,
                framesForPartition);
        }

        // The phase is copied into a local because a property cannot be passed by ref. It is
        // written back only on success, so a failed prepare leaves openTxn.Phase as it was.
        var phase = openTxn.Phase;
        var prepareResult = GraphCrossPartitionTxnCoordinator.TryPrepare(partitionMap, raft, participants, ref phase, false);
        if (prepareResult.IsError(out var prepareError))
        {
            return Result.Error(prepareError!);
        }

        openTxn.Phase = phase;
        return Result.Success();
    }

    internal static Result TryCommit(
        ulong txnId,
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        IGraphRaftRpcTransport? transport,
        GraphCoordinatorTxnStore coordinatorStore,
        Func<List<(GraphWalPayloadKind Kind, byte[] Payload)>> collectLocalFrames,
        Func<List<(GraphWalPayloadKind Kind, byte[] Payload)>, Result> validateLocal,
        Func<ulong, Result<ImmutableArray<(GraphPartitionId Partition, ulong RaftLogIndex)>>> dualWriteRaft,
        Func<ulong, List<(GraphWalPayloadKind Kind, byte[] Payload)>, ImmutableArray<(GraphPartitionId Partition, ulong RaftLogIndex)>, Result> applyLocal,
        out bool clearOpenTxn)
    {
        ArgumentNullException.ThrowIfNull(openTxn);
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(coordinatorStore);
        ArgumentNullException.ThrowIfNull(collectLocalFrames);
        ArgumentNullException.ThrowIfNull(validateLocal);
        ArgumentNullException.ThrowIfNull(dualWriteRaft);
        ArgumentNullException.ThrowIfNull(applyLocal);
        // The out parameter is set at entry so that every early error return leaves it false. The
        // caller then keeps the transaction for a retry or for recovery.
        clearOpenTxn = false;
        var localFrames = collectLocalFrames();

        // A non-empty list of prepared remote leaders means TryPrepareDistributed ran. The commit
        // must then finish the remote side before it touches local state.
        if (openTxn.PreparedRemoteLeaders.Count > 0)
        {
            var validation = validateLocal(localFrames);
            if (validation.IsError(out var validationError))
            {
                // Local validation failed after remotes voted yes, so release their prepared
                // state and reopen the transaction, so a retry prepares the remotes again; without
                // a transport there is no way to reach them.
                if (transport is not null)
                {
                    GraphClusterTxnRemoteOps.AbortPreparedRemotes(transport, partitionMap.LocalNodeId, openTxn.TxnId, openTxn.PreparedRemoteLeaders);
                    openTxn.PreparedRemoteLeaders.Clear();
                    openTxn.Phase = GraphTxnCoordPhase.Open;
                }

                return Result.Error(validationError!);
            }

            // The decision, together with the remote leaders and the local frames, goes into the
            // coordinator store before any remote is told to commit. If this step fails, the
            // remotes stay prepared and nothing is committed.
            var persistDecided = coordinatorStore.TryPersistCommitDecided(txnId, openTxn.PreparedRemoteLeaders, localFrames);
            if (persistDecided.IsError(out var persistDecidedError))
            {
                return Result.Error(persistDecidedError!);
            }

            // From here on the commit is decided, so a failure returns an error without aborting
            // the remotes. The stored decision stays in place because TryForget is not reached.
            var remoteCommit = GraphClusterTxnRemoteOps.TryCommitRemoteLeaders(transport, partitionMap.LocalNodeId, txnId, openTxn.PreparedRemoteLeaders);
            if (remoteCommit.IsError(out var remoteCommitError))
            {
                return Result.Error(remoteCommitError!);
            }

            // The store records that the remotes finished before the local steps run. Only after
            // the local apply succeeds does TryForget drop the record.
            var remotesDone = coordinatorStore.TryPersistRemotesDone(txnId);
            if (remotesDone.IsError(out var remotesDoneError))
            {
                return Result.Error(remotesDoneError!);
            }

            var dual = dualWriteRaft(txnId);
            if (!dual.IsSuccess(out var dualRecords, out var dualRaftErr))
            {
                return Result.Error(dualRaftErr!);
            }

            var applied = applyLocal(txnId, localFrames, dualRecords);
            if (applied.IsError(out var applyError))
            {
                return Result.Error(applyError!);
            }

            var forgot = coordinatorStore.TryForget(txnId);
            if (forgot.IsError(out var forgetError))
            {
                return Result.Error(forgetError!);
            }

            clearOpenTxn = true;
            return Result.Success();
        }

        // The dual-write step sets this captured variable and the apply step reads it. If apply
        // ran before the dual write, it would receive Empty instead of the Raft log positions.
        var localDualWrites = ImmutableArray<(GraphPartitionId Partition, ulong RaftLogIndex)>.Empty;
        var pipeline = GraphTxnCommitPipeline.TryExecute(
            () => validateLocal(localFrames),
            () => Result.Success(),
            () =>
            {
                var dualWrite = dualWriteRaft(txnId);
                if (!dualWrite.IsSuccess(out var records, out var dualWriteError))
                {
                    return Result.Error(dualWriteError!);
                }

                localDualWrites = records;
                return Result.Success();
            },
            () => applyLocal(txnId, localFrames, localDualWrites));
        if (pipeline.IsError(out var pipelineError))
        {
            return Result.Error(pipelineError!);
        }

        clearOpenTxn = true;
        return Result.Success();
    }

    /// <summary>
    /// Validates the local frames before contacting anyone, then prepares each remote leader in
    /// participant order. On a failure at any partition, every leader prepared so far in this call
    /// is aborted. The transaction's leader list and phase change only after all remotes have voted
    /// yes.
    /// </summary>
    private static Result TryPrepareDistributed(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState raft,
        IGraphRaftRpcTransport transport,
        ImmutableArray<GraphPartitionId> participants,
        Func<Result> validateLocalFrames,
        Func<GraphPartitionId, ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>> framesForPartition)
    {
        var localValidate = validateLocalFrames();
        if (localValidate.IsError(out var localValidateError))
        {
            return Result.Error(localValidateError!);
        }

        var preparedRemotes = new List<GraphNodeId>();
        foreach (var partitionId in participants)
        {
            // Partitions led by this node are skipped here; their frames were already checked by
            // validateLocalFrames.
            if (GraphPartitionPlacement.IsEffectiveLocalLeader(partitionMap, partitionId, raft))
            {
                continue;
            }

            // If the leader cannot be resolved, the attempt stops, and the leaders already
            // prepared are released before the error is returned.
            var leaderResult = GraphPartitionPlacement.TryGetEffectiveLeader(partitionMap, partitionId, raft);
            if (!leaderResult.IsSuccess(out var leaderNode, out var resolveError))
            {
                GraphClusterTxnRemoteOps.AbortPreparedRemotes(transport, partitionMap.LocalNodeId, openTxn.TxnId, preparedRemotes);
                return Result.Error(resolveError);
            }

            var frames = framesForPartition(partitionId);
            var request = new GraphTxnPrepareRequest(partitionId, partitionMap.LocalNodeId, openTxn.TxnId, frames);
            var prepared = transport.TryTxnPrepare(leaderNode, request);
            if (!prepared.IsSuccess(out var response, out var error))
            {
                GraphClusterTxnRemoteOps.AbortPreparedRemotes(transport, partitionMap.LocalNodeId, openTxn.TxnId, preparedRemotes);
                return Result.Error(error);
            }

            // A successful call can still carry a "no" vote. For example, if the remote returns a
            // blank ErrorCode, the error uses the code MGR_TXN_COORD; otherwise it uses the
            // remote's own code.
            if (!response.Prepared)
            {
                GraphClusterTxnRemoteOps.AbortPreparedRemotes(transport, partitionMap.LocalNodeId, openTxn.TxnId, preparedRemotes);
                var code = string.IsNullOrWhiteSpace(response.ErrorCode)
                    ? "MGR_TXN_COORD"
                    : response.ErrorCode;
                return Result.Error(new SimpleError(
                    $"Remote prepare rejected by '{leaderNode.Value}' for partition {partitionId.Value}.",
                    code));
            }

            // A node that leads several participant partitions is added once for each of those
            // partitions.
            preparedRemotes.Add(leaderNode);
        }

        // Clearing the list first replaces whatever an earlier prepare left behind, rather than
        // appending to it.
        openTxn.PreparedRemoteLeaders.Clear();
        openTxn.PreparedRemoteLeaders.AddRange(preparedRemotes);
        openTxn.Phase = GraphTxnCoordPhase.Prepared;
        return Result.Success();
    }
}
