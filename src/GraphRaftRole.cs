namespace PelraNor.Cluster;

/// <summary>
/// Raft node role (standard terminology).
/// </summary>
public enum GraphRaftRole : byte
{
    /// <summary>Follower state.</summary>
    Follower = 0,

    /// <summary>Candidate state.</summary>
    Candidate = 1,

    /// <summary>Leader state.</summary>
    Leader = 2,
}
