using PelraNor.Storage;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Server-side handlers invoked after a <see cref="Wire.WireSession"/> decodes distributed prepare/commit/abort frames.
/// </summary>
public interface IGraphTxnRpcParticipant
{
    /// <summary>Stable <see cref="GraphNodeId"/> reported for the local node in framed response envelopes.</summary>
    GraphNodeId LocalNodeId { get; }

    /// <summary>Prepare/commit/abort against the local partition store.</summary>
    Result<GraphTxnPrepareResponse> TryHandleTxnPrepare(GraphTxnPrepareRequest request);

    /// <summary>
    /// Called for a remote coordinator's commit after Wire decoding; failures go back in the framed
    /// response.
    /// </summary>
    Result<GraphTxnCommitResponse> TryHandleTxnCommit(GraphTxnCommitRequest request);

    /// <summary>
    /// Abort runs against the local partition store, the same as prepare and commit.
    /// </summary>
    Result<GraphTxnAbortResponse> TryHandleTxnAbort(GraphTxnAbortRequest request);
}
