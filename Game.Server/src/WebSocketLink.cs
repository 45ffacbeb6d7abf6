using System.Net.WebSockets;
using System.Text;

namespace Game.Server;

/// <summary>A player link over a WebSocket: one message per frame, as the browser client sends
/// them.</summary>
public sealed class WebSocketLink(WebSocket ws) : IPlayerLink
{
    public ValueTask Send(byte[] json, CancellationToken ct) => ws.SendAsync(json.AsMemory(), WebSocketMessageType.Binary, true, ct);

    public async ValueTask<int> Receive(byte[] buf, CancellationToken ct)
    {
        if (ws.State != WebSocketState.Open) return -1;
        int len = 0;
        ValueWebSocketReceiveResult r;
        do
        {
            // Each fragment lands after the last one, until the message ends or the buffer is
            // full.
            r = await ws.ReceiveAsync(buf.AsMemory(len), ct);
            len += r.Count;
        }
        while (!r.EndOfMessage && len < buf.Length);
        // A Close frame, or a message still going when the buffer is full, gives -1 rather than a
        // cut-off message.
        return r is { MessageType: WebSocketMessageType.Close } or { EndOfMessage: false } ? -1 : len;
    }

    public async Task Refuse(string why)
    {
        if (ws.State != WebSocketState.Open) return;
        // a close reason has a small limit; say as much as fits
        while (Encoding.UTF8.GetByteCount(why) > 120) why = why[..^1];

        using var soon = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // At most three seconds. Failures are ignored, since the link is being dropped anyway.
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, why, soon.Token); } catch (Exception) { }
    }

    public async ValueTask Finish(CancellationToken ct)
    {
        // A close the player sent is answered too.
        if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
    }

    public void Abort() { try { ws.Abort(); } catch (Exception) { } }
}
