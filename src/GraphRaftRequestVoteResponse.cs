using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Raft vote response.</summary>
public sealed record GraphRaftRequestVoteResponse(ulong Term, bool VoteGranted);
