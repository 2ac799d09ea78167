namespace PelraNor.Cluster;

/// <summary>Stable on-wire message tags (independent of C# assembly names).</summary>
public enum GraphRaftRpcMessageKind : ushort
{
    /// <summary>
    /// Values are the on-wire tags, so renumbering or reusing one breaks nodes on other builds.
    /// </summary>
    RequestVoteRequest = 1,
    RequestVoteResponse = 2,
    AppendEntriesRequest = 3,
    AppendEntriesResponse = 4,

    /// <summary>
    /// Each request tag is odd and its response is the next even value.
    /// </summary>
    TxnPrepareRequest = 5,
    TxnPrepareResponse = 6,
    TxnCommitRequest = 7,
    TxnCommitResponse = 8,
    TxnAbortRequest = 9,
    TxnAbortResponse = 10
}
