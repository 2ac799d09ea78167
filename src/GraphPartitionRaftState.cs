/*
 * Records one partition's Raft term, role and known leader as seen from the local node.
 */
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Immutable snapshot of one partition Raft instance.</summary>
public sealed record GraphPartitionRaftState(
    GraphPartitionId PartitionId,
    ulong Term,
    GraphRaftRole Role,
    GraphNodeId? LeaderId,
    GraphNodeId? VotedFor,
    GraphNodeId LocalNodeId)
{
    /// <summary>
    /// The role alone is not enough: LeaderId must also name this node, so a null LeaderId or one
    /// naming another node gives false.
    /// </summary>
    public bool IsLocalLeader =>
        Role == GraphRaftRole.Leader &&
        LeaderId == LocalNodeId;
}
