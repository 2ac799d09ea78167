/*
 * Tests the durable Raft store and the per-partition log files. Hard state and command entries
 * must survive a reopen. A missing partition log, a damaged frame or an index gap fails the open.
 * Appends must continue the index sequence, and truncation rewrites the file. The last test uses a
 * file port whose atomic rewrites can be made to fail, and checks that a failed truncation leaves
 * both the peer's in-memory log and the file intact until a retry succeeds.
 */
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Topology;
using Robotico.Result;
using static PelraNor.Tests.TestSupport;

namespace PelraNor.Tests;

public class DurableLogTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly LocalFileAccessPort _files = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// The store resolves this path, so the tests damage and reopen the same file that the store
    /// writes for partition 0.
    /// </summary>
    private string LogPath => GraphRaftDurableStore.ResolveLogPath(_folder.Path, P0);

    /// <summary>
    /// The first call bootstraps state from ThreeNodeMap as node a, and later calls reopen the same
    /// folder.
    /// </summary>
    private Result<(GraphRaftDurableStore Store, GraphRaftClusterState State)> OpenStore() =>
        GraphRaftDurableStore.TryOpenOrBootstrap(_files, _folder.Path, ThreeNodeMap("a"));

    /// <summary>
    /// Opens partition 0's log file directly, without the store.
    /// </summary>
    private GraphRaftLog OpenLog() => Ok(GraphRaftLog.TryOpen(_files, LogPath, P0, new GraphNodeId("a")));

    [Fact]
    public void Store_PersistsHardStateAndCommandsAcrossAReopen()
    {
        var (store, state) = Ok(OpenStore());
        // Bootstrap starts partition 0 at term 1.
        Assert.Equal(1UL, Ok(state.TryGetPartitionState(P0)).Term);
        Ok(store.AppendCommand(P0, new GraphRaftLogEntry(1, 1, [5])));
        // Hard state for term 3 as a follower, separate from the command entry above; the reopen
        // reads term 3 back with c as leader.
        Ok(store.PersistPartition(new GraphPartitionRaftState(P0, 3, GraphRaftRole.Follower, new GraphNodeId("c"), new GraphNodeId("c"), new GraphNodeId("a"))));

        var (reopened, reopenedState) = Ok(OpenStore());
        var partition0 = Ok(reopenedState.TryGetPartitionState(P0));
        Assert.Equal((3UL, "c"), (partition0.Term, partition0.LeaderId!.Value.Value));
        Assert.Equal(new byte[] { 5 }, Assert.Single(Ok(reopened.TryCaptureCommands(P0))).Command);
    }

    [Fact]
    public void Store_RefusesPartialHardStateCoverage()
    {
        Ok(OpenStore());
        // After a bootstrap, removing partition 1's log leaves hard state for only some
        // partitions, and the reopen refuses this instead of bootstrapping again.
        File.Delete(GraphRaftDurableStore.ResolveLogPath(_folder.Path, P1));
        Assert.Equal("MGR_RAFT_LOG", Fails(OpenStore()).Code);
    }

    [Fact]
    public void Open_RefusesADamagedFrameAndAnIndexGap()
    {
        Ok(OpenStore());
        var bytes = File.ReadAllBytes(LogPath);
        // Flipping every bit of the final byte damages the last frame, and the open reports a CRC
        // mismatch.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(LogPath, bytes);
        Assert.Contains("CRC", Fails(GraphRaftLog.TryOpen(_files, LogPath, P0, new GraphNodeId("a"))).Message);

        var header = new byte[GraphRaftLogFormatConstants.FileHeaderByteLength];
        // The file built here has a valid header and one well-formed command frame, so the open
        // can fail only because the 2 passed to WriteFrame does not follow an empty log.
        GraphRaftLogFrameMarshaller.WriteFileHeader(header);
        var payload = GraphRaftLogFrameMarshaller.EncodeCommandPayload(new GraphRaftLogEntry(1, 1, [1]));
        var frame = new byte[GraphRaftLogFormatConstants.FrameHeaderByteLength + payload.Length];
        GraphRaftLogFrameMarshaller.WriteFrame(frame, 2, GraphRaftLogEntryKind.Command, payload);
        File.WriteAllBytes(LogPath, [.. header, .. frame]);
        Assert.Contains("index gap", Fails(GraphRaftLog.TryOpen(_files, LogPath, P0, new GraphNodeId("a"))).Message);
    }

    [Fact]
    public void AppendCommand_RefusesIndexGaps()
    {
        var log = OpenLog();
        // An empty log accepts only index 1 next. After index 1, index 3 is refused because it
        // skips 2.
        Assert.Equal("MGR_RAFT_LOG", Fails(log.AppendCommand(new GraphRaftLogEntry(1, 2, [1]))).Code);
        Ok(log.AppendCommand(new GraphRaftLogEntry(1, 1, [1])));
        Assert.Equal("MGR_RAFT_LOG", Fails(log.AppendCommand(new GraphRaftLogEntry(1, 3, [1]))).Code);
    }

    [Fact]
    public void Truncation_RewritesTheFileAndSurvivesAReopen()
    {
        var log = OpenLog();
        var hardState = new GraphPartitionRaftState(P0, 2, GraphRaftRole.Leader, new GraphNodeId("a"), new GraphNodeId("a"), new GraphNodeId("a"));
        // The hard state is written before the commands, and after the rewrite it still comes back
        // as LatestHardState.
        Ok(log.AppendHardState(hardState));
        for (ulong index = 1; index <= 3; index++)
        {
            Ok(log.AppendCommand(new GraphRaftLogEntry(1, index, [(byte)index])));
        }

        // Keeps index 1 and drops 2 and 3, so the append at index 2 with term 2 follows on without
        // a gap.
        Ok(log.TruncateCommandsAfter(1));
        Ok(log.AppendCommand(new GraphRaftLogEntry(2, 2, [9])));

        var reopened = OpenLog();
        // The dropped entries do not come back after a reopen, so truncation changed the file and
        // not only memory.
        Assert.Equal([(1UL, 1UL), (2UL, 2UL)], reopened.CaptureCommands().Select(entry => (entry.Term, entry.Index)));
        Assert.Equal(hardState, reopened.LatestHardState);
    }

    [Fact]
    public void FailedTruncation_KeepsTheTailInThePeerAndTheFile()
    {
        var files = new FailingRewrites();
        // Peer b with a durable store in the test folder, writing through the failing port.
        var peer = Ok(GraphRaftPeerRuntime.TryCreate(ThreeNodeMap("b"), files, _folder.Path));
        Ok(peer.TryHandleAppendEntries(new GraphRaftAppendEntriesRequest(P0, 1, new GraphNodeId("a"), 0, 0, [new(1, 1, [1]), new(1, 2, [2]), new(1, 3, [3])], 0)));
        // The request matches index 1 and sends a term 2 entry for index 2, which clashes with the
        // stored term 1 entry there, so indexes 2 and 3 must be truncated.
        var conflicting = new GraphRaftAppendEntriesRequest(P0, 2, new GraphNodeId("c"), 1, 1, [new GraphRaftLogEntry(2, 2, [9])], 0);

        files.FailRewrites = true;
        Assert.Equal("MGR_RAFT_LOG", Fails(peer.TryHandleAppendEntries(conflicting)).Code);
        // When the file rewrite fails, the peer's memory and the durable store both still hold all
        // three entries, so memory is not truncated ahead of the file.
        Assert.Equal(3, peer.CaptureCommands(P0).Length);
        Assert.Equal(3, Ok(peer.DurableStore!.TryCaptureCommands(P0)).Length);

        files.FailRewrites = false;
        Ok(peer.TryHandleAppendEntries(conflicting));
        // The retry succeeds, and the file, read directly, holds index 1 from term 1 and index 2
        // from term 2.
        Assert.Equal([(1UL, 1UL), (2UL, 2UL)], OpenLog().CaptureCommands().Select(entry => (entry.Term, entry.Index)));
    }

    /// <summary>Local files whose atomic rewrites fail while <see cref="FailRewrites"/> is set.</summary>
    private sealed class FailingRewrites : IFileAccessPort
    {
        private readonly LocalFileAccessPort _local = new();

        /// <summary>
        /// The test switches this on and off between calls on the same peer.
        /// </summary>
        internal bool FailRewrites { get; set; }

        public bool FileExists(string path) => _local.FileExists(path);

        public long GetFileLengthBytes(string path) => _local.GetFileLengthBytes(path);

        public byte[] ReadAllBytes(string path) => _local.ReadAllBytes(path);

        public void AppendAllBytes(string path, byte[] bytes) => _local.AppendAllBytes(path, bytes);

        /// <summary>
        /// Reads and appends still pass through, so only operations that rewrite a whole file, such
        /// as the truncation above, fail.
        /// </summary>
        public void WriteAllBytesAtomic(string path, byte[] bytes)
        {
            if (FailRewrites)
            {
                throw new IOException("The disk is full.");
            }

            _local.WriteAllBytesAtomic(path, bytes);
        }
    }
}
