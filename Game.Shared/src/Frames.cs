using System.Buffers.Binary;
using System.Text;

namespace Game.Shared;

/// <summary>
/// The TCP wire, the same for the game's client and its central service. A connection opens with
/// Magic and a hello frame ("kind major version"); after that every frame is its kind (one byte),
/// the length of its body (four bytes, big-endian) and the body.
/// </summary>
public static class Frames
{
    /// <summary>What a framed connection starts with. 0xF5 starts no HTTP request, TLS record or
    /// PROXY header, so one port serves both.</summary>
    public static readonly byte[] Magic = { 0xF5, (byte)'G', (byte)'A', (byte)'M' };

    /// <summary>The frame protocol's version; a hello with another is turned away.</summary>
    public const int Major = 1;

    /// <summary>The kind of the hello frame.</summary>
    public const byte HelloFrame = 0;

    /// <summary>An HTTP request over the frames: method, path (with its query), bearer token and JSON body.</summary>
    public sealed class Ask
    {
        public string M { get; set; } = "GET";
        public string P { get; set; } = "";
        public string? T { get; set; }
        public string? B { get; set; }
    }

    /// <summary>The head of the answer to an Ask: its HTTP status, and the headers sent along (a plugin's X-Plugin-*).</summary>
    public sealed class Answer
    {
        public int S { get; set; }
        public Dictionary<string, string>? H { get; set; }
    }

    public static ValueTask Write(Stream to, byte kind, ReadOnlySpan<byte> data, CancellationToken ct)
    {
        var frame = new byte[5 + data.Length];
        frame[0] = kind;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), (uint)data.Length);
        data.CopyTo(frame.AsSpan(5));
        return new ValueTask(to.WriteAsync(frame, 0, frame.Length, ct));
    }

    /// <summary>The next frame; null when the other side closed between frames. A frame longer
    /// than max is InvalidDataException, one cut short EndOfStreamException.</summary>
    public static async Task<(byte Kind, byte[] Data)?> Read(Stream from, int max, CancellationToken ct)
    {
        var head = new byte[5];
        if (!await Fill(from, head, ct)) return null;
        var len = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(1));
        if (len > max) throw new InvalidDataException($"A frame of {len} bytes is more than the {max} allowed.");
        var data = new byte[len];
        if (len > 0 && !await Fill(from, data, ct)) throw new EndOfStreamException();
        return (head[0], data);
    }

    /// <summary>What the client is and speaks; null when it is not a hello in this protocol's major version.</summary>
    public static async Task<(string Kind, int Major, string Version)?> ReadHello(Stream from, CancellationToken ct)
    {
        var magic = new byte[Magic.Length];
        if (!await Fill(from, magic, ct) || !magic.SequenceEqual(Magic)) return null;
        if (await Read(from, 256, ct) is not { Kind: HelloFrame } hello) return null;
        var parts = Encoding.UTF8.GetString(hello.Data).Split(' ');
        return parts.Length == 3 && int.TryParse(parts[1], out var major) && major == Major
            ? (parts[0], major, parts[2]) : null;
    }

    public static async Task WriteHello(Stream to, string kind, string version, CancellationToken ct)
    {
        await to.WriteAsync(Magic, 0, Magic.Length, ct);
        await Write(to, HelloFrame, Encoding.UTF8.GetBytes($"{kind} {Major} {version}"), ct);
    }

    /// <summary>Fills the buffer; false when the stream ended before its first byte.</summary>
    private static async Task<bool> Fill(Stream from, byte[] into, CancellationToken ct)
    {
        for (int got = 0, n; got < into.Length; got += n)
            if ((n = await from.ReadAsync(into, got, into.Length - got, ct)) == 0)
                return got == 0 ? false : throw new EndOfStreamException();
        return true;
    }
}
