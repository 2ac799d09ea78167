/*
 * Keeps a durable append-only log of cross-partition commit decisions and an in-memory map of
 * those not yet forgotten. TryOpen either writes a fresh header or replays every record through
 * TryReplay, which checks each one with the same TryNext transition rules that live appends use,
 * so the map rebuilt after a restart matches the one held before it. Each persist call takes the
 * lock, checks the transition, appends the record and only then updates the map, so a refused or
 * failed append leaves memory as it was. A decision enters at CommitDecisionLogged, can move to
 * RemotesCommittedAwaitingLocal, and is removed by Forgotten.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using LorrovexWire.Hashing;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// The coordinator's durable log of commit decisions, replayed after a restart. The file is a
/// 16-byte header, then records of kind (u16), txn id (u64), payload length (u32), CRC32 of the
/// payload (u32) and the payload, little-endian. Each call appends its record before memory changes.
/// </summary>
public sealed class GraphCoordinatorTxnStore
{
    /// <summary>
    /// The 8-byte magic sits at offset 0 and the format revision at offset 8; the last four header
    /// bytes stay zero.
    /// </summary>
    private const int FileHeaderByteLength = 16;
    /// <summary>
    /// 2 bytes kind + 8 bytes txn id + 4 bytes payload length + 4 bytes CRC = 18.
    /// </summary>
    private const int RecordHeaderByteLength = 18;
    private const uint FormatRevision = 1;

    private readonly IFileAccessPort _files;
    private readonly string _path;
    /// <summary>
    /// Serialises appends and guards _active, so a file record and its memory update happen as one
    /// step relative to other callers.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Sorted by txn id, which is what gives CaptureActiveDecisions its ascending order.
    /// </summary>
    private readonly SortedDictionary<ulong, GraphCoordinatorTxnDecision> _active = new();

    private GraphCoordinatorTxnStore(IFileAccessPort files, string path)
    {
        _files = files;
        _path = path;
    }

    private static ReadOnlySpan<byte> Magic => "MISHTXNC"u8;

    /// <summary>Creates an empty log, or replays an existing one; a damaged or truncated record fails.</summary>
    public static Result<GraphCoordinatorTxnStore> TryOpen(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.Path("Coordinator txn log path is required."));
        }

        var store = new GraphCoordinatorTxnStore(files, path);
        try
        {
            // A missing or zero-length file counts as a new log: the header is written atomically
            // and the store starts with no decisions.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
            {
                var header = new byte[FileHeaderByteLength];
                Magic.CopyTo(header);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), FormatRevision);
                files.WriteAllBytesAtomic(path, header);
                return Result.Success(store);
            }

            var bytes = files.ReadAllBytes(path);
            // Only the magic and the revision are checked; the last four header bytes are not
            // read.
            if (bytes.Length < FileHeaderByteLength
                || !bytes.AsSpan(0, 8).SequenceEqual(Magic)
                || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8)) != FormatRevision)
            {
                return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCoord("Invalid coordinator txn log header."));
            }

            // Records lie back to back, and the loop ends only when offset lands exactly on the
            // end of the file.
            for (var offset = FileHeaderByteLength; offset < bytes.Length;)
            {
                var record = bytes.AsSpan(offset);
                // The cast to long compares the unsigned declared length against the bytes left.
                // For example, a 20-byte tail declaring a 5-byte payload has only 2 payload bytes,
                // so the whole open fails as truncated instead of skipping the tail.
                if (record.Length < RecordHeaderByteLength
                    || record.Length - RecordHeaderByteLength < (long)BinaryPrimitives.ReadUInt32LittleEndian(record[10..]))
                {
                    return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCoord("Coordinator txn log record truncated."));
                }

                // The cast is in range, since the check above proved the length fits within the
                // remaining span.
                var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[10..]);
                var payload = record.Slice(RecordHeaderByteLength, length);
                // The CRC covers only the payload; kind, txn id and length are not protected by
                // it.
                if (LorrovexIeeeCrc32.Compute(payload) != BinaryPrimitives.ReadUInt32LittleEndian(record[14..]))
                {
                    return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCoord("Coordinator txn log record CRC mismatch."));
                }

                // An unknown kind value is not decoded and falls through to TryNext's last arm,
                // which fails the open.
                var replayed = store.TryReplay(
                    (GraphCoordinatorTxnEntryKind)BinaryPrimitives.ReadUInt16LittleEndian(record),
                    BinaryPrimitives.ReadUInt64LittleEndian(record[2..]),
                    payload);
                if (replayed.IsError(out var replayError))
                {
                    return Result.Error<GraphCoordinatorTxnStore>(replayError);
                }

                offset += RecordHeaderByteLength + length;
            }

            return Result.Success(store);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCoord(exception.Message));
        }
    }

    /// <summary>Logs the commit decision; a txn that already has an active decision is refused.</summary>
    public Result TryPersistCommitDecided(
        ulong coordinatorTxnId,
        IReadOnlyList<GraphNodeId> remoteLeaders,
        IReadOnlyList<(GraphWalPayloadKind Kind, byte[] Payload)> localFrames)
    {
        ArgumentNullException.ThrowIfNull(remoteLeaders);
        ArgumentNullException.ThrowIfNull(localFrames);
        // The payload is built before the lock is taken; the duplicate-id check happens later in
        // TryNext, so a refused call writes nothing.
        var frames = GraphRaftCommandCodec.TryEncodeFrames(localFrames);
        if (!frames.IsSuccess(out var framesBytes, out var framesError))
        {
            return Result.Error(framesError);
        }

        // Payload: leader count (u32), each leader as a u16 length plus UTF-8, then the frames.
        var leaderBytes = remoteLeaders.Select(leader => Encoding.UTF8.GetBytes(leader.Value)).ToList();
        // The size reserves 2 + length bytes per leader. For example, leaders "b" and "c" need 4 +
        // 3 + 3 = 10 bytes before the frames.
        var payload = new byte[4 + leaderBytes.Sum(bytes => 2 + bytes.Length) + framesBytes.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)leaderBytes.Count);
        var offset = 4;
        foreach (var bytes in leaderBytes)
        {
            // WriteNodeId returns the number of bytes it wrote, which moves offset to the next
            // leader.
            offset += GraphTxnCoordCodec.WriteNodeId(payload.AsSpan(offset), bytes);
        }

        framesBytes.CopyTo(payload.AsSpan(offset));
        // The collection expressions copy the lists into immutable arrays, but the frame byte
        // arrays themselves are shared, not copied.
        var decision = new GraphCoordinatorTxnDecision(
            coordinatorTxnId,
            GraphCoordinatorTxnEntryKind.CommitDecisionLogged,
            [.. remoteLeaders],
            [.. localFrames]);
        return TryAppend(GraphCoordinatorTxnEntryKind.CommitDecisionLogged, coordinatorTxnId, payload, decision);
    }

    /// <summary>Records that every remote leader committed the txn.</summary>
    public Result TryPersistRemotesDone(ulong coordinatorTxnId) =>
        TryAppend(GraphCoordinatorTxnEntryKind.RemotesCommittedAwaitingLocal, coordinatorTxnId, [], null);

    /// <summary>Drops the txn's finished decision.</summary>
    public Result TryForget(ulong coordinatorTxnId) =>
        TryAppend(GraphCoordinatorTxnEntryKind.Forgotten, coordinatorTxnId, [], null);

    /// <summary>The decisions not yet forgotten, by ascending txn id.</summary>
    public ImmutableArray<GraphCoordinatorTxnDecision> CaptureActiveDecisions()
    {
        lock (_gate)
        {
            // Taking the lock returns a snapshot that no concurrent append can change halfway
            // through.
            return [.. _active.Values];
        }
    }

    private Result TryAppend(
        GraphCoordinatorTxnEntryKind kind,
        ulong coordinatorTxnId,
        byte[] payload,
        GraphCoordinatorTxnDecision? decided)
    {
        lock (_gate)
        {
            // The transition is checked before writing, so a record that replay would reject never
            // reaches the file.
            var next = TryNext(kind, coordinatorTxnId, decided);
            if (!next.IsSuccess(out var state, out var error))
            {
                return Result.Error(error);
            }

            var record = new byte[RecordHeaderByteLength + payload.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(record, (ushort)kind);
            BinaryPrimitives.WriteUInt64LittleEndian(record.AsSpan(2), coordinatorTxnId);
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(10), (uint)payload.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(14), LorrovexIeeeCrc32.Compute(payload));
            payload.CopyTo(record.AsSpan(RecordHeaderByteLength));
            try
            {
                _files.AppendAllBytes(_path, record);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Result.Error(GraphErrors.TxnCoord(exception.Message));
            }

            // Memory changes only after the append returned; when it throws, _active keeps its
            // previous state.
            Apply(coordinatorTxnId, state);
            return Result.Success();
        }
    }

    private Result TryReplay(GraphCoordinatorTxnEntryKind kind, ulong coordinatorTxnId, ReadOnlySpan<byte> payload)
    {
        GraphCoordinatorTxnDecision? decided = null;
        // Only a commit decision carries a payload to decode; the payload of every other kind is
        // ignored.
        if (kind == GraphCoordinatorTxnEntryKind.CommitDecisionLogged
            && !TryDecodeDecision(coordinatorTxnId, payload).IsSuccess(out decided, out var decodeError))
        {
            return Result.Error(decodeError);
        }

        var next = TryNext(kind, coordinatorTxnId, decided);
        if (!next.IsSuccess(out var state, out var error))
        {
            return Result.Error(error);
        }

        Apply(coordinatorTxnId, state);
        return Result.Success();
    }

    /// <summary>
    /// The txn's active decision after a record of this kind (null once forgotten), or an error
    /// when the record does not follow from the active decisions.
    /// </summary>
    private Result<GraphCoordinatorTxnDecision?> TryNext(
        GraphCoordinatorTxnEntryKind kind,
        ulong coordinatorTxnId,
        GraphCoordinatorTxnDecision? decided)
    {
        // For example, txn 7 logged moves to phase RemotesCommittedAwaitingLocal on a remotes-done
        // record and is removed on Forgotten. Remotes-done or Forgotten for an inactive id is an
        // error, while a new decision for a forgotten id is accepted again.
        var isActive = _active.TryGetValue(coordinatorTxnId, out var active);
        return kind switch
        {
            GraphCoordinatorTxnEntryKind.CommitDecisionLogged when isActive =>
                Result.Error<GraphCoordinatorTxnDecision?>(GraphErrors.TxnCoord(
                    $"Coordinator txn {coordinatorTxnId} already has an active commit decision.")),
            GraphCoordinatorTxnEntryKind.CommitDecisionLogged => Result.Success(decided),
            GraphCoordinatorTxnEntryKind.RemotesCommittedAwaitingLocal when isActive =>
                Result.Success<GraphCoordinatorTxnDecision?>(active! with { Phase = kind }),
            GraphCoordinatorTxnEntryKind.Forgotten when isActive => Result.Success<GraphCoordinatorTxnDecision?>(null),
            _ => Result.Error<GraphCoordinatorTxnDecision?>(GraphErrors.TxnCoord(
                $"Coordinator txn {coordinatorTxnId} has no active commit decision.")),
        };
    }

    /// <summary>
    /// A null state removes the txn; any other value replaces its entry.
    /// </summary>
    private void Apply(ulong coordinatorTxnId, GraphCoordinatorTxnDecision? state)
    {
        if (state is null)
        {
            _active.Remove(coordinatorTxnId);
        }
        else
        {
            _active[coordinatorTxnId] = state;
        }
    }

    private static Result<GraphCoordinatorTxnDecision> TryDecodeDecision(ulong coordinatorTxnId, ReadOnlySpan<byte> payload)
    {
        // At least the 4-byte leader count is needed.
        if (payload.Length < 4)
        {
            return Result.Error<GraphCoordinatorTxnDecision>(GraphErrors.TxnCoord("Coordinator txn decision truncated."));
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        var offset = 4;
        var leaders = ImmutableArray.CreateBuilder<GraphNodeId>();
        for (uint i = 0; i < count; i++)
        {
            // TryReadNodeId advances offset past each leader; its error ends the decode.
            if (!GraphTxnCoordCodec.TryReadNodeId(payload, ref offset, out var leader, out var leaderError))
            {
                return Result.Error<GraphCoordinatorTxnDecision>(leaderError);
            }

            leaders.Add(leader);
        }

        // Everything after the leaders is the frame block, read with the same codec that encoded
        // it in TryPersistCommitDecided.
        var frames = GraphRaftCommandCodec.TryDecodeFrames(payload[offset..]);
        if (!frames.IsSuccess(out var localFrames, out var framesError))
        {
            return Result.Error<GraphCoordinatorTxnDecision>(framesError);
        }

        // A decoded decision always starts at CommitDecisionLogged; later records in the file move
        // its phase on.
        return Result.Success(new GraphCoordinatorTxnDecision(
            coordinatorTxnId,
            GraphCoordinatorTxnEntryKind.CommitDecisionLogged,
            leaders.ToImmutable(),
            localFrames));
    }
}
