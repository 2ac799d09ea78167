using System.Buffers.Binary;
using System.Collections.Immutable;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Database;

/// <summary>
/// Embedded graph database node: runs transactions across partitions through the live cluster
/// classes, and answers its listener as transaction participant and Raft command applier.
/// </summary>
public sealed class GraphDatabase : IGraphTxnRpcParticipant, IGraphRaftCommandApplier
{
    private readonly IFileAccessPort _files;
    private readonly GraphCoordinatorTxnStore _coordinatorStore;
    private readonly GraphLiveClusterCoordinator _cluster = new();

    /// <summary>
    /// Guards the vertex table, the pending and committed participant records and the last
    /// committed txn id. It is never held across a transport or peer call: a replicated append can
    /// come back to this node's listener and apply here.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<ulong, byte[]> _vertices = new();
    private readonly Dictionary<(GraphNodeId Coordinator, ulong TxnId), GraphTxnPrepareRequest> _pending = new();
    private readonly HashSet<(GraphNodeId Coordinator, ulong TxnId)> _committed = new();
    private ulong _lastCommittedTxnId;
    private ulong _nextTxnId = 1;
    private GraphLiveOpenTxn? _openTxn;

    private GraphDatabase(IFileAccessPort files, GraphPartitionMap partitionMap, GraphCoordinatorTxnStore coordinatorStore)
    {
        _files = files;
        PartitionMap = partitionMap;
        _coordinatorStore = coordinatorStore;
    }

    public GraphNodeId LocalNodeId => PartitionMap.LocalNodeId;

    public GraphPartitionMap PartitionMap { get; private set; }

    /// <summary>The Raft state transactions are placed with: the attached peer's, else the coordinator's.</summary>
    private GraphRaftClusterState? Raft => _cluster.Peer?.State ?? _cluster.Raft;

    /// <summary>
    /// Opens the coordinator txn log under <paramref name="rootPath"/> and finishes the commit
    /// decisions it holds; without a transport their remote phase waits for a later open.
    /// </summary>
    public static Result<GraphDatabase> TryOpen(
        IFileAccessPort files,
        string rootPath,
        GraphPartitionMap partitionMap,
        IGraphRaftRpcTransport? transport = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(partitionMap);
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return Result.Error<GraphDatabase>(GraphErrors.Path("Database root path is required."));
        }

        var opened = GraphCoordinatorTxnStore.TryOpen(files, Path.Combine(rootPath, "coordinator.mishtxn"));
        if (!opened.IsSuccess(out var coordinatorStore, out var openError))
        {
            return Result.Error<GraphDatabase>(openError);
        }

        var database = new GraphDatabase(files, partitionMap, coordinatorStore);
        if (transport is not null)
        {
            database.AttachTransport(transport);
        }

        var recovered = GraphCoordinatorCommitRecovery.TryRecover(
            coordinatorStore,
            transport,
            partitionMap.LocalNodeId,
            () =>
            {
                lock (database._gate)
                {
                    return database._lastCommittedTxnId;
                }
            },
            (txnId, frames) => database.ApplyLocal(frames, [], () => database._lastCommittedTxnId = txnId),
            txnId => database._nextTxnId = Math.Max(database._nextTxnId, txnId + 1));
        if (recovered.IsError(out var recoverError))
        {
            return Result.Error<GraphDatabase>(recoverError);
        }

        return Result.Success(database);
    }

    public Result TryEnableRaft(string? durableLogRoot) => _cluster.TryEnableRaft(_files, PartitionMap, durableLogRoot);

    public void AttachTransport(IGraphRaftRpcTransport transport) => _cluster.AttachTransport(transport);

    public Result TryAttachPeer(GraphRaftPeerRuntime peer) => _cluster.TryAttachPeer(peer, LocalNodeId);

    public Result TryFailover(GraphPartitionId partitionId, GraphNodeId failedLeader) =>
        _cluster.TryFailover(partitionId, failedLeader);

    public Result TryApplyRaftState(GraphRaftClusterState state) => _cluster.TryApplyRaftState(state, PartitionMap);

    /// <summary>Moves a partition's replicas and keeps the new map; refused while a transaction is open.</summary>
    public Result TryRebalancePartition(GraphPartitionId partitionId, IReadOnlyList<string> newReplicaNodeIds)
    {
        var idle = GraphLiveOpenTxnGate.TryRequireIdle(_openTxn, "rebalance a partition");
        if (idle.IsError(out var idleError))
        {
            return Result.Error(idleError);
        }

        if (!_cluster.TryRebalancePartition(PartitionMap, partitionId, newReplicaNodeIds).IsSuccess(out var map, out var error))
        {
            return Result.Error(error);
        }

        PartitionMap = map;
        return Result.Success();
    }

    public Result<ulong> TryBeginTxn()
    {
        var idle = GraphLiveOpenTxnGate.TryRequireIdle(_openTxn, "begin a transaction");
        if (idle.IsError(out var idleError))
        {
            return Result.Error<ulong>(idleError);
        }

        _openTxn = new GraphLiveOpenTxn(_nextTxnId++);
        return Result.Success(_openTxn.TxnId);
    }

    /// <summary>Adds a VertexPut frame (vertex id u64, then the payload) on the vertex's partition.</summary>
    public Result TryPutVertex(ulong vertexId, byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (_openTxn is null)
        {
            return Result.Error(NoOpenTxn());
        }

        if (!GraphPartitionPlacement.TryResolve(PartitionMap, vertexId).IsSuccess(out var partition, out var error))
        {
            return Result.Error(error);
        }

        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(frame, vertexId);
        payload.CopyTo(frame, 8);
        _openTxn.Frames.Add((partition, GraphWalPayloadKind.VertexPut, frame));
        _openTxn.Participants.Add(partition);
        return Result.Success();
    }

    public Result TryPrepareTxn()
    {
        if (_openTxn is not { } openTxn)
        {
            return Result.Error(NoOpenTxn());
        }

        var raft = Raft;
        return GraphLiveTxnCoordinatorOps.TryPrepare(
            openTxn,
            PartitionMap,
            raft,
            _cluster.Transport,
            () => TryValidate(LocalFrames(openTxn, raft).Select(frame => (frame.Kind, frame.Frame))),
            partition => [.. openTxn.Frames.Where(frame => frame.Partition == partition).Select(frame => (frame.Kind, frame.Frame))]);
    }

    public Result TryCommitTxn()
    {
        if (_openTxn is not { } openTxn)
        {
            return Result.Error(NoOpenTxn());
        }

        var prepared = GraphCrossPartitionTxnCoordinator.TryRequirePrepared(openTxn.Phase);
        if (prepared.IsError(out var preparedError))
        {
            return Result.Error(preparedError);
        }

        var localFrames = LocalFrames(openTxn, Raft);
        var committed = GraphLiveTxnCoordinatorOps.TryCommit(
            openTxn.TxnId,
            openTxn,
            PartitionMap,
            _cluster.Transport,
            _coordinatorStore,
            () => [.. localFrames.Select(frame => (frame.Kind, frame.Frame))],
            TryValidate,
            _ => TryDualWrite(localFrames),
            (txnId, frames, records) => ApplyLocal(frames, records, () => _lastCommittedTxnId = txnId),
            out var clearOpenTxn);
        if (clearOpenTxn)
        {
            _openTxn = null;
        }

        return committed;
    }

    /// <summary>Aborts the remotes that prepared, then drops the open transaction.</summary>
    public Result TryRollbackTxn()
    {
        if (_openTxn is not { } openTxn)
        {
            return Result.Error(NoOpenTxn());
        }

        if (_cluster.Transport is { } transport)
        {
            GraphClusterTxnRemoteOps.AbortPreparedRemotes(transport, LocalNodeId, openTxn.TxnId, openTxn.PreparedRemoteLeaders);
        }

        _openTxn = null;
        return Result.Success();
    }

    /// <summary>Reads a committed vertex's bytes on this node.</summary>
    public Result<byte[]> TryGetVertex(ulong vertexId)
    {
        lock (_gate)
        {
            if (!_vertices.TryGetValue(vertexId, out var bytes))
            {
                return Result.Error<byte[]>(GraphErrors.Txn($"Vertex {vertexId} not found."));
            }

            return Result.Success(bytes);
        }
    }

    /// <summary>Keeps the request pending when this node leads its partition and its frames are valid.</summary>
    public Result<GraphTxnPrepareResponse> TryHandleTxnPrepare(GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!GraphPartitionPlacement.IsEffectiveLocalLeader(PartitionMap, request.PartitionId, Raft))
        {
            return Result.Success(new GraphTxnPrepareResponse(false, GraphErrors.Cluster(
                $"Node '{LocalNodeId.Value}' does not lead partition {request.PartitionId.Value}.").Code));
        }

        var valid = TryValidate(request.Frames);
        if (valid.IsError(out var error))
        {
            return Result.Success(new GraphTxnPrepareResponse(false, error.Code));
        }

        lock (_gate)
        {
            _pending[(request.CoordinatorNodeId, request.CoordinatorTxnId)] = request;
        }

        return Result.Success(new GraphTxnPrepareResponse(true));
    }

    /// <summary>Commits a pending txn through Raft and locally; one committed before is committed again.</summary>
    public Result<GraphTxnCommitResponse> TryHandleTxnCommit(GraphTxnCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var key = (request.CoordinatorNodeId, request.CoordinatorTxnId);
        GraphTxnPrepareRequest? pending;
        lock (_gate)
        {
            if (_committed.Contains(key))
            {
                return Result.Success(new GraphTxnCommitResponse(true));
            }

            if (!_pending.TryGetValue(key, out pending))
            {
                return Result.Success(new GraphTxnCommitResponse(false, UnknownTxn(request.CoordinatorTxnId).Code));
            }
        }

        var dual = TryDualWrite([.. pending.Frames.Select(frame => (pending.PartitionId, frame.Kind, frame.Payload))]);
        if (!dual.IsSuccess(out var records, out var dualError))
        {
            return Result.Success(new GraphTxnCommitResponse(false, dualError.Code));
        }

        ApplyLocal(pending.Frames, records, () =>
        {
            _pending.Remove(key);
            _committed.Add(key);
        });
        return Result.Success(new GraphTxnCommitResponse(true));
    }

    public Result<GraphTxnAbortResponse> TryHandleTxnAbort(GraphTxnAbortRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            return _pending.Remove((request.CoordinatorNodeId, request.CoordinatorTxnId))
                ? Result.Success(new GraphTxnAbortResponse(true))
                : Result.Success(new GraphTxnAbortResponse(false, UnknownTxn(request.CoordinatorTxnId).Code));
        }
    }

    /// <summary>Applies the attached peer's committed, not yet applied entries of the partition.</summary>
    public Result TryApplyRaftCommittedCommands(GraphPartitionId partitionId)
    {
        if (_cluster.Peer is not { } peer)
        {
            return Result.Success();
        }

        foreach (var entry in peer.CaptureCommittedUnapplied(partitionId, peer.GetLastApplied(partitionId)))
        {
            var decoded = GraphRaftCommandCodec.TryDecodeFrames(entry.Command);
            if (!decoded.IsSuccess(out var frames, out var decodeError))
            {
                return Result.Error(decodeError);
            }

            var valid = TryValidate(frames);
            if (valid.IsError(out var validateError))
            {
                return Result.Error(validateError);
            }

            ApplyLocal(frames, [(partitionId, entry.Index)], () => { });
        }

        return Result.Success();
    }

    /// <summary>The open transaction's frames on partitions led here, in write order.</summary>
    private List<(GraphPartitionId Partition, GraphWalPayloadKind Kind, byte[] Frame)> LocalFrames(
        GraphLiveOpenTxn openTxn,
        GraphRaftClusterState? raft) =>
        [.. openTxn.Frames.Where(frame => GraphPartitionPlacement.IsEffectiveLocalLeader(PartitionMap, frame.Partition, raft))];

    /// <summary>Every frame must be a VertexPut holding at least its 8-byte vertex id.</summary>
    private static Result TryValidate(IEnumerable<(GraphWalPayloadKind Kind, byte[] Payload)> frames)
    {
        foreach (var (kind, payload) in frames)
        {
            if (kind != GraphWalPayloadKind.VertexPut || payload.Length < 8)
            {
                return Result.Error(GraphErrors.Txn("A frame must be a VertexPut holding at least its 8-byte vertex id."));
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// With a peer attached, replicates each partition's frames as one Raft command and gives its
    /// log index; without a peer there are no records.
    /// </summary>
    private Result<ImmutableArray<(GraphPartitionId Partition, ulong RaftLogIndex)>> TryDualWrite(
        IReadOnlyList<(GraphPartitionId Partition, GraphWalPayloadKind Kind, byte[] Frame)> frames)
    {
        if (_cluster.Peer is not { } peer)
        {
            return Result.Success(ImmutableArray<(GraphPartitionId Partition, ulong RaftLogIndex)>.Empty);
        }

        if (_cluster.Transport is not { } transport)
        {
            return Result.Error<ImmutableArray<(GraphPartitionId, ulong)>>(
                GraphErrors.Raft("A Raft peer is attached without a transport to replicate through."));
        }

        var records = ImmutableArray.CreateBuilder<(GraphPartitionId Partition, ulong RaftLogIndex)>();
        foreach (var partition in frames.GroupBy(frame => frame.Partition))
        {
            var command = GraphRaftCommandCodec.TryEncodeFrames([.. partition.Select(frame => (frame.Kind, frame.Frame))]);
            if (!command.IsSuccess(out var bytes, out var encodeError))
            {
                return Result.Error<ImmutableArray<(GraphPartitionId, ulong)>>(encodeError);
            }

            if (!peer.TryAppendAndReplicate(partition.Key, bytes, transport).IsSuccess(out var index, out var appendError))
            {
                return Result.Error<ImmutableArray<(GraphPartitionId, ulong)>>(appendError);
            }

            // The append sent the commit index from before this entry; a heartbeat carries the
            // new one, so followers apply the entry.
            _ = peer.TryBroadcastHeartbeat(partition.Key, transport);
            records.Add((partition.Key, index));
        }

        return Result.Success(records.ToImmutable());
    }

    /// <summary>
    /// Writes the VertexPut frames, validated before they get here, into the vertex table and runs
    /// <paramref name="record"/> under the same lock, then marks the Raft records applied on the
    /// peer. Always succeeds; it returns a Result for the commit and recovery callbacks.
    /// </summary>
    private Result ApplyLocal(
        IEnumerable<(GraphWalPayloadKind Kind, byte[] Payload)> frames,
        ImmutableArray<(GraphPartitionId Partition, ulong RaftLogIndex)> records,
        Action record)
    {
        lock (_gate)
        {
            foreach (var (_, payload) in frames)
            {
                _vertices[BinaryPrimitives.ReadUInt64LittleEndian(payload)] = payload[8..];
            }

            record();
        }

        foreach (var (partition, index) in records)
        {
            _cluster.Peer?.AdvanceLastApplied(partition, index);
        }

        return Result.Success();
    }

    private static IError NoOpenTxn() =>
        GraphErrors.Txn("No open transaction. Call TryBeginTxn first.");

    private static IError UnknownTxn(ulong coordinatorTxnId) =>
        GraphErrors.Txn($"No prepared transaction {coordinatorTxnId} on this node.");
}
