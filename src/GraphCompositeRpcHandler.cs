/*
 * Routes inbound cluster RPCs arriving on one listener. Vote and append-entries calls go to the
 * Raft handler, and transaction prepare, commit and abort calls go to the transaction participant.
 * After an append that the Raft handler reports as successful, the optional applier is asked to
 * apply committed Raft commands for that partition. Replicated entries therefore reach local state
 * within the same call.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Storage;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>
/// Hosts Raft RPCs and transaction participant RPCs on one listener.
/// </summary>
public sealed class GraphCompositeRpcHandler : IGraphRaftRpcHandler
{
    private readonly IGraphRaftRpcHandler _raft;
    private readonly IGraphTxnRpcParticipant _txn;
    private readonly IGraphRaftCommandApplier? _applier;

    /// <summary>
    /// The two-argument form uses the participant as the applier only when it also implements the
    /// applier interface; otherwise no apply follows an append.
    /// </summary>
    public GraphCompositeRpcHandler(IGraphRaftRpcHandler raft, IGraphTxnRpcParticipant txn)
        : this(raft, txn, txn as IGraphRaftCommandApplier)
    {
    }

    public GraphCompositeRpcHandler(
        IGraphRaftRpcHandler raft,
        IGraphTxnRpcParticipant txn,
        IGraphRaftCommandApplier? applier)
    {
        ArgumentNullException.ThrowIfNull(raft);
        ArgumentNullException.ThrowIfNull(txn);
        // Both halves must stand for the same node, because LocalNodeId is reported from the Raft
        // handler alone.
        if (raft.LocalNodeId != txn.LocalNodeId)
        {
            throw new ArgumentException(
                "Raft handler and txn participant local node ids must match.",
                nameof(txn));
        }

        _raft = raft;
        _txn = txn;
        _applier = applier;
    }

    /// <inheritdoc />
    public GraphNodeId LocalNodeId => _raft.LocalNodeId;

    /// <inheritdoc />
    public Result<GraphRaftRequestVoteResponse> TryHandleRequestVote(GraphRaftRequestVoteRequest request) =>
        _raft.TryHandleRequestVote(request);

    /// <inheritdoc />
    public Result<GraphRaftAppendEntriesResponse> TryHandleAppendEntries(GraphRaftAppendEntriesRequest request)
    {
        var appendResult = _raft.TryHandleAppendEntries(request);
        if (appendResult.IsSuccess(out var response, out _)
            && response!.Success
            && _applier != null)
        {
            // Applying runs only on a successful append, and its result is discarded: the append
            // response is returned unchanged whether applying succeeds or not.
            _ = _applier.TryApplyRaftCommittedCommands(request.PartitionId);
        }

        return appendResult;
    }

    /// <inheritdoc />
    public Result<GraphTxnPrepareResponse> TryHandleTxnPrepare(GraphTxnPrepareRequest request) =>
        _txn.TryHandleTxnPrepare(request);

    /// <inheritdoc />
    public Result<GraphTxnCommitResponse> TryHandleTxnCommit(GraphTxnCommitRequest request) =>
        _txn.TryHandleTxnCommit(request);

    /// <inheritdoc />
    public Result<GraphTxnAbortResponse> TryHandleTxnAbort(GraphTxnAbortRequest request) =>
        _txn.TryHandleTxnAbort(request);
}
