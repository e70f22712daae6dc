using System.Net.WebSockets;

namespace PlatinaLabMultiplayer.Network;

/// <summary>
/// Presents binary WebSocket messages as one byte stream: a read returns what is left of the current
/// message before receiving the next, a Close frame reads as 0, and each write is one whole message.
/// One reader and one writer may run at the same time, as WebSocket allows.
/// </summary>
public sealed class WebSocketStream : Stream
{
    readonly WebSocket socket;
    readonly byte[] pending = new byte[16 * 1024];
    int offset, count;

    public WebSocketStream(WebSocket socket) => this.socket = socket;

    public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken token = default)
    {
        while (count == 0)
        {
            var result = await socket.ReceiveAsync(pending.AsMemory(), token);
            if (result.MessageType == WebSocketMessageType.Close) return 0;
            offset = 0; count = result.Count;
        }
        int n = Math.Min(count, destination.Length);
        pending.AsMemory(offset, n).CopyTo(destination);
        offset += n; count -= n;
        return n;
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken token = default)
        => socket.SendAsync(source, WebSocketMessageType.Binary, true, token);

    public override int Read(byte[] buffer, int index, int length) => ReadAsync(buffer.AsMemory(index, length)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int index, int length) => WriteAsync(buffer.AsMemory(index, length)).AsTask().GetAwaiter().GetResult();
    public override void Flush() { }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>Aborting never waits for the other side, so disposal cannot block.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) { socket.Abort(); socket.Dispose(); }
        base.Dispose(disposing);
    }
}
