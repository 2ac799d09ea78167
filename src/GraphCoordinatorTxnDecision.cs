using System.Collections.Immutable;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage;

/// <summary>An active commit decision and the phase it reached.</summary>
public sealed record GraphCoordinatorTxnDecision(
    ulong CoordinatorTxnId,
    GraphCoordinatorTxnEntryKind Phase,
    ImmutableArray<GraphNodeId> RemoteLeaders,
    ImmutableArray<(GraphWalPayloadKind Kind, byte[] Frame)> LocalFrames);
