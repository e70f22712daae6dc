/*
 * Sends and receives Wire messages as JSON frames over one stream, each frame preceded by a 4-byte
 * big-endian length. Start launches independent read, write and keep-alive loops. Send puts
 * messages on a bounded queue that WriteLoop drains, and video messages are merged so only the
 * newest pending one is written. ReadLoop checks frame size, required fields and per-kind limits
 * before raising Received. Any failure ends in Close, which runs once, cancels the shared stop
 * token, completes the queue, disposes the transport and raises Closed.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;

namespace PlatinaLabMultiplayer.Network;

/// <summary>One authenticated peer. Both endpoints are bounded by queues and the frame size;
/// writes and reads have independent ordering, while a writer failure closes the whole peer so a
/// dead connection cannot keep accepting messages that cannot be delivered.</summary>
public sealed class Peer : IDisposable
{
    /// <summary>
    /// 192 KiB (196,608 bytes) is the ceiling for every kind; non-video kinds get tighter limits
    /// after they are parsed.
    /// </summary>
    public const int MaxFrame = 192 * 1024;
    private readonly System.IO.Stream stream;
    private readonly IDisposable owner;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Capacity is 64 and writes never wait: when the queue is full, Send closes the peer instead.
    /// </summary>
    private readonly Channel<Wire> outgoing = Channel.CreateBounded<Wire>(64);
    private double lastReceiveMs = Clock.Ms;
    /// <summary>
    /// 0 means open and 1 means closed; it is an int so Interlocked.Exchange can let only the first
    /// Close run.
    /// </summary>
    private int closed;
    private readonly object videoLock = new();
    /// <summary>
    /// True while a video placeholder sits in the queue; later video sends only replace
    /// newestVideo, so at most one placeholder is queued.
    /// </summary>
    private bool videoPending;
    private Wire? newestVideo;

    public double LastReceiveMs => Volatile.Read(ref lastReceiveMs);
    public bool IsClosed => Volatile.Read(ref closed) != 0;
    public Action<Wire>? Received;
    public Action<string>? Closed;

    public Peer(TcpClient tcp) { tcp.NoDelay = true; stream = tcp.GetStream(); owner = tcp; }
    public Peer(System.IO.Stream stream) { this.stream = stream; owner = stream; }

    /// <summary>
    /// The tasks are discarded; each loop handles its own failure by calling Close.
    /// </summary>
    public void Start() { _ = ReadLoop(); _ = WriteLoop(); _ = KeepAlive(); }
    private async Task KeepAlive()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(2000, stop.Token);
                // Sent every 2 s so the other side keeps refreshing LastReceiveMs; receivers drop
                // it before Received.
                Send(new Wire { Kind = "transportKeepAlive" });
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Returns false only when the connection was already closed; a saturated queue closes
    /// the peer instead of buffering an unbounded amount of application state.</summary>
    public bool Send(Wire message)
    {
        if (IsClosed) return false;
        if (message.Kind == "video")
        {
            lock (videoLock)
            {
                newestVideo = message;
                if (videoPending) return true;
                videoPending = true;
            }
            // The queued placeholder has no payload; WriteLoop swaps in whatever is newest when it
            // dequeues, so a burst of three frames writes only the last.
            message = new Wire { Kind = "video" };
        }
        if (outgoing.Writer.TryWrite(message)) return true;
        Close("send queue overflow");
        return false;
    }

    /// <summary>Reads exactly one slice, which cannot merge heterogeneous protocol messages.</summary>
    private async Task Exact(Memory<byte> bytes, CancellationTokenSource timeout)
    {
        // The 15 s limit covers the whole slice, not each read; the finally disarms it so the same
        // linked source can be reused by the next call.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            while (bytes.Length > 0)
            {
                int count = await stream.ReadAsync(bytes, timeout.Token);
                // A zero-byte read means the stream has ended.
                if (count == 0) throw new IOException("peer disconnected");
                bytes = bytes.Slice(count);
            }
        }
        finally { timeout.CancelAfter(Timeout.InfiniteTimeSpan); }
    }

    private async Task ReadLoop()
    {
        try
        {
            var header = new byte[4];
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            while (!stop.IsCancellationRequested)
            {
                await Exact(header, timeout);
                int length = BinaryPrimitives.ReadInt32BigEndian(header);
                // Two bytes is the size of the smallest JSON object, "{}".
                if (length < 2 || length > MaxFrame) throw new IOException("invalid frame size");
                // A rented array can be longer than requested, so every use below is sliced to
                // length.
                var bytes = ArrayPool<byte>.Shared.Rent(length);
                Wire message;
                try
                {
                    await Exact(bytes.AsMemory(0, length), timeout);
                    message = JsonSerializer.Deserialize<Wire>(bytes.AsSpan(0, length))
                        ?? throw new IOException("empty message");
                }
                finally { ArrayPool<byte>.Shared.Return(bytes); }
                // Any null field ends the connection rather than passing a partial message on.
                if (message.Kind == null || message.Name == null || message.Code == null ||
                    message.Build == null || message.Message == null || message.Pattern == null ||
                    message.Image == null || message.Accuracy == null) throw new IOException("null message field");
                // Example: a 10,000-byte "state" frame passes its 98,304-byte limit, but the same
                // size for any other non-video kind exceeds 8,192 and closes the peer.
                int controlLimit = message.Kind is "state" or "commit" or "watch_round"
                    ? 96 * 1024 : 8 * 1024;
                if (message.Kind != "video" && length > controlLimit)
                    throw new IOException("control frame too large");
                Volatile.Write(ref lastReceiveMs, Clock.Ms);
                if (message.Kind != "transportKeepAlive") Received?.Invoke(message);
            }
        }
        catch (Exception e) { Close(e.Message); }
    }

    /// <summary>Serializes directly into the outgoing frame and bounds writes independently; one
    /// stalled stream cannot retain the authenticated peer indefinitely.</summary>
    private async Task WriteLoop()
    {
        try
        {
            using var frame = new FrameBuffer();
            using var writer = new Utf8JsonWriter(frame);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            await foreach (Wire message in outgoing.Reader.ReadAllAsync(stop.Token))
            {
                Wire? next = message;
                if (message.Kind == "video")
                {
                    lock (videoLock)
                    {
                        next = newestVideo;
                        newestVideo = null;
                        videoPending = false;
                    }
                    // Skipped when no newest video message is stored for this placeholder.
                    if (next == null) continue;
                }
                // The buffer and writer are reset and reused for each message, so no state is
                // carried between frames.
                frame.Reset();
                writer.Reset(frame);
                JsonSerializer.Serialize(writer, next);
                writer.Flush();
                // Each write gets its own 5 s limit, which is disarmed afterwards so the next
                // message starts fresh.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                try { await stream.WriteAsync(frame.Frame, timeout.Token); }
                finally { timeout.CancelAfter(Timeout.InfiniteTimeSpan); }
            }
        }
        catch (Exception e) { Close(e.Message); }
    }

    private void Close(string reason)
    {
        // Loops, Send and Dispose can all reach this; only the first caller tears down and raises
        // Closed.
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        stop.Cancel();
        outgoing.Writer.TryComplete();
        owner.Dispose();
        Closed?.Invoke(reason);
    }

    public void Dispose() => Close("closed locally");
}
