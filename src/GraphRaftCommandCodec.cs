/*
 * Packs a list of WAL payload frames into one little-endian byte command and parses such a command
 * back into frames. The layout is a 4-byte frame count followed, for each frame, by a 2-byte kind,
 * a 4-byte payload length and the payload bytes. Encoding sizes the whole buffer in one pass
 * before writing. Decoding checks every header and payload against the bytes remaining and rejects
 * any trailing data.
 */
using System.Buffers.Binary;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

internal static class GraphRaftCommandCodec
{
    public static Result<byte[]> TryEncodeFrames(IReadOnlyList<(GraphWalPayloadKind Kind, byte[] Payload)> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // The size is summed as a long so that oversized input is rejected below and cannot wrap.
        // For example, two payloads of 10 and 0 bytes give 4 + (6 + 10) + (6 + 0) = 26 bytes.
        long total = 4L;
        for (int i = 0; i < frames.Count; i++)
        {
            byte[] payload = frames[i].Payload;
            ArgumentNullException.ThrowIfNull(payload);
            total += 2L + 4L + payload.Length;
        }

        if (total > int.MaxValue)
        {
            return Result.Error<byte[]>(GraphErrors.Raft("Raft command payload too large."));
        }

        byte[] buffer = new byte[total];
        int o = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(o), (uint)frames.Count);
        o += 4;
        for (int i = 0; i < frames.Count; i++)
        {
            (GraphWalPayloadKind kind, byte[] payload) = frames[i];
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(o), (ushort)kind);
            o += 2;
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(o), (uint)payload.Length);
            o += 4;
            payload.CopyTo(buffer.AsSpan(o));
            o += payload.Length;
        }

        return Result.Success(buffer);
    }

    public static Result<System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>> TryDecodeFrames(
        ReadOnlySpan<byte> command)
    {
        // An empty span decodes to zero frames, just as the 4-byte zero count that encoding an
        // empty list produces does.
        if (command.IsEmpty)
        {
            return Result.Success(System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>.Empty);
        }

        if (command.Length < 4)
        {
            return Result.Error<System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>>(
                GraphErrors.Raft("Raft command frame count truncated."));
        }

        int o = 0;
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(command);
        o += 4;
        // The initial capacity is capped by how many 6-byte headers could fit, so a large declared
        // count cannot force a large allocation. For example, a 16-byte command claiming 1000
        // frames gets capacity min(1000, 12 / 6) = 2.
        System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>.Builder builder =
            System.Collections.Immutable.ImmutableArray.CreateBuilder<(GraphWalPayloadKind Kind, byte[] Payload)>(
                (int)Math.Min(count, (uint)(command.Length - 4) / 6u));
        for (uint i = 0; i < count; i++)
        {
            if (command.Length - o < 6)
            {
                return Result.Error<System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>>(
                    GraphErrors.Raft("Raft command frame header truncated."));
            }

            ushort kindRaw = BinaryPrimitives.ReadUInt16LittleEndian(command[o..]);
            o += 2;
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(command[o..]);
            o += 4;
            // The comparison is done in long so that a declared length above int.MaxValue fails
            // this check rather than turning negative when cast.
            if (command.Length - o < (long)len)
            {
                return Result.Error<System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>>(
                    GraphErrors.Raft("Raft command frame payload truncated."));
            }

            byte[] payload = command.Slice(o, (int)len).ToArray();
            o += (int)len;
            builder.Add(((GraphWalPayloadKind)kindRaw, payload));
        }

        // Leftover bytes after the declared frames count as an error, so the frame count must
        // describe the command exactly.
        if (o != command.Length)
        {
            return Result.Error<System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>>(
                GraphErrors.Raft("Raft command has trailing bytes."));
        }

        return Result.Success(builder.ToImmutable());
    }
}
