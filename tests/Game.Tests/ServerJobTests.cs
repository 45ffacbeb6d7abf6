/*
 * Tests the server program's jobs by running Game.Server.dll as its own process in a fresh home
 * folder, next to a central service. Job runs one-off jobs to their exit with answers piped in:
 * setup, and the offline admin jobs that edit the world's JSON files. Server.Start keeps a server
 * running, so Ask can send console lines and wait for the answers. Many checks read back the files
 * the program writes, such as appsettings.Local.json, console.json and the playerdata files,
 * through Json. Each test uses its own home and central service, so no test sees another's files.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Game.Shared;
using Xunit;

namespace Game.Tests;

/// <summary>The server's jobs as its owner runs them: setup, the offline admin jobs, the program console,
/// the world console, and the world kept across runs.</summary>
public class ServerJobTests
{
    /// <summary>
    /// The same id names Ann's playerdata file and marks her structures as hers in the purge check.
    /// </summary>
    private const string AnnId = "0123456789abcdef01234567";

    /// <summary>Puts Ann into the world as a saved player, as her first join would have.</summary>
    private static string PreWriteAnn(string home)
    {
        // Each player is one JSON file under world/playerdata, named by id. Ann starts with 10
        // coins and 2 wood, the numbers the grant checks build on.
        var dir = Directory.CreateDirectory(Path.Combine(home, "world", "playerdata")).FullName;
        var file = Path.Combine(dir, AnnId + ".json");
        File.WriteAllText(file, "{\"id\":\"" + AnnId + "\",\"name\":\"Ann\",\"roles\":[\"member\"],\"state\":{\"coins\":10,\"inv\":{\"wood\":2}}}");
        return file;
    }

    private static JsonNode Json(string file) => JsonNode.Parse(File.ReadAllText(file))!;

    /// <summary>Runs one of the server's jobs to its end: the exit code and what it printed.</summary>
    private static (int Code, string Output) Job(string home, string args, string api, params string[] answers)
    {
        // The job runs with the home as its working folder and learns the central address from the
        // GAME_Api variable.
        using var run = new Run(Path.Combine(home, "Game.Server.dll"), args, home, new Dictionary<string, string> { ["GAME_Api"] = api });
        foreach (var a in answers) run.Send(a);
        // Input is closed after the last answer, so a job that asks for more reads end of input
        // rather than waiting for a line that never comes.
        run.CloseInput();
        return (run.Exit(), run.Output);
    }

    [Fact]
    public void SetupPipedAsThePanelDoesRegistersAndWritesTheSettings()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        // The panel's order: port, who may connect, proxy, routers, +, name, user, password, listed, address, console user, password.
        var (code, output) = Job(home, "setup", central.Url, "5123", "2", "n", "-", "+", "Piped", "Ann", "pw", "y", "play.example.com", "boss", "longenough");
        Assert.True(code == 0, output);
        var settings = Json(Path.Combine(home, "appsettings.Local.json"));
        Assert.Equal("http://127.0.0.1:5123", (string?)settings["Urls"]);
        var key = (string)settings["Server"]!["Key"]!;
        // Server keys carry the sk_ prefix, the same shape the refusal test below checks.
        Assert.StartsWith("sk_", key);
        Assert.True((bool)settings["Server"]!["Listed"]!);
        Assert.Equal("play.example.com", (string?)settings["Server"]!["Address"]);
        // The new key is also recorded in the central service's servers.json.
        Assert.Contains(key, File.ReadAllText(Path.Combine(central.Data, "servers.json")));
        var login = Json(Path.Combine(home, "console.json"));
        Assert.Equal("boss", (string?)login["user"]);

        // Again with the key and password kept ("-" and an empty line), unlisted, for anyone.
        (code, output) = Job(home, "setup", central.Url, "5124", "1", "n", "-", "-", "n", "root", "");
        Assert.True(code == 0, output);
        settings = Json(Path.Combine(home, "appsettings.Local.json"));
        Assert.Equal("http://0.0.0.0:5124", (string?)settings["Urls"]);
        Assert.Equal(key, (string?)settings["Server"]!["Key"]);
        Assert.False((bool)settings["Server"]!["Listed"]!);
        var kept = Json(Path.Combine(home, "console.json"));
        Assert.Equal("root", (string?)kept["user"]);
        // The hash is unchanged even though the user changed, so keeping the password keeps its
        // stored hash.
        Assert.Equal((string?)login["hash"], (string?)kept["hash"]);
    }

    [Fact]
    public void SetupRefusesWrongAnswersAndSavesNothing()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        var settings = Path.Combine(home, "appsettings.Local.json");
        (string[] Answers, string Says)[] wrong =
        [
            (["99999"], "not a port number"),
            (["5123", "1", "n", "10.0.0.300"], "Not an address or a range"),
            (["5123", "1", "n", "-", "notakey"], "not a server key"),
            (["5123", "1", "n", "-", "+", "Srv", "Ann", "wrong"], "Could not register"),
            (["5123", "1", "n", "-", "sk_pastedpastedpastedpasted1234", "y", "not an address!"], "not an address players could type"),
        ];
        // Each answer list ends at its wrong answer, for example an octet of 300 in the range, or
        // the password wrong for registration. The job must exit with 1, say why and write no
        // settings, so nothing from the good answers before it is saved.
        foreach (var (answers, says) in wrong)
        {
            var (code, output) = Job(home, "setup", central.Url, answers);
            Assert.True(code == 1, output);
            Assert.Contains(says, output);
            Assert.False(File.Exists(settings), output);
        }
        // No failed run writes the console login either.
        Assert.False(File.Exists(Path.Combine(home, "console.json")));
    }

    [Fact]
    public void FirstTypedRunAsksTheQuestionsAgainWhereWrongThenStarts()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        var port = Built.FreePort();
        // A terminal for the program, so it asks as it does at a keyboard (secrets read key by key).
        var info = new ProcessStartInfo("script", "-qfec \"dotnet Game.Server.dll\" /dev/null")
        {
            WorkingDirectory = home, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The program runs inside a pseudo terminal made by script, whose own record goes to
        // /dev/null. This makes it ask as it would at a keyboard, while its output still comes
        // back through script's output. GAME_Api gives it the central address.
        info.Environment["GAME_Api"] = central.Url;
        using var p = Process.Start(info)!;
        var output = new StringBuilder();
        // Output arrives on another thread, so the buffer is locked both when a line is added and
        // when Seen reads it.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        string Seen() { lock (output) return output.ToString(); }
        void Until(string text)
        {
            // Polls every 100 ms for up to 60 seconds. It fails at once if the process has exited,
            // printing all it has seen.
            for (var end = DateTime.UtcNow.AddSeconds(60); !Seen().Contains(text); Thread.Sleep(100))
                if (DateTime.UtcNow > end || p.HasExited) throw new Xunit.Sdk.XunitException($"No \"{text}\". Output:\n{Seen()}");
        }
        // The finally kills the whole process tree if anything fails before exit, so no server
        // keeps running after the test.
        try
        {
            // n leaves the server unlisted, so no address is asked. The empty console user falls
            // back to admin, checked at the end, and short is refused as under 8 characters before
            // longenough is taken.
            foreach (var a in new[] { port.ToString(), "2", "n", "-", "+", "Typed", "Ann", "pw", "n", "", "short", "longenough" })
                p.StandardInput.Write(a + "\n");
            p.StandardInput.Flush();
            // The port comes from Built.FreePort, so the up message can be matched exactly.
            Until("is up on http://127.0.0.1:" + port);
            Assert.Contains("at least 8 characters", Seen());
            using var http = new HttpClient();
            Assert.Contains("\"name\":\"Typed\"", http.GetStringAsync($"http://127.0.0.1:{port}/api/info").Result);
            p.StandardInput.Write("exit\n");
            p.StandardInput.Flush();
            Assert.True(p.WaitForExit(30_000), Seen());
        }
        finally { if (!p.HasExited) p.Kill(true); }
        Assert.Equal("admin", (string?)Json(Path.Combine(home, "console.json"))["user"]);
    }

    [Fact]
    public void OfflineAdminJobsChangeTheWorldFilesAndRefuseWhileItRuns()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        var ann = PreWriteAnn(home);
        // op given ann in lower case still finds Ann.
        Assert.Equal(0, Job(home, "op ann", central.Url).Code);
        Assert.Contains("admin", Json(ann)["roles"]!.ToJsonString());
        Assert.Equal(0, Job(home, "deop Ann", central.Url).Code);
        Assert.DoesNotContain("admin", Json(ann)["roles"]!.ToJsonString());
        // Grants add to the saved numbers: coins 10 + 5 = 15 and wood 2 - 1 = 1.
        Assert.Equal(0, Job(home, "grant Ann coins 5", central.Url).Code);
        Assert.Equal(0, Job(home, "grant Ann wood -1", central.Url).Code);
        Assert.Equal(15, (int)Json(ann)["state"]!["coins"]!);
        Assert.Equal(1, (int)Json(ann)["state"]!["inv"]!["wood"]!);
        // The words after the name become the ban reason.
        Assert.Equal(0, Job(home, "ban Ann was rude", central.Url).Code);
        Assert.True((bool)Json(ann)["banned"]!);
        Assert.Equal("was rude", (string?)Json(ann)["banReason"]);
        Assert.Equal(0, Job(home, "unban Ann", central.Url).Code);
        Assert.False((bool)Json(ann)["banned"]!);

        // Wrong arguments print the usage; an unknown player only a note.
        foreach (var args in new[] { "op", "deop Ann extra", "ban", "grant Ann nosuchitem 3", "grant Ann coins many", "purge-player" })
        {
            // Missing or extra arguments, an unknown item, a non-number amount and a purge with no
            // name all exit with 1 and print the usage.
            var (code, output) = Job(home, args, central.Url);
            Assert.True(code == 1 && output.Contains("Usage"), args + ": " + output);
        }
        // An unknown player is not an error: the job exits with 0 and prints a note.
        var (none, note) = Job(home, "op Nobody", central.Url);
        Assert.True(none == 0 && note.Contains("Nobody called Nobody"), note);

        using (var server = Server.Start(central, central.Register(), home).Up())
        {
            // While the server runs, the job refuses with exit 1. Ann is still unbanned after the
            // server stops, so nothing was written.
            var (code, output) = Job(home, "ban Ann", central.Url);
            Assert.True(code == 1 && output.Contains("The server is running"), output);
        }
        Assert.False((bool)Json(ann)["banned"]!);

        // What Ann built goes with her; what others built stays.
        File.WriteAllText(Path.Combine(home, "world", "regions", "r.0.0.json"),
            $$"""[{"id":"s1","owner":"{{AnnId}}","piece":1,"gx":1,"gz":1},{"id":"s2","owner":"someone","piece":1,"gx":3,"gz":3}]""");
        // The region file holds one structure owned by Ann's id and one owned by someone else. The
        // purge must drop s1 and her player file, and keep s2.
        var (purged, said) = Job(home, "purge-player Ann", central.Url);
        Assert.True(purged == 0 && said.Contains("1 structures"), said);
        Assert.False(File.Exists(ann));
        var left = File.ReadAllText(Path.Combine(home, "world", "regions", "r.0.0.json"));
        Assert.Contains("s2", left);
        Assert.DoesNotContain("s1", left);
    }

    [Fact]
    public void ProgramConsoleSwitchesTheWorldAndManagesTheLogin()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register("Console test")).Up();
        // A server started with no console login creates one on start.
        server.WaitFor("Web console login created");
        server.Ask("registration", "as \"Console test\", id srv_");
        var login = File.ReadAllText(Path.Combine(server.Home, "console.json"));
        // Without a password the command only prints usage, and the file stays byte for byte the
        // same.
        server.Ask("console-login boss", "Usage: console-login");
        Assert.Equal(login, File.ReadAllText(Path.Combine(server.Home, "console.json")));
        server.Ask("console-login boss longenough", "now \"boss\"");
        Assert.Equal("boss", (string?)Json(Path.Combine(server.Home, "console.json"))["user"]);

        // stop halts only the world. World commands then ask for start, while the program goes on
        // serving /api/info.
        server.Ask("stop", "The world has stopped");
        server.Ask("status", "The world is stopped");
        server.Ask("time noon", "Type start first");
        using var http = new HttpClient();
        Assert.Contains("\"name\":\"Console test\"", http.GetStringAsync(server.Url + "/api/info").Result);
        server.Ask("start", "The world is up");
        // A second start is refused because the world is already running.
        server.Ask("start", "already running");
        server.Ask("restart", "The world is back up");
        server.Ask("status", "0 online");
        server.Ask("exit", "Saving and closing");
        // exit saves and ends the program with code 0.
        Assert.Equal(0, server.Exit());
    }

    [Fact]
    public void StartRefusesAKeyThatIsNotGoodAndWaitsForAnUnreachableCentral()
    {
        using var central = Central.Start();
        (string? Key, string Says)[] refused =
        [
            (null, "has not been set up yet"),
            ("not-a-key", "is not a server key"),
            ("sk_unknownunknownunknownunknown1", "does not accept this server's key"),
        ];
        // Each bad key ends the start with exit 1: no key at all, a value without the key's shape,
        // and a well-formed key the central service does not know.
        foreach (var (key, says) in refused)
        {
            using var server = Server.Start(central, key);
            Assert.Equal(1, server.Exit());
            Assert.Contains(says, server.Output);
        }

        // A blocked server is stopped by what the central service answers.
        var data = Built.TempDir();
        // A second central service runs on its own data, where this key is marked blocked with a
        // reason. A plain start with that key gets the reason back and exits 1.
        File.WriteAllText(Path.Combine(data, "servers.json"),
            """[{"key":"sk_blockedblockedblockedblocked12","id":"srv_b","name":"B","owner":"Ann","blocked":true,"reason":"cheating"}]""");
        var url = "http://127.0.0.1:" + Built.FreePort();
        using (var blocking = new Run(Path.Combine(Built.Central, "CentralService.dll"), $"--data {data} --urls {url}", data))
        {
            blocking.WaitFor("Now listening");
            var home = Server.NewHome();
            File.WriteAllText(Path.Combine(home, "appsettings.Local.json"), """{"Server":{"Key":"sk_blockedblockedblockedblocked12"}}""");
            var (code, output) = Job(home, "", url);
            Assert.True(code == 1 && output.Contains("blocked by Untitled Survival: cheating"), output);
        }

        // Nobody answering at the central address: the server still starts, and says it is waiting.
        var lonely = Server.NewHome();
        // Api points at a free port where nothing listens. The server still comes up, says it
        // can't reach the central service, reports it is waiting when asked for its registration,
        // and exits 0.
        File.WriteAllText(Path.Combine(lonely, "appsettings.Local.json"), $$"""{"Api":"http://127.0.0.1:{{Built.FreePort()}}","Urls":"http://127.0.0.1:{{Built.FreePort()}}","Server":{"Key":"{{central.Register()}}"} }""");
        using var waiting = new Run(Path.Combine(lonely, "Game.Server.dll"), "", lonely);
        waiting.WaitFor("is up on", 0, 90);
        Assert.Contains("Can't reach", waiting.Output);
        waiting.Ask("registration", "Waiting for");
        waiting.Send("exit");
        Assert.Equal(0, waiting.Exit());
    }

    [Fact]
    public void WorldConsoleListsEveryCommandAndAnswersEach()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        var from = server.Ask("help", "Commands (");
        // Every command in Economy.Commands must be listed with its usage, minus the leading
        // slash, and its blurb. The search starts one line before the header.
        foreach (var c in Economy.Commands) server.WaitFor(c.Usage.TrimStart('/') + "  -  " + c.Blurb, from - 1);
        server.Ask("nosuchcommand", "Unknown command \"nosuchcommand\"");
        server.Ask("? tp", "tp <x> [y] <z>");

        // Each command on its own, each followed by a marker, so every one must answer before the next
        // (reload answers from a later job of its own).
        server.Ask("reload", "Reloaded");
        // stop and restart would take the world down, and reload answers from a later job, so they
        // are left out here. reload is asked once above with its own wait.
        foreach (var c in Economy.Commands.Where(c => c.Name is not ("stop" or "restart" or "reload")))
        {
            // Each command is sent bare and then followed by a say marker. The marker's line must
            // be more than one line past the count taken before, so the command printed something
            // of its own first.
            var before = server.Output.Split('\n').Length;
            server.Send(c.Name);
            var mark = server.Ask("say mark-" + c.Name, "[SERVER] mark-" + c.Name);
            Assert.True(mark - before > 1, c.Name + " said nothing");
        }
        // No command in the run may print an exception or an ERROR line anywhere in the output.
        Assert.DoesNotContain("Exception", server.Output);
        Assert.DoesNotContain("ERROR", server.Output);

        // Some of them, and that they did what they said.
        server.Ask("set motd Hello there", "motd is now Hello there");
        using var http = new HttpClient();
        // The new motd shows up in /api/info.
        Assert.Contains("\"motd\":\"Hello there\"", http.GetStringAsync(server.Url + "/api/info").Result);
        server.Ask("summon wolf 5 5 2", "Spawned 2 x wolf");
        server.Ask("mob list", "2 x wolf");
        server.Ask("butcher", "Removed 2 creatures");
        server.Ask("holo create h1 5 60 5 Hello", "Made hologram h1");
        server.Ask("holo list", "h1  at X 5 Y 60 Z 5");
        server.Ask("bossbar set b1 50 red Title", "Bar b1 is showing at 50%");
        server.Ask("bossbar list", "b1  50%  red");
        // tune prints the old and new values. Asking again shows the value next to the game's
        // default of 5.
        server.Ask("tune economy.dash-distance 7", "economy.dash-distance 5 -> 7");
        server.Ask("tune economy.dash-distance", "= 7 (the game's own: 5)");
        // 25 is not an hour, so time prints its usage.
        server.Ask("time 25", "Usage: time");
        server.Ask("setcoins Nobody 5", "Nobody called Nobody");
    }

    [Fact]
    public void WorldConsoleCommandsReachAPlayerOnline()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        // A player joins over a websocket with the token tok-ann and appears as Ann once welcomed.
        using var ann = GameClient.Ws(server, "tok-ann");
        ann.Wait("welcome");
        server.Ask("who Ann", "Ann (member)");
        server.Ask("roles Ann", "Ann: member");
        server.Ask("msg Ann psst", "Whispered to Ann");
        ann.Wait("chat", m => m.Text == "psst");
        server.Ask("tp Ann 10 64 20", "Sent Ann to X 10 Y 64 Z 20");
        ann.Says("teleported you");
        server.Ask("gamemode creative Ann", "creative");
        // kill is refused while Ann is in creative mode, and works once she is back in survival.
        server.Ask("kill Ann", "Ann is in creative mode");
        server.Ask("gamemode survival Ann", "survival");
        server.Ask("kill Ann", "Killed Ann");
        server.Ask("heal Ann", "Healed Ann");
        server.Ask("give Ann wood 3", "Gave Ann 3 wood");
        server.Ask("clear Ann", "Emptied Ann's inventory");
        ann.Says("emptied your inventory");
        server.Ask("effect Ann give fleet 30", "Ann has Fleet");
        server.Ask("title Ann Hello|there", "Shown to Ann");
        // The test expects 60 experience to bring Ann to level 2.
        server.Ask("givexp Ann 60", "Ann got 60 experience and is level 2");
        server.Ask("kick Ann go away", "Kicked Ann");
        server.WaitFor("Ann left");
        // After the kick the online list is empty.
        server.Ask("list", "Online (0)");
    }

    [Fact]
    public void WorldIsSavedWhileItRunsAndOnStopAndComesBack()
    {
        using var central = Central.Start();
        var key = central.Register();
        var home = Server.NewHome();
        var ann = PreWriteAnn(home);
        using (var server = Server.Start(central, key, home).Up())
        {
            // Ann is not connected, so the change goes to her saved player and the answer marks it
            // as offline. The loop then polls her file for up to 10 seconds.
            server.Ask("setcoins Ann 77", "Ann now has 77 coins (offline)");
            // The saver writes it within its four seconds, with nothing asked of it.
            for (var end = DateTime.UtcNow.AddSeconds(10); (int?)Json(ann)["state"]?["coins"] != 77; Thread.Sleep(200))
                Assert.True(DateTime.UtcNow < end, "Ann's coins were not saved while the server ran.");

            // Each of these settings is changed, then the program exits normally. A second run in
            // the same home must show all of them again.
            server.Ask("setworldspawn 12 34", "World spawn set to X 12, Z 34");
            server.Ask("time 18", "Time set to 18:00");
            server.Ask("weather storm 5", "Weather set to storm");
            server.Ask("rule pvp off", "pvp is now off");
            server.Ask("region create spawnzone 0 0 50 50", "Created spawnzone");
            server.Ask("role create builder", "Created the builder role");
            server.Ask("set max-players 12", "max-players is now 12");
            server.Ask("ban Ann spam", "Banned Ann");
            server.Send("exit");
            Assert.Equal(0, server.Exit());
        }
        using (var again = Server.Start(central, key, home).Up())
        {
            again.Ask("status", "time 18:");
            again.WaitFor("spawn X 12 Z 34");
            again.WaitFor("Weather: storm");
            again.Ask("rule", "pvp = off");
            again.Ask("region list", "spawnzone: box X 0..50, Z 0..50");
            again.Ask("role list", "builder");
            // Ann's coins and her ban with its reason come back together.
            again.Ask("who Ann", "coins 77  BANNED: spam");
            using var http = new HttpClient();
            // max-players 12 shows up as "max":12 in /api/info.
            Assert.Contains("\"max\":12", http.GetStringAsync(again.Url + "/api/info").Result);
        }
    }
}
