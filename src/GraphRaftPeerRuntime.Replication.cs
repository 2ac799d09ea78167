/*
 * Moves log entries from a partition leader to its followers and applies them on the follower
 * side. The leader path appends a command to its own log and sends it to each live replica with
 * AppendEntries. It retries once with the full log for a follower that rejects, and advances the
 * commit index when a majority holds the entry. The heartbeat path sends an empty AppendEntries
 * from the log tail, and the handler path checks the previous entry, reconciles the log through
 * ApplyEntriesUnlocked and moves the follower's commit index. A reply carrying a higher term makes
 * the leader persist itself as follower and return an error.
 */
using System.Collections.Immutable;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

public sealed partial class GraphRaftPeerRuntime
{
    private static class Replication
    {
        /// <summary>
        /// Returns the new entry's index once a majority of the full replica set holds it. The
        /// whole exchange runs under the lock, with every RPC made while the lock is held.
        /// </summary>
        public static Result<ulong> TryAppendAndReplicate(
        GraphRaftPeerRuntime peer,
        GraphPartitionId partitionId,
        ReadOnlySpan<byte> command,
        IGraphRaftRpcTransport transport,
        IReadOnlySet<GraphNodeId>? unavailableNodes)
        {
        ArgumentNullException.ThrowIfNull(transport);

        // The span is copied because the log entry keeps its command after this call returns.
        var commandCopy = command.ToArray();

        lock (peer._gate)
        {
            var currentResult = peer._state.TryGetPartitionState(partitionId);
            if (!currentResult.IsSuccess(out var current, out var currentError))
            {
                return Result.Error<ulong>(currentError);
            }

            // Only the current partition leader may append; otherwise nothing is written.
            if (!current.IsLocalLeader)
            {
                return Result.Error<ulong>(
                    new SimpleError(
                        "Only the leader may append Raft commands.",
                        "MGR_RAFT",
                        ErrorSeverity.Error));
            }

            var (lastLogIndex, lastLogTerm) = peer.ResolveLastLogUnlocked(partitionId);
            // The new entry takes the current term and the index after the tail, for example 8
            // after a tail at 7, or 1 for an empty log.
            var entry = new GraphRaftLogEntry(current.Term, lastLogIndex + 1, commandCopy);

            // The entry is stored locally, in memory and in the store, before any follower sees
            // it; on failure nothing is sent.
            var appendResult = peer.AppendLocalUnlocked(partitionId, entry);
            if (appendResult.IsError(out var appendError))
            {
                return Result.Error<ulong>(appendError);
            }

            var replicasResult = peer._state.Topology.TryGetReplicas(partitionId);
            if (!replicasResult.IsSuccess(out var replicas, out var replicasError))
            {
                return Result.Error<ulong>(replicasError);
            }

            var unavailable = unavailableNodes is null
                ? new HashSet<GraphNodeId>()
                : new HashSet<GraphNodeId>(unavailableNodes);

            // The live list is used only for the count shown in the failure message.
            var liveReplicaNodeIds = new List<GraphNodeId>();
            foreach (var replica in replicas)
            {
                if (!unavailable.Contains(replica.NodeId))
                {
                    liveReplicaNodeIds.Add(replica.NodeId);
                }
            }

            // Majority over the full replica set, live or not. For example, 3 replicas need 2 acks.
            var majority = (replicas.Length / 2) + 1;
            // Starts at 1 for the leader's own copy.
            var acks = 1;

            // The previous position is the log tail before this entry. The leader commit sent is
            // the commit index before this entry, which is not committed until a majority acks.
            var request = new GraphRaftAppendEntriesRequest(
                partitionId,
                current.Term,
                peer.LocalNodeId,
                lastLogIndex,
                lastLogTerm,
                ImmutableArray.Create(entry),
                peer._commitIndex.GetValueOrDefault(partitionId.Value));

            foreach (var replica in replicas)
            {
                // The local node and unavailable nodes are never contacted.
                if (replica.NodeId == peer.LocalNodeId || unavailable.Contains(replica.NodeId))
                {
                    continue;
                }

                var rpc = transport.TryAppendEntries(replica.NodeId, request);
                // A follower lacking the previous entry is sent the whole log from the start once;
                // the entries it already holds are skipped.
                if (rpc.IsSuccess(out var rejected, out _) && !rejected.Success && rejected.Term <= current.Term)
                {
                    // The retry restarts from position 0 with the leader's whole log, which
                    // already ends with the new entry; each follower gets at most one retry.
                    rpc = transport.TryAppendEntries(replica.NodeId, request with { PrevLogIndex = 0, PrevLogTerm = 0, Entries = [.. peer.CommandsFor(partitionId)] });
                }

                // A failed call, first or retried, counts as no ack.
                if (!rpc.IsSuccess(out var response, out _))
                {
                    continue;
                }

                // A higher term ends replication at once and leaves the entry uncommitted in the
                // local log. The node persists itself as a follower in that term before it returns
                // the error.
                if (response.Term > current.Term)
                {
                    var stepDown = new GraphPartitionRaftState(
                        partitionId,
                        response.Term,
                        GraphRaftRole.Follower,
                        null,
                        null,
                        peer.LocalNodeId);
                    var persistStepDown = peer.TryPersist(stepDown);
                    if (persistStepDown.IsError(out var persistStepDownError))
                    {
                        return Result.Error<ulong>(persistStepDownError);
                    }

                    peer._state = peer._state.WithPartition(stepDown);
                    return Result.Error<ulong>(
                        new SimpleError(
                            $"Stepped down while replicating; higher term {response.Term}.",
                            "MGR_RAFT",
                            ErrorSeverity.Error));
                }

                // A follower counts only if its log reaches the new entry's index.
                if (response.Success && response.MatchIndex >= entry.Index)
                {
                    acks++;
                }
            }

            // When the majority is missed, the entry stays in the local log and the commit index
            // is left unchanged.
            if (acks < majority)
            {
                return Result.Error<ulong>(
                    new SimpleError(
                        $"Command replication failed majority: {acks}/{liveReplicaNodeIds.Count}.",
                        "MGR_RAFT",
                        ErrorSeverity.Error));
            }

            // The commit index jumps straight to the new entry, which also covers any earlier
            // entries still below it.
            peer._commitIndex[partitionId.Value] = entry.Index;
            return Result.Success(entry.Index);
        }
        }

        /// <summary>
        /// Expects the lock to be held already; both TryCampaign and TryBroadcastHeartbeat call it
        /// that way. Sends an empty AppendEntries to each live replica so that followers take this
        /// leader's term and learn its commit index.
        /// </summary>
        public static Result BroadcastHeartbeatUnlocked(
            GraphRaftPeerRuntime peer,
            GraphPartitionId partitionId,
            IGraphRaftRpcTransport transport,
            IReadOnlySet<GraphNodeId>? unavailableNodes)
        {
        var currentResult = peer._state.TryGetPartitionState(partitionId);
        if (!currentResult.IsSuccess(out var current, out var currentError))
        {
            return Result.Error(currentError);
        }

        if (!current.IsLocalLeader)
        {
            return Result.Error(
                new SimpleError(
                    "Only the leader may broadcast heartbeats.",
                    "MGR_RAFT",
                    ErrorSeverity.Error));
        }

        var replicasResult = peer._state.Topology.TryGetReplicas(partitionId);
        if (!replicasResult.IsSuccess(out var replicas, out var replicasError))
        {
            return Result.Error(replicasError);
        }

        var unavailable = unavailableNodes is null
            ? new HashSet<GraphNodeId>()
            : new HashSet<GraphNodeId>(unavailableNodes);

        // The previous position is the leader's log tail. A follower that lacks the tail rejects
        // the heartbeat's log check but still takes the term and leader from it.
        var (lastLogIndex, lastLogTerm) = peer.ResolveLastLogUnlocked(partitionId);
        var leaderCommit = peer._commitIndex.GetValueOrDefault(partitionId.Value);

        var request = new GraphRaftAppendEntriesRequest(
            partitionId,
            current.Term,
            peer.LocalNodeId,
            lastLogIndex,
            lastLogTerm,
            ImmutableArray<GraphRaftLogEntry>.Empty,
            leaderCommit);

        foreach (var replica in replicas)
        {
            if (replica.NodeId == peer.LocalNodeId || unavailable.Contains(replica.NodeId))
            {
                continue;
            }

            var rpc = transport.TryAppendEntries(replica.NodeId, request);
            // Only the response term is inspected; a rejection in an equal or lower term is passed
            // over, and the broadcast still succeeds.
            if (!rpc.IsSuccess(out var response, out _))
            {
                continue;
            }

            if (response.Term > current.Term)
            {
                var stepDown = new GraphPartitionRaftState(
                    partitionId,
                    response.Term,
                    GraphRaftRole.Follower,
                    null,
                    null,
                    peer.LocalNodeId);
                var persistStepDown = peer.TryPersist(stepDown);
                if (persistStepDown.IsError(out var persistStepDownError))
                {
                    return Result.Error(persistStepDownError);
                }

                peer._state = peer._state.WithPartition(stepDown);
                return Result.Error(
                    new SimpleError(
                        $"Stepped down after heartbeat; higher term {response.Term}.",
                        "MGR_RAFT",
                        ErrorSeverity.Error));
            }
        }

        return Result.Success();
        }

        /// <summary>
        /// Handles a leader's AppendEntries for one partition under the lock. Heartbeats and
        /// replication share this path; an empty entry list only skips the log change.
        /// </summary>
        public static Result<GraphRaftAppendEntriesResponse> TryHandleAppendEntries(
        GraphRaftPeerRuntime peer,
        GraphRaftAppendEntriesRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            lock (peer._gate)
            {
                var currentResult = peer._state.TryGetPartitionState(request.PartitionId);
                if (!currentResult.IsSuccess(out var current, out var currentError))
                {
                    return Result.Error<GraphRaftAppendEntriesResponse>(currentError);
                }

                // A request from an older term is refused with this node's term and match index 0,
                // and no state changes.
                if (request.Term < current.Term)
                {
                    return Result.Success(new GraphRaftAppendEntriesResponse(current.Term, false, 0));
                }

                // A request that is not stale makes this node a follower in the request term, with
                // the sender's id as leader.
                var working = new GraphPartitionRaftState(
                    request.PartitionId,
                    request.Term,
                    GraphRaftRole.Follower,
                    request.LeaderId,
                    request.LeaderId,
                    peer.LocalNodeId);

                // The follower state is persisted before the log is examined, so even a request
                // rejected below moves this node to the request term.
                var persist = peer.TryPersist(working);
                if (persist.IsError(out var persistError))
                {
                    return Result.Error<GraphRaftAppendEntriesResponse>(persistError);
                }

                peer._state = peer._state.WithPartition(working);

                var log = peer.CommandsFor(request.PartitionId);
                // A mismatch is rejected after adopting the request's term and leader. The
                // response echoes the request term with match 0.
                if (!MatchesPrevLog(log, request.PrevLogIndex, request.PrevLogTerm))
                {
                    return Result.Success(new GraphRaftAppendEntriesResponse(request.Term, false, 0));
                }

                if (!request.Entries.IsDefaultOrEmpty)
                {
                    // ApplyEntriesUnlocked skips entries already held with the same term,
                    // truncates on a conflict and appends the rest in order.
                    var applyResult = peer.ApplyEntriesUnlocked(request.PartitionId, log, request.Entries);
                    if (applyResult.IsError(out var applyError))
                    {
                        return Result.Error<GraphRaftAppendEntriesResponse>(applyError);
                    }
                }

                // The commit index only grows and is capped at the local tail: a leader commit of
                // 10 over a log ending at 6 sets it to 6.
                if (request.LeaderCommit > peer._commitIndex.GetValueOrDefault(request.PartitionId.Value))
                {
                    var (lastIndex, _) = peer.ResolveLastLogUnlocked(request.PartitionId);
                    peer._commitIndex[request.PartitionId.Value] = Math.Min(request.LeaderCommit, lastIndex);
                }

                // The match index is the whole local tail after the append; the leader compares it
                // with the index it needs.
                var matchIndex = peer.ResolveLastLogUnlocked(request.PartitionId).Index;
                return Result.Success(new GraphRaftAppendEntriesResponse(request.Term, true, matchIndex));
            }
        }
    }
}
