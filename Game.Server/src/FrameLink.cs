using System.Buffers.Binary;
using Game.Shared;
using Microsoft.AspNetCore.Connections;

namespace Game.Server;

/// <summary>A player link over a pair of streams: each message is a 5-byte header - its kind, then
/// its length big-endian - followed by its body. Only binary messages are accepted, and none longer
/// than the buffer they are read into.</summary>
public sealed class FrameLink(Stream input, Stream output, ConnectionContext conn) : IPlayerLink
{
    private const byte BinaryFrame = 6;

    private readonly Stream _in = input, _out = output;
    private readonly ConnectionContext _conn = conn;
    private readonly byte[] _head = new byte[5];

    public ValueTask Send(byte[] json, CancellationToken ct) => Frames.Write(_out, BinaryFrame, json, ct);

    public async ValueTask<int> Receive(byte[] buf, CancellationToken ct)
    {
        // Fewer than 5 bytes before the stream ends means the peer is gone.
        if (await _in.ReadAtLeastAsync(_head, 5, false, ct) < 5) return -1;
        // Bytes 1 to 4 hold the length, so 00 00 01 00 gives 256.
        var len = BinaryPrimitives.ReadUInt32BigEndian(_head.AsSpan(1));
        // The length is checked against the buffer before any cast to int, so a length over
        // int.MaxValue is refused, never wrapped negative.
        if (_head[0] != BinaryFrame || len > buf.Length) return -1;

        await _in.ReadExactlyAsync(buf.AsMemory(0, (int)len), ct);
        return (int)len;
    }

    /// <summary>
    /// Only flushes; closing the streams is left to their owner.
    /// </summary>
    public ValueTask Finish(CancellationToken ct) => new(_out.FlushAsync(ct));
    public void Abort() { try { _conn.Abort(); } catch (Exception) { } }
}
