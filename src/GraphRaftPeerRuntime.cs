/*
 * Keeps one node's Raft state for every partition it replicates: a cluster snapshot, an in-memory
 * command log per partition, and commit and last-applied counters, with an optional durable store
 * behind the snapshot and the logs. Shared fields are read and written under _gate. Public methods
 * take the lock themselves, while methods ending in Unlocked expect the caller to hold it.
 * Elections and replication live in the nested Election and Replication classes, which reach these
 * fields and helpers directly. Callers read committed entries with CaptureCommittedUnapplied,
 * apply them, then report progress with AdvanceLastApplied.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using PelraNor.Topology;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

public sealed partial class GraphRaftPeerRuntime : IGraphRaftRpcHandler
{
    /// <summary>
    /// Outside the constructor, it is replaced only under _gate and only after TryPersist has
    /// succeeded for the new partition state.
    /// </summary>
    private GraphRaftClusterState _state;
    /// <summary>
    /// Null for an in-memory peer; persists and log writes then succeed without touching storage.
    /// </summary>
    private readonly GraphRaftDurableStore? _store;
    private readonly Lock _gate = new();
    /// <summary>
    /// Logs keyed by partition value. An entry is expected at list position Index minus 1, which
    /// MatchesPrevLog and ApplyEntriesUnlocked rely on.
    /// </summary>
    private readonly Dictionary<uint, List<GraphRaftLogEntry>> _commands = new();
    /// <summary>
    /// Starts at 0 for every partition on construction, even when a durable log is loaded.
    /// </summary>
    private readonly Dictionary<uint, ulong> _commitIndex = new();
    /// <summary>
    /// Moved forward only through AdvanceLastApplied.
    /// </summary>
    private readonly Dictionary<uint, ulong> _lastApplied = new();

    /// <summary>
    /// Gives each partition an empty log and zero counters, then loads its durable commands. If the
    /// capture for a partition fails, that partition starts with an empty log and the error is
    /// dropped.
    /// </summary>
    private GraphRaftPeerRuntime(GraphRaftClusterState state, GraphRaftDurableStore? store)
    {
        _state = state;
        _store = store;

        foreach (var partitionValue in state.PartitionsById.Keys)
        {
            _commands[partitionValue] = new List<GraphRaftLogEntry>();
            _commitIndex[partitionValue] = 0;
            _lastApplied[partitionValue] = 0;

            if (store is not null)
            {
                var capture = store.TryCaptureCommands(new GraphPartitionId(partitionValue));
                if (capture.IsSuccess(out var durable, out _))
                {
                    _commands[partitionValue].AddRange(durable);
                }
            }
        }
    }

    public GraphNodeId LocalNodeId => _state.LocalNodeId;

    /// <summary>Current cluster snapshot; advances on campaign, vote, and append.</summary>
    public GraphRaftClusterState State
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>Optional durable directory store when <see cref="TryCreate"/> was given a log root.</summary>
    public GraphRaftDurableStore? DurableStore => _store;

    /// <summary>
    /// A blank or missing log root yields an in-memory peer bootstrapped from the topology, and
    /// files is ignored. Otherwise files must be non-null, and the state and logs come from the
    /// store opened or bootstrapped at that root.
    /// </summary>
    public static Result<GraphRaftPeerRuntime> TryCreate(
        GraphPartitionMap topology,
        IFileAccessPort? files = null,
        string? durableLogRoot = null)
    {
        ArgumentNullException.ThrowIfNull(topology);

        if (string.IsNullOrWhiteSpace(durableLogRoot))
        {
            var bootstrapResult = GraphRaftClusterState.TryBootstrap(topology);
            if (!bootstrapResult.IsSuccess(out var bootstrapState, out var bootstrapError))
            {
                return Result.Error<GraphRaftPeerRuntime>(bootstrapError);
            }

            return Result.Success(new GraphRaftPeerRuntime(bootstrapState, null));
        }

        ArgumentNullException.ThrowIfNull(files);

        var storeResult = GraphRaftDurableStore.TryOpenOrBootstrap(files, durableLogRoot, topology);
        if (!storeResult.IsSuccess(out var opened, out var storeError))
        {
            return Result.Error<GraphRaftPeerRuntime>(storeError);
        }

        return Result.Success(new GraphRaftPeerRuntime(opened.State, opened.Store));
    }

    public Result TryCampaign(
        GraphPartitionId partitionId,
        IGraphRaftRpcTransport transport,
        IReadOnlySet<GraphNodeId>? unavailableNodes = null)
    {
        return Election.TryCampaign(this, partitionId, transport, unavailableNodes);
    }

    public Result<GraphRaftRequestVoteResponse> TryHandleRequestVote(GraphRaftRequestVoteRequest request)
    {
        return Election.TryHandleRequestVote(this, request);
    }

    /// <summary>
    /// A partition never seen reports 0.
    /// </summary>
    public ulong GetCommitIndex(GraphPartitionId partitionId)
    {
        lock (_gate)
        {
            return _commitIndex.GetValueOrDefault(partitionId.Value);
        }
    }

    public ulong GetLastApplied(GraphPartitionId partitionId)
    {
        lock (_gate)
        {
            return _lastApplied.GetValueOrDefault(partitionId.Value);
        }
    }

    /// <summary>
    /// Returns, in log order, the entries whose index is above afterIndex and at most the commit
    /// index; for commit 7 and afterIndex 4 that is 5, 6 and 7. It does not touch last-applied, so
    /// callers pass the index they have applied.
    /// </summary>
    public ImmutableArray<GraphRaftLogEntry> CaptureCommittedUnapplied(GraphPartitionId partitionId, ulong afterIndex)
    {
        lock (_gate)
        {
            var committed = _commitIndex.GetValueOrDefault(partitionId.Value);
            if (committed <= afterIndex)
            {
                return ImmutableArray<GraphRaftLogEntry>.Empty;
            }

            var log = CommandsFor(partitionId);
            var builder = ImmutableArray.CreateBuilder<GraphRaftLogEntry>();
            foreach (var entry in log)
            {
                if (entry.Index <= afterIndex || entry.Index > committed)
                {
                    continue;
                }

                builder.Add(entry);
            }

            return builder.ToImmutable();
        }
    }

    /// <summary>
    /// Moves only forward: a value at or below the stored one is ignored, so repeated or
    /// out-of-order reports change nothing.
    /// </summary>
    public void AdvanceLastApplied(GraphPartitionId partitionId, ulong appliedIndex)
    {
        lock (_gate)
        {
            var current = _lastApplied.GetValueOrDefault(partitionId.Value);
            if (appliedIndex > current)
            {
                _lastApplied[partitionId.Value] = appliedIndex;
            }
        }
    }

    public ImmutableArray<GraphRaftLogEntry> CaptureCommands(GraphPartitionId partitionId)
    {
        lock (_gate)
        {
            // The list is copied into a fresh array, which is wrapped without a second copy, so
            // the result does not change with later appends.
            return ImmutableCollectionsMarshal.AsImmutableArray(CommandsFor(partitionId).ToArray());
        }
    }

    /// <summary>
    /// Writes the partition's state to the store if there is one; callers swap the state into
    /// _state only after this succeeds.
    /// </summary>
    private Result TryPersist(GraphPartitionRaftState state)
    {
        if (_store is null)
        {
            return Result.Success();
        }

        return _store.PersistPartition(state);
    }

    /// <summary>
    /// Creates and stores an empty log for an unknown partition, so later calls return the same
    /// list that callers go on to change.
    /// </summary>
    private List<GraphRaftLogEntry> CommandsFor(GraphPartitionId partitionId)
    {
        if (!_commands.TryGetValue(partitionId.Value, out var commands))
        {
            commands = new List<GraphRaftLogEntry>();
            _commands[partitionId.Value] = commands;
        }

        return commands;
    }

    /// <summary>
    /// Adds the entry in memory first and removes it again if the store rejects it, which keeps
    /// memory and store in step. The caller must make sure the entry carries the next index.
    /// </summary>
    private Result AppendLocalUnlocked(
        GraphPartitionId partitionId,
        GraphRaftLogEntry entry)
    {
        var commands = CommandsFor(partitionId);
        commands.Add(entry);

        if (_store is null)
        {
            return Result.Success();
        }

        var persist = _store.AppendCommand(partitionId, entry);
        if (persist.IsError(out var error))
        {
            commands.RemoveAt(commands.Count - 1);
            return Result.Error(error);
        }

        return Result.Success();
    }

    /// <summary>
    /// Walks the incoming entries in order. An entry whose position already holds the same term and
    /// index is skipped, and a different entry there truncates the log from that index on; after
    /// that, the entry must carry exactly the next index. Example: with a log of 1 to 5 and a term
    /// change at 4, the log keeps 1 to 3 and then takes the new 4; an incoming 7 over a log of 1 to
    /// 5 fails with expected 6.
    /// </summary>
    private Result ApplyEntriesUnlocked(
        GraphPartitionId partitionId,
        List<GraphRaftLogEntry> log,
        ImmutableArray<GraphRaftLogEntry> entries)
    {
        foreach (var entry in entries)
        {
            ArgumentNullException.ThrowIfNull(entry.Command);

            var logIndex = (int)entry.Index - 1;
            if (logIndex < log.Count)
            {
                var existing = log[logIndex];
                if (existing.Term == entry.Term && existing.Index == entry.Index)
                {
                    continue;
                }

                var truncate = TruncateUnlocked(partitionId, log, entry.Index - 1);
                if (truncate.IsError(out var truncateError))
                {
                    return Result.Error(truncateError);
                }
            }

            if (entry.Index != (ulong)log.Count + 1UL)
            {
                return Result.Error(
                    new SimpleError(
                        $"Raft AppendEntries index mismatch: expected {log.Count + 1}, got {entry.Index}.",
                        "MGR_RAFT",
                        ErrorSeverity.Error));
            }

            var append = AppendLocalUnlocked(partitionId, entry);
            if (append.IsError(out var appendError))
            {
                return Result.Error(appendError);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Keeps the prefix whose Index is up to keepThroughIndex: for a log of 1 to 5 and keep-through
    /// 3, entries 4 and 5 are removed. When the prefix is the whole log, nothing happens at all.
    /// </summary>
    private Result TruncateUnlocked(
        GraphPartitionId partitionId,
        List<GraphRaftLogEntry> log,
        ulong keepThroughIndex)
    {
        var keep = 0;
        while (keep < log.Count && log[keep].Index <= keepThroughIndex)
        {
            keep++;
        }

        if (keep == log.Count)
        {
            return Result.Success();
        }

        var tail = log.GetRange(keep, log.Count - keep);
        log.RemoveRange(keep, log.Count - keep);

        if (_store is null)
        {
            return Result.Success();
        }

        // Memory is trimmed before the store. If the store call fails, the tail is put back, so
        // memory and store hold the same entries.
        var truncate = _store.TruncateCommandsAfter(partitionId, keepThroughIndex);
        if (truncate.IsError(out _))
        {
            log.AddRange(tail);
        }

        return truncate;
    }

    /// <summary>
    /// Position 0 stands for an empty prefix and matches only term 0. Otherwise, the entry at list
    /// position prevLogIndex minus 1 must carry both the index and the term, and an index beyond
    /// the log fails.
    /// </summary>
    private static bool MatchesPrevLog(
        List<GraphRaftLogEntry> log,
        ulong prevLogIndex,
        ulong prevLogTerm)
    {
        if (prevLogIndex == 0)
        {
            return prevLogTerm == 0;
        }

        var logIndex = (int)prevLogIndex - 1;
        if (logIndex < 0 || logIndex >= log.Count)
        {
            return false;
        }

        var entry = log[logIndex];
        return entry.Index == prevLogIndex && entry.Term == prevLogTerm;
    }

    /// <summary>
    /// Compares last terms first and indexes only on a tie: a candidate at (term 3, index 9) loses
    /// to a local log at (term 4, index 2), while (4, 9) against (4, 9) passes.
    /// </summary>
    private static bool IsLogUpToDate(
        ulong candidateLastTerm,
        ulong candidateLastIndex,
        ulong localLastTerm,
        ulong localLastIndex)
    {
        if (candidateLastTerm != localLastTerm)
        {
            return candidateLastTerm >= localLastTerm;
        }

        return candidateLastIndex >= localLastIndex;
    }

    /// <summary>
    /// Reads the tail of the partition's log and reports (0, 0) for an empty log; callers hold the
    /// lock.
    /// </summary>
    private (ulong Index, ulong Term) ResolveLastLogUnlocked(GraphPartitionId partitionId)
    {
        var log = CommandsFor(partitionId);
        if (log.Count == 0)
        {
            return (0, 0);
        }

        var last = log[log.Count - 1];
        return (last.Index, last.Term);
    }

    /// <summary>Broadcast heartbeats to all live partition replicas when this node is leader.</summary>
    public Result TryBroadcastHeartbeat(
        GraphPartitionId partitionId,
        IGraphRaftRpcTransport transport,
        IReadOnlySet<GraphNodeId>? unavailableNodes = null)
    {
        ArgumentNullException.ThrowIfNull(transport);

        // Takes the lock around the shared broadcast, which TryCampaign calls with the lock
        // already held.
        lock (_gate)
        {
            return BroadcastHeartbeatUnlocked(partitionId, transport, unavailableNodes);
        }
    }

    /// <summary>Leader appends a replication entry and runs majority ack.</summary>
    public Result<ulong> TryAppendAndReplicate(
        GraphPartitionId partitionId,
        ReadOnlySpan<byte> command,
        IGraphRaftRpcTransport transport,
        IReadOnlySet<GraphNodeId>? unavailableNodes = null)
    {
        return Replication.TryAppendAndReplicate(this, partitionId, command, transport, unavailableNodes);
    }

    public Result<GraphRaftAppendEntriesResponse> TryHandleAppendEntries(GraphRaftAppendEntriesRequest request)
    {
        return Replication.TryHandleAppendEntries(this, request);
    }

    private Result BroadcastHeartbeatUnlocked(
        GraphPartitionId partitionId,
        IGraphRaftRpcTransport transport,
        IReadOnlySet<GraphNodeId>? unavailableNodes)
    {
        return Replication.BroadcastHeartbeatUnlocked(this, partitionId, transport, unavailableNodes);
    }
}
