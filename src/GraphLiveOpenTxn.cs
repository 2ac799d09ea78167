/*
 * Mutable bookkeeping for one open embedded transaction. It holds the id, the WAL frames buffered
 * per partition, the participating partitions, the coordination phase, and a list of remote leader
 * node ids recorded as prepared. Phase starts at the enum's default value.
 */
using Robotico.Result;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Cluster;

/// <summary>
/// In-memory open transaction for the embedded database API.
/// </summary>
internal sealed class GraphLiveOpenTxn
{
    public GraphLiveOpenTxn(ulong txnId)
    {
        TxnId = txnId;
        Frames = new List<(GraphPartitionId Partition, GraphWalPayloadKind Kind, byte[] Frame)>();
        Participants = new GraphTxnParticipantSet();
        PreparedRemoteLeaders = new List<GraphNodeId>();
    }

    internal ulong TxnId { get; }
    internal List<(GraphPartitionId Partition, GraphWalPayloadKind Kind, byte[] Frame)> Frames { get; }
    internal GraphTxnParticipantSet Participants { get; }
    internal GraphTxnCoordPhase Phase { get; set; }
    internal List<GraphNodeId> PreparedRemoteLeaders { get; }
}
