/*
 * Decides how a transaction over a set of partitions must be coordinated, and gates the prepare
 * step on that decision. Classify checks which participants this node effectively leads and
 * whether a distributed transport is attached. TryPrepare uses that mode to allow only empty,
 * single-partition or co-located work, and sets the caller's phase to Prepared. TryRequirePrepared
 * lets callers check that phase afterwards.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Cluster;

/// <summary>
/// Cluster orchestration for transactions spanning multiple graph partitions.
/// </summary>
public static class GraphCrossPartitionTxnCoordinator
{
    public static GraphTxnCoordMode Classify(
        GraphPartitionMap map,
        GraphRaftClusterState? raft,
        ImmutableArray<GraphPartitionId> participants,
        bool distributedTransportAttached = false)
    {
        ArgumentNullException.ThrowIfNull(map);
        // A default (uninitialized) or empty participant array yields Empty before any placement
        // lookup.
        if (participants.IsDefaultOrEmpty || participants.Length == 0)
            return GraphTxnCoordMode.Empty;

        var hasRemote = false;
        foreach (var partitionId in participants)
        {
            if (!GraphPartitionPlacement.IsEffectiveLocalLeader(map, partitionId, raft))
            {
                hasRemote = true;
                // Without a transport, the first non-local participant ends the loop as
                // DistributedDeferred; with one, the loop goes on and the result is Distributed.
                // For example, with participants {0,1} where 1 is led remotely, the result is
                // DistributedDeferred without a transport and Distributed with one.
                if (!distributedTransportAttached)
                    return GraphTxnCoordMode.DistributedDeferred;
            }
        }

        if (hasRemote)
            return GraphTxnCoordMode.Distributed;

        // Every participant is local here: one participant gives SinglePartition, and two or more
        // give CoLocatedCrossPartition.
        return participants.Length == 1
            ? GraphTxnCoordMode.SinglePartition
            : GraphTxnCoordMode.CoLocatedCrossPartition;
    }

    public static Result TryPrepare(
        GraphPartitionMap map,
        GraphRaftClusterState? raft,
        ImmutableArray<GraphPartitionId> participants,
        ref GraphTxnCoordPhase phase,
        bool distributedTransportAttached = false)
    {
        ArgumentNullException.ThrowIfNull(map);
        // An already prepared phase returns success without reclassifying, so repeated prepare
        // calls are harmless.
        if (phase == GraphTxnCoordPhase.Prepared)
            return Result.Success();

        var mode = Classify(map, raft, participants, distributedTransportAttached);
        if (mode == GraphTxnCoordMode.DistributedDeferred)
        {
            return Result.Error(
                GraphErrors.TxnCoord(
                    "Cannot prepare: at least one participant partition is not led locally. " +
                    "Attach a cluster RPC transport for distributed 2PC (ADR 0061), or keep all participants co-located (ADR 0055)."));
        }

        // This method has no transport to reach remote participants, so Distributed mode is
        // refused rather than marked prepared.
        if (mode == GraphTxnCoordMode.Distributed)
        {
            return Result.Error(
                GraphErrors.TxnCoord(
                    "Distributed prepare must be orchestrated by the live database (ADR 0061)."));
        }

        // Empty mode also reaches this point and is marked Prepared.
        phase = GraphTxnCoordPhase.Prepared;
        return Result.Success();
    }

    public static Result TryRequirePrepared(GraphTxnCoordPhase phase)
    {
        if (phase != GraphTxnCoordPhase.Prepared)
        {
            return Result.Error(
                GraphErrors.TxnCoord("Transaction is not prepared. Call TryPrepareTxn first."));
        }

        return Result.Success();
    }
}
