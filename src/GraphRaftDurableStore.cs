/*
 * Persists Raft state for each graph partition in its own append-only file, and routes Raft and
 * transaction RPCs between nodes in the same process. GraphRaftDurableStore opens a GraphRaftLog
 * for every partition index from 0 up to the topology's partition count. It then either rebuilds
 * cluster state from the hard-state rows read back, or bootstraps fresh state and appends it to
 * every log. Its later calls are forwarded to the log of the named partition. Each GraphRaftLog
 * keeps a file of numbered frames holding hard-state and command rows, mirrors it in memory as the
 * latest hard state plus a command list, and guards all of that with one lock.
 * GraphRaftInProcessTransport finds a registered handler by target node id and calls it directly.
 */
using PelraNor.Storage;
using PelraNor.Topology;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace PelraNor.Cluster;

/// <summary>
/// Owns one append-only raft log per partition and opens cluster state from disk.
/// </summary>
public sealed class GraphRaftDurableStore
{
    /// <summary>
    /// Root directory with trailing '/' and '\' removed, as done in TryOpenOrBootstrap.
    /// </summary>
    private readonly string _rootPath;
    /// <summary>
    /// One log per partition, keyed by partition index 0..PartitionCount-1; filled once at open and
    /// never changed afterwards.
    /// </summary>
    private readonly ImmutableDictionary<uint, GraphRaftLog> _logs;

    private GraphRaftDurableStore(string rootPath, ImmutableDictionary<uint, GraphRaftLog> logs)
    {
        _rootPath = rootPath;
        _logs = logs;
    }

    public string RootPath => _rootPath;

    /// <summary>
    /// Builds the per-partition file name under the root, e.g. root "/data/raft/" and partition 3
    /// give "/data/raft/p3.mishraft".
    /// </summary>
    public static string ResolveLogPath(string rootPath, GraphPartitionId partitionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // Trailing separators are trimmed so that the '/' added here never doubles; invariant
        // culture keeps the digits of the partition number stable under any locale.
        return rootPath.TrimEnd('/', '\\') + "/p" + partitionId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".mishraft";
    }

    /// <summary>
    /// Opens existing partition logs or bootstraps hard-state rows and persists them.
    /// </summary>
    public static Result<(GraphRaftDurableStore Store, GraphRaftClusterState State)> TryOpenOrBootstrap(
        IFileAccessPort files,
        string rootPath,
        GraphPartitionMap topology)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(topology);
        // A blank root comes back as an error result, while null files or topology throw.
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return Result.Error<(GraphRaftDurableStore Store, GraphRaftClusterState State)>(
                GraphErrors.Path("Raft log root path is required."));
        }

        var logsBuilder = ImmutableDictionary.CreateBuilder<uint, GraphRaftLog>();
        var statesBuilder = ImmutableDictionary.CreateBuilder<uint, GraphPartitionRaftState>();
        // Set once any partition log already holds a hard-state frame; it selects between the
        // restore path and the bootstrap path below.
        var anyExisting = false;

        // Opens the partitions in index order and stops at the first failure, so later partitions
        // are never opened in that case.
        for (uint i = 0; i < topology.PartitionCount; i++)
        {
            var partitionId = new GraphPartitionId(i);
            var path = ResolveLogPath(rootPath, partitionId);
            // TryOpen writes a header-only file when none exists, so even the bootstrap path
            // leaves one file per partition on disk.
            var openResult = GraphRaftLog.TryOpen(files, path, partitionId, topology.LocalNodeId);
            if (!openResult.IsSuccess(out var log, out var openError))
            {
                return Result.Error<(GraphRaftDurableStore Store, GraphRaftClusterState State)>(openError);
            }

            logsBuilder[i] = log;
            var existing = log.LatestHardState;
            // A null latest hard state means the file holds no hard-state frame yet.
            if (existing is not null)
            {
                anyExisting = true;
                statesBuilder[i] = existing;
            }
        }

        GraphRaftClusterState state;
        if (anyExisting)
        {
            // Restoring is all or nothing: with 4 partitions and hard state found in only 3 files,
            // statesBuilder.Count is 3 and the open fails instead of mixing restored and fresh
            // state.
            if (statesBuilder.Count != topology.PartitionCount)
            {
                return Result.Error<(GraphRaftDurableStore Store, GraphRaftClusterState State)>(
                    GraphErrors.RaftLog("Raft durable store has partial hard-state coverage; delete or complete logs."));
            }

            state = GraphRaftClusterState.Create(topology, statesBuilder.ToImmutable());
        }
        else
        {
            // Reached only when no file held any hard state, so every partition starts from
            // bootstrapped state.
            var bootstrapResult = GraphRaftClusterState.TryBootstrap(topology);
            if (!bootstrapResult.IsSuccess(out state, out var bootstrapError))
            {
                return Result.Error<(GraphRaftDurableStore Store, GraphRaftClusterState State)>(bootstrapError);
            }

            // Writing each bootstrapped state as a hard-state frame means the next open finds hard
            // state in every file and takes the restore path; the builder indexer throws if a
            // state's key has no opened log.
            foreach (var kvp in state.PartitionsById)
            {
                var log = logsBuilder[kvp.Key];
                var appendResult = log.AppendHardState(kvp.Value);
                if (appendResult.IsError(out var appendError))
                {
                    return Result.Error<(GraphRaftDurableStore Store, GraphRaftClusterState State)>(appendError);
                }
            }
        }

        // The tuple pairs the store with the state restored or bootstrapped above.
        return Result.Success(
            (
                new GraphRaftDurableStore(rootPath.TrimEnd('/', '\\'), logsBuilder.ToImmutable()),
                state));
    }

    /// <summary>
    /// Routes by the partition id carried inside the state; the log itself then also rejects a
    /// state whose local node id differs from its own.
    /// </summary>
    public Result PersistPartition(GraphPartitionRaftState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!_logs.TryGetValue(state.PartitionId.Value, out var log))
        {
            return Result.Error(GraphErrors.RaftLog($"No raft log opened for partition {state.PartitionId.Value}."));
        }

        return log.AppendHardState(state);
    }

    /// <summary>
    /// Forwards to the partition's log, which enforces contiguous command indexes starting at 1.
    /// </summary>
    public Result AppendCommand(GraphPartitionId partitionId, GraphRaftLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!_logs.TryGetValue(partitionId.Value, out var log))
        {
            return Result.Error(GraphErrors.RaftLog($"No raft log opened for partition {partitionId.Value}."));
        }

        return log.AppendCommand(entry);
    }

    /// <summary>
    /// Forwards to the partition's log; commands with Index &lt;= raftIndex are kept and the rest
    /// are dropped from memory and from the file.
    /// </summary>
    public Result TruncateCommandsAfter(GraphPartitionId partitionId, ulong raftIndex)
    {
        if (!_logs.TryGetValue(partitionId.Value, out var log))
        {
            return Result.Error(GraphErrors.RaftLog($"No raft log opened for partition {partitionId.Value}."));
        }

        return log.TruncateCommandsAfter(raftIndex);
    }

    /// <summary>
    /// Returns the log's snapshot copy, so later appends or truncations do not change the array
    /// returned.
    /// </summary>
    public Result<ImmutableArray<GraphRaftLogEntry>> TryCaptureCommands(GraphPartitionId partitionId)
    {
        if (!_logs.TryGetValue(partitionId.Value, out var log))
        {
            return Result.Error<ImmutableArray<GraphRaftLogEntry>>(
                GraphErrors.RaftLog($"No raft log opened for partition {partitionId.Value}."));
        }

        return Result.Success(log.CaptureCommands());
    }
}


/// <summary>
/// In-process <see cref="IGraphRaftRpcTransport"/>; routes by target node id without sockets.
/// </summary>
public sealed class GraphRaftInProcessTransport : IGraphRaftRpcTransport
{
    /// <summary>
    /// Handlers keyed by node id string, compared ordinally; the concurrent map lets registration
    /// and RPC calls run on different threads.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IGraphRaftRpcHandler> _handlers =
        new(StringComparer.Ordinal);

    public void Register(IGraphRaftRpcHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The indexer overwrites, so registering a second handler with the same node id replaces
        // the first.
        _handlers[handler.LocalNodeId.Value] = handler;
    }

    public bool Unregister(GraphNodeId nodeId)
    {
        // Returns false when no handler was registered for that node id.
        return _handlers.TryRemove(nodeId.Value, out _);
    }

    /// <inheritdoc />
    public Result<GraphRaftRequestVoteResponse> TryRequestVote(
        GraphNodeId target,
        GraphRaftRequestVoteRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // On success the handler runs synchronously on the caller's thread, and its result, error
        // or not, is returned unchanged; the four RPC methods below follow the same steps.
        var resolve = TryResolve(target);
        if (!resolve.IsSuccess(out var handler, out var error))
        {
            return Result.Error<GraphRaftRequestVoteResponse>(error);
        }

        return handler.TryHandleRequestVote(request);
    }

    /// <inheritdoc />
    public Result<GraphRaftAppendEntriesResponse> TryAppendEntries(
        GraphNodeId target,
        GraphRaftAppendEntriesRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var resolve = TryResolve(target);
        if (!resolve.IsSuccess(out var handler, out var error))
        {
            return Result.Error<GraphRaftAppendEntriesResponse>(error);
        }

        return handler.TryHandleAppendEntries(request);
    }

    /// <inheritdoc />
    public Result<GraphTxnPrepareResponse> TryTxnPrepare(
        GraphNodeId target,
        PelraNor.Storage.GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var resolve = TryResolve(target);
        if (!resolve.IsSuccess(out var handler, out var error))
        {
            return Result.Error<GraphTxnPrepareResponse>(error);
        }

        return handler.TryHandleTxnPrepare(request);
    }

    /// <inheritdoc />
    public Result<GraphTxnCommitResponse> TryTxnCommit(
        GraphNodeId target,
        PelraNor.Storage.GraphTxnCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var resolve = TryResolve(target);
        if (!resolve.IsSuccess(out var handler, out var error))
        {
            return Result.Error<GraphTxnCommitResponse>(error);
        }

        return handler.TryHandleTxnCommit(request);
    }

    /// <inheritdoc />
    public Result<GraphTxnAbortResponse> TryTxnAbort(
        GraphNodeId target,
        PelraNor.Storage.GraphTxnAbortRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var resolve = TryResolve(target);
        if (!resolve.IsSuccess(out var handler, out var error))
        {
            return Result.Error<GraphTxnAbortResponse>(error);
        }

        return handler.TryHandleTxnAbort(request);
    }

    /// <summary>
    /// A missing target yields a RaftRpc error naming the node id instead of throwing.
    /// </summary>
    private Result<IGraphRaftRpcHandler> TryResolve(GraphNodeId target)
    {
        if (!_handlers.TryGetValue(target.Value, out var handler))
        {
            return Result.Error<IGraphRaftRpcHandler>(
                GraphErrors.RaftRpc("No raft RPC handler for node '" + target.Value + "'."));
        }

        return Result.Success(handler);
    }
}

/// <summary>
/// Append-only per-partition raft log backed by a single file.
/// </summary>
public sealed class GraphRaftLog
{
    private readonly IFileAccessPort _files;
    private readonly string _path;
    private readonly GraphPartitionId _partitionId;
    private readonly GraphNodeId _localNodeId;
    /// <summary>
    /// Guards _commands, _nextFrameIndex and _latestHardState; the other fields are set once in the
    /// constructor.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Command entries in Raft index order, contiguous from 1, mirroring the Command frames in the
    /// file.
    /// </summary>
    private readonly List<GraphRaftLogEntry> _commands = [];
    /// <summary>
    /// Number for the next frame written; it counts hard-state and command frames alike, so it
    /// differs from the Raft index. A file with one hard-state frame and commands 1 and 2 has
    /// frames 1..3, so this is 4.
    /// </summary>
    private ulong _nextFrameIndex;
    /// <summary>
    /// Most recent hard state appended or read back; null while the file has no hard-state frame.
    /// </summary>
    private GraphPartitionRaftState? _latestHardState;

    private GraphRaftLog(
        IFileAccessPort files,
        string path,
        GraphPartitionId partitionId,
        GraphNodeId localNodeId,
        ulong nextFrameIndex,
        GraphPartitionRaftState? latestHardState,
        List<GraphRaftLogEntry> commands)
    {
        _files = files;
        _path = path;
        _partitionId = partitionId;
        _localNodeId = localNodeId;
        _nextFrameIndex = nextFrameIndex;
        _latestHardState = latestHardState;
        _commands.AddRange(commands);
    }

    public GraphPartitionId PartitionId => _partitionId;

    /// <summary>
    /// Frame counter, not the last Raft command index; see ResolveLastLog for that.
    /// </summary>
    public ulong NextIndex
    {
        get
        {
            lock (_gate)
            {
                return _nextFrameIndex;
            }
        }
    }

    public GraphPartitionRaftState? LatestHardState
    {
        get
        {
            lock (_gate)
            {
                return _latestHardState;
            }
        }
    }

    /// <summary>
    /// Opens an existing log or creates an empty file. Rejects invalid headers and index gaps.
    /// </summary>
    public static Result<GraphRaftLog> TryOpen(
        IFileAccessPort files,
        string path,
        GraphPartitionId partitionId,
        GraphNodeId localNodeId)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Error<GraphRaftLog>(GraphErrors.Path("Raft log path is required."));
        }

        try
        {
            // A missing or zero-length file gets just the header, and the log starts empty with
            // frame number 1.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
            {
                var header = new byte[GraphRaftLogFormatConstants.FileHeaderByteLength];
                GraphRaftLogFrameMarshaller.WriteFileHeader(header);
                files.WriteAllBytesAtomic(path, header);
                return Result.Success(
                    new GraphRaftLog(files, path, partitionId, localNodeId, 1UL, null, []));
            }

            var bytes = files.ReadAllBytes(path);
            var headerValidate = GraphRaftLogFrameMarshaller.TryValidateFileHeader(bytes);
            if (headerValidate.IsError(out var headerError))
            {
                return Result.Error<GraphRaftLog>(headerError);
            }

            // Frames start right after the fixed-size file header and are read back to back until
            // the bytes run out.
            var offset = GraphRaftLogFormatConstants.FileHeaderByteLength;
            ulong expectedIndex = 1;
            GraphPartitionRaftState? latestHardState = null;
            var commands = new List<GraphRaftLogEntry>();
            while (offset < bytes.Length)
            {
                // consumed is the full byte length of the frame read, used to advance offset to
                // the next frame.
                var readResult = GraphRaftLogFrameMarshaller.TryReadFrame(
                    bytes.AsSpan(offset),
                    out var consumed);
                if (!readResult.IsSuccess(out var frame, out var frameError))
                {
                    return Result.Error<GraphRaftLog>(frameError);
                }

                // Frames must be numbered 1, 2, 3... in file order whatever their kind; any gap or
                // repeat fails the open.
                if (frame.Index != expectedIndex)
                {
                    return Result.Error<GraphRaftLog>(
                        GraphErrors.RaftLog($"Raft log index gap: expected {expectedIndex}, got {frame.Index}."));
                }

                // Each hard-state frame replaces the previous one, so the last one in the file
                // wins.
                if (frame.Kind == GraphRaftLogEntryKind.HardState)
                {
                    var decodeResult = GraphRaftLogFrameMarshaller.TryDecodeHardStatePayload(
                        partitionId,
                        localNodeId,
                        frame.Payload);
                    if (!decodeResult.IsSuccess(out var hardState, out var hardError))
                    {
                        return Result.Error<GraphRaftLog>(hardError);
                    }

                    latestHardState = hardState;
                }
                else if (frame.Kind == GraphRaftLogEntryKind.Command)
                {
                    var decodeResult = GraphRaftLogFrameMarshaller.TryDecodeCommandPayload(frame.Payload);
                    if (!decodeResult.IsSuccess(out var entry, out var entryError))
                    {
                        return Result.Error<GraphRaftLog>(entryError);
                    }

                    commands.Add(entry);
                }

                // Frames of a kind other than HardState or Command are index-checked and otherwise
                // skipped.
                expectedIndex++;
                offset += consumed;
            }

            // After the loop expectedIndex is one past the last frame, e.g. three frames leave it
            // at 4, which becomes the next frame number.
            return Result.Success(
                new GraphRaftLog(files, path, partitionId, localNodeId, expectedIndex, latestHardState, commands));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become error results; other exceptions still propagate.
            return Result.Error<GraphRaftLog>(GraphErrors.RaftLog(exception.Message));
        }
    }

    /// <summary>
    /// Returns a point-in-time copy of the persisted command entries.
    /// </summary>
    public ImmutableArray<GraphRaftLogEntry> CaptureCommands()
    {
        lock (_gate)
        {
            // ToArray makes the copy, and AsImmutableArray wraps that new array without copying it
            // again; since nothing else holds the array, the snapshot cannot change.
            return ImmutableCollectionsMarshal.AsImmutableArray(_commands.ToArray());
        }
    }

    /// <summary>
    /// Resolves the index and term of the last persisted command, or zeros when there is none.
    /// </summary>
    public (ulong LastLogIndex, ulong LastLogTerm) ResolveLastLog()
    {
        lock (_gate)
        {
            if (_commands.Count == 0)
            {
                // (0, 0) stands for an empty command list; hard-state frames are not counted.
                return (0, 0);
            }

            var last = _commands[^1];
            return (last.Index, last.Term);
        }
    }

    public Result AppendHardState(GraphPartitionRaftState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // These checks read only fields set in the constructor, so they run before taking the
        // lock.
        if (state.PartitionId != _partitionId)
        {
            return Result.Error(GraphErrors.RaftLog("Hard-state partition id does not match raft log."));
        }

        if (state.LocalNodeId != _localNodeId)
        {
            return Result.Error(GraphErrors.RaftLog("Hard-state local node id does not match raft log."));
        }

        lock (_gate)
        {
            try
            {
                var payload = GraphRaftLogFrameMarshaller.EncodeHardStatePayload(state);
                var appendResult = AppendFrameUnlocked(GraphRaftLogEntryKind.HardState, payload);
                if (appendResult.IsError(out var appendError))
                {
                    return Result.Error(appendError);
                }

                // Memory changes only after the frame was appended, so a failed write leaves the
                // previous hard state in place.
                _latestHardState = state;
                return Result.Success();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Result.Error(GraphErrors.RaftLog(exception.Message));
            }
        }
    }

    public Result AppendCommand(GraphRaftLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(entry.Command);
        lock (_gate)
        {
            // Command indexes must be contiguous: with tail index 5 only index 6 is accepted, and
            // a gap or repeat is rejected before anything is written.
            if (_commands.Count != 0)
            {
                var tail = _commands[^1];
                var expectedIndex = tail.Index + 1;
                if (entry.Index != expectedIndex)
                {
                    return Result.Error(GraphErrors.RaftLog(
                        $"Raft command index gap: expected {expectedIndex}, got {entry.Index}."));
                }
            }
            else if (entry.Index != 1)
            {
                // An empty log accepts only index 1 as its first command.
                return Result.Error(GraphErrors.RaftLog("First Raft command index must be 1."));
            }

            try
            {
                var payload = GraphRaftLogFrameMarshaller.EncodeCommandPayload(entry);
                var appendResult = AppendFrameUnlocked(GraphRaftLogEntryKind.Command, payload);
                if (appendResult.IsError(out var appendError))
                {
                    return Result.Error(appendError);
                }

                // Added to memory only after the frame reached the file, keeping _commands matched
                // to the Command frames.
                _commands.Add(entry);
                return Result.Success();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Result.Error(GraphErrors.RaftLog(exception.Message));
            }
        }
    }

    public Result TruncateCommandsAfter(ulong raftIndex)
    {
        lock (_gate)
        {
            // Counts the leading entries with Index <= raftIndex; with commands 1..5 and raftIndex
            // 3, keep ends at 3 and entries 4 and 5 are dropped, and raftIndex 0 drops them all.
            var keep = 0;
            while (keep < _commands.Count && _commands[keep].Index <= raftIndex)
            {
                keep++;
            }

            // Nothing lies past raftIndex, so the file is left untouched.
            if (keep == _commands.Count)
            {
                return Result.Success();
            }

            // An append-only file cannot drop its tail in place, so the whole log is rewritten
            // from memory. A failed rewrite puts the tail back, so memory matches the file.
            var tail = _commands.GetRange(keep, _commands.Count - keep);
            _commands.RemoveRange(keep, _commands.Count - keep);
            var rewrite = RewriteUnlocked();
            if (rewrite.IsError(out _))
            {
                _commands.AddRange(tail);
            }

            return rewrite;
        }
    }

    private Result AppendFrameUnlocked(GraphRaftLogEntryKind kind, ReadOnlySpan<byte> payload)
    {
        // Frame size is the fixed frame header plus the payload.
        var frame = new byte[GraphRaftLogFormatConstants.FrameHeaderByteLength + payload.Length];
        var frameIndex = _nextFrameIndex;
        GraphRaftLogFrameMarshaller.WriteFrame(frame, frameIndex, kind, payload);
        _files.AppendAllBytes(_path, frame);
        // The counter advances only after AppendAllBytes returns, so if it throws the next attempt
        // reuses the same frame number.
        _nextFrameIndex = frameIndex + 1;
        return Result.Success();
    }

    private Result RewriteUnlocked()
    {
        try
        {
            using var stream = new MemoryStream();
            var header = new byte[GraphRaftLogFormatConstants.FileHeaderByteLength];
            GraphRaftLogFrameMarshaller.WriteFileHeader(header);
            stream.Write(header);
            // The rewrite renumbers frames from 1; all earlier hard-state frames collapse into one
            // frame holding the latest hard state, followed by the remaining commands.
            ulong index = 1;
            if (_latestHardState is not null)
            {
                var payload = GraphRaftLogFrameMarshaller.EncodeHardStatePayload(_latestHardState);
                var frame = new byte[GraphRaftLogFormatConstants.FrameHeaderByteLength + payload.Length];
                GraphRaftLogFrameMarshaller.WriteFrame(frame, index, GraphRaftLogEntryKind.HardState, payload);
                stream.Write(frame);
                index++;
            }

            foreach (var entry in _commands)
            {
                var payload = GraphRaftLogFrameMarshaller.EncodeCommandPayload(entry);
                var frame = new byte[GraphRaftLogFormatConstants.FrameHeaderByteLength + payload.Length];
                GraphRaftLogFrameMarshaller.WriteFrame(frame, index, GraphRaftLogEntryKind.Command, payload);
                stream.Write(frame);
                index++;
            }

            // The whole file is replaced, and _nextFrameIndex is updated only after that write
            // succeeds, so a failure keeps the old counter.
            _files.WriteAllBytesAtomic(_path, stream.ToArray());
            _nextFrameIndex = index;
            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error(GraphErrors.RaftLog(exception.Message));
        }
    }
}
