/*
 * Runs a TCP server for Raft RPC on one background thread. The thread accepts a connection, reads
 * one framed request, passes it to GraphRaftRpcDispatcher with the hosted handler, writes one
 * framed response carrying the request's sequence number, and then closes the connection.
 * Connections are served one at a time on that thread, so a slow peer can delay later accepts by
 * up to the IO timeout per read or write. TryStart binds, starts the thread and waits for
 * _accepting. Dispose cancels, stops the listener to unblock the pending accept, and joins the
 * thread.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Accepts framed Raft RPC requests over TCP: one request and one response per connection.
/// Dispatches to the hosted node's <see cref="IGraphRaftRpcHandler"/>.
/// </summary>
public sealed class GraphRaftTcpListener : IDisposable
{
    private readonly TcpListener _listener;
    private readonly IGraphRaftRpcHandler _handler;
    private readonly TimeSpan _ioTimeout;
    /// <summary>
    /// Dispose cancels this token. The accept loop checks it to tell shutdown errors apart from
    /// transient ones.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly Thread _acceptThread;
    /// <summary>
    /// Set once the accept loop begins; TryStart and WaitUntilAccepting block on it.
    /// </summary>
    private readonly ManualResetEventSlim _accepting = new(false);
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically in Dispose, so teardown runs only once.
    /// </summary>
    private int _disposed;

    private GraphRaftTcpListener(TcpListener listener, IGraphRaftRpcHandler handler, TimeSpan ioTimeout)
    {
        _listener = listener;
        _handler = handler;
        _ioTimeout = ioTimeout;
        // Marked as a background thread so it does not keep the process alive. The name carries
        // the local node id.
        _acceptThread = new Thread(AcceptLoop)
        {
            IsBackground = true,
            Name = $"pelranor-raft-tcp-{handler.LocalNodeId.Value}",
        };
    }

    public IPEndPoint LocalEndpoint => (IPEndPoint)_listener.LocalEndpoint;

    /// <summary>Blocks until the accept loop runs (or timeout/cancel).</summary>
    public bool WaitUntilAccepting(TimeSpan timeout, CancellationToken cancellationToken = default)
        => _accepting.Wait(timeout, cancellationToken);

    public static Result<GraphRaftTcpListener> TryStart(IPEndPoint bind, IGraphRaftRpcHandler handler, TimeSpan? ioTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(bind);
        ArgumentNullException.ThrowIfNull(handler);
        // Defaults to 5 seconds. The 2-minute ceiling also keeps the millisecond value well within
        // the int socket timeouts set in HandleClient.
        var timeout = ioTimeout ?? TimeSpan.FromSeconds(5);
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
        {
            return Result.Error<GraphRaftTcpListener>(GraphErrors.RaftRpc(
                "Raft TCP IO timeout must be in (0, 2 minutes]."));
        }

        var listener = new TcpListener(bind);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            // A bind or listen failure, such as a port already in use, becomes an error Result.
            return Result.Error<GraphRaftTcpListener>(GraphErrors.RaftRpc($"Raft TCP listen failed: {ex.Message}"));
        }

        var server = new GraphRaftTcpListener(listener, handler, timeout);
        server._acceptThread.Start();

        // Start returns only after the accept loop has begun running, so that a connection
        // queued in the backlog is not silently dropped by a server stopped before any
        // accept took place. _accepting is set by the accept loop as its first statement.
        try
        {
            if (!server._accepting.Wait(TimeSpan.FromSeconds(2), server._cts.Token))
            {
                server.Dispose();
                return Result.Error<GraphRaftTcpListener>(GraphErrors.RaftRpc("Raft TCP accept loop failed to start."));
            }
        }
        catch (OperationCanceledException)
        {
            server.Dispose();
            return Result.Error<GraphRaftTcpListener>(GraphErrors.RaftRpc("Raft TCP accept loop cancelled during start."));
        }

        return Result.Success<GraphRaftTcpListener>(server);
    }

    public void Dispose()
    {
        // Only the first caller proceeds; any later or concurrent call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _cts.Cancel();

        // Release anyone still waiting for the accept loop to start.
        _accepting.Set();

        try
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw. The loop treats that
            // as shutdown only because Cancel already ran, which is why Cancel comes first.
            _listener.Stop();
        }
        catch (SocketException)
        {
        }

        // The join is bounded to 2 seconds, so a thread still inside HandleClient can outlive
        // Dispose until its IO completes or times out.
        _acceptThread.Join(TimeSpan.FromSeconds(2));
        _accepting.Dispose();
        _cts.Dispose();
    }

    private void AcceptLoop()
    {
        _accepting.Set();

        // Each pass serves one connection to completion before accepting the next.
        while (!_cts.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = _listener.AcceptTcpClient();
            }
            catch (SocketException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (InvalidOperationException) when (_cts.IsCancellationRequested)
            {
                // Stopping the listener during shutdown can surface as InvalidOperationException;
                // that is expected and ends the loop.
                break;
            }
            catch (SocketException)
            {
                // Outside shutdown, a socket error on accept is treated as transient and the loop
                // tries again.
                if (_cts.IsCancellationRequested)
                {
                    break;
                }

                continue;
            }
            catch (ObjectDisposedException)
            {
                // A disposed listener ends the loop even without cancellation, since no later
                // accept can succeed.
                break;
            }

            if (client is null)
            {
                continue;
            }

            try
            {
                HandleClient(client);
            }
            finally
            {
                // Disposing the client closes the connection whether or not a response was
                // written.
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// The timeouts apply to each blocking read and write on this connection. On expiry the stream
    /// IO returns an error Result instead of hanging.
    /// </summary>
    private void HandleClient(TcpClient client)
    {
        // Disabling Nagle's algorithm sends the small response frame without delay.
        client.NoDelay = true;
        client.ReceiveTimeout = (int)_ioTimeout.TotalMilliseconds;
        client.SendTimeout = (int)_ioTimeout.TotalMilliseconds;
        var stream = client.GetStream();

        var requestRead = GraphRaftTcpStreamIo.TryReadFrame(stream);
        // If the frame cannot be read or dispatch fails, the method returns without a reply, and
        // the peer sees the connection close.
        if (!requestRead.IsSuccess(out var frame, out _))
        {
            return;
        }

        var handled = GraphRaftRpcDispatcher.TryHandleRequest(_handler, frame.Kind, frame.Payload);
        if (!handled.IsSuccess(out var response, out _))
        {
            return;
        }

        // The response reuses the request's sequence number so the caller can pair the two.
        GraphRaftTcpStreamIo.WriteFrame(stream, frame.Sequence, response.Kind, response.Payload);
    }
}

/// <summary>Shared blocking framed stream IO for Raft TCP client and server.</summary>
internal static class GraphRaftTcpStreamIo
{
    /// <summary>
    /// Allocates room for the header plus payload, lets GraphRaftRpcFrameMarshaller fill it, and
    /// sends only the byte count it reports. IO and disposal failures, including socket timeouts
    /// surfaced as IOException, become error Results.
    /// </summary>
    internal static Result WriteFrame(NetworkStream stream, ulong sequence, GraphRaftRpcMessageKind kind, ReadOnlySpan<byte> payload)
    {
        var buffer = new byte[GraphRaftRpcFormatConstants.FrameHeaderByteLength + payload.Length];
        var written = GraphRaftRpcFrameMarshaller.WriteFrame(buffer, sequence, kind, payload);
        try
        {
            stream.Write(buffer.AsSpan(0, written));
            stream.Flush();
            return Result.Success();
        }
        catch (IOException ex)
        {
            return Result.Error(GraphErrors.RaftRpc($"Raft TCP write failed: {ex.Message}"));
        }
        catch (ObjectDisposedException ex)
        {
            return Result.Error(GraphErrors.RaftRpc($"Raft TCP write failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Reads in two steps: the fixed-size header, then exactly the payload length it declares. The
    /// assembled buffer is then parsed whole by GraphRaftRpcFrameMarshaller.TryReadFrame, whose
    /// result is returned unchanged.
    /// </summary>
    internal static Result<(ulong Sequence, GraphRaftRpcMessageKind Kind, byte[] Payload)> TryReadFrame(NetworkStream stream)
    {
        var header = new byte[GraphRaftRpcFormatConstants.FrameHeaderByteLength];
        var readHeader = TryReadExact(stream, header);
        if (readHeader.IsError(out var headerError))
        {
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(headerError);
        }

        // The UInt32 at header byte 20 is the declared payload length. It is checked against
        // MaxPayloadByteLength before it sizes any allocation.
        var declared = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
        if (declared > GraphRaftRpcFormatConstants.MaxPayloadByteLength)
        {
            return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(GraphErrors.RaftRpc("Raft RPC payload too large."));
        }

        var frameBuffer = new byte[GraphRaftRpcFormatConstants.FrameHeaderByteLength + declared];
        Array.Copy(header, frameBuffer, header.Length);
        // A zero-length payload needs no second read.
        if (declared > 0)
        {
            var readBody = TryReadExact(stream, frameBuffer.AsSpan(GraphRaftRpcFormatConstants.FrameHeaderByteLength, (int)declared));
            if (readBody.IsError(out var bodyError))
            {
                return Result.Error<(ulong, GraphRaftRpcMessageKind, byte[])>(bodyError);
            }
        }

        return GraphRaftRpcFrameMarshaller.TryReadFrame(frameBuffer, out _);
    }

    /// <summary>
    /// Loops because a single Read may return fewer bytes than requested. A return of 0 means the
    /// peer closed the connection before the buffer filled.
    /// </summary>
    private static Result TryReadExact(NetworkStream stream, Span<byte> buffer)
    {
        var offset = 0;
        try
        {
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer[offset..]);
                if (read == 0)
                {
                    return Result.Error(GraphErrors.RaftRpc("Raft TCP connection closed while reading frame."));
                }

                offset += read;
            }

            return Result.Success();
        }
        catch (IOException ex)
        {
            return Result.Error(GraphErrors.RaftRpc($"Raft TCP read failed: {ex.Message}"));
        }
        catch (ObjectDisposedException ex)
        {
            return Result.Error(GraphErrors.RaftRpc($"Raft TCP read failed: {ex.Message}"));
        }
    }
}
