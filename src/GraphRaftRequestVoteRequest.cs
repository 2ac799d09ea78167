using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Raft vote request envelope.</summary>
public sealed record GraphRaftRequestVoteRequest(
    GraphPartitionId PartitionId,
    ulong Term,
    GraphNodeId CandidateId,
    ulong LastLogIndex,
    ulong LastLogTerm);
