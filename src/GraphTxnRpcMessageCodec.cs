/*
 * Converts txn prepare, commit and abort RPC messages to and from byte payloads. Request payloads
 * are delegated to GraphTxnPrepareCodec and GraphTxnCoordCodec. All three responses share one
 * layout built here: a flag byte of 0 or 1, a little-endian 16-bit byte length, then that many
 * UTF-8 bytes of error code. The decoders reject an empty payload, any other flag value, a length
 * that runs past the end, and bytes left over after the string.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using PelraNor.Storage;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

/// <summary>
/// Little-endian payload codec for txn prepare/commit/abort RPCs.
/// </summary>
internal static class GraphTxnRpcMessageCodec
{
    /// <summary>Encodes a txn prepare request payload.</summary>
    /// <returns><see cref="Error" /> wrapping <see cref="GraphTxnPrepareCodec" /> failures.</returns>
    public static Result<byte[]> TryEncodePrepareRequest(GraphTxnPrepareRequest request)
    {
        // Returns a Result, unlike the commit and abort encoders, so callers must check it before
        // sending.
        return GraphTxnPrepareCodec.TryEncode(request);
    }

    /// <summary>Decodes a txn prepare request payload.</summary>
    /// <returns><see cref="Error" /> wrapping <see cref="GraphTxnPrepareCodec" /> failures.</returns>
    public static Result<GraphTxnPrepareRequest> TryDecodePrepareRequest(
        ReadOnlySpan<byte> payload)
    {
        return GraphTxnPrepareCodec.TryDecode(payload);
    }

    /// <summary>Encodes a txn prepare response payload.</summary>
    public static byte[] EncodePrepareResponse(GraphTxnPrepareResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // A null error code is written as an empty string, so it decodes back as "" rather than
        // null.
        var errorBytes = Encoding.UTF8.GetBytes(response.ErrorCode ?? string.Empty);
        // The size is one flag byte, two length bytes, then the text. Prepared true with an empty
        // code gives the 3 bytes [1, 0, 0].
        var total = 1 + 2 + errorBytes.Length;
        var buffer = new byte[total];
        buffer[0] = response.Prepared ? (byte)1 : (byte)0;
        var offset = 1;
        WriteBytes(buffer, ref offset, errorBytes);
        return buffer;
    }

    /// <summary>Decodes a txn prepare response payload.</summary>
    public static Result<GraphTxnPrepareResponse> TryDecodePrepareResponse(
        ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 1)
        {
            return Result.Error<GraphTxnPrepareResponse>(Truncated("prepare response"));
        }

        var prepared = payload[0];
        // Any byte other than 0 or 1 is rejected instead of being read as true.
        if (prepared is not (0 or 1))
        {
            return Result.Error<GraphTxnPrepareResponse>(
                GraphErrors.RaftRpc("Txn prepare Prepared flag invalid."));
        }

        var offset = 1;
        if (!TryReadUtf8(payload, ref offset, out var errorCode, out var error))
        {
            return Result.Error<GraphTxnPrepareResponse>(error!);
        }

        // The string must end exactly at the end of the payload. For example, [1, 0, 0, 9] fails
        // here with a trailing-bytes error.
        if (offset != payload.Length)
        {
            return Result.Error<GraphTxnPrepareResponse>(Trailing("prepare response"));
        }

        return Result.Success<GraphTxnPrepareResponse>(new GraphTxnPrepareResponse(
            prepared == 1,
            errorCode));
    }

    /// <summary>Encodes a txn commit request payload.</summary>
    public static byte[] EncodeCommitRequest(GraphTxnCommitRequest request)
    {
        return GraphTxnCoordCodec.EncodeCommit(request);
    }

    /// <summary>Decodes a txn commit request payload.</summary>
    public static Result<GraphTxnCommitRequest> TryDecodeCommitRequest(ReadOnlySpan<byte> payload)
    {
        return GraphTxnCoordCodec.TryDecodeCommit(payload);
    }

    /// <summary>Encodes a txn commit response payload.</summary>
    public static byte[] EncodeCommitResponse(GraphTxnCommitResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return EncodeFlagCode(response.Committed, response.ErrorCode);
    }

    /// <summary>Decodes a txn commit response payload.</summary>
    public static Result<GraphTxnCommitResponse> TryDecodeCommitResponse(ReadOnlySpan<byte> payload)
    {
        var decoded = TryDecodeFlagCode(payload, "commit response");
        if (!decoded.IsSuccess(out var value, out var error))
        {
            return Result.Error<GraphTxnCommitResponse>(error!);
        }

        return Result.Success<GraphTxnCommitResponse>(
            new GraphTxnCommitResponse(value.Flag, value.ErrorCode));
    }

    /// <summary>Encodes a txn abort request payload.</summary>
    public static byte[] EncodeAbortRequest(GraphTxnAbortRequest request)
    {
        return GraphTxnCoordCodec.EncodeAbort(request);
    }

    /// <summary>Decodes a txn abort request payload.</summary>
    public static Result<GraphTxnAbortRequest> TryDecodeAbortRequest(ReadOnlySpan<byte> payload)
    {
        return GraphTxnCoordCodec.TryDecodeAbort(payload);
    }

    /// <summary>Encodes a txn abort response payload.</summary>
    public static byte[] EncodeAbortResponse(GraphTxnAbortResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return EncodeFlagCode(response.Aborted, response.ErrorCode);
    }

    /// <summary>Decodes a txn abort response payload.</summary>
    public static Result<GraphTxnAbortResponse> TryDecodeAbortResponse(ReadOnlySpan<byte> payload)
    {
        var decoded = TryDecodeFlagCode(payload, "abort response");
        if (!decoded.IsSuccess(out var value, out var error))
        {
            return Result.Error<GraphTxnAbortResponse>(error!);
        }

        return Result.Success<GraphTxnAbortResponse>(
            new GraphTxnAbortResponse(value.Flag, value.ErrorCode));
    }

    /// <summary>
    /// Uses the same layout as EncodePrepareResponse. A false flag with code "X1" gives [0, 2, 0]
    /// followed by the two UTF-8 bytes, 5 bytes in all.
    /// </summary>
    private static byte[] EncodeFlagCode(bool flag, string errorCode)
    {
        var errorBytes = Encoding.UTF8.GetBytes(errorCode ?? string.Empty);
        var total = 1 + 2 + errorBytes.Length;
        var buffer = new byte[total];
        buffer[0] = flag ? (byte)1 : (byte)0;
        var offset = 1;
        WriteBytes(buffer, ref offset, errorBytes);
        return buffer;
    }

    /// <summary>
    /// Shared by the commit and abort decoders. The what argument only names the message in error
    /// texts.
    /// </summary>
    private static Result<(bool Flag, string ErrorCode)> TryDecodeFlagCode(
        ReadOnlySpan<byte> payload,
        string what)
    {
        if (payload.Length < 1)
        {
            return Result.Error<(bool, string)>(Truncated(what));
        }

        var flag = payload[0];
        if (flag is not (0 or 1))
        {
            return Result.Error<(bool, string)>(
                GraphErrors.RaftRpc($"Txn {what} flag invalid."));
        }

        var offset = 1;
        if (!TryReadUtf8(payload, ref offset, out var errorCode, out var error))
        {
            return Result.Error<(bool, string)>(error!);
        }

        if (offset != payload.Length)
        {
            return Result.Error<(bool, string)>(Trailing(what));
        }

        return Result.Success<(bool, string)>((flag == 1, errorCode));
    }

    private static void WriteBytes(byte[] buffer, ref int offset, byte[] value)
    {
        // The prefix counts UTF-8 bytes, not characters, and is written little-endian ahead of the
        // bytes it describes.
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), (ushort)value.Length);
        offset += 2;
        value.CopyTo(buffer.AsSpan(offset));
        offset += value.Length;
    }

    private static bool TryReadUtf8(
        ReadOnlySpan<byte> payload,
        ref int offset,
        out string value,
        out IError? error)
    {
        value = string.Empty;
        error = null;

        // Two bytes must remain for the length prefix. After a successful read, offset sits on the
        // first byte after the string, ready for the caller's trailing check.
        if (payload.Length - offset < 2)
        {
            error = Truncated("utf8");
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
        offset += 2;
        // For example, a prefix of 5 with only 3 bytes left fails as a truncated utf8 payload.
        if (payload.Length - offset < length)
        {
            error = Truncated("utf8 payload");
            return false;
        }

        // Invalid UTF-8 does not fail here, because Encoding.UTF8 substitutes replacement
        // characters.
        value = Encoding.UTF8.GetString(payload.Slice(offset, length));
        offset += length;
        return true;
    }

    /// <summary>
    /// Truncation and trailing-byte errors are built directly with code MGR_RAFT_RPC, while
    /// bad-flag errors come from GraphErrors.RaftRpc.
    /// </summary>
    private static SimpleError Truncated(string what)
    {
        return new SimpleError(
            $"Txn RPC {what} payload truncated.",
            "MGR_RAFT_RPC",
            ErrorSeverity.Error);
    }

    private static SimpleError Trailing(string what)
    {
        return new SimpleError(
            $"Txn RPC {what} payload has trailing bytes.",
            "MGR_RAFT_RPC",
            ErrorSeverity.Error);
    }
}
