/*
 * Drives the desktop server panel end to end. Each test starts a Central, builds a server home
 * with Panel.Home, and launches ServerPanel.exe under xvfb-run through Panel. It then clicks,
 * types and presses keys through xdotool and waits for lines in the panel's log output. WaitFor
 * returns a position in that output which the next WaitFor takes back, so each expected line must
 * come after the one before it. Button positions are fixed client pixels of the panel's windows,
 * so a layout change in the panel moves the points these tests must click.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Game.Shared;
using Xunit;

namespace Game.Tests;

/// <summary>The desktop panel run under Mono on a virtual screen, starting the real server, clicked and typed at with xdotool.</summary>
public class PanelTests
{
    // Where the panel draws its buttons (client pixels of the 1140 x 660 window).
    const int StartX = 511, StopX = 597, RestartX = 688, ReloadX = 779, PluginsX = 870, SetupX = 961, WebX = 1067, HeaderY = 31;

    /// <summary>
    /// Only this test gives the panel's test mode 40 seconds instead of the default 120, short
    /// enough for Finish to wait until the panel stops the server and exits by itself.
    /// </summary>
    [Fact]
    public void StartsStopsRestartsReloadsAndTakesCommands()
    {
        using var central = Central.Start();
        // Registering with the central gives the home a key, so the panel's server starts and logs
        // "is up on" without going through setup.
        using var panel = new Panel(Panel.Home(central, central.Register("Panel test")), 40);
        var at = panel.WaitFor("is up on");
        Assert.Contains("#DEB248 Web console login created", panel.Output);   // a WARN line, in gold
        panel.Type("say hello panel");
        // The position returned by the first WaitFor makes this wait match only output logged
        // after the server came up.
        at = panel.WaitFor("[SERVER] hello panel", at);
        panel.Key("Up", "Return");                                           // the history brings it back
        // The echoed command appears with its own colour before the "> " prefix, which is how the
        // log tells typed commands apart from server lines.
        Assert.Contains("#E2682E > say hello panel", panel.Output);
        // Passing the earlier position means only a second "hello panel", the one sent again from
        // history, can satisfy this wait.
        at = panel.WaitFor("[SERVER] hello panel", at);
        panel.Click(ReloadX, HeaderY);
        at = panel.WaitFor("Reloaded.", at);
        panel.Click(RestartX, HeaderY);
        panel.Key("Return");                                                 // yes, restart the world
        at = panel.WaitFor("The world is back up", at);
        panel.Click(StopX, HeaderY);
        // Each wait starts after the previous match, so this stop message must follow the restart
        // message.
        at = panel.WaitFor("The server has stopped.", at);
        panel.Click(StartX, HeaderY);
        panel.WaitFor("is up on", at);
        panel.Finish();
    }

    /// <summary>
    /// Ann joins as a real player, and the panel's list, action buttons and dialogs are clicked by
    /// their pixel positions.
    /// </summary>
    [Fact]
    public void ListsThePlayersOnlineAndSendsTheirActions()
    {
        using var central = Central.Start();
        var home = Panel.Home(central, central.Register("Panel test"));
        using var panel = new Panel(home);
        var at = panel.WaitFor("is up on");
        // Join reads the Urls value that Home wrote, so the player connects to the very server the
        // panel started.
        using var ann = Join(Url(home), "tok-ann");
        at = panel.WaitFor("Ann joined", at);
        panel.Click(1000, 111);                                              // Ann, the first in the list
        panel.Click(970, 457);                                               // HEAL
        at = panel.WaitFor("> heal Ann", at);
        panel.Click(1076, 457);                                              // SET COINS
        // Typing goes to the "Set coins" dialog, which Window waits up to 20 seconds to find by
        // its exact title; Enter confirms the value.
        panel.Type("250", window: "Set coins");
        at = panel.WaitFor("> setcoins Ann 250", at);
        panel.Click(1076, 559);                                              // KICK, then yes
        panel.Key("Return");
        panel.WaitFor("> kick Ann", at);
        // After the kick, reads go on until the socket leaves the Open state or 20 seconds pass.
        // Each receive has its own 20-second cancellation, and an AggregateException from a closed
        // or cancelled link ends the loop.
        var buf = new byte[1 << 16];
        var end = DateTime.UtcNow.AddSeconds(20);
        while (ann.State == WebSocketState.Open && DateTime.UtcNow < end)
            try { ann.ReceiveAsync(buf, new CancellationTokenSource(20000).Token).Wait(); } catch (AggregateException) { break; }
        // The kick must have ended Ann's link from the server's side; an open socket here means it
        // was never sent away.
        Assert.NotEqual(WebSocketState.Open, ann.State);
    }

    /// <summary>
    /// A home with no server key makes the server refuse to start, and the panel's Setup dialog
    /// then writes the settings that let it run.
    /// </summary>
    [Fact]
    public void SetupRegistersTheServerThroughTheDialog()
    {
        using var central = Central.Start();
        // A null key leaves the Server section out of appsettings.Local.json.
        var home = Panel.Home(central, null);
        using var panel = new Panel(home);
        var at = panel.WaitFor("stopped unexpectedly");                     // no key yet: the server refuses to run
        Assert.Contains("Run:  ./Game.Server setup", panel.Output);          // the program's own name
        panel.Click(SetupX, HeaderY);
        const string setup = "Server setup";
        // Each field is clicked first to give it focus, and typed with enter: false so the dialog
        // is not submitted before the last field.
        panel.Click(250, 376, setup); panel.Type("Set up by the panel", setup, enter: false);
        panel.Click(130, 430, setup); panel.Type("Ann", setup, enter: false);
        panel.Click(380, 430, setup); panel.Type("pw", setup, enter: false);
        panel.Click(380, 740, setup); panel.Type("secret-pass-1", setup);   // Enter saves
        at = panel.WaitFor("Setup saved.", at);
        // The dialog rewrites the home's settings: the key it obtained starts with "sk_" and the
        // Api address still points at this test's central.
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(home, "appsettings.Local.json")))!;
        Assert.StartsWith("sk_", (string)saved["Server"]!["Key"]!);
        Assert.Equal(central.Url, (string?)saved["Api"]);
        Assert.True(File.Exists(Path.Combine(home, "console.json")));
        panel.Click(StartX, HeaderY);
        // After a restart the server names itself with the text typed into the dialog, which shows
        // it is now running on the new key.
        panel.WaitFor("as \"Set up by the panel\"", at);
    }

    /// <summary>
    /// The central's market is faked by a data folder holding Hello.dll and a market.json listing.
    /// Rewriting the listing's version makes an update appear between the install and the update
    /// steps.
    /// </summary>
    [Fact]
    public void PluginsWindowInstallsUpdatesAndRemovesFromTheMarket()
    {
        using var central = Central.Start();
        // Any .dll does for the market: this one holds no plugin, so a reload just finds none in it.
        var sold = Path.Combine(Directory.CreateDirectory(Path.Combine(central.Data, "market")).FullName, "Hello.dll");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "xunit.abstractions.dll"), sold);
        // Writes a one-entry listing for "hello" with the given version and a price of 0; it is
        // called once with "1.0" and again with "1.1".
        void Market(string version) => File.WriteAllText(Path.Combine(central.Data, "market.json"),
            $$"""[{"id":"hello","name":"Hello","version":"{{version}}","author":"Ann","price":0,"summary":"Says hello","file":"Hello.dll"}]""");
        Market("1.0");
        var home = Panel.Home(central, central.Register("Panel test"));
        var dll = Path.Combine(home, "plugins", "Hello.dll");
        using var panel = new Panel(home);
        var at = panel.WaitFor("is up on");
        panel.Click(PluginsX, HeaderY);
        const string win = "Untitled Survival - plugins";
        panel.Click(334, 29, win);                                           // FIND PLUGINS: asks the market for what is new
        // Nothing is logged when the market answers, so a fixed pause lets the list fill before a
        // row is clicked.
        Thread.Sleep(2000);
        panel.Click(40, 141, win);                                           // Hello
        panel.Click(60, 485, win);                                           // INSTALL
        at = panel.WaitFor("> market install hello", at);
        // Installing puts the file under the home's plugins folder; the wait polls for it for up
        // to 30 seconds.
        Wait(() => File.Exists(dll));
        // Appending changes the sold file's contents along with the version the listing now shows.
        File.AppendAllText(sold, "1.1");
        Market("1.1");
        panel.Click(206, 29, win);                                           // INSTALLED
        panel.Click(612, 484, win);                                          // REFRESH
        Thread.Sleep(2000);
        // In the INSTALLED tab the row for Hello sits higher (y 97) than in the market list (y
        // 141).
        panel.Click(40, 97, win);                                            // Hello, now with 1.1 out
        panel.Click(56, 484, win);                                           // UPDATE
        at = panel.WaitFor("> market update hello", at);
        // plugins/market.json records what was installed; the update is done once it holds "1.1".
        Wait(() => File.ReadAllText(Path.Combine(home, "plugins", "market.json")).Contains("\"1.1\""));
        panel.Click(40, 97, win);
        panel.Click(260, 484, win);                                          // REMOVE, then yes
        panel.Key("Return");
        at = panel.WaitFor("> market remove hello", at);
        Wait(() => !File.Exists(dll));
        panel.Click(376, 484, win);                                          // RELOAD PLUGINS
        panel.WaitFor("> reload", at);
    }

    /// <summary>
    /// The panel opens the web console through xdg-open, which Home replaced with a script that
    /// writes the address to opened.txt.
    /// </summary>
    [Fact]
    public void WebConsoleButtonOpensTheConsole()
    {
        using var central = Central.Start();
        var home = Panel.Home(central, central.Register("Panel test"));
        using var panel = new Panel(home);
        panel.WaitFor("is up on");
        panel.Click(WebX, HeaderY);
        Wait(() => File.Exists(Path.Combine(home, "opened.txt")));
        // The address must be the server's own Urls value with "/console" added. Trim drops the
        // newline that echo writes.
        Assert.Equal(Url(home) + "/console", File.ReadAllText(Path.Combine(home, "opened.txt")).Trim());
    }

    static string Url(string home) => (string)JsonNode.Parse(File.ReadAllText(Path.Combine(home, "appsettings.Local.json")))!["Urls"]!;

    /// <summary>
    /// Polls every 200 ms until done returns true, and throws an XunitException once the given
    /// number of seconds has passed. done is checked before the deadline, so a condition met just
    /// in time still passes.
    /// </summary>
    static void Wait(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > end) throw new Xunit.Sdk.XunitException("It did not happen in time."); Thread.Sleep(200); }
    }

    /// <summary>A player joining over WebSocket as the game does: key, sealed hello, sealed login.</summary>
    static ClientWebSocket Join(string url, string token)
    {
        var ws = new ClientWebSocket();
        // The same version header the game sends; the server refuses a plain WebSocket without it.
        ws.Options.SetRequestHeader("X-Game-Version", "0.5.0");
        // Replacing "http" with "ws" also turns https into wss.
        ws.ConnectAsync(new Uri(url.Replace("http", "ws") + "/ws"), default).Wait();
        var buf = new byte[1 << 16];
        // The server's first message carries its public key, and only that one message is read
        // here, into a 64 KiB buffer.
        var n = ws.ReceiveAsync(buf, default).Result.Count;
        using var rsa = RSA.Create();
        // The key arrives as base64 SubjectPublicKeyInfo in the decoded message's Text.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Wire.Decode(buf.AsSpan(0, n)).Text!), out _);
        var secret = RandomNumberGenerator.GetBytes(32);
        // The hello goes out unsealed and carries the 32-byte secret encrypted with RSA-OAEP and
        // SHA-256; every later message must be sealed with that secret.
        ws.SendAsync(Wire.Encode(new NetMsg { T = "hello", Text = Convert.ToBase64String(rsa.Encrypt(secret, RSAEncryptionPadding.OaepSHA256)) }), WebSocketMessageType.Binary, true, default).Wait();
        // The login token is sealed with a Seal built on the secret sent in the hello. The socket
        // is returned without reading further, so the caller owns whatever comes back.
        ws.SendAsync(new Seal(secret, false).Close(Wire.Encode(new NetMsg { T = "login", Text = token })), WebSocketMessageType.Binary, true, default).Wait();
        return ws;
    }
}

/// <summary>
/// ServerPanel.exe in its test mode (--shot) under xvfb-run, with the server at a home of its own. What the panel's log
/// shows comes back on its output, each piece after its colour; clicks and keys go in through xdotool.
/// </summary>
internal sealed class Panel : Run
{
    /// <summary>
    /// Path of the screenshot the test mode writes on exit; Finish checks that it exists.
    /// </summary>
    private readonly string _shot;
    /// <summary>
    /// DISPLAY and XAUTHORITY of the virtual screen, read from the first output line. Every xdotool
    /// call needs them to reach the panel.
    /// </summary>
    private readonly string _display, _auth;

    /// <summary>A copy of the server's build with its settings file: the panel starts the server itself.</summary>
    public static string Home(Central central, string? key)
    {
        // Server.NewHome gives a fresh home with the server's build in it; the settings file and
        // the xdg-open script are added to it here.
        var home = Server.NewHome();
        // Each home gets its own free port and keeps its world inside itself, so tests running
        // side by side do not share a port or a world.
        var settings = new JsonObject { ["Api"] = central.Url, ["Urls"] = "http://127.0.0.1:" + Built.FreePort(), ["World"] = Path.Combine(home, "world") };
        if (key != null) settings["Server"] = new JsonObject { ["Key"] = key };
        File.WriteAllText(Path.Combine(home, "appsettings.Local.json"), settings.ToJsonString());
        // Stands in for the desktop's browser: writes down the address it was asked to open.
        Directory.CreateDirectory(Path.Combine(home, "bin"));
        // The script writes its first argument into home/opened.txt; the home path is
        // single-quoted inside the script.
        File.WriteAllText(Path.Combine(home, "bin", "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{home}/opened.txt'\n");
        // Mode 0b111_101_101 is 0755: the owner may read, write and run the script, and everyone
        // else may read and run it.
        File.SetUnixFileMode(Path.Combine(home, "bin", "xdg-open"), (UnixFileMode)0b111_101_101);
        return home;
    }

    /// <summary>
    /// The base Run starts the process from Info. Expect waits for the line printed by sh before
    /// mono starts, for example "X :99 /tmp/x/Xauthority", and splitting it on spaces gives ":99"
    /// as the display and the path as the auth file.
    /// </summary>
    public Panel(string home, int seconds = 120) : base(Info(home, seconds))
    {
        _shot = Path.Combine(home, "shot.png");
        Expect("X :");
        var first = _lines.First(l => l.StartsWith("X :")).Split(' ');
        (_display, _auth) = (first[1], first[2]);
    }

    /// <summary>
    /// Fails at once with an install hint if mono, xvfb-run or xdotool is missing from any PATH
    /// directory.
    /// </summary>
    private static ProcessStartInfo Info(string home, int seconds)
    {
        foreach (var tool in new[] { "mono", "xvfb-run", "xdotool" })
            if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, tool))))
                throw new Xunit.Sdk.XunitException($"The panel tests need {tool}: apt-get install mono-runtime libmono-system-windows-forms4.0-cil "
                    + "libmono-system-net-http4.0-cil libmono-system-runtime4.0-cil libgdiplus xvfb xauth xdotool fonts-dejavu-core");
        // Takes the build configuration from the test output folder: ".../bin/Debug/net8.0/" is
        // trimmed, its parent is ".../bin/Debug", and the name of that parent is "Debug".
        var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        // The panel is a net48 build run under mono, taken from the same configuration as the
        // tests.
        var exe = Path.Combine(Built.Root, "Game.ServerPanel", "bin", config, "net48", "ServerPanel.exe");
        // Both output streams are redirected, so the base Run can collect the log lines the panel
        // prints.
        var info = new ProcessStartInfo("xvfb-run") { WorkingDirectory = home, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // xvfb-run -a picks a free display, and -s passes the screen size. sh echoes DISPLAY and
        // XAUTHORITY, then execs mono with the panel as $0 and the remaining arguments as "$@".
        // The panel is given the server binary in the home, the screenshot path and the test-mode
        // seconds.
        foreach (var a in new[] { "-a", "-s", "-screen 0 1280x1024x24", "sh", "-c", "echo \"X $DISPLAY $XAUTHORITY\"; exec mono \"$0\" \"$@\"", exe,
                     "--server", Path.Combine(home, "Game.Server"), "--shot", Path.Combine(home, "shot.png"), "--cmdat", "0", "--seconds", seconds.ToString() })
            info.ArgumentList.Add(a);
        // The home's bin folder is put first on PATH, so the panel's browser call runs the
        // xdg-open script instead of a desktop browser.
        info.Environment["PATH"] = Path.Combine(home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        return info;
    }

    /// <summary>
    /// Runs xdotool on the panel's display and waits for it to exit, returning what it wrote to
    /// standard output; Window uses that output for window ids.
    /// </summary>
    private string Xdo(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["DISPLAY"] = _display;
        info.Environment["XAUTHORITY"] = _auth;
        using var x = Process.Start(info)!;
        var said = x.StandardOutput.ReadToEnd();
        x.WaitForExit();
        return said;
    }

    /// <summary>
    /// Searches for a window whose name matches the title exactly, using ^ and $ anchors. When
    /// several match, the last id listed is used. It retries every 200 ms for up to 20 seconds and
    /// fails with the panel's output.
    /// </summary>
    private string Window(string title)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var ids = Xdo("search", "--name", "^" + title + "$").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length > 0) return ids[^1];
            if (DateTime.UtcNow > end) throw new Xunit.Sdk.XunitException($"No window \"{title}\". Output:\n{Output}");
            Thread.Sleep(200);
        }
    }

    /// <summary>Clicks at a point of a window, given in its client pixels.</summary>
    public void Click(int x, int y, string window = "Untitled Survival - server")
    {
        // With --window the coordinates are relative to that window, and "click 1" is the left
        // button. The half-second pause lets the panel react before the next step.
        Xdo("mousemove", "--window", Window(window), x.ToString(), y.ToString(), "click", "1");
        Thread.Sleep(500);
    }

    public void Key(params string[] keys)
    {
        // Pauses before and after the keys, and xdotool leaves 200 ms between them, so dialogs
        // opened by the previous click have time to appear and close.
        Thread.Sleep(500);
        Xdo(["key", "--delay", "200", .. keys]);
        Thread.Sleep(500);
    }

    /// <summary>Types into the window's focused box, then presses Enter unless told not to.</summary>
    public void Type(string text, string window = "Untitled Survival - server", bool enter = true)
    {
        // Focuses the window first so the keystrokes land in it; characters are typed 40 ms apart.
        Xdo("windowfocus", Window(window));
        Xdo("type", "--delay", "40", text);
        if (enter) Key("Return");
    }

    /// <summary>Lets the test mode run out: the panel takes its screenshot and closes, stopping the server first.</summary>
    public void Finish()
    {
        // Waits from the current line count, so a stop message logged earlier cannot satisfy it.
        // The 90 seconds cover the rest of the 40-second test mode. The panel must then exit with
        // code 0 and leave its screenshot.
        WaitFor("The server has stopped.", _lines.Count, 90);
        Assert.Equal(0, Exit());
        Assert.True(File.Exists(_shot));
    }
}
