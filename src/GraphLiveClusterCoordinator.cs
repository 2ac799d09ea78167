/*
 * Holds this node's Raft cluster state, its optional durable store, RPC transport and peer
 * runtime, and swaps in new state as operations succeed. Raft starts either by enabling it,
 * through an in-memory bootstrap or a durable open, or by attaching a peer whose state becomes the
 * current one. Failover and rebalance compute an updated state and persist the affected partition
 * when a durable store exists. Only then do they replace the held state, so a failed persist
 * leaves the previous state in place.
 */
using Robotico.Result;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>
/// Raft metadata shard embedded in <see cref="PelraNor.Database.GraphDatabase"/>.
/// </summary>
internal sealed class GraphLiveClusterCoordinator
{
    /// <summary>
    /// Null until Raft is enabled, a peer is attached or a state is applied; failover fails without
    /// it, and rebalance skips all Raft work without it.
    /// </summary>
    private GraphRaftClusterState? _raft;

    internal GraphRaftClusterState? Raft => _raft;
    internal GraphRaftDurableStore? RaftStore => _raftStore;
    internal IGraphRaftRpcTransport? Transport => _transport;
    internal GraphRaftPeerRuntime? Peer => _peer;
    /// <summary>
    /// Set only by a durable enable and cleared by an in-memory enable; while it is null, failover
    /// and rebalance skip persistence.
    /// </summary>
    private GraphRaftDurableStore? _raftStore;

    private IGraphRaftRpcTransport? _transport;
    private GraphRaftPeerRuntime? _peer;

    internal void AttachTransport(IGraphRaftRpcTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Replaces any earlier transport and does not check node ids.
        _transport = transport;
    }

    internal Result TryAttachPeer(GraphRaftPeerRuntime peer, GraphNodeId localNodeId)
    {
        ArgumentNullException.ThrowIfNull(peer);
        // The peer must belong to the same node as the caller's map, because its state becomes
        // this coordinator's Raft state.
        if (peer.LocalNodeId != localNodeId)
        {
            return Result.Error(
                GraphErrors.Raft("Raft peer local node id does not match partition map local node."));
        }

        // Attaching a peer skips the already-enabled check of TryEnableRaft and replaces any
        // existing state.
        _peer = peer;
        _raft = peer.State;
        return Result.Success();
    }

    internal Result TryEnableRaft(
        LorrovexWire.IO.IFileAccessPort files,
        GraphPartitionMap partitionMap,
        string? durableLogRoot)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(partitionMap);
        // Enabling twice is refused, so an existing state and store are not overwritten.
        if (_raft != null)
            return Result.Error(GraphErrors.Raft("Raft is already enabled on this database."));

        // A null or blank root selects the in-memory bootstrap; any other value opens or
        // bootstraps the durable log under that root.
        if (string.IsNullOrWhiteSpace(durableLogRoot))
        {
            var bootstrap = GraphRaftClusterState.TryBootstrap(partitionMap);
            if (bootstrap.IsSuccess(out var state, out var bootstrapError))
            {
                _raft = state;
                _raftStore = null;
                return Result.Success();
            }

            return Result.Error(bootstrapError!);
        }

        var durable = GraphRaftDurableStore.TryOpenOrBootstrap(files, durableLogRoot, partitionMap);
        if (durable.IsSuccess(out var opened, out var openError))
        {
            _raftStore = opened.Store;
            _raft = opened.State;
            return Result.Success();
        }

        return Result.Error(openError!);
    }

    internal Result TryFailover(GraphPartitionId partitionId, GraphNodeId failedLeader)
    {
        if (_raft == null)
            return Result.Error(GraphErrors.Raft("Raft is not enabled. Call TryEnableRaft first."));

        var result = _raft.TryFailover(partitionId, failedLeader);
        if (!result.IsSuccess(out var updated, out var error))
            return Result.Error(error!);

        if (_raftStore != null)
        {
            var partitionState = updated!.TryGetPartitionState(partitionId);
            if (!partitionState.IsSuccess(out var raftPartition, out var psErr))
                return Result.Error(psErr!);

            // Persisting happens before _raft is assigned, so a persist failure returns an error
            // and keeps the previous state.
            var persist = _raftStore.PersistPartition(raftPartition!);
            if (persist.IsError(out var persistErr))
                return Result.Error(persistErr!);
        }

        _raft = updated!;
        return Result.Success();
    }

    internal Result TryApplyRaftState(
        GraphRaftClusterState state,
        GraphPartitionMap partitionMap)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(partitionMap);
        // An applied state is checked only for a matching node id and partition count; it is not
        // written to the durable store.
        if (state.LocalNodeId != partitionMap.LocalNodeId)
        {
            return Result.Error(
                GraphErrors.Raft("Raft state local node id does not match the partition map."));
        }

        if (state.Topology.PartitionCount != partitionMap.PartitionCount)
        {
            return Result.Error(
                GraphErrors.Raft("Raft state partition count does not match the partition map."));
        }

        _raft = state;
        return Result.Success();
    }

    internal Result<GraphPartitionMap> TryRebalancePartition(
        GraphPartitionMap partitionMap,
        GraphPartitionId partitionId,
        IReadOnlyList<string> newReplicaNodeIds)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(newReplicaNodeIds);

        var rebalanceResult = GraphPartitionRebalance.TryMovePartitionReplicas(
            partitionMap,
            partitionId,
            newReplicaNodeIds);
        if (!rebalanceResult.IsSuccess(out var map, out var rebalanceErr))
            return Result.Error<GraphPartitionMap>(rebalanceErr!);

        // Without Raft, the map is rebalanced and returned with no rebind.
        if (_raft != null)
        {
            var rebindResult = _raft.TryRebindAfterRebalance(map!, partitionId);
            if (!rebindResult.IsSuccess(out var state, out var rebindErr))
                return Result.Error<GraphPartitionMap>(rebindErr!);

            if (_raftStore != null)
            {
                var partitionState = state!.TryGetPartitionState(partitionId);
                if (!partitionState.IsSuccess(out var raftPartition, out var psErr))
                    return Result.Error<GraphPartitionMap>(psErr!);

                var persist = _raftStore.PersistPartition(raftPartition!);
                if (persist.IsError(out var persistErr))
                    return Result.Error<GraphPartitionMap>(persistErr!);
            }

            _raft = state!;
        }

        // The new map goes back to the caller, since this class keeps no partition map of its own.
        return Result.Success(map!);
    }
}
