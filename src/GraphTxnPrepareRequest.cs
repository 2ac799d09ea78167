using System.Collections.Immutable;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage;

/// <summary>A coordinator's prepare for one partition, carrying that partition's WAL frames in write order.</summary>
public sealed record GraphTxnPrepareRequest(
    GraphPartitionId PartitionId,
    GraphNodeId CoordinatorNodeId,
    ulong CoordinatorTxnId,
    ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)> Frames);
