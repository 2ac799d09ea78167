using PelraNor.Storage;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Outbound Raft RPC to remote nodes. A <b>successful</b> return does not imply the remote peer accepted the RPC; inspect response flags.
/// </summary>
public interface IGraphRaftRpcTransport
{
    /// <summary>
    /// A failed Result means the call itself failed; a successful one still carries the peer's own
    /// vote decision.
    /// </summary>
    Result<GraphRaftRequestVoteResponse> TryRequestVote(GraphNodeId target, GraphRaftRequestVoteRequest request);

    /// <summary>
    /// Acceptance of the entries is read from response flags, not from Result success.
    /// </summary>
    Result<GraphRaftAppendEntriesResponse> TryAppendEntries(GraphNodeId target, GraphRaftAppendEntriesRequest request);

    /// <summary>Prepare against the remote graph participant (coordinator is not the target node).</summary>
    Result<GraphTxnPrepareResponse> TryTxnPrepare(GraphNodeId target, GraphTxnPrepareRequest request);

    /// <summary>Idempotent success when the remote participant already committed <paramref name="request"/>.</summary>
    Result<GraphTxnCommitResponse> TryTxnCommit(GraphNodeId target, GraphTxnCommitRequest request);

    /// <summary>
    /// Like commit and prepare, success here only means a response arrived; check its contents.
    /// </summary>
    Result<GraphTxnAbortResponse> TryTxnAbort(GraphNodeId target, GraphTxnAbortRequest request);
}
