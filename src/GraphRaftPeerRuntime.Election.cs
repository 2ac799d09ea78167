/*
 * Runs leader election for one partition on the local Raft peer. The candidate side raises the
 * term, asks each live replica for a vote and ends as leader or follower, and the receiving side
 * decides whether to grant a vote. Both paths run under the peer's _gate lock and work on the
 * _state snapshot. Each new partition state is written through TryPersist before it is swapped
 * into _state, so a failed persist returns its error and leaves _state as it was. Winning a
 * campaign leads straight into a heartbeat broadcast while the lock is still held.
 */
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

public sealed partial class GraphRaftPeerRuntime
{
    /// <summary>
    /// Holds the election logic as static methods that take the peer explicitly, so they reach its
    /// private fields and helpers directly.
    /// </summary>
    private static class Election
    {
        /// <summary>
        /// Returns success only when this node has become leader and the heartbeat that follows has
        /// succeeded; every other outcome, a lost vote included, is an error. The lock is held for
        /// the whole campaign, every vote RPC included, so this peer's own handlers, which take the
        /// same lock, wait on other threads until the campaign ends.
        /// </summary>
        public static Result TryCampaign(
            GraphRaftPeerRuntime peer,
            GraphPartitionId partitionId,
            IGraphRaftRpcTransport transport,
            IReadOnlySet<GraphNodeId>? unavailableNodes)
        {
            ArgumentNullException.ThrowIfNull(transport);

            lock (peer._gate)
            {
                var currentResult = peer._state.TryGetPartitionState(partitionId);
                if (!currentResult.IsSuccess(out var current, out var currentError))
                {
                    return Result.Error(currentError);
                }

                var replicasResult = peer._state.Topology.TryGetReplicas(partitionId);
                if (!replicasResult.IsSuccess(out var replicas, out var replicasError))
                {
                    return Result.Error(replicasError);
                }

                // The caller's set is copied, so later changes to it cannot affect this campaign;
                // null treats every replica as reachable.
                var unavailable = unavailableNodes is null
                    ? new HashSet<GraphNodeId>()
                    : new HashSet<GraphNodeId>(unavailableNodes);

                // A node the caller marks unavailable refuses to start, and nothing is changed or
                // persisted.
                if (unavailable.Contains(peer.LocalNodeId))
                {
                    return Result.Error(
                        new SimpleError(
                            "Local node is marked unavailable; cannot campaign.",
                            "MGR_RAFT",
                            ErrorSeverity.Error));
                }

                // The live list keeps the local node if it is a replica and serves only as the
                // denominator in the failure message; for example, 3 replicas with one unavailable
                // give 2 live ids.
                var liveReplicaNodeIds = new List<GraphNodeId>();
                foreach (var replica in replicas)
                {
                    if (!unavailable.Contains(replica.NodeId))
                    {
                        liveReplicaNodeIds.Add(replica.NodeId);
                    }
                }

                if (liveReplicaNodeIds.Count == 0)
                {
                    return Result.Error(
                        new SimpleError(
                            "No live replicas for campaign.",
                            "MGR_RAFT",
                            ErrorSeverity.Error));
                }

                // The majority counts the full replica set, not only live replicas, so marking
                // replicas unavailable never shrinks it. For example, 5 replicas need 3 votes.
                var majority = (replicas.Length / 2) + 1;
                // The term rises by exactly one on each attempt, even after a failed campaign in
                // the same term, so repeated campaigns keep climbing.
                var newTerm = current.Term + 1UL;
                // The log tail is read here and sent in the request so that voters can compare it
                // in IsLogUpToDate; an empty log reports (0, 0).
                var (lastLogIndex, lastLogTerm) = peer.ResolveLastLogUnlocked(partitionId);

                var candidateState = new GraphPartitionRaftState(
                    partitionId,
                    newTerm,
                    GraphRaftRole.Candidate,
                    null,
                    peer.LocalNodeId,
                    peer.LocalNodeId);

                // The candidate state is persisted before any request goes out; if that fails, the
                // method returns without touching _state or contacting any peer.
                var persistCandidate = peer.TryPersist(candidateState);
                if (persistCandidate.IsError(out var persistCandidateError))
                {
                    return Result.Error(persistCandidateError);
                }

                peer._state = peer._state.WithPartition(candidateState);

                // Starts at 1 for this node's own vote.
                var votes = 1;
                var voteRequest = new GraphRaftRequestVoteRequest(
                    partitionId,
                    newTerm,
                    peer.LocalNodeId,
                    lastLogIndex,
                    lastLogTerm);

                foreach (var nodeId in liveReplicaNodeIds)
                {
                    // The local node can be in the live list, but its vote is already counted.
                    if (nodeId == peer.LocalNodeId)
                    {
                        continue;
                    }

                    var voteResult = transport.TryRequestVote(nodeId, voteRequest);
                    // A transport failure counts as a missing vote, and the campaign moves on to
                    // the next node.
                    if (!voteResult.IsSuccess(out var vote, out _))
                    {
                        continue;
                    }

                    // A reply from a later term ends the campaign at once. This node becomes a
                    // follower in that term with both nullable id fields cleared, and the
                    // remaining nodes are not asked.
                    if (vote.Term > newTerm)
                    {
                        var stepDown = new GraphPartitionRaftState(
                            partitionId,
                            vote.Term,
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
                                $"Campaign aborted; discovered higher term {vote.Term}.",
                                "MGR_RAFT",
                                ErrorSeverity.Error));
                    }

                    if (vote.VoteGranted)
                    {
                        votes++;
                    }
                }

                // For example, with 5 replicas and one of them unavailable, two grants give 3
                // votes against a majority of 3 and this node wins; one grant gives 2 and it
                // loses.
                if (votes < majority)
                {
                    // A lost campaign keeps the new term and the same id fields as the candidate
                    // state and changes only the role to follower.
                    var followerState = new GraphPartitionRaftState(
                        partitionId,
                        newTerm,
                        GraphRaftRole.Follower,
                        null,
                        peer.LocalNodeId,
                        peer.LocalNodeId);
                    var persistFollower = peer.TryPersist(followerState);
                    if (persistFollower.IsError(out var persistFollowerError))
                    {
                        return Result.Error(persistFollowerError);
                    }

                    peer._state = peer._state.WithPartition(followerState);
                    return Result.Error(
                        new SimpleError(
                            $"Campaign failed: {votes}/{liveReplicaNodeIds.Count} votes (need {majority}).",
                            "MGR_RAFT",
                            ErrorSeverity.Error));
                }

                // The leader state names this node in all three id fields.
                var leaderState = new GraphPartitionRaftState(
                    partitionId,
                    newTerm,
                    GraphRaftRole.Leader,
                    peer.LocalNodeId,
                    peer.LocalNodeId,
                    peer.LocalNodeId);
                var persistLeader = peer.TryPersist(leaderState);
                if (persistLeader.IsError(out var persistLeaderError))
                {
                    return Result.Error(persistLeaderError);
                }

                peer._state = peer._state.WithPartition(leaderState);

                // The heartbeat tells the other replicas about the new leader and term at once.
                // Its result becomes the campaign's result, including a step-down on a higher
                // term.
                return peer.BroadcastHeartbeatUnlocked(partitionId, transport, unavailableNodes);
            }
        }

        /// <summary>
        /// Answers a peer's vote request for one partition under the lock, returning the term to
        /// report and whether the vote is granted.
        /// </summary>
        public static Result<GraphRaftRequestVoteResponse> TryHandleRequestVote(
            GraphRaftPeerRuntime peer,
            GraphRaftRequestVoteRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            lock (peer._gate)
            {
                var currentResult = peer._state.TryGetPartitionState(request.PartitionId);
                if (!currentResult.IsSuccess(out var current, out var currentError))
                {
                    return Result.Error<GraphRaftRequestVoteResponse>(currentError);
                }

                // A request from an older term is refused with this node's term, and nothing is
                // persisted or changed.
                if (request.Term < current.Term)
                {
                    return Result.Success(new GraphRaftRequestVoteResponse(current.Term, false));
                }

                var working = current;
                // A newer term builds a fresh follower state in that term, so the vote check below
                // reads this state rather than the old term's.
                if (request.Term > current.Term)
                {
                    working = new GraphPartitionRaftState(
                        request.PartitionId,
                        request.Term,
                        GraphRaftRole.Follower,
                        null,
                        null,
                        peer.LocalNodeId);
                }

                var (lastLogIndex, lastLogTerm) = peer.ResolveLastLogUnlocked(request.PartitionId);
                // Arguments go candidate first and local second; the candidate's log must be at
                // least as current as this node's.
                var logOk = IsLogUpToDate(
                    request.LastLogTerm,
                    request.LastLogIndex,
                    lastLogTerm,
                    lastLogIndex);

                // Within one term, a vote already cast for a different candidate blocks the grant,
                // while a repeat request from the same candidate is granted again.
                var votedForOk = working.VotedFor is null || working.VotedFor == request.CandidateId;
                var grant = logOk && votedForOk;

                if (grant)
                {
                    // Granting records the vote, clears the known leader and leaves this node a
                    // follower in the request term.
                    working = working with
                    {
                        Role = GraphRaftRole.Follower,
                        VotedFor = request.CandidateId,
                        LeaderId = null,
                        Term = request.Term
                    };
                }
                else if (request.Term > current.Term)
                {
                    working = working with
                    {
                        Term = request.Term,
                        Role = GraphRaftRole.Follower
                    };
                }

                // The resulting state is persisted on every path that reaches this point, even
                // when it is unchanged, and a persist error is returned instead of a response.
                var persist = peer.TryPersist(working);
                if (persist.IsError(out var persistError))
                {
                    return Result.Error<GraphRaftRequestVoteResponse>(persistError);
                }

                peer._state = peer._state.WithPartition(working);

                return Result.Success(new GraphRaftRequestVoteResponse(working.Term, grant));
            }
        }
    }
}
