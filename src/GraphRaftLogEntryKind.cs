namespace PelraNor.Cluster;

/// <summary>
/// Kind of Raft log record.
/// </summary>
public enum GraphRaftLogEntryKind : ushort
{
    /// <summary>Unused slot or placeholder.</summary>
    None = 0,

    /// <summary>Hard state snapshot (term, vote).</summary>
    HardState = 1,

    /// <summary>Replicated graph mutation command.</summary>
    Command = 2,
}
