/*
 * Drives three memory-only Raft peers a, b and c over one in-process transport. Covers campaigns,
 * vote rules, replication with commit and apply tracking, repair of lagging or conflicting
 * follower logs, and stepping down on a higher term. Partition 0 starts with a as leader, as in
 * ThreeNodeMap. Failures are simulated by unregistering peers or by passing a set of replicas
 * marked unavailable, and a majority of three is two.
 */
using PelraNor.Cluster;
using PelraNor.Topology;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class RaftPeerTests
{
    private static readonly GraphNodeId A = new("a"), B = new("b"), C = new("c");
    private readonly GraphRaftInProcessTransport _transport = new();
    private readonly Dictionary<string, GraphRaftPeerRuntime> _peers;

    public RaftPeerTests()
    {
        // A new instance per test gives fresh peers at their starting terms.
        _peers = RaftPeers(_transport);
    }

    /// <summary>
    /// Reads partition 0's Raft state as the named peer sees it.
    /// </summary>
    private GraphPartitionRaftState Partition0(string node) => Ok(_peers[node].State.TryGetPartitionState(P0));

    [Fact]
    public void WonCampaign_LeadsAtTheNextTermAndHeartbeats()
    {
        // c moves partition 0 from term 1 to term 2, and its heartbeat after winning tells a and b
        // who leads.
        Ok(_peers["c"].TryCampaign(P0, _transport));
        Assert.Equal((GraphRaftRole.Leader, 2UL), (Partition0("c").Role, Partition0("c").Term));
        Assert.Equal((C, 2UL), (Partition0("a").LeaderId!.Value, Partition0("a").Term));
        Assert.Equal(C, Partition0("b").LeaderId);
    }

    [Fact]
    public void LostCampaign_StaysFollowerAtTheNewTerm()
    {
        _transport.Unregister(A);
        _transport.Unregister(B);
        // With a and b unreachable, c has only its own vote. The campaign fails, but c keeps term
        // 2 and its vote for itself and stays a follower.
        Assert.Contains("Campaign failed", Fails(_peers["c"].TryCampaign(P0, _transport)).Message);
        Assert.Equal((GraphRaftRole.Follower, 2UL, C), (Partition0("c").Role, Partition0("c").Term, Partition0("c").VotedFor!.Value));
    }

    [Fact]
    public void CampaignMeetingAHigherTerm_StepsDown()
    {
        // b adopts term 5 from this request. When c campaigns, b's reply carries term 5, so c
        // moves to term 5 as a follower.
        Ok(_peers["b"].TryHandleRequestVote(new GraphRaftRequestVoteRequest(P0, 5, A, 0, 0)));
        Assert.Contains("higher term 5", Fails(_peers["c"].TryCampaign(P0, _transport)).Message);
        Assert.Equal((GraphRaftRole.Follower, 5UL), (Partition0("c").Role, Partition0("c").Term));
    }

    [Fact]
    public void Votes_AreRefusedForAStaleTermASecondCandidateAndAnOutOfDateLog()
    {
        var a = _peers["a"];
        // Term 0 is below a's current term, so the vote is refused.
        Assert.False(Ok(a.TryHandleRequestVote(new GraphRaftRequestVoteRequest(P0, 0, C, 0, 0))).VoteGranted);
        Assert.True(Ok(a.TryHandleRequestVote(new GraphRaftRequestVoteRequest(P1, 2, C, 0, 0))).VoteGranted);
        // a already voted for c in partition 1 at term 2, so b is refused at the same term.
        Assert.False(Ok(a.TryHandleRequestVote(new GraphRaftRequestVoteRequest(P1, 2, B, 0, 0))).VoteGranted);

        // Once a holds an entry, a candidate whose log ends at 0 is behind and is refused; a still
        // adopts the candidate's term 3.
        Ok(a.TryAppendAndReplicate(P0, [1], _transport));
        Assert.False(Ok(a.TryHandleRequestVote(new GraphRaftRequestVoteRequest(P0, 3, C, 0, 0))).VoteGranted);
        Assert.Equal(3UL, Partition0("a").Term);
    }

    [Fact]
    public void AppendAndReplicate_ReachesFollowersAndCommits()
    {
        // The first appended entry gets index 1.
        Assert.Equal(1UL, Ok(_peers["a"].TryAppendAndReplicate(P0, [7], _transport)));
        // The append went out before a majority acked, so followers commit it on the next heartbeat.
        Assert.Equal(0UL, _peers["b"].GetCommitIndex(P0));
        // The heartbeat carries the leader's commit index 1, so the followers advance to it.
        Ok(_peers["a"].TryBroadcastHeartbeat(P0, _transport));
        foreach (var follower in new[] { "b", "c" })
        {
            Assert.Equal(new byte[] { 7 }, Assert.Single(_peers[follower].CaptureCommands(P0)).Command);
            Assert.Equal(1UL, _peers[follower].GetCommitIndex(P0));
            // From last applied 0, one committed entry is still unapplied, and once last applied
            // reaches 1 none are left.
            Assert.Single(_peers[follower].CaptureCommittedUnapplied(P0, 0));
            _peers[follower].AdvanceLastApplied(P0, 1);
            Assert.Empty(_peers[follower].CaptureCommittedUnapplied(P0, _peers[follower].GetLastApplied(P0)));
        }
    }

    [Fact]
    public void Append_IsRefusedWithoutThePreviousEntryOffTheLeaderAndWithoutAMajority()
    {
        // b's log is empty, so a previous entry at index 5 is missing and the append is answered
        // with Success false instead of an error.
        var missingPrevious = new GraphRaftAppendEntriesRequest(P0, 1, A, 5, 1, [], 0);
        Assert.False(Ok(_peers["b"].TryHandleAppendEntries(missingPrevious)).Success);
        Assert.Contains("Only the leader", Fails(_peers["b"].TryAppendAndReplicate(P0, [1], _transport)).Message);

        _transport.Unregister(B);
        _transport.Unregister(C);
        // a is alone with both followers unregistered, so it cannot reach two of three.
        Assert.Contains("majority", Fails(_peers["a"].TryAppendAndReplicate(P0, [1], _transport)).Message);
    }

    [Fact]
    public void Quorum_CountsTheReplicasMarkedUnavailable()
    {
        // Replicas marked unavailable count as absent even though they are registered. c cannot
        // win with a and b excluded, and a cannot commit with b and c excluded.
        Assert.Contains("Campaign failed", Fails(_peers["c"].TryCampaign(P0, _transport, new HashSet<GraphNodeId> { A, B })).Message);
        Assert.Contains("majority", Fails(_peers["a"].TryAppendAndReplicate(P0, [1], _transport, new HashSet<GraphNodeId> { B, C })).Message);
    }

    [Fact]
    public void FollowerThatMissedAnAppend_IsSentTheWholeLogWithTheNext()
    {
        // c misses index 1, and the next append carries indexes 1 and 2 to it.
        _transport.Unregister(C);
        Ok(_peers["a"].TryAppendAndReplicate(P0, [1], _transport));
        _transport.Register(_peers["c"]);
        Ok(_peers["a"].TryAppendAndReplicate(P0, [2], _transport));
        Assert.Equal([1UL, 2UL], _peers["c"].CaptureCommands(P0).Select(entry => entry.Index));
    }

    [Fact]
    public void ConflictingEntry_TruncatesTheFollowersLog()
    {
        Ok(_peers["a"].TryAppendAndReplicate(P0, [1], _transport));
        Ok(_peers["a"].TryAppendAndReplicate(P0, [2], _transport));
        // c's term 2 entry at index 1 clashes with b's term 1 entry. b drops both of its old
        // entries and keeps only the new one.
        var conflicting = new GraphRaftAppendEntriesRequest(P0, 2, C, 0, 0, [new GraphRaftLogEntry(2, 1, [9])], 0);
        Assert.True(Ok(_peers["b"].TryHandleAppendEntries(conflicting)).Success);
        var entry = Assert.Single(_peers["b"].CaptureCommands(P0));
        Assert.Equal(2UL, entry.Term);
        Assert.Equal(new byte[] { 9 }, entry.Command);
    }

    [Fact]
    public void Heartbeat_StepsAStaleLeaderDown()
    {
        // b grants c's vote, so c wins term 2 while a, marked unavailable, still believes it leads
        // at term 1; a's heartbeat then meets term 2 and a steps down.
        Ok(_peers["c"].TryCampaign(P0, _transport, new HashSet<GraphNodeId> { A }));
        Assert.Contains("higher term 2", Fails(_peers["a"].TryBroadcastHeartbeat(P0, _transport)).Message);
        Assert.Equal((GraphRaftRole.Follower, 2UL), (Partition0("a").Role, Partition0("a").Term));
    }
}
