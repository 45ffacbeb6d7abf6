/*
 * Plays the game server end to end over its real network links. GameClient joins by WebSocket at
 * /ws or by raw TCP frames, reads the server's public key, sends a hello holding a random secret
 * encrypted with RSA, seals each later message with that secret and signs in with a token. A
 * background task then decodes and keeps every message that arrives. Mark, which Send also calls,
 * moves a position forward; Wait, Says and Find look only at messages after it, and each message
 * is matched at most once. Home fixes the world's seed and clock so WorldGen in the tests predicts
 * the ground, trees and shores the server builds.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Game.Shared;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace Game.Tests;

/// <summary>A player's game as these tests play it: joins over /ws or the frame protocol, says hello with a
/// secret sealed to the server's key, signs in, and keeps every message that comes back.</summary>
internal sealed class GameClient : IDisposable
{
    /// <summary>
    /// Only one of _ws and _tcp is set, chosen by the factory, and Raw and Put branch on _tcp.
    /// </summary>
    private readonly ClientWebSocket? _ws;
    private readonly TcpClient? _tcp;
    /// <summary>
    /// Null until the hello is sent. It stays null when the server refused before sending its key,
    /// and Until and Gone then know no reader is running.
    /// </summary>
    private Seal? _seal;
    /// <summary>
    /// Every decoded message in arrival order. The reader task adds to it while tests search it, so
    /// each access takes a lock on the list.
    /// </summary>
    private readonly List<NetMsg> _got = [];
    /// <summary>
    /// Indexes into _got already returned by Find, so two waits for the same type get two different
    /// messages.
    /// </summary>
    private readonly HashSet<int> _taken = [];
    /// <summary>
    /// Index in _got where searches start; Mark sets it to the current count.
    /// </summary>
    private int _at;
    /// <summary>
    /// Completes when the link ends or a read fails, which Until treats as the end of waiting.
    /// </summary>
    private Task _reading = Task.CompletedTask;
    /// <summary>Why the server turned the game away or sent it off: the close reason, the refused frame, or the kick.</summary>
    public string? Why;

    private GameClient(ClientWebSocket? ws, TcpClient? tcp) { _ws = ws; _tcp = tcp; }

    /// <summary>
    /// Connects to /ws with the version header, then runs the shared hello and login in Start.
    /// </summary>
    public static GameClient Ws(Server s, string token)
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("X-Game-Version", "0.5.0");
        ws.ConnectAsync(new Uri(s.Url.Replace("http", "ws") + "/ws"), default).Wait();
        return new GameClient(ws, null).Start(token);
    }

    /// <summary>
    /// The version can be lowered to check that the server turns away an older game.
    /// </summary>
    public static GameClient Tcp(Server s, string token, string version = "0.5.0")
    {
        var u = new Uri(s.Url);
        var g = new GameClient(null, new TcpClient(u.Host, u.Port));
        Frames.WriteHello(g._tcp!.GetStream(), "client", version, default).Wait();
        // An empty frame of kind 5 follows the hello before the key is read. Later data goes out
        // as kind 6 in Put, and kind 7 from the server ends the link in Raw.
        Frames.Write(g._tcp.GetStream(), 5, [], default).AsTask().Wait();
        return g.Start(token);
    }

    private GameClient Start(string token)
    {
        // If the link ends before the key arrives, the client is returned with no seal and no
        // reader, and Why holds the refusal for Gone.
        if (Raw().Result is not { } k) return this;
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Wire.Decode(k).Text!), out _);
        var secret = RandomNumberGenerator.GetBytes(32);
        // The hello is sent unsealed and must come before the seal is created, because the login
        // and everything after it are sealed with this secret.
        Put(Wire.Encode(new NetMsg { T = "hello", Text = Convert.ToBase64String(rsa.Encrypt(secret, RSAEncryptionPadding.OaepSHA256)) }));
        _seal = new Seal(secret, false);
        Send(new NetMsg { T = "login", Text = token });
        // Reads until Raw returns null. Each sealed message is opened into a 4 MiB buffer, and the
        // length Open returns bounds what is decoded.
        _reading = Task.Run(async () =>
        {
            var buf = new byte[1 << 22];
            try
            {
                while (await Raw() is { } raw)
                {
                    var m = Wire.Decode(buf.AsSpan(0, _seal.Open(raw, buf)));
                    // A kick's text is kept as the reason, and a later close does not replace it
                    // because Raw only sets Why when it is still null.
                    if (m.T == "kick") Why = m.Text;
                    lock (_got) _got.Add(m);
                }
            }
            catch (Exception) { }
        });
        return this;
    }

    private async Task<byte[]?> Raw()
    {
        if (_tcp != null)
        {
            // Frames larger than 4 MiB are refused by the read. A null frame means the stream has
            // ended.
            if (await Frames.Read(_tcp.GetStream(), 1 << 22, default) is not { } f) return null;
            if (f.Kind == 7) { Why = Encoding.UTF8.GetString(f.Data); return null; }
            return f.Data;
        }
        var buf = new byte[1 << 22];
        int n = 0;
        WebSocketReceiveResult r;
        // Receives into the buffer at a growing offset until EndOfMessage. The tuple adds this
        // part's count to n before EndOfMessage is tested, so n ends as the full message length.
        do r = await _ws!.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), default); while (!(n += r.Count, r.EndOfMessage).Item2);
        // A close keeps the server's close description as the reason unless a kick already set
        // one.
        if (r.MessageType == WebSocketMessageType.Close) { Why ??= _ws.CloseStatusDescription; return null; }
        // Returns a copy of exactly the n bytes received, because the buffer is not shared.
        return buf[..n];
    }

    private void Put(byte[] data)
    {
        // Over TCP each message is a kind 6 frame; over WebSocket each is one binary message.
        if (_tcp != null) Frames.Write(_tcp.GetStream(), 6, data, default).AsTask().Wait();
        else _ws!.SendAsync(data, WebSocketMessageType.Binary, true, default).Wait();
    }

    /// <summary>Sends a message; what came before it is no longer waited for.</summary>
    public GameClient Send(NetMsg m) { Mark(); Put(_seal!.Close(Wire.Encode(m))); return this; }

    /// <summary>
    /// Sends chat text, which the server also takes as slash commands, as in "/coins" or "/kit".
    /// </summary>
    public GameClient Chat(string text) => Send(new NetMsg { T = "chat", Text = text });

    /// <summary>From now on only what comes after counts.</summary>
    public void Mark() { lock (_got) _at = _got.Count; }

    /// <summary>The next message of this type (that passes <paramref name="ok"/>) since the mark; fails with what came instead.</summary>
    public NetMsg Wait(string t, Func<NetMsg, bool>? ok = null, int seconds = 15) => Until(m => m.T == t && (ok?.Invoke(m) ?? true), $"\"{t}\"", seconds);

    /// <summary>A toast, a hint or a chat reply since the mark that holds the text.</summary>
    public NetMsg Says(string text) => Until(m => m.T is "toast" or "hint" or "chat" && m.Text?.Contains(text) == true, $"word of \"{text}\"", 10);

    /// <summary>The first such message since the mark, if one came; it is not found again.</summary>
    public NetMsg? Find(string t, Func<NetMsg, bool>? ok = null) => Find(m => m.T == t && (ok?.Invoke(m) ?? true));

    /// <summary>
    /// over is read before the search, so a message that arrived just before the deadline, or
    /// before the reader ended, is still found on the last pass. A finished reader ends the wait
    /// early. On failure the message lists what came after the mark, leaving out frequent mobs,
    /// mob, stats and chunk updates.
    /// </summary>
    private NetMsg Until(Func<NetMsg, bool> ok, string what, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            bool over = DateTime.UtcNow > end || _seal != null && _reading.IsCompleted;
            if (Find(ok) is { } m) return m;
            if (over) lock (_got) throw new Xunit.Sdk.XunitException($"No {what} came (why: {Why}). Came: " + string.Join(" ", _got.Skip(_at)
                .Where(x => x.T is not ("mobs" or "mob" or "stats" or "chunk")).Select(x => x.T + (x.Text != null ? $"({x.Text})" : ""))));
            // Polls every 30 ms for up to the given seconds: 15 for Wait and 10 for Says.
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// Scans from the mark in arrival order and takes the first message that matches and was not
    /// taken before; that message is then recorded as taken.
    /// </summary>
    private NetMsg? Find(Func<NetMsg, bool> ok)
    {
        lock (_got)
            for (int i = _at; i < _got.Count; i++)
                if (!_taken.Contains(i) && ok(_got[i])) { _taken.Add(i); return _got[i]; }
        return null;
    }

    /// <summary>Closes the game's side of a WebSocket link; how the server answered, once the link has ended.</summary>
    public WebSocketCloseStatus? Leave() { _ws!.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default).Wait(); Gone(); return _ws.CloseStatus; }

    /// <summary>Why the game was turned away or sent off, once its link has ended.</summary>
    public string Gone(int seconds = 10)
    {
        // Waits for the reader only if one was started; a refused client already has its reason.
        if (_seal != null) _reading.Wait(seconds * 1000);
        return Why ?? "(none)";
    }

    public void Dispose()
    {
        // The close is given 2 seconds and any error is ignored, since the server may already have
        // ended the link.
        try { _ws?.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(2000).Token).Wait(); } catch (Exception) { }
        _ws?.Dispose();
        _tcp?.Dispose();
        _seal?.Dispose();
    }
}

public class PlayTests
{
    /// <summary>
    /// One server sees joins by both transports, bans, a second login for the same player, unknown
    /// tokens, a full server, an old version and a WebSocket without the version header.
    /// </summary>
    [Fact]
    public void JoinsOverWebSocketAndTcpAndTurnsAwayWhoMayNot()
    {
        using var central = Central.Start();
        // Ann comes back to where 1,024 pieces stand: a message a chunk, not a piece, brings them all without filling her link.
        var home = Home();
        Directory.CreateDirectory(Path.Combine(home, "world", "regions"));
        // Writes 1,024 floor pieces on a 32 by 32 grid block from 40 to 71. The chunk is the grid
        // position over 32: i = 0 gives grid (40, 40) in chunk (1, 1), and i = 1023 gives (71, 71)
        // in chunk (2, 2), so the pieces span four chunks.
        File.WriteAllText(Path.Combine(home, "world", "regions", "r.0.0.json"), JsonSerializer.Serialize(Enumerable.Range(0, 1024).Select(i =>
            new { id = "s" + i, owner = "someone", piece = (int)Piece.Floor, gx = 40 + i % 32, gz = 40 + i / 32, cx = (40 + i % 32) / 32, cz = (40 + i / 32) / 32 })));
        Directory.CreateDirectory(Path.Combine(home, "world", "playerdata"));
        // Ann has saved player data at x 100 and z 100, right beside the block of pieces, so she
        // is sent all of them on joining.
        File.WriteAllText(Path.Combine(home, "world", "playerdata", "aaaaaaaaaaaaaaaaaaaaaaa1.json"), """{"id":"aaaaaaaaaaaaaaaaaaaaaaa1","name":"Ann","state":{"x":100,"z":100}}""");
        // Adds up the structures of chunk messages that carry any, until 1,024 have come; a
        // missing chunk makes a Wait fail.
        int Pieces(GameClient g) { int n = 0; while (n < 1024) n += g.Wait("chunk", m => m.Chunk!.Structs != null).Chunk!.Structs!.Count; return n; }
        using var server = Server.Start(central, central.Register(), home).Up();
        using var bo = GameClient.Ws(server, "tok-bo");
        var hi = bo.Wait("welcome");
        Assert.Equal("Bo", hi.Name);
        // The seed gives a game the server's own ground: a newcomer stands on it at the spawn.
        Assert.Equal(hi.Y, new WorldGen(hi.Seed).FloorAt(hi.Sx, hi.Sz));
        using (var ann = GameClient.Tcp(server, "tok-ann"))
        {
            Assert.Equal("Ann", ann.Wait("welcome").Name);
            Assert.Equal(1024, Pieces(ann));
            bo.Wait("players", m => m.Players!.Any(p => p.Name == "Ann"));
            // The mark drops the chunks Bo received at spawn, so only those resent after the
            // teleports are counted.
            bo.Mark();
            Tp(server, "Bo", 2000, 2000);
            // Sending Bo far away and back to Ann's spot makes the server send those chunks to him
            // again.
            Tp(server, "Bo", 100, 100);
            Assert.Equal(1024, Pieces(bo));
            // Each Ask sends a console command and expects a reply containing the given text.
            server.Ask("list", "Online (2): ");
            server.Ask("who", "Ann (");
            server.Ask("ban Ann griefing", "Banned Ann");
            // The ban sends Ann off, and the reason given in the command reaches her.
            Assert.Contains("griefing", ann.Gone());
            bo.Wait("players", m => m.Players!.All(p => p.Name != "Ann"));
        }
        // Bo again from somewhere else takes the place of the first link.
        using var again = GameClient.Tcp(server, "tok-bo");
        again.Wait("welcome");
        Assert.Contains("somewhere else", bo.Gone());
        // A banned player is refused again on a new join, with the same reason.
        using (var ann = GameClient.Ws(server, "tok-ann")) Assert.Contains("griefing", ann.Gone());
        using (var nobody = GameClient.Tcp(server, "tok-nobody")) Assert.Contains("not known", nobody.Gone());
        server.Ask("unban Ann", "Unbanned Ann");
        // Bo is still online over his second link, so a limit of one turns Ann away as full.
        server.Ask("set max-players 1", "max-players is now 1");
        using (var ann = GameClient.Tcp(server, "tok-ann")) Assert.Contains("full", ann.Gone());
        using (var old = GameClient.Tcp(server, "tok-ann", "0.4.0")) Assert.Contains("out of date", old.Gone());
        using var plain = new ClientWebSocket();
        // Keeping the response details lets the test read the HTTP status after the upgrade fails.
        plain.Options.CollectHttpResponseDetails = true;
        Assert.ThrowsAny<Exception>(() => plain.ConnectAsync(new Uri(server.Url.Replace("http", "ws") + "/ws"), default).Wait());
        // Without the X-Game-Version header the server answers 426 instead of switching to
        // WebSocket.
        Assert.Equal(426, (int)plain.HttpStatusCode);
    }

    /// <summary>
    /// Ann's position, items and coins are changed over the network, and a second server on the
    /// same home and key must load them back.
    /// </summary>
    [Fact]
    public void MovesAndChatsAndWhatAPlayerHasComesBackOnTheNextJoin()
    {
        using var central = Central.Start();
        var (home, key) = (Home(), central.Register());
        // Ann's last x, kept across both server runs for the check after the restart.
        float x;
        using (var server = Server.Start(central, key, home).Up())
        {
            using var ann = GameClient.Ws(server, "tok-ann");
            var me = ann.Wait("welcome");
            using var bo = GameClient.Tcp(server, "tok-bo");
            bo.Wait("welcome");
            x = me.X + 1;
            ann.Send(new NetMsg { T = "move", X = x, Y = me.Y, Z = me.Z, Yaw = 1 });
            // Bo sees Ann's move one unit along x.
            bo.Wait("move", m => m.Pid == me.Pid && m.X == x);
            // Out of sight, Bo is not told; coming back into sight, he finds her where she is now.
            Tp(server, "Bo", 2000, 2000);
            bo.Mark();
            ann.Send(new NetMsg { T = "move", X = x += 1, Y = me.Y, Z = me.Z });
            Thread.Sleep(300);
            // The short pause gives the server time to send the move; none may reach Bo while he
            // is out of sight.
            Assert.Null(bo.Find("move", m => m.Pid == me.Pid));
            // Bringing Bo back beside her makes the server send her current spot, which holds the
            // x set while he was away.
            Tp(server, "Bo", me.X, me.Z + 2);
            bo.Wait("move", m => m.Pid == me.Pid && m.X == x);
            ann.Chat("hello there");
            bo.Wait("chat", m => m.Name == "Ann" && m.Text == "hello there");
            server.Ask("give Ann axe 1", "Gave Ann");
            // Putting the axe in hotbar slot 2 is confirmed by the next inventory showing it
            // there.
            ann.Send(new NetMsg { T = "slot", I = 2, Id = "axe" }).Wait("inv", m => m.Hotbar![2] == "axe");
            ann.Send(new NetMsg { T = "hold", I = 2 });
            bo.Wait("gear", m => m.Pid == me.Pid && m.Id == "axe");
            ann.Send(new NetMsg { T = "cosmetics" });
            bo.Wait("cosmetics", m => m.Pid == me.Pid);
            ann.Send(new NetMsg { T = "move", X = x + 13, Y = me.Y, Z = me.Z });
            // A jump of 13 units in one move is refused, and the server sends back her position
            // unchanged.
            Assert.Equal(x, ann.Wait("pos").X);
            server.Ask("setlevel Ann 7", "now level 7");
            server.Ask("setcoins Ann 600", "now has 600");
            // The cooldown counts from the world's start, which is only seconds ago.
            server.Ask("tune economy.dash-cooldown 0", "economy.dash-cooldown 4 -> 0");
            // The purchase must show an "Unlocked Dash" message. Later, /coins must report 100 out
            // of the 600 set above, and the reload checks Coins 100 too.
            ann.Send(new NetMsg { T = "buy", Id = "dash" }).Says("Unlocked Dash");
            // Sent from high up, so no hill or cave on the way turns it back: the server puts her on the ground.
            ann.Send(new NetMsg { T = "dash" }).Send(new NetMsg { T = "move", X = x += 13, Y = me.Y + 40, Z = me.Z });
            bo.Wait("move", m => m.Pid == me.Pid && m.X == x);
            // The dashed move put her x 13 further, and Bo must see her there.
            ann.Chat("/coins").Says("100");
            Thread.Sleep(800);
            // Players cannot run /give from chat.
            ann.Chat("/give Ann coins 5").Says("don't have permission");
            server.Ask("give Ann wood 7", "Gave Ann");
            // Her game closes the link, and the server answers the close.
            Assert.Equal(WebSocketCloseStatus.NormalClosure, ann.Leave());
        }
        // Same key and home, so the world and player files written by the first run are read back.
        using (var server = Server.Start(central, key, home).Up())
        {
            using var ann = GameClient.Ws(server, "tok-ann");
            // x is the position after the dash, so the dash itself was saved.
            Assert.Equal(x, ann.Wait("welcome").X);
            Assert.Equal(7, ann.Wait("inv").Inv!["wood"]);
            Assert.Equal(100, ann.Wait("prog").Coins);
        }
    }

    /// <summary>
    /// TCP frame links act as a gateway for HTTP requests, and the server honours a PROXY header
    /// only from an address listed in TrustedRouters.
    /// </summary>
    [Fact]
    public void GatewayRelaysAsksAndTakesProxyHeadersOnlyFromTrustedRouters()
    {
        using var central = Central.Start();
        var home = Home();
        File.WriteAllText(Path.Combine(home, "appsettings.Local.json"), """{"TrustedRouters":["127.0.0.2"]}""");
        using var server = Server.Start(central, central.Register("Gate"), home).Up();
        var port = new Uri(server.Url).Port;
        // Binds the local end of the link to the given loopback address, so the server sees that
        // address as the sender. The PROXY line, when sent, names another source address.
        TcpClient Dial(string from, bool proxy)
        {
            var c = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
            c.Connect(IPAddress.Loopback, port);
            if (proxy) c.GetStream().Write(Encoding.ASCII.GetBytes("PROXY TCP4 203.0.113.7 127.0.0.1 5555 80\r\n"));
            Frames.WriteHello(c.GetStream(), "client", "0.5.0", default).Wait();
            return c;
        }
        (int S, string Body) Ask(TcpClient c, string method, string path, string? body = null)
        {
            var st = c.GetStream();
            Frames.Write(st, 1, JsonSerializer.SerializeToUtf8Bytes(new Frames.Ask { M = method, P = path, B = body }, Wire.Json), default).AsTask().Wait();
            var head = JsonSerializer.Deserialize<Frames.Answer>(Frames.Read(st, 1 << 20, default).Result!.Value.Data, Wire.Json)!;
            var text = new StringBuilder();
            while (Frames.Read(st, 1 << 20, default).Result is { Kind: 3 } f) text.Append(Encoding.UTF8.GetString(f.Data));
            return (head.S, text.ToString());
        }
        const string wrong = """{"username":"admin","password":"wrong"}""";
        using (var direct = Dial("127.0.0.1", false))
        {
            var (status, info) = Ask(direct, "GET", "/api/info");
            Assert.Equal(200, status);
            Assert.Contains("\"name\":\"Gate\"", info);
            // /console is not served through the frame gateway, and the server answers 400.
            Assert.Equal(400, Ask(direct, "GET", "/console").S);
        }
        using (var stranger = Dial("127.0.0.1", true))
            Assert.ThrowsAny<Exception>(() => Ask(stranger, "GET", "/api/info"));
        server.WaitFor("not in TrustedRouters");
        // Through the router every try counts against the address its header names, not against the router's.
        using (var router = Dial("127.0.0.2", true))
            for (int i = 1; i <= 21; i++) Assert.Equal(i <= 20 ? 401 : 429, Ask(router, "POST", "/api/console/login", wrong).S);
        // Nor does a made-up gateway header name that address.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-Gateway-Ip", "203.0.113.7");
        http.DefaultRequestHeaders.Add("X-Gateway-Key", "guess");
        // If the header had been honoured, its address would already be past its limit and the
        // answer would be 429. A 401 shows it counted against the loopback sender instead.
        Assert.Equal(401, (int)http.PostAsync(server.Url + "/api/console/login", new StringContent(wrong, Encoding.UTF8, "application/json")).Result.StatusCode);
    }

    /// <summary>The id of the structure a struct message shows, and one of its fields.</summary>
    private static string Id(NetMsg m) => ((JsonElement)m.Struct!).GetProperty("id").GetString()!;
    /// <summary>
    /// A missing field reads as the number 0, so a sum of tier and tierTo still works when only one
    /// of them is present.
    /// </summary>
    private static JsonElement Field(NetMsg m, string name) => ((JsonElement)m.Struct!).TryGetProperty(name, out var v) ? v : JsonDocument.Parse("0").RootElement;

    /// <summary>Holds the button on a piece (the message again every fifth of a second) until the watcher sees it go.</summary>
    private static void Hold(GameClient g, NetMsg m, GameClient watcher)
    {
        // The mark keeps earlier removals from ending the hold early.
        watcher.Mark();
        // Sends the message up to 15 times, 200 ms apart (about 3 seconds), and stops once the
        // watcher sees the piece removed.
        for (int i = 0; i < 15; i++) { g.Send(m); Thread.Sleep(200); if (watcher.Find("unstruct", u => u.Id == m.Id) != null) return; }
        Assert.Fail($"{m.T} did not take {m.Id} away.");
    }

    /// <summary>
    /// Ann builds, upgrades, repairs, edits and takes down pieces, and Bo must see each change.
    /// </summary>
    [Fact]
    public void BuildsAndTheOthersSeeIt()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register(), Home()).Up();
        var (ann, bo, Place, _) = Site(server);
        // Assigning to these variables makes both clients disposed at the end of the test.
        using var _ann = ann;
        using var _bo = bo;
        foreach (var item in new[] { "wood_floor 1", "door 1", "sign 1", "lantern 1", "claim 1", "hammer 1", "wood 40", "stone 40" }) server.Ask("give Ann " + item, "Gave Ann");
        var floor = Place(Piece.Floor, 2, 0);
        Assert.False(ann.Wait("inv").Inv!.ContainsKey("wood_floor"));
        ann.Send(new NetMsg { T = "slot", I = 0, Id = "hammer" }).Send(new NetMsg { T = "hold", I = 0 });
        ann.Send(new NetMsg { T = "upgrade", Id = floor });
        // Bo sees the upgraded floor as a stone floor, using the hammer held in slot 0.
        Assert.Equal((int)Piece.StoneFloor, Field(bo.Wait("struct", m => Id(m) == floor), "piece").GetInt32());
        bo.Send(new NetMsg { T = "raid", Id = floor });
        // Bo's raid leaves the floor with a hit value above 0 in the update Ann receives.
        ann.Wait("struct", m => Id(m) == floor && Field(m, "hit").GetDouble() > 0);
        // "reative" matches the reply whatever the case of its first letter.
        server.Ask("gamemode creative Ann", "reative");
        // Creative mode lets the repair go through, and the reply contains "repaired".
        ann.Send(new NetMsg { T = "repair", Id = floor }).Says("repaired");

        var door = Place(Piece.Door, 0, 2);
        ann.Send(new NetMsg { T = "toggle", Id = door });
        Assert.Equal(JsonValueKind.True, Field(bo.Wait("struct", m => Id(m) == door), "open").ValueKind);
        Thread.Sleep(500);
        ann.Send(new NetMsg { T = "style", Id = door, A = 1 });
        Assert.Equal(1, Field(bo.Wait("struct", m => Id(m) == door), "style").GetInt32());

        var sign = Place(Piece.Sign, -2, 0);
        // Placing a sign sends Ann a sign message for it, and interacting with it later sends
        // another.
        ann.Wait("sign", m => m.Id == sign);
        ann.Send(new NetMsg { T = "sign", Id = sign, Lines = ["Keep out"] });
        // The stored line must end with the text Ann wrote.
        Assert.EndsWith("Keep out", Field(bo.Wait("struct", m => Id(m) == sign), "lines")[0].GetString());
        ann.Send(new NetMsg { T = "interact", Id = sign }).Wait("sign", m => m.Id == sign);

        var lantern = Place(Piece.Lantern, 0, -2);
        Hold(ann, new NetMsg { T = "lift", Id = lantern }, bo);
        Hold(ann, new NetMsg { T = "remove", Id = floor }, bo);
        // Hold marked Bo before the removal, so no floor update may come after the floor was taken
        // away.
        Assert.Null(bo.Find("struct", m => Id(m) == floor));

        var claim = Place(Piece.Claim, 2, -2);
        ann.Send(new NetMsg { T = "open", Id = claim }).Wait("box", m => m.Id == claim);
        ann.Send(new NetMsg { T = "claimup", Id = claim, A = 1 });
        // A claim upgrade shows as a tier or a target tier above zero.
        bo.Wait("struct", m => Id(m) == claim && Field(m, "tier").GetInt32() + Field(m, "tierTo").GetInt32() > 0);
    }

    /// <summary>
    /// Ann crafts and cancels an axe, wears and removes a vest, drinks a tonic and throws a spear
    /// Bo sees.
    /// </summary>
    [Fact]
    public void CraftsWearsUsesAndThrows()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register(), Home()).Up();
        using var ann = GameClient.Ws(server, "tok-ann");
        ann.Wait("welcome");
        using var bo = GameClient.Tcp(server, "tok-bo");
        bo.Wait("welcome");
        server.Ask("setlevel Ann 10", "now level 10");
        foreach (var item in new[] { "wood 10", "bark_vest 1", "fleet_tonic 1", "spear 2" }) server.Ask("give Ann " + item, "Gave Ann");
        // The axe pattern is three wood and an empty fourth cell.
        var axe = new List<string> { "wood", "wood", "wood", "" };
        ann.Send(new NetMsg { T = "craft", Cells = axe, A = 1 }).Wait("crafting", m => m.Id == "axe");
        // Crafting an axe takes 3 of the 10 wood, leaving 7.
        Assert.Equal(7, ann.Wait("inv", m => m.Inv!.ContainsKey("axe")).Inv!["wood"]);
        ann.Says("Crafted: Axe");
        ann.Send(new NetMsg { T = "craft", Cells = axe, A = 1 }).Wait("crafting", m => m.Id == "axe");
        ann.Send(new NetMsg { T = "craftstop" });
        // The stopped second craft leaves the wood at 7.
        Assert.Equal(7, ann.Wait("inv").Inv!["wood"]);
        ann.Says("Stopped.");
        ann.Send(new NetMsg { T = "craft", Cells = ["wood", "spear", "", ""] }).Says("Nothing is made that way");

        ann.Send(new NetMsg { T = "wear", Id = "bark_vest" });
        Assert.Equal("bark_vest", ann.Wait("inv").Worn![1]);
        bo.Wait("gear", m => m.Worn!.Contains("bark_vest"));
        ann.Send(new NetMsg { T = "unwear", I = 2 });
        // Taking the vest off empties slot 1 of Worn and returns it to the inventory.
        Assert.Equal(1, ann.Wait("inv", m => m.Worn![1] == "").Inv!["bark_vest"]);

        ann.Send(new NetMsg { T = "slot", I = 0, Id = "fleet_tonic" }).Send(new NetMsg { T = "hold", I = 0 });
        ann.Send(new NetMsg { T = "use" }).Wait("effects", m => m.Effects!.Any(e => e.Id == "fleet"));
        // Drinking leaves an empty flask in place of the tonic.
        ann.Wait("inv", m => !m.Inv!.ContainsKey("fleet_tonic") && m.Inv.ContainsKey("flask"));

        ann.Send(new NetMsg { T = "slot", I = 1, Id = "spear" }).Send(new NetMsg { T = "hold", I = 1 });
        ann.Send(new NetMsg { T = "throw", A = 60, Yaw = 0, Y = 0.2f });
        bo.Wait("shot", m => m.Id == "spear");
        // Two spears were given, so one is left after the throw.
        ann.Wait("inv", m => m.Inv!.GetValueOrDefault("spear") == 1);
    }

    /// <summary>Sends a player somewhere from the console.</summary>
    private static void Tp(Server s, string who, float x, float z) => s.Ask(FormattableString.Invariant($"tp {who} {x:0.0} {z:0.0}"), "Sent " + who);

    /// <summary>The seed of every world here, so the trees and shores the tests look for are where they were, and
    /// the clock at mid-morning, so no night creature joins in.</summary>
    private const int Seed = 12345;

    /// <summary>
    /// The world is written before the server starts, at the fixed seed and time 0.35.
    /// </summary>
    private static string Home()
    {
        var home = Server.NewHome();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(home, "world")).FullName, "level.json"), $$"""{"seed":{{Seed}},"time":0.35}""");
        return home;
    }

    /// <summary>
    /// Ann chops a tree, Bo fights her, and she shears, hits and rides creatures spawned next to
    /// her.
    /// </summary>
    [Fact]
    public void HarvestsFightsAndTendsCreatures()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register(), Home()).Up();
        using var ann = GameClient.Ws(server, "tok-ann");
        var me = ann.Wait("welcome");
        using var bo = GameClient.Tcp(server, "tok-bo");
        bo.Wait("welcome");
        var gen = new WorldGen(Seed);
        // Looks through the 36 chunks from (2, 2) to (7, 7), i % 6 and i / 6 added to 2, for the
        // first tree the seed places.
        var tree = Enumerable.Range(0, 36).SelectMany(i => gen.NodesFor(2 + i % 6, 2 + i / 6)).First(n => n.Kind == NodeKind.Tree);
        Tp(server, "Ann", tree.X + 1.5f, tree.Z);
        Tp(server, "Bo", tree.X + 2.5f, tree.Z);
        // A node is addressed by its chunk and its index within that chunk.
        ann.Send(new NetMsg { T = "hit", Cx = WorldGen.ChunkOf(tree.X), Cz = WorldGen.ChunkOf(tree.Z), I = tree.Index });
        bo.Wait("drop", m => m.Drop!.Item == "wood");

        bo.Send(new NetMsg { T = "attack", Pid = me.Pid });
        var hurt = ann.Wait("hurt");
        Assert.True(hurt.Health < 100);
        server.Ask("give Ann woodcap 1", "Gave Ann");
        // Eating the woodcap sends stats with more health than the hit left.
        ann.Send(new NetMsg { T = "eat", Id = "woodcap" }).Wait("stats", m => m.Health > hurt.Health);

        foreach (var item in new[] { "shears 1", "saddle 1" }) server.Ask("give Ann " + item, "Gave Ann");
        server.Ask("setlevel Ann 10", "now level 10");
        server.Ask(FormattableString.Invariant($"mob spawn sheep {tree.X + 3:0.0} {tree.Z:0.0}"), "Spawned 1");
        var sheep = ann.Wait("mob", m => m.Mob!.Type == "sheep").Mob!;
        // Creatures wander: Ann steps up to where one is now.
        void Beside(int mob)
        {
            // Marking first makes the position come from the next mobs update, not an older one.
            ann.Mark();
            var at = ann.Wait("mobs", m => m.Mobs!.Any(x => x.I == mob)).Mobs!.First(x => x.I == mob);
            // Ann is put 0.8 units along x from where the creature is now.
            Tp(server, "Ann", at.X + 0.8f, at.Z);
        }
        ann.Send(new NetMsg { T = "slot", I = 0, Id = "shears" }).Send(new NetMsg { T = "hold", I = 0 });
        Beside(sheep.I);
        ann.Send(new NetMsg { T = "mobuse", I = sheep.I });
        bo.Wait("drop", m => m.Drop!.Item == "wool");
        Beside(sheep.I);
        ann.Send(new NetMsg { T = "attack", I = sheep.I });
        bo.Wait("mobhit", m => m.I == sheep.I);

        server.Ask(FormattableString.Invariant($"mob spawn horse {tree.X + 1.5f:0.0} {tree.Z + 1.5f:0.0}"), "Spawned 1");
        var horse = ann.Wait("mob", m => m.Mob!.Type == "horse").Mob!;
        ann.Send(new NetMsg { T = "slot", I = 1, Id = "saddle" }).Send(new NetMsg { T = "hold", I = 1 });
        Beside(horse.I);
        ann.Send(new NetMsg { T = "mobuse", I = horse.I });
        Thread.Sleep(300);
        // The second use is the one awaited as the ride on this horse.
        ann.Send(new NetMsg { T = "mobuse", I = horse.I }).Wait("ride", m => m.I == horse.I);
        Thread.Sleep(300);
        ann.Send(new NetMsg { T = "mobuse", A = 2 }).Wait("ride", m => m.I == 0);
    }

    /// <summary>Two players side by side away from the spawn, and a way for the first to build on the grid there;
    /// placing waits for the second to see the piece and gives back its id.</summary>
    private static (GameClient Ann, GameClient Bo, Func<Piece, int, int, string> Place, NetMsg At) Site(Server server)
    {
        var ann = GameClient.Ws(server, "tok-ann");
        ann.Wait("welcome");
        var bo = GameClient.Tcp(server, "tok-bo");
        bo.Wait("welcome");
        Tp(server, "Ann", 100, 100);
        // The pos reply gives the ground height at 100, 100, from which the build height is taken.
        var at = ann.Wait("pos");
        Tp(server, "Bo", 101, 100);
        server.Ask("setlevel Ann 10", "now level 10");
        // Grid cells are 2 units and heights are in half units. x 100.0 gives gx 50, and y 3.26
        // gives y2 7.
        int gx = (int)MathF.Floor(at.X / 2), gz = (int)MathF.Floor(at.Z / 2), y2 = (int)MathF.Round(at.Y * 2);
        // Each placement must return a struct id not seen before, since updates to earlier pieces
        // of the same kind also arrive as struct messages.
        var seen = new HashSet<string>();
        return (ann, bo, (piece, dx, dz) =>
        {
            ann.Send(new NetMsg { T = "place", Piece = (int)piece, Gx = gx + dx, Y2 = y2, Gz = gz + dz });
            var id = Id(ann.Wait("struct", m => Field(m, "piece").GetInt32() == (int)piece && seen.Add(Id(m))));
            // Waits until Bo also sees the piece before returning its id.
            return Id(bo.Wait("struct", m => Id(m) == id));
        }, at);
    }

    /// <summary>
    /// Ann opens a chest and a furnace and turns the furnace off; Bo picks up what she drops on
    /// dying and sees where she wakes.
    /// </summary>
    [Fact]
    public void OpensContainersAndMachinesAndPicksUpWhatIsDropped()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register(), Home()).Up();
        var (ann, bo, place, me) = Site(server);
        using (ann) using (bo)
        {
            // Ann's pid as Bo knows it, to recognise her moves later.
            int pid = bo.Wait("players", m => m.Players!.Any(p => p.Name == "Ann")).Players!.First(p => p.Name == "Ann").Pid;
            foreach (var item in new[] { "chest 1", "furnace 1", "wood 5" }) server.Ask("give Ann " + item, "Gave Ann");
            var chest = place(Piece.Chest, 2, 0);
            ann.Send(new NetMsg { T = "open", Id = chest }).Wait("box", m => m.Id == chest);
            ann.Send(new NetMsg { T = "close" });
            var furnace = place(Piece.Furnace, -2, 0);
            ann.Send(new NetMsg { T = "open", Id = furnace }).Wait("box", m => m.Id == furnace && m.Box != null);
            ann.Send(new NetMsg { T = "toggle", Id = furnace });
            Assert.Equal(JsonValueKind.True, Field(bo.Wait("struct", m => Id(m) == furnace), "off").ValueKind);

            server.Ask("kill Ann", "Killed Ann");
            var drop = bo.Wait("drop", m => m.Drop!.Item == "wood").Drop!;
            // Bo's wood count must equal the dropped stack's count.
            bo.Send(new NetMsg { T = "pick", I = drop.Id }).Wait("inv", m => m.Inv!.GetValueOrDefault("wood") == drop.N);
            // Ann sees the drop removed, with a nonzero Pid for the taker.
            ann.Wait("undrop", m => m.I == drop.Id && m.Pid != 0);
            // She wakes at the spawn, and Bo sees her there.
            var spawn = ann.Send(new NetMsg { T = "respawn" }).Wait("died");
            bo.Wait("move", m => m.Pid == pid && m.X == spawn.X && m.Z == spawn.Z);
        }
    }

    /// <summary>
    /// Ann moves water between a bucket and a tank, plants, raises the ground, sets down and packs
    /// a boat, and fishes from a shore found from the seed.
    /// </summary>
    [Fact]
    public void CarriesWaterPlantsAndShapesTheGround()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register(), Home()).Up();
        var (ann, bo, place, me) = Site(server);
        using (ann) using (bo)
        {
            foreach (var item in new[] { "water_tank 1", "garden_plot 1", "water_bucket 1", "berries 5" }) server.Ask("give Ann " + item, "Gave Ann");
            var tank = place(Piece.WaterTank, 2, 0);
            var plot = place(Piece.Plot, -2, 0);
            ann.Send(new NetMsg { T = "slot", I = 0, Id = "water_bucket" }).Send(new NetMsg { T = "hold", I = 0 });
            ann.Send(new NetMsg { T = "water", A = 3, Id = tank });
            // Emptying the bucket into the tank gives the tank more than 0 water, and the bucket
            // is left empty.
            Assert.True(ann.Wait("peek", m => m.Id == tank).X > 0);
            ann.Wait("inv", m => m.Inv!.ContainsKey("bucket") && !m.Inv.ContainsKey("water_bucket"));
            Thread.Sleep(600);
            ann.Send(new NetMsg { T = "water", A = 3, Id = tank });
            ann.Wait("inv", m => m.Inv!.ContainsKey("water_bucket"));
            // A = 4 leaves the tank holding 0.
            ann.Send(new NetMsg { T = "water", A = 4, Id = tank }).Wait("peek", m => m.Id == tank && m.X == 0);

            ann.Send(new NetMsg { T = "slot", I = 1, Id = "berries" }).Send(new NetMsg { T = "hold", I = 1 });
            ann.Send(new NetMsg { T = "plant", Id = plot });
            Assert.Equal("berries", Field(bo.Wait("struct", m => Id(m) == plot), "crop").GetString());

            bo.Mark();
            ann.Send(new NetMsg { T = "shape", A = (int)LandMode.Raise, X = me.X, Y = me.Y, Z = me.Z + 4 });
            // Bo was marked before the change, so the awaited chunk is the one carrying the new
            // land.
            bo.Wait("chunk", m => m.Chunk!.Land != null);

            // A boat is set down on the shore, seen by the others, and packed up again.
            foreach (var item in new[] { "boat 1", "fishing_rod 1" }) server.Ask("give Ann " + item, "Gave Ann");
            ann.Send(new NetMsg { T = "slot", I = 2, Id = "boat" }).Send(new NetMsg { T = "hold", I = 2 });
            ann.Send(new NetMsg { T = "setdown", X = me.X - 3, Z = me.Z - 3 });
            var boat = bo.Wait("mob", m => m.Mob!.Type == "boat").Mob!;
            ann.Wait("inv", m => !m.Inv!.ContainsKey("boat"));
            Thread.Sleep(300);
            // Using the boat with A = 1 puts it back into her inventory.
            ann.Send(new NetMsg { T = "mobuse", I = boat.I, A = 1 }).Wait("inv", m => m.Inv!.ContainsKey("boat"));

            // Fishing from the nearest shore the seed makes.
            var gen = new WorldGen(Seed);
            // Sea level minus ground height: positive in water, negative on land.
            float Depth(Vector2 v) => gen.Sea(v.X, v.Y) - gen.HeightAt(v.X, v.Y);
            // Tries rings of radius 10 to 1,500 in steps of 10, 64 directions each, and keeps the
            // first point deeper than 1.5.
            var wet = Enumerable.Range(1, 150).SelectMany(r => Enumerable.Range(0, 64).Select(a => new Vector2(MathF.Cos(a * MathF.Tau / 64), MathF.Sin(a * MathF.Tau / 64)) * r * 10))
                .First(v => Depth(v) > 1.5f);
            var dir = Vector2.Normalize(wet);
            float t = wet.Length();
            while (Depth(dir * t) > -0.3f) t -= 0.5f;
            // Ann stands 1 unit inland, and the cast starts 1.5 units past the shore.
            var (stand, cast) = (dir * (t - 1), dir * (t + 1.5f));
            while (Depth(cast) < 0.6f) cast += dir * 0.5f;
            // The Vector2's Y holds the world z.
            Tp(server, "Ann", stand.X, stand.Y);
            Tp(server, "Bo", stand.X, stand.Y);
            ann.Send(new NetMsg { T = "slot", I = 3, Id = "fishing_rod" }).Send(new NetMsg { T = "hold", I = 3 });
            ann.Send(new NetMsg { T = "fish", X = cast.X, Z = cast.Y });
            // Bo sees the line go out as A = 1, and a second fish message reels it in as A = 0.
            bo.Wait("fish", m => m.A == 1);
            Thread.Sleep(300);
            ann.Send(new NetMsg { T = "fish" });
            bo.Wait("fish", m => m.A == 0);
        }
    }

    [Fact]
    public void UsesAPluginsAbilityAndMenu()
    {
        const string kit = """
            using Game.Plugins;
            [Plugin("Kit", "1.0")]
            public class Kit : Plugin
            {
                public override void OnEnable()
                {
                    Server.Abilities.Register(new AbilityInfo { Id = "blink", Name = "Blink", Key = "Z", Cooldown = 1 });
                    var menu = Server.CreateMenu("Kit", 1);
                    menu.Set(0, "wood", 3);
                    menu.OnClick = e => Server.Log(Name, e.Player.Name + " took slot " + e.Slot);
                    Server.Command("kit", "kit", "Opens the kit.", null, (by, args) => menu.Open(by.Player!));
                }
            }
            """;
        // The plugin is compiled against the running framework's System assemblies, netstandard
        // and the game's plugin API.
        var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        var refs = Directory.GetFiles(runtime, "System*.dll").Append(Path.Combine(runtime, "netstandard.dll")).Append(typeof(Game.Plugins.Plugin).Assembly.Location)
            .Select(f => MetadataReference.CreateFromFile(f));
        var home = Home();
        // The DLL is written into the home's plugins folder before the server starts, so the
        // server finds it when it loads.
        var built = CSharpCompilation.Create("Kit", [CSharpSyntaxTree.ParseText(kit)], refs, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
            .Emit(Path.Combine(Directory.CreateDirectory(Path.Combine(home, "plugins")).FullName, "Kit.dll"));
        // On a failed build the compiler's diagnostics become the assertion message.
        Assert.True(built.Success, string.Join("\n", built.Diagnostics));
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register(), home).Up();
        using var ann = GameClient.Ws(server, "tok-ann");
        ann.Wait("welcome");
        // The plugin's registered ability can be bought like a built-in one.
        ann.Send(new NetMsg { T = "buy", Id = "blink" }).Says("Unlocked Blink");
        ann.Send(new NetMsg { T = "ability", Id = "blink" }).Wait("abil", m => m.Id == "blink");
        var menu = ann.Chat("/kit").Wait("menu");
        ann.Send(new NetMsg { T = "menu", Id = menu.Id, I = 0 });
        // Clicking slot 0 runs the menu's OnClick, whose log line the server prints.
        server.WaitFor("Ann took slot 0");
    }
}
