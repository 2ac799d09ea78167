namespace PelraNor.Storage;

/// <summary>Kind of a coordinator transaction log record; the active phases are the first two.</summary>
public enum GraphCoordinatorTxnEntryKind : ushort
{
    /// <summary>Commit decided; remote leaders are still to be told.</summary>
    CommitDecisionLogged = 1,

    /// <summary>Every remote leader committed; the local apply is still to run.</summary>
    RemotesCommittedAwaitingLocal = 2,

    /// <summary>Finished; the decision is dropped.</summary>
    Forgotten = 3,
}
