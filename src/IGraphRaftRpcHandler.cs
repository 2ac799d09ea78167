using PelraNor.Storage;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Node-side handler for inbound Raft RPCs (leader/follower/candidate APIs are implemented separately).
/// </summary>
public interface IGraphRaftRpcHandler
{
    /// <summary>This node identifier.</summary>
    GraphNodeId LocalNodeId { get; }

    /// <summary>Handles a RequestVote RPC.</summary>
    Result<GraphRaftRequestVoteResponse> TryHandleRequestVote(GraphRaftRequestVoteRequest request);

    /// <summary>Handles an AppendEntries RPC.</summary>
    Result<GraphRaftAppendEntriesResponse> TryHandleAppendEntries(GraphRaftAppendEntriesRequest request);

    /// <summary>Handles a distributed txn prepare barrier RPC when supported.</summary>
    Result<GraphTxnPrepareResponse> TryHandleTxnPrepare(GraphTxnPrepareRequest request)
    {
        // Returns an error rather than throwing, so callers see an unsupported node as an ordinary
        // failed Result.
        return Result.Error<GraphTxnPrepareResponse>(
            GraphErrors.TxnCoord($"Node '{LocalNodeId.Value}' does not accept distributed txn prepare RPCs."));
    }

    /// <summary>Handles a distributed txn commit RPC when supported.</summary>
    Result<GraphTxnCommitResponse> TryHandleTxnCommit(GraphTxnCommitRequest request)
    {
        return Result.Error<GraphTxnCommitResponse>(
            GraphErrors.TxnCoord($"Node '{LocalNodeId.Value}' does not accept distributed txn commit RPCs."));
    }

    /// <summary>Handles a distributed txn abort RPC when supported.</summary>
    Result<GraphTxnAbortResponse> TryHandleTxnAbort(GraphTxnAbortRequest request)
    {
        return Result.Error<GraphTxnAbortResponse>(
            GraphErrors.TxnCoord($"Node '{LocalNodeId.Value}' does not accept distributed txn abort RPCs."));
    }
}
