using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Game.Shared;

/// <summary>
/// One request to the game's central service, over http(s):// or, for a tcp:// address, as an Ask
/// over the frame wire (see Frames). A service that cannot be reached gives HttpRequestException, one
/// that takes too long OperationCanceledException; any answer, whatever its status, is a Reply.
/// </summary>
public static class Link
{
    /// <summary>The service's JSON: camelCase out, any case in, nulls left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    // The frame kinds an Ask and its answer use (TcpGateway names them the same).
    private const byte AskFrame = 1, HeadersFrame = 2, DataFrame = 3, EndFrame = 4, RefusedFrame = 7;

    /// <param name="path">From the service's root, with its query.</param>
    /// <param name="key">The server key, sent as the bearer token; null sends none.</param>
    /// <param name="body">JSON to send along, for a POST.</param>
    public static async Task<Reply> Send(string api, HttpMethod method, string path, string? key = null,
        int timeoutSeconds = 30, CancellationToken abort = default, string? body = null)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(abort);
        limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        if (ServerAddress.IsTcp(api)) return await Framed(new Uri(api), method, path, key, body, limit.Token);

        using var req = new HttpRequestMessage(method, api.TrimEnd('/') + path);
        if (key != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, limit.Token);
        return new Reply((int)resp.StatusCode, await resp.Content.ReadAsByteArrayAsync(), resp.Content.Headers.ContentType?.MediaType);
    }

    private static async Task<Reply> Framed(Uri at, HttpMethod method, string path, string? key, string? body, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        // Closing the socket is what stops a connect or a read that is taking too long.
        using var stop = ct.Register(tcp.Close);
        try
        {
            await tcp.ConnectAsync(at.Host, at.Port < 0 ? ServerAddress.DefaultPort : at.Port);
            var s = tcp.GetStream();
            await Frames.WriteHello(s, "api", "0", ct);
            await Frames.Write(s, AskFrame, JsonSerializer.SerializeToUtf8Bytes(
                new Frames.Ask { M = method.Method, P = path, T = key, B = body }, Json), ct);
            Frames.Answer? head = null;
            var got = new MemoryStream();
            while (await Frames.Read(s, 1 << 20, ct) is { } f)
                switch (f.Kind)
                {
                    case HeadersFrame: head = JsonSerializer.Deserialize<Frames.Answer>(f.Data, Json); break;
                    case DataFrame: got.Write(f.Data, 0, f.Data.Length); break;
                    case EndFrame: return new Reply(head?.S ?? 0, got.ToArray(), null, head?.H);
                    case RefusedFrame: throw new HttpRequestException(Encoding.UTF8.GetString(f.Data));
                }
            throw new HttpRequestException("The connection closed before the answer was complete.");
        }
        catch (Exception e) when (ct.IsCancellationRequested && e is not OperationCanceledException)
        {
            throw new OperationCanceledException(ct);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidDataException)
        {
            throw new HttpRequestException(e.Message, e);
        }
    }
}

/// <summary>What the service answered: its status, its body, the body's media type where it was sent, and over
/// the frame wire the headers it sent along.</summary>
public sealed class Reply
{
    public Reply(int status, byte[] body, string? type, Dictionary<string, string>? headers = null)
    {
        Headers = headers == null ? null : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        Status = status;
        Body = body;
        Type = type;
    }

    public int Status { get; }
    public byte[] Body { get; }
    public string? Type { get; }
    public IReadOnlyDictionary<string, string>? Headers { get; }
    public bool Ok => Status >= 200 && Status <= 299;

    /// <summary>The body read as T; default when it is empty or not that JSON.</summary>
    public T? Json<T>()
    {
        try { return Body.Length == 0 ? default : JsonSerializer.Deserialize<T>(Body, Link.Json); }
        catch (JsonException) { return default; }
    }
}
