/*
 * Keeps an immutable snapshot of Raft leadership for every partition of a partition map, keyed by
 * the partition's numeric id. TryBootstrap seeds each partition at term 1 from the leaders the map
 * already names. TryFailover and TryRebindAfterRebalance leave the current snapshot untouched and
 * return a new one with a single partition's state replaced. TryMaterializePartitionMap goes the
 * other way and turns the current Raft leaders back into a partition map with updated leader
 * flags. Failures come back as Result errors, and only null arguments throw.
 */
using System.Collections.Immutable;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

public sealed class GraphRaftClusterState
{
    /// <summary>
    /// Stores both values without checks, so every public path into it either validates its
    /// arguments (Create) or reuses fields from an already built instance.
    /// </summary>
    private GraphRaftClusterState(
        GraphPartitionMap topology,
        ImmutableDictionary<uint, GraphPartitionRaftState> partitionsById)
    {
        Topology = topology;
        PartitionsById = partitionsById;
    }

    /// <summary>
    /// Only rejects nulls; it does not check that the dictionary's keys match the partitions in the
    /// topology.
    /// </summary>
    public static GraphRaftClusterState Create(
        GraphPartitionMap topology,
        ImmutableDictionary<uint, GraphPartitionRaftState> partitionsById)
    {
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(partitionsById);
        return new GraphRaftClusterState(topology, partitionsById);
    }

    /// <summary>
    /// SetItem either adds the entry or overwrites an existing one under state.PartitionId.Value,
    /// and the topology carries over unchanged.
    /// </summary>
    public GraphRaftClusterState WithPartition(GraphPartitionRaftState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return new GraphRaftClusterState(Topology, PartitionsById.SetItem(state.PartitionId.Value, state));
    }

    public GraphPartitionMap Topology { get; }

    public ImmutableDictionary<uint, GraphPartitionRaftState> PartitionsById { get; }

    /// <summary>
    /// Comes from the topology, so replacing the topology during a rebind keeps this stable only
    /// because TryRebindAfterRebalance insists on the same local node id.
    /// </summary>
    public GraphNodeId LocalNodeId => Topology.LocalNodeId;

    /// <summary>
    /// Assumes partition ids run contiguously from 0 to PartitionCount - 1, and refuses a map that
    /// has no partitions.
    /// </summary>
    public static Result<GraphRaftClusterState> TryBootstrap(GraphPartitionMap topology)
    {
        ArgumentNullException.ThrowIfNull(topology);
        if (topology.PartitionCount == 0)
        {
            return Result.Error<GraphRaftClusterState>(GraphErrors.Raft("Partition map has no partitions."));
        }

        ImmutableDictionary<uint, GraphPartitionRaftState>.Builder builder =
            ImmutableDictionary.CreateBuilder<uint, GraphPartitionRaftState>();

        for (uint p = 0; p < topology.PartitionCount; p++)
        {
            GraphPartitionId partitionId = new(p);
            // A single partition the map cannot name a leader for aborts the whole bootstrap with
            // that partition's error.
            Result<GraphNodeId> leaderResult = topology.TryGetLeader(partitionId);
            if (!leaderResult.IsSuccess(out GraphNodeId leader, out IError? error))
            {
                return Result.Error<GraphRaftClusterState>(error!);
            }

            bool isLocalLeader = leader == topology.LocalNodeId;
            // Every partition starts at term 1 with its vote cast for the map's leader, and the
            // local node takes the Leader role only for the partitions it leads in the map.
            builder[p] = new GraphPartitionRaftState(
                partitionId,
                Term: 1,
                Role: isLocalLeader ? GraphRaftRole.Leader : GraphRaftRole.Follower,
                LeaderId: leader,
                VotedFor: leader,
                LocalNodeId: topology.LocalNodeId);
        }

        return Result.Success(new GraphRaftClusterState(topology, builder.ToImmutable()));
    }

    public Result<GraphPartitionRaftState> TryGetPartitionState(GraphPartitionId partitionId)
    {
        if (!PartitionsById.TryGetValue(partitionId.Value, out GraphPartitionRaftState? state))
        {
            return Result.Error<GraphPartitionRaftState>(GraphErrors.Raft($"Unknown partition id {partitionId.Value}."));
        }

        return Result.Success(state);
    }

    public Result<GraphNodeId> TryGetLeader(GraphPartitionId partitionId)
    {
        Result<GraphPartitionRaftState> stateResult = TryGetPartitionState(partitionId);
        if (!stateResult.IsSuccess(out GraphPartitionRaftState state, out IError? error))
        {
            return Result.Error<GraphNodeId>(error!);
        }

        // LeaderId is nullable, and a partition state without a leader is reported as an error
        // here, not as a default node id.
        if (state.LeaderId is not { } leader)
        {
            return Result.Error<GraphNodeId>(GraphErrors.Raft($"Partition {partitionId.Value} has no Raft leader."));
        }

        return Result.Success(leader);
    }

    /// <summary>
    /// An unknown partition yields false, not an error, so callers cannot tell it apart from a
    /// partition led by another node.
    /// </summary>
    public bool IsLocalLeader(GraphPartitionId partitionId)
    {
        if (!TryGetPartitionState(partitionId).IsSuccess(out GraphPartitionRaftState state, out _))
        {
            return false;
        }

        return state.IsLocalLeader;
    }

    public Result<GraphRaftClusterState> TryFailover(
        GraphPartitionId partitionId,
        GraphNodeId failedLeader,
        IReadOnlySet<GraphNodeId>? unavailableNodes = null)
    {
        Result<GraphPartitionRaftState> stateResult = TryGetPartitionState(partitionId);
        if (!stateResult.IsSuccess(out GraphPartitionRaftState state, out IError? stateError))
        {
            return Result.Error<GraphRaftClusterState>(stateError!);
        }

        // Because failover always replaces the leader, a second call naming the same failed node
        // fails here, so a repeated report cannot bump the term twice.
        if (state.LeaderId != failedLeader)
        {
            return Result.Error<GraphRaftClusterState>(
                GraphErrors.Raft($"Node '{failedLeader.Value}' is not the current leader for partition {partitionId.Value}."));
        }

        Result<ImmutableArray<GraphPartitionReplica>> replicasResult = Topology.TryGetReplicas(partitionId);
        if (!replicasResult.IsSuccess(out ImmutableArray<GraphPartitionReplica> replicas, out IError? replicasError))
        {
            return Result.Error<GraphRaftClusterState>(replicasError!);
        }

        // The failed leader is always skipped, whether or not it also appears in unavailableNodes.
        HashSet<GraphNodeId> skipNodes = unavailableNodes is null
            ? [failedLeader]
            : [.. unavailableNodes, failedLeader];

        // Selection happens in two passes: the first takes the first usable replica after the
        // failed leader in replica order, and the second wraps around from the start. For example,
        // with replicas [A, B, C], B failed and C unavailable, the first pass finds nothing and
        // the second picks A. If the failed leader is not listed at all, the first pass never gets
        // going and the second pass picks the first usable replica.
        GraphNodeId? candidate = null;
        bool pastLeader = false;
        foreach (GraphPartitionReplica replica in replicas)
        {
            if (replica.NodeId == failedLeader)
            {
                pastLeader = true;
                continue;
            }

            if (!pastLeader || skipNodes.Contains(replica.NodeId))
            {
                continue;
            }

            candidate = replica.NodeId;
            break;
        }

        if (candidate is null)
        {
            foreach (GraphPartitionReplica replica in replicas)
            {
                if (replica.NodeId == failedLeader || skipNodes.Contains(replica.NodeId))
                {
                    continue;
                }

                candidate = replica.NodeId;
                break;
            }
        }

        if (candidate is null)
        {
            return Result.Error<GraphRaftClusterState>(
                GraphErrors.Raft($"No available replica to elect for partition {partitionId.Value}."));
        }

        // The term goes up by exactly one per failover, and the local node becomes Leader only if
        // it is the candidate.
        ulong nextTerm = state.Term + 1;
        bool newLocalLeader = candidate == LocalNodeId;
        GraphPartitionRaftState updatedState = new(
            partitionId,
            Term: nextTerm,
            Role: newLocalLeader ? GraphRaftRole.Leader : GraphRaftRole.Follower,
            LeaderId: candidate,
            VotedFor: candidate,
            LocalNodeId: LocalNodeId);

        ImmutableDictionary<uint, GraphPartitionRaftState> updatedPartitions =
            PartitionsById.SetItem(partitionId.Value, updatedState);

        // The topology is passed through unchanged, so its leader flags still show the failed node
        // until TryMaterializePartitionMap is called.
        return Result.Success(new GraphRaftClusterState(Topology, updatedPartitions));
    }

    /// <summary>
    /// Rebinds Raft state onto a newly computed partition map with the same local node and partition count.
    /// </summary>
    public Result<GraphRaftClusterState> TryRebindAfterRebalance(
        GraphPartitionMap newTopology,
        GraphPartitionId movedPartitionId)
    {
        ArgumentNullException.ThrowIfNull(newTopology);
        // The local node id must match because LocalNodeId is read from the topology being swapped
        // in.
        if (newTopology.LocalNodeId != LocalNodeId)
        {
            return Result.Error<GraphRaftClusterState>(
                GraphErrors.Raft("Rebalance topology local node id does not match Raft state."));
        }

        if (newTopology.PartitionCount != Topology.PartitionCount
            || newTopology.ReplicationFactor != Topology.ReplicationFactor)
        {
            return Result.Error<GraphRaftClusterState>(
                GraphErrors.Raft("Rebalance topology must preserve PartitionCount and ReplicationFactor."));
        }

        // Only the moved partition is looked up and rewritten; every other partition keeps its
        // prior Raft state, even if the new map names different leaders for it.
        Result<GraphPartitionRaftState> stateResult = TryGetPartitionState(movedPartitionId);
        if (!stateResult.IsSuccess(out GraphPartitionRaftState state, out IError? stateError))
        {
            return Result.Error<GraphRaftClusterState>(stateError!);
        }

        Result<GraphNodeId> newLeaderResult = newTopology.TryGetLeader(movedPartitionId);
        if (!newLeaderResult.IsSuccess(out GraphNodeId newLeader, out IError? leaderError))
        {
            return Result.Error<GraphRaftClusterState>(leaderError!);
        }

        // The term stays the same when the leader is unchanged and goes up by one when the leader
        // changes or there was none before. For example, term 3 with leader A becoming B gives
        // term 4, while A staying A keeps term 3.
        ulong nextTerm = state.Term;
        if (state.LeaderId is not { } oldLeader || oldLeader != newLeader)
        {
            nextTerm = state.Term + 1;
        }

        bool newLocalLeader = newLeader == LocalNodeId;
        GraphPartitionRaftState updatedState = new(
            movedPartitionId,
            Term: nextTerm,
            Role: newLocalLeader ? GraphRaftRole.Leader : GraphRaftRole.Follower,
            LeaderId: newLeader,
            VotedFor: newLeader,
            LocalNodeId: LocalNodeId);

        ImmutableDictionary<uint, GraphPartitionRaftState> updatedPartitions =
            PartitionsById.SetItem(movedPartitionId.Value, updatedState);

        return Result.Success(new GraphRaftClusterState(newTopology, updatedPartitions));
    }

    /// <summary>Builds a partition map reflecting post-failover Raft leaders for new replication traffic.</summary>
    public Result<GraphPartitionMap> TryMaterializePartitionMap()
    {
        // The capacity equals the replica count, and one replica is added per iteration, which
        // MoveToImmutable needs because it requires the count to equal the capacity.
        ImmutableArray<GraphPartitionReplica>.Builder replicas =
            ImmutableArray.CreateBuilder<GraphPartitionReplica>(Topology.Replicas.Length);
        for (int i = 0; i < Topology.Replicas.Length; i++)
        {
            GraphPartitionReplica replica = Topology.Replicas[i];
            // Any replica whose partition is unknown or has no leader fails the whole rebuild.
            Result<GraphNodeId> leaderResult = TryGetLeader(replica.PartitionId);
            if (!leaderResult.IsSuccess(out GraphNodeId leader, out IError? leaderError))
            {
                return Result.Error<GraphPartitionMap>(leaderError!);
            }

            // Node membership is copied unchanged, and only IsLeader is recomputed from the Raft
            // state.
            replicas.Add(new GraphPartitionReplica(
                replica.PartitionId,
                replica.NodeId,
                IsLeader: replica.NodeId == leader));
        }

        // Further validation of the rebuilt replica set is left to TryCreateFromReplicas, which
        // receives the same local node and replication factor.
        return GraphPartitionMap.TryCreateFromReplicas(
            replicas.MoveToImmutable(),
            LocalNodeId.Value,
            Topology.ReplicationFactor);
    }
}
