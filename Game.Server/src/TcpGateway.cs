using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipelines;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Game.Shared;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.Logging;

namespace Game.Server;

/// <summary>The flat socket in front of the router, see Shared.Frames for the wire.
/// A connection that opens with the frame magic is served here; anything else is
/// passed on to the next handler.
///
/// A PROXY header (v1 or v2) replaces the connection's remote address, but ONLY
/// from a peer in the trusted ranges: otherwise any plain TCP client could declare
/// its own source address. The address is settled before anything reads it, hence
/// the OnConnection hook.</summary>
public sealed class TcpGateway
{
    private const byte AskFrame = 1;
    private const byte HeadersFrame = 2;
    private const byte DataFrame = 3;
    private const byte EndFrame = 4;
    private const byte LinkFrame = 5;
    private const byte RefusedFrame = 7;

    /// <summary>Opaque token identifying the connection inside the router.</summary>
    public readonly string Key = Convert.ToHexString(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    /// <summary>Header carrying that token on every proxied request.</summary>
    public const string KeyHeader = "X-Gateway-Key";
    /// <summary>Header carrying the player's address as the gateway saw it — because
    /// behind the relay the HTTP peer is always the local machine.</summary>
    public const string IpHeader = "X-Gateway-Ip";

    private readonly List<(IPAddress Net, int Bits)> _trusted = new();
    public IReadOnlyList<string> Trusted => _trusted.Select(t => $"{t.Net}/{t.Bits}").ToList();

    /// <summary>Adds the entries that parse as an address or a CIDR range; the rest
    /// come back as leftovers for a warning instead of a filter that secretly isn't one.</summary>
    public List<string> Trust(IEnumerable<string> entries)
    {
        var bad = new List<string>();
        foreach (var raw in entries)
        {
            var e = raw.Trim();
            if (e.Length == 0)
                continue;
            // More than one '/' makes the entry bad.
            var parts = e.Split('/');
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var net))
            {
                bad.Add(e);
                continue;
            }
            if (net.IsIPv4MappedToIPv6)
                net = net.MapToIPv4();
            // With no "/bits", an entry covers a single address: /32 for IPv4, /128 for IPv6.
            var full = net.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
            int bits = full;
            // A prefix outside 0–32 for IPv4 or 0–128 for IPv6, or one that is not a number, puts
            // the entry on the leftovers list.
            if (parts.Length == 2 && (!int.TryParse(parts[1], out bits) || bits < 0 || bits > full))
            {
                bad.Add(e);
                continue;
            }
            _trusted.Add((net, bits));
        }
        return bad;
    }

    /// <summary>Asked about the PEER — what actually dialled us. Compared bit by bit
    /// against each trusted prefix.</summary>
    private bool IsTrusted(EndPoint? from)
    {
        if (from is not IPEndPoint ip)
            return false;
        var a = ip.Address;
        if (a.IsIPv4MappedToIPv6)
            a = a.MapToIPv4();
        var b = a.GetAddressBytes();
        foreach (var (net, bits) in _trusted)
        {
            var n = net.GetAddressBytes();
            if (n.Length != b.Length)
                continue;
            bool ok = true;
            for (int i = 0; i < bits && ok; i++)
                ok = ((b[i / 8] ^ n[i / 8]) & (0x80 >> i % 8)) == 0;
            if (ok)
                return true;
        }
        return false;
    }

    private static readonly byte[] ProxyV2 = { 0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A };
    private static readonly byte[] ProxyV1 = Encoding.ASCII.GetBytes("PROXY ");

    /// <summary>Waits until at least `want` bytes are buffered, looked at and not
    /// taken. False when the connection ends or is cancelled first.</summary>
    private static async Task<(bool, ReadOnlySequence<byte>)> Peek(PipeReader input,
        int want, CancellationToken ct)
    {
        while (true)
        {
            var r = await input.ReadAsync(ct);
            // The buffer comes back without AdvanceTo, and the caller must advance before it reads
            // again. Every caller here consumes nothing, so the bytes stay for whoever reads next.
            if (r.Buffer.Length >= want)
                return (true, r.Buffer);
            if (r.IsCompleted || r.IsCanceled)
            {
                // Marking everything as examined but nothing as consumed makes the next ReadAsync
                // wait for new bytes instead of handing back the same buffer.
                input.AdvanceTo(r.Buffer.Start, r.Buffer.End);
                return (false, default);
            }
            input.AdvanceTo(r.Buffer.Start, r.Buffer.End);
        }
    }

    private static bool StartsWith(ReadOnlySequence<byte> buf, byte[] what)
    {
        if (buf.Length < what.Length)
            return false;
        Span<byte> head = stackalloc byte[what.Length];
        buf.Slice(0, what.Length).CopyTo(head);
        return head.SequenceEqual(what);
    }

    public async Task OnConnection(ConnectionContext ctx, ConnectionDelegate next)
    {
        var input = ctx.Transport.Input;
        bool frames;
        try
        {
            // A single 10s limit covers the first byte, the PROXY header and the byte after it.
            // When it runs out, the catch below aborts the connection.
            using var patience = CancellationTokenSource.CreateLinkedTokenSource(ctx.ConnectionClosed);
            patience.CancelAfter(TimeSpan.FromSeconds(10));
            var ct = patience.Token;
            var (live, hello) = await Peek(input, 1, ct);
            if (!live)
                return;
            var first = hello.First.Span[0];
            // Consuming nothing leaves the first byte in the pipe, so the next handler, or the
            // hello reader, still sees the whole stream.
            input.AdvanceTo(hello.Start);
            // — a PROXY header wins over the bytes behind it, and says what address
            // those bytes really come from — but ONLY over a connection the operator
            // vouched for. Without that, anyone could claim to be whoever they like.
            if (first == ProxyV2[0] || first == ProxyV1[0])
            {
                var bytes = first == ProxyV2[0] ? ProxyV2.Length : ProxyV1.Length;
                var (headLive, head) = await Peek(input, bytes, ct);
                if (!headLive)
                    return;
                // A first byte that is not followed by the full signature is not treated as PROXY.
                // It goes on to the ordinary frame check.
                bool proxied = StartsWith(head, first == ProxyV2[0] ? ProxyV2 : ProxyV1);
                input.AdvanceTo(head.Start);
                if (proxied)
                {
                    // Trust is decided from the real peer before a single header byte is parsed,
                    // so a header can never vouch for itself.
                    if (!IsTrusted(ctx.RemoteEndPoint))
                    {
                        Log?.LogWarning("{From} sent a PROXY header but is not in "
                            + "TrustedRouters: connection refused", (ctx.RemoteEndPoint as IPEndPoint)?.Address);
                        ctx.Abort();
                        return;
                    }
                    if (!await ReadProxyHeader(ctx, input, first == ProxyV2[0], ct))
                    {
                        ctx.Abort();
                        return;
                    }
                    // What follows the header is a hello like any other.
                    (live, hello) = await Peek(input, 1, ct);
                    if (!live)
                        return;
                    first = hello.First.Span[0];
                    input.AdvanceTo(hello.Start);
                }
            }
            frames = first == Frames.Magic[0];
        }
        catch (OperationCanceledException)
        {
            ctx.Abort();
            return;
        }
        catch (IOException) { ctx.Abort(); return; }
        catch (InvalidDataException) { ctx.Abort(); return; }

        if (!frames)
        {
            // Bytes that are not frames go on to the next handler untouched.
            await next(ctx);
            return;
        }
        try { await Serve(ctx); }
        catch (IOException) { }                 // the client left
        catch (OperationCanceledException) { }  // the connection closed or timed out
        catch (InvalidDataException) { }
        catch (JsonException) { } // a malformed frame from the client
        catch (Exception e)
        {
            Log?.LogWarning("A TCP connection ended badly: {Message}", e.Message);
        }
    }

    /// <summary>Reads the PROXY header off the wire, v2 in bytes or v1 in text.
    /// After it the RemoteEndPoint is the player.</summary>
    private static async Task<bool> ReadProxyHeader(ConnectionContext ctx, PipeReader input, bool v2, CancellationToken ct)
    {
        if (v2)
        {
            var (live, head) = await Peek(input, 16, ct);
            if (!live)
                return false;
            var h = new byte[16];
            head.Slice(0, 16).CopyTo(h);
            input.AdvanceTo(head.Start);
            // Bytes 14–15 give the length of the address block, big-endian. The high nibble of
            // byte 12 is the version, and the low nibble is the command.
            int len = BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(14));
            if (h[12] >> 4 != 2)
                return false;
            // Waits for the whole declared block, which can be up to 16 + 65535 bytes. That block
            // is consumed even when the address is not used.
            var (bodyLive, body) = await Peek(input, 16 + len, ct);
            if (!bodyLive)
                return false;
            var data = new byte[len];
            body.Slice(16, len).CopyTo(data);
            input.AdvanceTo(body.GetPosition(16 + len));
            // LOCAL keeps what the peer is; only PROXY moves the address.
            if ((h[12] & 0x0F) != 0x1)
                return true;
            int family = h[13] >> 4;
            // For IPv4, the source is at bytes 0–3, the destination at 4–7 and the source port at
            // 8–9. For IPv6, the source is at bytes 0–15 and the source port at 32–33. Any other
            // family, or a block too short, keeps the peer address and still succeeds.
            if (family == 1 && len >= 12)
                ctx.RemoteEndPoint = new IPEndPoint(new IPAddress(data.AsSpan(0, 4)),
                    BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(8)));
            else if (family == 2 && len >= 36)
                ctx.RemoteEndPoint = new IPEndPoint(new IPAddress(data.AsSpan(0, 16)),
                    BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(32)));
            return true;
        }
        // v1, text: wait for one more byte at a time until the line ends — a header
        // is ≤107 bytes, and anything longer is a stranger, not something to buffer.
        {
            int want = 8;
            while (true)
            {
                var (live, line) = await Peek(input, want, ct);
                if (!live)
                    return false;
                var nl = line.PositionOf((byte)'\n');
                if (nl == null)
                {
                    input.AdvanceTo(line.Start);
                    if (line.Length > 107)
                        return false;
                    // Asks for one byte more than is buffered, so the line end is found without
                    // reading past it.
                    want = (int)line.Length + 1;
                    continue;
                }
                var text = line.Slice(0, nl.Value);
                if (text.Length > 107) { input.AdvanceTo(line.Start); return false; }
                var parts = Encoding.ASCII.GetString(text).TrimEnd('\r').Split(' ');
                // Consumes the line together with its '\n'. The bytes after it are left for the
                // hello.
                input.AdvanceTo(line.GetPosition(1, nl.Value));
                if (parts.Length >= 5 && parts[1] is "TCP4" or "TCP6"
                    && IPAddress.TryParse(parts[2], out var src) && int.TryParse(parts[4], out var port)
                    && port >= 0 && port <= 0xFFFF)
                    ctx.RemoteEndPoint = new IPEndPoint(src, port);
                // A line with at least two fields, such as "PROXY UNKNOWN", is accepted but keeps
                // the peer address.
                return parts.Length >= 2;
            }
        }
    }

    /// <summary>
    /// Goes straight to the local interface with no system proxy. Redirects are not followed but
    /// passed to the client as their status.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }) { Timeout = Timeout.InfiniteTimeSpan }; // each ask sets its own deadline

    /// <summary>Resolved on the first ask and not at construction, because the local
    /// address may only be known after this listener takes its first connection.</summary>
    private volatile string? _self;
    public Func<string?>? Self;
    public Func<IPlayerLink, Task<string?>>? Play;
    public ILogger? Log;

    private async Task Serve(ConnectionContext ctx)
    {
        var input = ctx.Transport.Input.AsStream();
        var output = ctx.Transport.Output.AsStream();
        var closed = ctx.ConnectionClosed;

        // — the hello, under a patience: 10s is plenty for a player and not for a
        // squatter who never sends one.
        (string Kind, int Major, string Version) hello;
        {
            using var patience = CancellationTokenSource.CreateLinkedTokenSource(closed);
            patience.CancelAfter(TimeSpan.FromSeconds(10));
            var h = await Frames.ReadHello(input, patience.Token);
            if (h == null)
            {
                await Frames.Write(output, RefusedFrame,
                    Encoding.UTF8.GetBytes("This server speaks a different version of the game's protocol."), closed);
                return; // closing the transport is the goodbye the refused frame was promised
            }
            hello = h.Value;
        }
        // Once a trusted PROXY header has been read, this is the relayed address. It is "?" when
        // the endpoint is not an IP endpoint.
        var ip = ctx.RemoteEndPoint is IPEndPoint peer
            ? (peer.Address.IsIPv4MappedToIPv6 ? peer.Address.MapToIPv4() : peer.Address).ToString()
            : "?";

        while (true)
        {
            using var patience = CancellationTokenSource.CreateLinkedTokenSource(closed);
            // Each frame gets its own 30s limit, so a connection that stays silent that long is
            // closed.
            patience.CancelAfter(TimeSpan.FromSeconds(30));
            var frame = await Frames.Read(input, 65536, patience.Token);
            if (frame == null)
                return;
            switch (frame.Value.Kind)
            {
                case AskFrame:
                    // Asks are answered strictly one after another. The next frame is not read
                    // until this answer's End frame is written.
                    await Answer(JsonSerializer.Deserialize<Frames.Ask>(frame.Value.Data, Wire.Json)!, ip,
                        output, closed);
                    break;
                case LinkFrame:
                    // — the game version is checked here rather than at the hello, so an
                    // outdated client can still ask the web interface for an update.
                    string? refused;
                    if (hello.Version != "0.5.0") refused = "This version of the game is out of date. Start it from the launcher to update.";
                    else refused = Play == null ? "The server is still starting. Try again in a moment."
                        : await Play(new FrameLink(input, output, ctx));
                    if (refused != null)
                        try { await Frames.Write(output, RefusedFrame, Encoding.UTF8.GetBytes(refused), closed); }
                        catch { } // the one who left anyway
                    // Serve returns after any link frame, whether it was accepted or refused.
                    return;
                default:
                    // An unknown frame kind ends the connection without any reply.
                    return;
            }
        }
    }

    private async Task Answer(Frames.Ask ask, string ip, Stream output, CancellationToken ct)
    {
        async Task Fail(int status)
        {
            await Frames.Write(output, HeadersFrame, JsonSerializer.SerializeToUtf8Bytes(
                new Frames.Answer { S = status }, Wire.Json), ct);
            await Frames.Write(output, EndFrame, default, ct);
        }
        // — the path ALONE is checked and anything outside the two route families is
        // 400, before the router is asked.
        var p = ask?.P ?? "";
        // Only printable ASCII without spaces gets past this check. A null ask leaves p empty and
        // fails here.
        if (!(ask is { M: "GET" or "POST" or "PUT" }
            && p.Length <= 400
            && (p.StartsWith("/api/", StringComparison.Ordinal) || p.StartsWith("/dl/", StringComparison.Ordinal))
            && !p.Contains("..") && !p.Contains("//") && !p.Contains('\\')
            && !p.Any(c => c <= 0x20 || c > '~')))
        { await Fail(400); return; }

        // Only a non-null result is kept, so while Self returns null, each ask tries again.
        var target = _self ?? (_self = Self?.Invoke());
        if (target == null)
        {
            await Fail(503);
            return;
        }
        using var req = new HttpRequestMessage(new HttpMethod(ask.M), target + p);
        req.Headers.Add(KeyHeader, Key);
        req.Headers.Add(IpHeader, ip);
        // — the BEARER token travels on this ask when the connection has one. A token
        // that is not the shape of one is simply not sent.
        var bearer = ask.T;
        // Anything that is not exactly 64 ASCII letters or digits is sent with no Authorization
        // header.
        if (bearer is { Length: 64 } && bearer.All(char.IsAsciiLetterOrDigit))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (ask.B != null)
            req.Content = new StringContent(ask.B, Encoding.UTF8, "application/json");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 10 minutes cover the response headers and reading the whole body. When the limit
        // runs out, the connection ends through Serve's catch instead of getting a 502.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        HttpResponseMessage resp;
        // ResponseHeadersRead lets the body be streamed instead of buffered in full.
        try { resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token); }
        catch (HttpRequestException) { await Fail(502); return; }
        using (resp)
        {
            await Frames.Write(output, HeadersFrame, JsonSerializer.SerializeToUtf8Bytes(new Frames.Answer
            {
                S = (int)resp.StatusCode,
            }, Wire.Json), ct);
            // — relayed in ordered 32KB pieces so a large download is never held whole
            // on one side of this tunnel.
            await using var body = await resp.Content.ReadAsStreamAsync(timeout.Token);
            int n;
            var buf = new byte[32768];
            while ((n = await body.ReadAsync(buf, timeout.Token)) > 0)
                await Frames.Write(output, DataFrame, buf.AsSpan(0, n), ct);
            await Frames.Write(output, EndFrame, default, ct);
        }
    }
}
