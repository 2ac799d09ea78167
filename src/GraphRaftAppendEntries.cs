/*
 * Immutable message pair for a per-partition Raft append-entries exchange: the request carries
 * term, leader, previous log position, entries and leader commit index; the response returns term,
 * success and match index.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using PelraNor.Topology;

namespace PelraNor.Cluster;

public sealed record GraphRaftAppendEntriesRequest(
    GraphPartitionId PartitionId,
    ulong Term,
    GraphNodeId LeaderId,
    ulong PrevLogIndex,
    ulong PrevLogTerm,
    System.Collections.Immutable.ImmutableArray<GraphRaftLogEntry> Entries,
    ulong LeaderCommit);

public sealed record GraphRaftAppendEntriesResponse(ulong Term, bool Success, ulong MatchIndex);
