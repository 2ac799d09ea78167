using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Coordinator mode for a graph transaction id.</summary>
public enum GraphTxnCoordMode : byte
{
    /// <summary>
    /// Zero is the default value of the enum, so an unset entry reads as Empty.
    /// </summary>
    Empty = 0,

    /// <summary>All participant keys belong to one Raft partition; replicate prepare/commit via Raft only.</summary>
    SinglePartition = 1,

    /// <summary>Multiple owners but none is a Raft group member — same partition set, no inter-node RPC.</summary>
    CoLocatedCrossPartition = 2,

    /// <summary>Participants span multiple Raft partitions; recorded as architecture debt until inter-node Wire RPC exists.</summary>
    DistributedDeferred = 3,

    /// <summary>Prepare/commit/abort applied to remote Raft leaders via <see cref="Wire"/> RPC from this coordinator.</summary>
    Distributed = 4
}
