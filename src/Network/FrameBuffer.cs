using System.Buffers;
using System.Buffers.Binary;

namespace PlatinaLabMultiplayer.Network;

/// <summary>
/// One outgoing frame: 4 reserved header bytes, then the JSON the writer appends. Frame fills in the
/// big-endian payload length. Memory is pooled and returned on Dispose.
/// </summary>
public sealed class FrameBuffer : IBufferWriter<byte>, IDisposable
{
    byte[] buffer = ArrayPool<byte>.Shared.Rent(4096);
    int length = 4;

    public void Reset() => length = 4;

    public ReadOnlyMemory<byte> Frame
    {
        get
        {
            BinaryPrimitives.WriteInt32BigEndian(buffer, length - 4);
            return buffer.AsMemory(0, length);
        }
    }

    /// <summary>A frame larger than the peer limit is refused, which closes the sending peer.</summary>
    public void Advance(int count)
    {
        length += count;
        if (length - 4 > Peer.MaxFrame) throw new InvalidOperationException("frame too large");
    }

    public Memory<byte> GetMemory(int sizeHint = 0) { int at = Reserve(sizeHint); return buffer.AsMemory(at); }

    public Span<byte> GetSpan(int sizeHint = 0) { int at = Reserve(sizeHint); return buffer.AsSpan(at); }

    int Reserve(int sizeHint)
    {
        int needed = length + Math.Max(sizeHint, 1);
        if (needed > buffer.Length)
        {
            var next = ArrayPool<byte>.Shared.Rent(Math.Max(needed, buffer.Length * 2));
            buffer.AsSpan(0, length).CopyTo(next);
            ArrayPool<byte>.Shared.Return(buffer);
            buffer = next;
        }
        return length;
    }

    public void Dispose() => ArrayPool<byte>.Shared.Return(Interlocked.Exchange(ref buffer, Array.Empty<byte>()));
}
