/*
 * Runs the program in one of three modes chosen from the arguments: interactive setup, an offline
 * management job against the world files, or the game server itself. The host configuration is
 * layered from in-memory defaults, then the settings files, then GAME_ environment variables, and
 * a TCP gateway sits in front of every Kestrel connection. In server mode it checks the server
 * key, registers with central through a first beat, opens the world, starts a heartbeat loop and
 * maps /api/info, /ws, the web console and the admin API. The open world lives in shared locals
 * (world, store, run, saver, loop). Stop, start and restart change them one at a time under a
 * semaphore, which shutdown finally takes and keeps.
 */
using System.Runtime.InteropServices;
using Game.Server;
using Game.Shared;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration.Memory;

public partial class Program
{
    /// <summary>
    /// Returns the process exit code: 0 when the job or the server finished normally, 1 when a job
    /// is misused or startup fails, and setup's own result when setup runs alone.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        const string gameName = "Untitled Survival";
        const string versionName = "0.5.0";

        // The program's own folder, not the working directory. It is the content root and the base
        // for settings, roles, plugins and a relative world path.
        var home = AppContext.BaseDirectory;

        // Only a lone "setup" argument runs setup and exits with its result. Nothing else starts,
        // so new settings take effect on the next start.
        if (args.Length == 1 && args[0] == "setup")
        {
            int done = await Setup.Run(home);
            if (done == 0) Console.WriteLine("  Start the server to use the new settings.");
            return done;
        }

        // On a plain start, setup runs first when Setup.Needed asks for it, but never when input
        // comes from a pipe or file. A failed setup ends the program with 1.
        if (args.Length == 0 && Setup.Needed(home) && !Console.IsInputRedirected)
            if (await Setup.Run(home) != 0) return 1;

        // ContentRootPath = home makes the builder look for the appsettings files next to the
        // program, wherever it was started from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = home
        });

        // Defaults: the settings files and GAME_ variables below override them.
        builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource
        {
            InitialData = new Dictionary<string, string?>
            {
                ["Urls"] = "http://localhost:5080",
                ["Logging:LogLevel:Default"] = "Information",
                ["Logging:LogLevel:Microsoft.AspNetCore"] = "Warning",
                ["Logging:LogLevel:Microsoft.Hosting.Lifetime"] = "Warning"
            }
        });
        // Added after the builder's default sources, so appsettings.Local.json overrides
        // appsettings.json. The GAME_ variables added next override both; for example
        // GAME_Server__Key becomes Server:Key.
        builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true);
        builder.Configuration.AddEnvironmentVariables("GAME_");

        // The Windows panel reads the output through a UTF-8 pipe: without this,
        // pound signs arrived as diamonds.
        ConsoleHub.Panel = Environment.GetEnvironmentVariable("SURVIVAL_PANEL") == "1";
        if (ConsoleHub.Panel)
        {
            // UTF8Encoding(false) writes no byte-order mark at the start of the stream.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            Console.InputEncoding = new System.Text.UTF8Encoding(false);
        }

        // All default logging providers are removed so that log output goes only through
        // GameLogProvider.
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new GameLogProvider());
        builder.Services.AddCors();

        // The gateway is created before Build because Kestrel's connection middleware below must
        // capture it.
        var gateway = new TcpGateway();
        // Trust returns the TrustedRouters entries it could not use; they are warned about further
        // down, once a logger exists. A missing section counts as an empty list.
        var trusted = gateway.Trust(builder.Configuration.GetSection("TrustedRouters").Get<string[]>() ?? []);

        // Each connection on every endpoint goes to gateway.OnConnection first, together with the
        // next delegate it can hand the connection on to.
        builder.WebHost.ConfigureKestrel(o => o.ConfigureEndpointDefaults(listen =>
            listen.Use(next => ctx => gateway.OnConnection(ctx, next))));

        // Kestrel waiting 30 seconds for a chunk that never comes holds Stop up,
        // and with it the Windows service. What is still running after 8 is
        // simply cut off.
        builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o =>
            o.ShutdownTimeout = TimeSpan.FromSeconds(8));

        // The in-memory default always sets Urls, so this fallback to all interfaces on 5080 only
        // applies when a later source sets Urls to an empty string.
        if (String.IsNullOrEmpty(builder.Configuration["Urls"]))
            builder.WebHost.UseUrls("http://0.0.0.0:5080");

        // The logger exists only from here on, so the gateway gets its Log now; connections are
        // not served until the app runs.
        var app = builder.Build();
        var log = app.Logger;
        gateway.Log = log;

        foreach (var entry in trusted)
            log.LogWarning("TrustedRouters: \"{Entry}\" is not an address or a range like 203.0.113.0/24 - ignored", entry);

        // The world's files: the World setting, else world/ next to the program.
        var worldSetting = app.Configuration["World"];
        // GetFullPath with home as base: a relative World such as saves/a becomes home/saves/a,
        // and an absolute path is kept as is.
        var worldDir = Path.GetFullPath(!String.IsNullOrEmpty(worldSetting) ? worldSetting : "world", home);
        // Roles are loaded before the job branch because op and deop need them. OpenWorld loads
        // them again on every start.
        var roles = new RoleBook(home, log);
        roles.Load();

        // ---------------- job: manage (stop on its own when it is done) -----------
        string[] jobs = ["op", "deop", "ban", "unban", "grant", "purge-player"];

        // Only a known job name as the first argument takes this branch; any other arguments fall
        // through to the server start.
        if (args.Length > 0 && jobs.Contains(args[0]))
        {
            // A job refuses to run while Store.InUse reports the world folder in use, so it never
            // edits files a running server holds.
            if (Store.InUse(worldDir))
            {
                Console.WriteLine("The server is running. Type the command into its console instead.");
                return 1;
            }

            // No logger here: jobs report to the console directly.
            var files = new Store(worldDir, null);
            try
            {
                files.Open();
                switch (args[0])
                {
                    // Structures are removed before the player record, both by the player's Id.
                    // The count returned is printed.
                    case "purge-player" when args.Length == 2:
                        var victim = Player(args[1]);
                        if (victim == null) return 0;
                        int blocks = files.RemoveStructuresOf(victim.Id);
                        files.RemovePlayer(victim.Id);
                        Console.WriteLine($"Removed {victim.Name} and {blocks} structures from this world.");
                        return 0;

                    // Needs exactly four arguments. Because && binds tighter than ||, it falls
                    // through to the usage text when the item is neither coins nor a built-in id,
                    // or when the amount is not an integer. A negative amount parses and is added
                    // as is.
                    case "grant" when args.Length == 4:
                        string item = args[2].ToLowerInvariant();
                        if (item != "coins" && !Array.Exists(Items.Builtin, i => i.Id == item)
                            || !int.TryParse(args[3], out int amount)) break;
                        var owner = Player(args[1]);
                        if (owner == null) return 0;
                        files.Change(owner, f =>
                        {
                            // A player with no saved state gets a fresh PlayerDoc first. An item
                            // not yet in the inventory counts as 0, so 3 wood plus grant 5 gives
                            // 8.
                            f.State ??= new PlayerDoc();
                            if (item == "coins") f.State.Coins += amount;
                            else f.State.Inv[item] = f.State.Inv.GetValueOrDefault(item) + amount;
                        });
                        Console.WriteLine($"Gave {owner.Name} {amount} {item}.");
                        return 0;

                    // The when guard covers both patterns, so op and deop each need exactly two
                    // arguments.
                    case "op" or "deop" when args.Length == 2:
                        var changed = Player(args[1]);
                        if (changed == null) return 0;
                        // Without an admin role in roles.yml there is nothing to give or take, and
                        // nothing is written.
                        if (!roles.All.ContainsKey("admin"))
                        {
                            Console.WriteLine("roles.yml has no role called admin.");
                            return 0;
                        }
                        // A player with no explicit role list starts from roles.Initial(false).
                        // Removing admin before adding it means op never adds it twice and deop
                        // keeps every other role. The whole list is then stored on the player.
                        var held = new List<string>(changed.Roles ?? roles.Initial(false));
                        held.Remove("admin");
                        if (args[0] == "op") held.Add("admin");
                        files.Change(changed, f => f.Roles = held);
                        Console.WriteLine(args[0] == "op"
                            ? $"{changed.Name} now has the admin role."
                            : $"{changed.Name} no longer has the admin role.");
                        return 0;

                    // Everything after the name is joined with spaces as the reason; with no
                    // reason, BanReason is stored as null.
                    case "ban" when args.Length >= 2:
                        var banned = Player(args[1]);
                        if (banned == null) return 0;
                        string reason = String.Join(' ', args.Skip(2));
                        files.Change(banned, f => { f.Banned = true; f.BanReason = reason.Length > 0 ? reason : null; });
                        Console.WriteLine($"Banned {banned.Name} from this server.");
                        return 0;

                    case "unban" when args.Length == 2:
                        var freed = Player(args[1]);
                        if (freed == null) return 0;
                        files.Change(freed, f => { f.Banned = false; f.BanReason = null; });
                        Console.WriteLine($"Unbanned {freed.Name}.");
                        return 0;
                }
                // Reached through break when a case guard fails on the argument count, or when
                // grant's item or amount check fails.
                Console.WriteLine(
                    "Usage (with the server stopped; while it runs, type these into its console):\n" +
                    "  op <name> | deop <name>\n" +
                    "  ban <name> [reason] | unban <name>\n" +
                    "  grant <name> <item|coins> <amount>   (built-in items only)\n" +
                    "  purge-player <name>                  (forget a player and remove what they built)\n" +
                    "  setup                                (port, registration and web console login)");
                return 1;
            }
            finally { files.Dispose(); }

            // Looks a player up by name. When nobody matches it prints why and returns null, and
            // the caller then ends with 0 without writing anything.
            PlayerFile? Player(string name)
            {
                var f = files.PlayerByName(name);
                if (f == null)
                    Console.WriteLine($"Nobody called {name} has played on this server yet. (A player is known here from the first time they join.)");
                return f;
            }
        }

        // ---------------- the game server --------------------------------------

        // Who the server is and who has to vouch for it. Key and Api live in
        // the settings written by setup.
        var api = Central.Find(app.Configuration["Api"], typeof(Setup).Assembly);
        // Display name of the central service, used only in messages.
        var apiName = Central.Display(api);
        // A missing key becomes an empty string, which gets the "not set up yet" message rather
        // than the "not a server key" one.
        var serverKey = (app.Configuration["Server:Key"] ?? "").Trim();
        if (!Central.LooksLikeKey(serverKey))
        {
            log.LogCritical(serverKey.Length == 0
                ? $"This server has not been set up yet. Run:  {Setup.Self} setup   (or use Setup in the Windows panel)."
                : $"The server key in the settings is not a server key. Run:  {Setup.Self} setup");
            return 1;
        }

        Market.Setup(api, serverKey, home);

        var match = System.Text.RegularExpressions.Regex.Match(app.Configuration["Urls"] ?? "", @":(\d+)\s*$");
        var port = match.Success ? int.Parse(match.Groups[1].Value) : ServerAddress.DefaultPort;

        // Empty until there is a world.
        GameWorld? world = null;

        // server.properties holds world settings like the player limit.
        var props = new ServerProperties(home, log);
        // The Motd and DecayScale settings are passed in for motd and decay-scale; OpenWorld later
        // calls Load(null) to reread the file.
        props.Load(new Dictionary<string, string?>
        {
            ["motd"] = app.Configuration["Motd"],
            ["decay-scale"] = app.Configuration["DecayScale"]
        }!);

        // The name central gave this server, and the id it registered under.
        string? id = null;
        // Both stay null until central first answers, and each accepted beat refreshes them.
        string? name = null;

        // The running world's motd wins. With no world, the server.properties motd is used, cut by
        // Styled.Limit to 120.
        string? MotdText() => world?.Motd ?? Styled.Limit(props.Get("motd"), 120);

        // Builds one heartbeat. An empty motd or blank address is sent as null, Listed defaults to
        // false, and Max comes from the world when one is open, else from max-players.
        ServerBeat Report(int online, List<BeatPlayer>? players) => new()
        {
            Online = online,
            Port = port,
            Motd = MotdText() is { Length: > 0 } motd ? motd : null,
            Listed = app.Configuration.GetValue("Server:Listed", false),
            Max = world?.MaxPlayers ?? props.Int("max-players"),
            Address = (app.Configuration["Server:Address"] ?? "").Trim() is { Length: > 0 } a ? a : null,
            Players = players
        };

        // Says no when central refuses the server key or has blocked the
        // server, with a sentence the owner can read in the log. Null while it is fine.
        string? Trouble(ServerReg reg)
        {
            // A key error is reported before a block. A blocked server's reason is added only when
            // it is not blank.
            if (reg.Error != null)
                return $"{gameName} ({apiName}) does not accept this server's key: {reg.Error} Run setup to register it again.";
            return reg.Blocked ? $"This server has been blocked by {gameName}" + (String.IsNullOrWhiteSpace(reg.Reason) ? "." : ": " + reg.Reason) : null;
        }

        // The first beat reports 0 online. If central does not answer, the server still starts and
        // BeatLoop keeps trying; only a refused key or a block stops startup, before any world is
        // opened.
        if (await Central.Beat(api, serverKey, Report(0, null)) is ServerReg first)
        {
            var trouble = Trouble(first);
            if (trouble != null)
            {
                log.LogCritical("{Trouble}", trouble);
                return 1;
            }
            id = first.Id;
            name = first.Name;
        }
        else
            log.LogWarning("Can't reach {Api} right now. Nobody can join until it answers; trying again every minute.", apiName);

        // `stop`, `start` and `restart` at the console switch the world off and
        // on while the program keeps running.

        var stopping = app.Lifetime.ApplicationStopping;
        // Set together by OpenWorld and cleared by CloseWorld. The tasks start out completed so
        // that waiting on them is harmless before any world has run.
        CancellationTokenSource? run = null;
        Store? store = null;
        Task saver = Task.CompletedTask, loop = Task.CompletedTask;

        // `stop`, `start` and `restart` answer at once and finish in the
        // background; this makes sure a second one waits its turn.
        var power = new SemaphoreSlim(1, 1);

        // Reads the world from its folder and opens it for the players.
        // Used at the first start and again on `start` after a `stop`.
        // Null when all is well, otherwise what is wrong - and then nothing
        // was left open behind.
        string? OpenWorld()
        {
            // Settings changed since the program started count from here on.
            ((IConfigurationRoot)app.Configuration).Reload();

            // The store is opened first. If that fails it is disposed and its message returned,
            // and none of the shared state has been touched.
            var files = new Store(worldDir, log);
            try { files.Open(); }
            catch (Exception why) { files.Dispose(); return why.Message; }

            // Roles and properties are reread, then the world is built and loaded in this order.
            // Any exception disposes the store and returns a message, so a failed start leaves the
            // shared state as it was.
            GameWorld made;
            try
            {
                roles.Load();
                props.Load(null);
                // PowerHook = Power gives the world a way to run stop, start and restart through
                // the same semaphore as the console.
                made = new GameWorld(files, log, roles) { ServerName = name ?? "", PowerHook = Power, Props = props };
                made.Load();
                made.LoadFiles(home);
                made.ApplyProps();
                made.LoadPlugins(home);
                made.RefreshRoles();
            }
            catch (Exception why)
            {
                files.Dispose();
                return "The world could not be started: " + why.Message;
            }

            // Linked to ApplicationStopping: the program stopping ends this world's tasks, while
            // CloseWorld can cancel this world alone.
            var life = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            run = life;
            store = files;
            // The saver and the game loop run on the thread pool with the same token. world is
            // published only after both are started.
            saver = Task.Run(() => files.RunAsync(life.Token));
            loop = Task.Run(() => made.RunAsync(life.Token));
            world = made;
            ConsoleHub.SetState("running");
            return null;
        }

        // Brings the world down and waits until it is really done: every
        // change is down in its file by then, so this can be reversed with
        // OpenWorld at any time without losing anything.
        async Task CloseWorld(bool restarting)
        {
            // Closing a stopped world does nothing, which lets restart on a stopped world act like
            // start.
            if (world == null) return;
            ConsoleHub.SetState(restarting ? "restarting" : "stopping");
            // Restarting is set on the world before its token is cancelled.
            world.Restarting = restarting;
            run?.Cancel();
            // WhenAll rethrows a task's exception. It is logged and the close carries on, so the
            // store is still flushed and disposed.
            try { await Task.WhenAll(loop, saver); }
            catch (Exception why) { log.LogError("The world did not stop cleanly: {Error}", why.Message); }
            world.MarkStopped();
            // world is cleared before the final flush, so readers see the world as stopped from
            // this point.
            world = null;
            // A failed flush is logged and the store is still disposed.
            try { store?.Flush(); }
            catch (Exception why) { log.LogError("The last save failed: {Error}", why.Message); }
            store?.Dispose();
            store = null;
            run?.Dispose();
            run = null;
            ConsoleHub.SetState("stopped");
        }

        // Switches the world off or on from the console. The result comes back
        // to the console: null when all went well.
        async Task<string?> Power(string action)
        {
            // Waits for any earlier power change to finish. The finally block always releases the
            // slot, even when OpenWorld or CloseWorld throws.
            await power.WaitAsync();
            try
            {
                // Once the program is stopping, nothing is started or stopped here any more.
                if (stopping.IsCancellationRequested) return "The program is closing.";

                switch (action)
                {
                    case "start":
                        if (world != null) return "The world is already running.";
                        ConsoleHub.SetState("starting");
                        log.LogInformation("Starting the world...");
                        string? down = OpenWorld();
                        if (down != null)
                        {
                            ConsoleHub.SetState("stopped");
                            log.LogError("{Problem}", down);
                            return down;
                        }
                        log.LogInformation("The world is up: players can join.");
                        return null;

                    case "stop":
                        if (world == null) return "The world is already stopped.";
                        log.LogInformation("Saving and stopping the world...");
                        await CloseWorld(false);
                        log.LogInformation("The world has stopped. This console stays open: start brings it back, exit closes the program.");
                        return null;

                    // Any action other than start and stop is handled as a restart: close without
                    // losing changes, then reopen with fresh settings.
                    default: // restart
                        log.LogInformation(world == null ? "Starting the world..." : "Restarting: saving and stopping the world...");
                        await CloseWorld(true);
                        ConsoleHub.SetState("starting");
                        string? bad = OpenWorld();
                        if (bad != null)
                        {
                            ConsoleHub.SetState("stopped");
                            log.LogError("{Problem}", bad);
                            return bad;
                        }
                        log.LogInformation("The world is back up: players can join.");
                        return null;
                }
            }
            finally { power.Release(); }
        }

        // Keeps telling central that the server is up - and how many are on it -
        // until the program stops or central refuses the key.
        async Task BeatLoop()
        {
            try
            {
                // told is the player count last reported and toldAt its tick in milliseconds. Both
                // start at the loop's start, so the first report also waits out its interval.
                int told = 0;
                long toldAt = Environment.TickCount64;
                while (true)
                {
                    // Wakes every 5 seconds. Cancelling stopping throws OperationCanceledException
                    // here, which ends the loop through the catch at the bottom.
                    await Task.Delay(TimeSpan.FromSeconds(5), stopping);
                    var gap = Environment.TickCount64 - toldAt;
                    var now = world;
                    int count = now?.Online ?? 0;

                    // True means no report is due yet.
                    var quiet = gap < (id == null ? 20_000 : count != told ? 10_000 : told > 0 ? 15_000 : 60_000);
                    if (quiet) continue;

                    // The time is recorded before the beat is sent, so a failed beat is only
                    // retried after the next full interval.
                    told = count;
                    toldAt = Environment.TickCount64;

                    // If this report is lost, the names taken from the world
                    // are given back so the next one carries them.
                    var tally = now?.TakeTally();
                    // A beat that gets no answer hands its tally back to the world that gave it,
                    // so those names go out with the next report.
                    if (await Central.Beat(api, serverKey, Report(told, tally)) is not { } reg)
                    {
                        if (tally != null) now?.ReturnTally(tally);
                        continue;
                    }
                    // A refused key or a block stops the whole program, not just the world.
                    if (Trouble(reg) is string trouble)
                    {
                        log.LogCritical("{Trouble}", trouble);
                        log.LogCritical("The server is shutting down.");
                        app.Lifetime.StopApplication();
                        return;
                    }

                    // Logged only on the first successful registration. A renamed server updates
                    // the open world's ServerName.
                    if (id == null) log.LogInformation("Reached {Api}: registered as \"{Name}\"", apiName, reg.Name);
                    id = reg.Id;
                    name = reg.Name;
                    if (world is { } open) open.ServerName = reg.Name ?? "";
                }
            }
            catch (OperationCanceledException) { }
        }

        // Whether the address can be taken from a proxy's headers.
        var trustProxy = app.Configuration.GetValue("TrustProxy", false);

        // Which address a visitor came from: the gateway's own header when it
        // carries the gateway's key, the proxy's headers when TrustProxy is on,
        // else the connection itself.
        string Source(HttpContext ctx)
        {
            // The gateway's header is believed only when X-Gateway-Key matches the gateway's key
            // and X-Gateway-Ip is not empty.
            if (ctx.Request.Headers["X-Gateway-Key"].ToString() == gateway.Key
                && ctx.Request.Headers["X-Gateway-Ip"].ToString() is { Length: > 0 } ip) return ip;
            if (trustProxy)
            {
                var forwarded = ctx.Request.Headers["CF-Connecting-IP"].ToString();
                // CF-Connecting-IP is tried first. Otherwise the first entry of X-Forwarded-For is
                // used, so "a, b" gives "a". Without either, the connection address is used.
                if (forwarded.Length == 0) forwarded = ctx.Request.Headers["X-Forwarded-For"].ToString().Split(',')[0].Trim();
                if (forwarded.Length > 0) return forwarded;
            }
            // "?" when the connection has no remote address.
            return ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
        }

        // Answers /api/info.
        IResult ServerInfo() => Results.Json(new ServerInfo
        {
            Title = gameName, Version = versionName,
            Online = world?.Online ?? 0,
            Structures = world?.StructureCount ?? 0,
            Max = world?.MaxPlayers ?? props.Int("max-players"),
            Motd = MotdText() is { Length: > 0 } motd ? motd : null,
            Id = id, Name = name
        }, Wire.Json);

        string Self()
        {
            var url = new Uri((app.Urls.FirstOrDefault() ?? "http://127.0.0.1:5080").Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0"));
            var host = url.Host is "0.0.0.0" or "[::]" or "::" ? "127.0.0.1" : url.Host;
            return $"{url.Scheme}://{host}:{url.Port}";
        }

        // A line typed at the console or sent from the web console.
        void Command(string raw, string from)
        {
            // Leading slashes are dropped, so " /kick bob " becomes "kick bob". Blank input is
            // ignored.
            var text = raw.Trim().TrimStart('/').Trim();
            if (text.Length == 0) return;
            var parts = AdminTools.Split(text);
            if (parts.Length == 0) return;
            var head = parts[0].ToLowerInvariant();
            // Web commands are echoed to the log, a password left out.
            if (from == "web")
                ConsoleHub.Write(LogLevel.Information, AdminTools.Echo(text), "WEB");

            switch (head)
            {
                // Program-level commands are handled here. Everything the switch leaves over goes
                // to the open world.
                case "exit" or "quit" or "shutdown" or "end":
                    Say("Saving and closing the program...");
                    app.Lifetime.StopApplication();
                    return;

                case "stop" or "start" or "restart":
                    // Runs in the background so the console thread keeps reading while a world
                    // saves or loads. A problem is printed with Say, and an exception is logged.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (await Power(head) is string problem) Say(problem);
                        }
                        catch (Exception why) { log.LogError("{Action} failed: {Error}", head, why.Message); }
                    });
                    return;

                // status breaks out rather than returning, so a running world answers it through
                // RunConsole.
                case "status":
                    if (world == null)
                    {
                        Say("The world is stopped. Type start to bring it back, or exit to close the program.");
                        return;
                    }
                    break;

                case "registration":
                    Say(id == null
                        ? $"Waiting for {apiName} to answer. Nobody can join until it does."
                        : $"Registered with {gameName} ({apiName}) as \"{name}\", id {id}.");
                    return;

                case "console-login":
                    // Needs exactly a username and a password. ConsoleLogin.Problem's objection is
                    // shown, and nothing is saved when it has one.
                    if (parts.Length != 3)
                    {
                        Say("Usage: console-login <username> <password>");
                        return;
                    }
                    if (ConsoleLogin.Problem(parts[1], parts[2]) is string wrong)
                    {
                        Say(wrong);
                        return;
                    }
                    ConsoleLogin.Save(home, parts[1], parts[2]);
                    // After a new login is saved, every open web console session is ended.
                    WebConsole.SignEveryoneOut();
                    Say($"The web console login is now \"{parts[1]}\" with the new password. Open web consoles have been signed out.");
                    return;
            }

            // Any command not handled above is run by the open world, which answers through Say.
            if (world is { } open)
            {
                open.RunConsole(text, Say);
                return;
            }
            Say(head == "help"
                ? "The world is stopped. start  -  bring it back     exit  -  close the program     console-login <username> <password>"
                : "The world is stopped, so there is nothing to run that on. Type start first.");
        }

        // The first world must open at startup, otherwise the program exits with 1 before the
        // heartbeat or the endpoints start.
        if (OpenWorld() is string openTrouble)
        {
            log.LogCritical("{Message}", openTrouble);
            return 1;
        }

        var serving = Task.Run(BeatLoop);

        // port and websocket
        app.UseCors(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());
        // WebSocket keep-alive pings every 20 seconds.
        app.UseWebSockets(new() { KeepAliveInterval = TimeSpan.FromSeconds(20) });

        app.MapGet("/api/info", ServerInfo);

        // A fresh 2048-bit RSA key on every start. The using block keeps it until the program has
        // finished running.
        var joinKey = System.Security.Cryptography.RSA.Create(2048);
        using (joinKey)
        {
            var publicKey64 = Convert.ToBase64String(joinKey.ExportSubjectPublicKeyInfo());
            // The accessors read world and store at call time, so each join sees whichever world
            // is open then, or none.
            _join = (joinKey, publicKey64, api, serverKey, roles, () => world, () => store);
            app.Map("/ws", async ctx =>
            {
                // A plain HTTP request to /ws gets 400.
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                // The client's X-Game-Version must equal versionName exactly; any other value gets
                // 426.
                if (ctx.Request.Headers["X-Game-Version"].ToString() != versionName)
                {
                    ctx.Response.StatusCode = 426; // upgrade required
                    return;
                }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                var link = new WebSocketLink(ws);
                // Play returns a reason when it refuses the player, and the link is closed with
                // it.
                if (await Play(link) is string why)
                    await link.Refuse(why);
            });
            // TCP players arriving through the gateway go through the same Play as WebSocket
            // players.
            gateway.Play = raw => Play(raw);
            gateway.Self = Self;

            // Set once the program is done, so a closing console window waits
            // for the world to save itself.
            var finished = new ManualResetEventSlim();

            // On by default; GAME_WEBCONSOLE=false switches the page off.
            bool webConsole = app.Configuration.GetValue("WebConsole", true);

            // When this is off, neither the web console page nor the admin API is mapped.
            if (webConsole)
            {
                // With no login yet, one is made: admin and a random password,
                // shown once in this log.
                if (!ConsoleLogin.Exists(home))
                {
                    // Only happens when no login is stored yet. Later starts keep the saved login
                    // and do not log a password.
                    var opening = ConsoleLogin.RandomPassword();
                    ConsoleLogin.Save(home, "admin", opening);
                    log.LogWarning("Web console login created - username: admin  password: {Password}", opening);
                    log.LogWarning("It is shown this once. Change it with:  console-login <username> <password>");
                }
                // The web console's requests are limited through a Throttle of 20, keyed by the
                // address that Source works out.
                WebConsole.Map(app, home, new Throttle(20).Allow, Source, Command);
                AdminApi.Map(app, new PanelHooks
                {
                    Home = home,
                    World = () => world,
                    Power = Power,
                    Exit = () => app.Lifetime.StopApplication(),
                    Roles = roles,
                    ServerName = () => name,
                    Config = (IConfigurationRoot)app.Configuration,
                    Registered = () => id != null,
                    Props = props,
                    WorldDir = worldDir
                });
            }

            // A background thread, so it never keeps the process alive. ReadLine returns null at
            // end of input, which ends the loop; a failure outside a command ends the thread
            // quietly.
            if (app.Configuration.GetValue("Console", true))
                new Thread(() =>
                {
                    try
                    {
                        // A command that fails is logged, and the next one is read all the same.
                        while (!stopping.IsCancellationRequested && Console.ReadLine() is string body)
                            try { Command(body, "console"); }
                            catch (Exception why) { log.LogError("That command failed: {Error}", why.Message); }
                    }
                    catch (Exception) { }
                })
                { IsBackground = true, Name = "console" }.Start();

            // ------------- a request to stop ---------------------------------

            // Closing the console window stops the program, and gives the world
            // up to four seconds to write its last changes down.
            using PosixSignalRegistration? posix = OperatingSystem.IsWindows()
                ? PosixSignalRegistration.Create(PosixSignal.SIGHUP, _ =>
                {
                    // Blocks the close for up to 4000 ms, until finished is set once the world has
                    // been closed.
                    app.Lifetime.StopApplication();
                    finished.Wait(4000);
                })
                : null;

            // Shows the status in the window title every 2 seconds, starting at once. It does
            // nothing off Windows or when output is redirected, and errors are ignored.
            using var title = new Timer(_ =>
            {
                if (!OperatingSystem.IsWindows() || Console.IsOutputRedirected) return;
                try { Console.Title = $"{gameName} server {versionName} - {(world != null ? world.Online + " online" : "stopped")}"; }
                catch (Exception) { }
            });
            title.Change(0, 2000);

            // Runs once Kestrel is listening, so app.Urls holds the real bound addresses.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                log.LogInformation("{Title} server {Version} is up on {Urls}", gameName, versionName, String.Join(", ", app.Urls));
                if (id != null)
                    log.LogInformation("Registered with {Title} ({Api}) as \"{Name}\": players' accounts are checked there", gameName, apiName, name);
                log.LogInformation("Players connect to this port by host name or IP (TCP); websites and https proxies use the same port (HTTP)");
                if (gateway.Trusted.Count > 0)
                    log.LogInformation("PROXY protocol accepted from: {Routers}", String.Join(", ", gateway.Trusted));
                if (webConsole) log.LogInformation("Web console: {Url}/console", app.Urls.FirstOrDefault()?.Replace("0.0.0.0", "<this server>").Replace("[::]", "<this server>"));
                log.LogInformation("Type help for commands. stop / start / restart work on the world; exit closes the program.");
            });

            // Returns once shutdown has begun: exit, a refused beat, a signal or the window
            // closing.
            await app.RunAsync();

            // Holds the power switch from here on, so nothing opens the world again.
            await power.WaitAsync();
            // The world is saved and closed under the held slot. Waiting on serving lets BeatLoop
            // end on the cancelled token, and finished then lets a waiting window close go ahead.
            await CloseWorld(false);
            await serving;
            finished.Set();
            return 0;
        }
    }

    /// <summary>
    /// Prints a reply at Information level with no source tag. Console commands, the world's
    /// RunConsole and the power actions answer through it.
    /// </summary>
    internal static void Say(string text)
    {
        ConsoleHub.Write(LogLevel.Information, text, null);
    }
}
