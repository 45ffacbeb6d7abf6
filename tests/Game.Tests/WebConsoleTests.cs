/*
 * Drives the server's web console and control-panel API over HTTP, as a browser page would. Each
 * test starts a central service and a server, reads the admin password that the server logs on its
 * first start, and signs in through the Web helper. Web keeps the bearer token that later calls
 * send, and it parses a reply as JSON only when the reply says it is JSON. Feed reads the
 * server-sent event stream one data line at a time and keeps everything it has read, so each Until
 * call returns the whole feed so far.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Game.Tests;

/// <summary>The web console at /console and the control panel's API under /api/admin, over HTTP.</summary>
public class WebConsoleTests
{
    [Fact]
    public void ConsoleSignsInShowsTheLogRunsACommandAndSignsOutAfterConsoleLogin()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        var web = new Web(server.Url);
        var page = web.Http.GetStringAsync("/console").Result;
        // The page must name each endpoint it calls, which ties the HTML to the API paths tested
        // below.
        foreach (var call in new[] { "/api/console/login", "/api/console/feed", "/api/console/command", "/api/console/logout" })
            Assert.Contains(call, page);

        web.SignIn("admin", Web.FirstPassword(server));
        // The token is expected to be exactly 64 letters or digits.
        Assert.Matches("^[A-Za-z0-9]{64}$", web.Token);
        using (var feed = web.Feed())
        {
            // The kept lines come first, then who is on, the roles and the state.
            Assert.Contains("Web console login created", feed.Until("\u0003running"));
            // A console command is answered with 204 and no body; its echo, tagged as coming from
            // the web, arrives in the feed instead.
            Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Post, "/api/console/command", new { text = "status" }).Status);
            Assert.Contains("WEB] > status", feed.Until("0.5.0"));

            // Making a new console login signs out every session, so the server ends the open
            // feed, the old token fails and the first admin password no longer works.
            server.Ask("console-login boss a-long-password", "signed out");
            feed.Ends();
        }
        Assert.Equal(HttpStatusCode.Unauthorized, web.Send(HttpMethod.Post, "/api/console/command", new { text = "status" }).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, web.Login("admin", Web.FirstPassword(server)));
        web.SignIn("boss", "a-long-password");
        web.Send(HttpMethod.Post, "/api/console/logout");
        // Logging out also ends the token's access to the /api/admin routes.
        Assert.Equal(HttpStatusCode.Unauthorized, web.Send(HttpMethod.Get, "/api/admin/status").Status);
    }

    [Fact]
    public void AdminPowerSwitchesTheWorldAndCommandsAnswer()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        var web = new Web(server.Url);
        web.SignIn("admin", Web.FirstPassword(server));

        var said = web.Send(HttpMethod.Post, "/api/admin/command", new { text = "status" });
        // Unlike the console route, the admin command route returns the command's output as a JSON
        // array of lines.
        Assert.Contains("0.5.0", said.Json!["lines"]!.ToJsonString());
        web.Send(HttpMethod.Post, "/api/admin/command", new { text = "console-login someone supersecret9" });
        server.WaitFor("> console-login ...");
        // The password argument of console-login is masked in the server's own log.
        Assert.DoesNotContain("supersecret9", server.Output);
        Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Post, "/api/admin/power", new { action = "stop" }).Status);
        Assert.Equal("stopped", (string?)web.Get("/api/admin/status")["state"]);
        // While the world is stopped, commands and a second stop are refused with 409 rather than
        // 400.
        Assert.Equal(HttpStatusCode.Conflict, web.Send(HttpMethod.Post, "/api/admin/command", new { text = "status" }).Status);
        Assert.Equal(HttpStatusCode.Conflict, web.Send(HttpMethod.Post, "/api/admin/power", new { action = "stop" }).Status);
        Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Post, "/api/admin/power", new { action = "start" }).Status);
        Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Post, "/api/admin/power", new { action = "restart" }).Status);
        Assert.Equal("running", (string?)web.Get("/api/admin/status")["state"]);
        // An unknown power action is a bad request and changes nothing.
        Assert.Equal(HttpStatusCode.BadRequest, web.Send(HttpMethod.Post, "/api/admin/power", new { action = "fly" }).Status);
        Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Post, "/api/admin/power", new { action = "exit" }).Status);
        // The exit action ends the server process with exit code 0.
        Assert.Equal(0, server.Exit());
    }

    [Fact]
    public void AdminRolesRenameAndMoveThePlayersHoldingThem()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        Directory.CreateDirectory(Path.Combine(home, "world", "playerdata"));
        // Two saved players, each holding one role, are written before start so the server loads
        // them.
        foreach (var (id, name, role) in new[] { ("0123456789abcdef01234567", "Ann", "member"), ("0123456789abcdef01234568", "Bo", "moderator") })
            File.WriteAllText(Path.Combine(home, "world", "playerdata", id + ".json"), $$"""{"id":"{{id}}","name":"{{name}}","roles":["{{role}}"]}""");
        using var server = Server.Start(central, central.Register(), home).Up();
        var web = new Web(server.Url);
        web.SignIn("admin", Web.FirstPassword(server));
        string RolesOf(string name) => web.Get("/api/admin/players").AsArray().First(p => (string?)p!["name"] == name)!["roles"]!.ToJsonString();

        // Moving holders from moderator to member changes only the one player who held moderator;
        // moving to a role that does not exist gives 400.
        var moved = web.Send(HttpMethod.Post, "/api/admin/roles/move", new { from = "moderator", to = "member" });
        Assert.Equal(1, (int)moved.Json!["moved"]!);
        Assert.Equal("""["member"]""", RolesOf("Bo"));
        Assert.Equal(HttpStatusCode.BadRequest, web.Send(HttpMethod.Post, "/api/admin/roles/move", new { from = "member", to = "nobody" }).Status);

        var book = web.Get("/api/admin/roles");
        var member = book["roles"]!.AsArray().First(r => (string?)r!["name"] == "member")!;
        // The role's old name goes in "was", so the server treats the PUT as a rename and carries
        // every holder, and the default, over to citizen.
        member["was"] = "member";
        member["name"] = "citizen";
        book["default"] = "citizen";
        Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Put, "/api/admin/roles", book).Status);
        Assert.Equal("""["citizen"]""", RolesOf("Ann"));
        Assert.Equal("""["citizen"]""", RolesOf("Bo"));
        Assert.Contains("citizen:", File.ReadAllText(Path.Combine(home, "roles.yml")));

        member["name"] = "Not A Name";
        // An invalid role name rejects the whole book, and the default stays citizen.
        Assert.Equal(HttpStatusCode.BadRequest, web.Send(HttpMethod.Put, "/api/admin/roles", book).Status);
        Assert.Equal("citizen", (string?)web.Get("/api/admin/roles")["default"]);
    }

    [Fact]
    public void AdminSettingsReachThePropertiesTheLocalSettingsAndTheInfo()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        var web = new Web(server.Url);
        web.SignIn("admin", Web.FirstPassword(server));

        var put = web.Send(HttpMethod.Put, "/api/admin/settings",
            new { motd = "Hello there", listed = true, address = "play.example.com", decayScale = 2.0, properties = new Dictionary<string, string> { ["max-players"] = "12" } });
        Assert.Equal(HttpStatusCode.NoContent, put.Status);
        var got = web.Get("/api/admin/settings");
        Assert.Equal("play.example.com", (string?)got["address"]);
        Assert.Equal("12", (string?)got["properties"]!["max-players"]);
        Assert.Equal(2.0, (double)got["decayScale"]!);
        var info = JsonNode.Parse(web.Http.GetStringAsync("/api/info").Result)!;
        Assert.Equal(12, (int)info["max"]!);
        Assert.Equal("Hello there", (string?)info["motd"]);
        Assert.Contains("\"Listed\": true", File.ReadAllText(Path.Combine(server.Home, "appsettings.Local.json")));

        // A bad address or a non-numeric max-players gives 400, and the earlier value of 12 is
        // still stored.
        Assert.Equal(HttpStatusCode.BadRequest, web.Send(HttpMethod.Put, "/api/admin/settings", new { listed = false, address = "not an address!", properties = new { } }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, web.Send(HttpMethod.Put, "/api/admin/settings", new { listed = false, properties = new Dictionary<string, string> { ["max-players"] = "lots" } }).Status);
        Assert.Equal("12", (string?)web.Get("/api/admin/settings")["properties"]!["max-players"]);
    }

    [Fact]
    public void AdminBalanceChangesANumberAndPutsTheGamesOwnBack()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        var web = new Web(server.Url);
        web.SignIn("admin", Web.FirstPassword(server));
        double Curve() => (double)web.Get("/api/admin/balance")["values"]!["levels.curve"]!;
        var own = Curve();

        // A number sets an override on the game's own value; sending null for the key later
        // removes the override and the original returns.
        Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Put, "/api/admin/balance", new { values = new Dictionary<string, double?> { ["levels.curve"] = own + 10 } }).Status);
        Assert.Equal(own + 10, Curve());
        server.WaitFor("Balance changed by the control panel");
        Assert.Equal(HttpStatusCode.NoContent, web.Send(HttpMethod.Put, "/api/admin/balance", new { values = new Dictionary<string, double?> { ["levels.curve"] = null } }).Status);
        Assert.Equal(own, Curve());
        // A key the game does not have is refused.
        Assert.Equal(HttpStatusCode.BadRequest, web.Send(HttpMethod.Put, "/api/admin/balance", new { values = new Dictionary<string, double?> { ["no.such"] = 1 } }).Status);
    }

    [Fact]
    public void AdminMarketRoutesInstallAndRemove()
    {
        using var central = Central.Start();
        // This gives the build configuration the test runs under. For example, a base directory of
        // …/bin/Debug/net10.0/ loses its slash, its parent is …/bin/Debug, and the folder name is
        // Debug. That name picks the matching HelloPlugin build.
        var cfg = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        Directory.CreateDirectory(Path.Combine(central.Data, "market"));
        File.Copy(Path.Combine(Built.Root, "examples", "HelloPlugin", "bin", cfg!, "net10.0", "HelloPlugin.dll"), Path.Combine(central.Data, "market", "HelloPlugin.dll"));
        // The central's market catalog lists the one plugin, free, by file name.
        File.WriteAllText(Path.Combine(central.Data, "market.json"), """
            [{"id":"hello","name":"Hello","version":"1.0.0","author":"Ann","price":0,"summary":"Says hello","file":"HelloPlugin.dll"}]
            """);
        using var server = Server.Start(central, central.Register()).Up();
        var web = new Web(server.Url);
        web.SignIn("admin", Web.FirstPassword(server));

        Assert.Equal(HttpStatusCode.OK, web.Send(HttpMethod.Post, "/api/admin/market/install", new { id = "hello" }).Status);
        // The installed plugin reports the market id it came from; after removal the plugin list
        // is empty.
        Assert.Equal("hello", (string?)web.Get("/api/admin/plugins")[0]!["market"]!["id"]);
        Assert.Equal(HttpStatusCode.OK, web.Send(HttpMethod.Post, "/api/admin/market/remove", new { id = "hello" }).Status);
        Assert.Empty(web.Get("/api/admin/plugins").AsArray());
    }

    [Fact]
    public void RefusesWithoutALoginAndAWrongPassword()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        var web = new Web(server.Url);
        var password = Web.FirstPassword(server);

        // The body names both an action and a text, so every route gets a request it could act on.
        // Each one must still refuse it with 401 when no token is sent.
        foreach (var (method, path) in new[] { (HttpMethod.Get, "/api/admin/status"), (HttpMethod.Post, "/api/admin/power"), (HttpMethod.Put, "/api/admin/balance"),
                     (HttpMethod.Get, "/api/console/feed"), (HttpMethod.Post, "/api/console/command") })
            Assert.Equal(HttpStatusCode.Unauthorized, web.Send(method, path, new { action = "exit", text = "exit" }).Status);
        // A well-formed token that was never issued is refused, and the console check that follows
        // shows the server is still running.
        web.Token = new string('a', 64);
        Assert.Equal(HttpStatusCode.Unauthorized, web.Send(HttpMethod.Post, "/api/admin/power", new { action = "exit" }).Status);
        server.Ask("status", "0.5.0");

        Assert.Equal(HttpStatusCode.Unauthorized, web.Login("admin", "wrong-password"));
        Assert.Equal(HttpStatusCode.Unauthorized, web.Login("root", password));
    }

    /// <summary>A browser's side of the console: its token, and the calls the page makes.</summary>
    private sealed class Web(string url)
    {
        /// <summary>
        /// The 60 s timeout allows for slow admin calls such as power changes.
        /// </summary>
        public readonly HttpClient Http = new() { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(60) };
        public string? Token;

        /// <summary>The password the server made at its first start and logged once.</summary>
        public static string FirstPassword(Server server)
        {
            server.WaitFor("Web console login created");
            // The password is the first run of non-space characters after "username: admin" in the
            // log.
            return Regex.Match(server.Output, @"username: admin\s+password: (\S+)").Groups[1].Value;
        }

        public HttpStatusCode Login(string user, string password)
        {
            var r = Send(HttpMethod.Post, "/api/console/login", new { username = user, password });
            // The token changes only on success, so a failed login leaves any earlier token in
            // place.
            if (r.Status == HttpStatusCode.OK) Token = (string?)r.Json!["token"];
            return r.Status;
        }

        public void SignIn(string user, string password) => Assert.Equal(HttpStatusCode.OK, Login(user, password));

        public (HttpStatusCode Status, JsonNode? Json) Send(HttpMethod method, string path, object? body = null)
        {
            using var req = new HttpRequestMessage(method, path);
            if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            // A GET never carries a body, even when one is passed, as the refusal loop above does.
            if (body != null && method != HttpMethod.Get) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var r = Http.Send(req);
            var text = r.Content.ReadAsStringAsync().Result;
            // Empty or non-JSON replies, such as 204 and 401, give null Json. Callers that use
            // Json must expect a JSON reply.
            return (r.StatusCode, text.Length > 0 && r.Content.Headers.ContentType?.MediaType == "application/json" ? JsonNode.Parse(text) : null);
        }

        public JsonNode Get(string path)
        {
            var r = Send(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.OK, r.Status);
            return r.Json!;
        }

        public Feed Feed()
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "/api/console/feed");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            // ResponseHeadersRead returns once the headers arrive. Without it, .Result would wait
            // for the whole endless stream.
            var r = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).Result;
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            return new Feed(r);
        }
    }

    /// <summary>The live log as the page reads it: one JSON string per event.</summary>
    private sealed class Feed(HttpResponseMessage response) : IDisposable
    {
        private readonly StreamReader _in = new(response.Content.ReadAsStream());
        private readonly StringBuilder _seen = new();

        private string? Next()
        {
            // Each call to Next has 30 s; when that runs out, the read throws through .Result and
            // the test fails rather than hanging.
            using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            for (;;)
            {
                var line = _in.ReadLineAsync(patience.Token).AsTask().Result;
                if (line == null) return null;
                // Only "data: " lines carry events. Each payload is a JSON string, so quotes and
                // escapes are undone, and blank separator lines are skipped.
                if (line.StartsWith("data: ")) return JsonSerializer.Deserialize<string>(line[6..]);
            }
        }

        /// <summary>Reads until an event holds the text; gives everything read so far.</summary>
        public string Until(string text)
        {
            for (;;)
            {
                // The error shows all the feed read so far, to show what came instead.
                var line = Next() ?? throw new Xunit.Sdk.XunitException($"The feed ended before \"{text}\":\n{_seen}");
                _seen.AppendLine(line);
                // _seen is never cleared, so a later Until also returns the lines of every earlier
                // call.
                if (line.Contains(text)) return _seen.ToString();
            }
        }

        /// <summary>Waits for the server to end the feed.</summary>
        public void Ends() { while (Next() != null) { } }

        /// <summary>
        /// Disposing the response as well as the reader closes the connection to the server.
        /// </summary>
        public void Dispose() { _in.Dispose(); response.Dispose(); }
    }
}
