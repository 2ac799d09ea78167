/*
 * Tests the byte codecs for transaction prepare, commit and abort messages, and the coordinator's
 * transaction store. The codecs must round-trip and refuse truncated or trailing bytes. The
 * store's decisions, phase changes and forgets must replay after a reopen, and a damaged record
 * must fail the open.
 */
using LorrovexWire.IO;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class StorageTests
{
    private static readonly GraphNodeId Coordinator = new("a");

    [Fact]
    public void TxnCodecs_RoundTripAndRefuseTruncatedOrTrailingPayloads()
    {
        var prepare = new GraphTxnPrepareRequest(
            new GraphPartitionId(1), Coordinator, 7, [(GraphWalPayloadKind.VertexPut, new byte[] { 1, 2, 3 })]);
        var bytes = Ok(GraphTxnPrepareCodec.TryEncode(prepare));
        var decoded = Ok(GraphTxnPrepareCodec.TryDecode(bytes));
        Assert.Equal((prepare.PartitionId, prepare.CoordinatorNodeId, prepare.CoordinatorTxnId), (decoded.PartitionId, decoded.CoordinatorNodeId, decoded.CoordinatorTxnId));
        Assert.Equal(GraphWalPayloadKind.VertexPut, Assert.Single(decoded.Frames).Kind);
        Assert.Equal(new byte[] { 1, 2, 3 }, decoded.Frames[0].Payload);
        // Only the first 10 bytes are passed, so the decode runs out of input and fails.
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphTxnPrepareCodec.TryDecode(bytes.AsSpan(0, 10))).Code);

        var commit = new GraphTxnCommitRequest(Coordinator, 9);
        Assert.Equal(commit, Ok(GraphTxnCoordCodec.TryDecodeCommit(GraphTxnCoordCodec.EncodeCommit(commit))));
        var abort = new GraphTxnAbortRequest(Coordinator, 9);
        // One zero byte is appended. The decode refuses the trailing byte, and without it the
        // abort decodes back equal.
        byte[] abortBytes = [.. GraphTxnCoordCodec.EncodeAbort(abort), 0];
        Assert.Equal("MGR_RAFT_RPC", Fails(GraphTxnCoordCodec.TryDecodeAbort(abortBytes)).Code);
        Assert.Equal(abort, Ok(GraphTxnCoordCodec.TryDecodeAbort(abortBytes.AsSpan(0, abortBytes.Length - 1))));
    }

    [Fact]
    public void CoordinatorStore_ReplaysDecisionsAndPhasesAndForgets()
    {
        using var folder = new TempFolder();
        var files = new LocalFileAccessPort();
        var path = Path.Combine(folder.Path, "coordinator.mishtxn");
        var store = Ok(GraphCoordinatorTxnStore.TryOpen(files, path));
        // Transactions are decided in the order 2, 1, 3. Transaction 2 then moves on to remotes
        // done, and transaction 3 is forgotten.
        Ok(store.TryPersistCommitDecided(2, [new GraphNodeId("b")], [(GraphWalPayloadKind.VertexPut, new byte[] { 5 })]));
        Ok(store.TryPersistCommitDecided(1, [], []));
        Ok(store.TryPersistCommitDecided(3, [], []));
        Ok(store.TryPersistRemotesDone(2));
        Ok(store.TryForget(3));
        // Deciding 1 a second time is refused, and forgetting 3 a second time is refused because
        // it is no longer active.
        Assert.Equal("MGR_TXN_COORD", Fails(store.TryPersistCommitDecided(1, [], [])).Code);
        Assert.Equal("MGR_TXN_COORD", Fails(store.TryForget(3)).Code);

        var reopened = Ok(GraphCoordinatorTxnStore.TryOpen(files, path)).CaptureActiveDecisions();
        // The ids come back as 1 then 2 although 2 was decided first, and 3 is gone because it was
        // forgotten.
        Assert.Equal([1UL, 2UL], reopened.Select(d => d.CoordinatorTxnId));
        Assert.Equal(GraphCoordinatorTxnEntryKind.CommitDecisionLogged, reopened[0].Phase);
        // Transaction 1 stays at its logged decision, while transaction 2 has moved to the phase
        // written by TryPersistRemotesDone.
        Assert.Equal(GraphCoordinatorTxnEntryKind.RemotesCommittedAwaitingLocal, reopened[1].Phase);
        Assert.Equal(new GraphNodeId("b"), Assert.Single(reopened[1].RemoteLeaders));
        // Transaction 2's remote leaders and local frames are also kept across the reopen.
        Assert.Equal(new byte[] { 5 }, Assert.Single(reopened[1].LocalFrames).Frame);
    }

    [Fact]
    public void CoordinatorStore_DamagedRecordFailsTheOpen()
    {
        using var folder = new TempFolder();
        var files = new LocalFileAccessPort();
        var path = Path.Combine(folder.Path, "coordinator.mishtxn");
        Ok(Ok(GraphCoordinatorTxnStore.TryOpen(files, path)).TryPersistCommitDecided(1, [Coordinator], []));
        var bytes = File.ReadAllBytes(path);
        // Damaging the last byte of the only record makes the open fail instead of skipping the
        // record.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Equal("MGR_TXN_COORD", Fails(GraphCoordinatorTxnStore.TryOpen(files, path)).Code);
    }
}
