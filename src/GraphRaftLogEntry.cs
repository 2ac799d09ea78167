namespace PelraNor.Cluster;

/// <summary>
/// One Raft command entry persisted in a partition log.
/// </summary>
public sealed record GraphRaftLogEntry(
    ulong Term,
    ulong Index,
    byte[] Command)
{
    /// <summary>
    /// A no-op carries an empty command array instead of null, which AppendCommand rejects.
    /// </summary>
    public static GraphRaftLogEntry NoOp(ulong term, ulong index) => new(term, index, []);
}
