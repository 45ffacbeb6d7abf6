/*
 * Serves the control panel's admin routes, all of them behind one sign-in filter. A route that
 * needs the world gets it from hooks.World(); a null world counts as stopped. Anything that reads
 * or changes live game state is handed to w.OnLoop, so it runs on the game's loop while the
 * request awaits its result. Settings go two ways: server properties through hooks.Props, and
 * Listed and Address into appsettings.Local.json, after which the config is reloaded and the world
 * reapplies them.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Game.Shared;

namespace Game.Server;

/// <summary>One player online, as the control panel lists them.</summary>
public sealed record PanelPlayer(string Name, string Id, string? Tag, List<string> Roles, string Mode,
    int Health, int Hunger, int Coins, int X, int Y, int Z, bool Fighting);

/// <summary>
/// The control panel's API under /api/admin: power, commands, roles, settings, balance and the
/// plugin market. Only a session opened at the web console's login gets in.
/// </summary>
public static class AdminApi
{
    public static void Map(WebApplication app, PanelHooks hooks)
    {
        // The filter runs before every route in the group, so a request without a console session
        // gets 401 and never reaches a handler.
        var api = app.MapGroup("/api/admin").AddEndpointFilter(async (ctx, next) =>
            WebConsole.SignedIn(ctx.HttpContext) ? await next(ctx) : Results.Unauthorized());
        // Each route that needs the world answers this while it is stopped.
        var stopped = Results.Conflict(new { Error = "The world is stopped." });

        api.MapGet("/status", async () =>
        {
            var w = hooks.World();
            // Status still answers while the world is stopped, with an uptime of 0 and an empty
            // player list.
            return Results.Json(new
            {
                State = ConsoleHub.State, Name = hooks.ServerName(), Registered = hooks.Registered(), World = hooks.WorldDir,
                Uptime = w?.UptimeSeconds ?? 0, Players = w == null ? [] : await w.OnLoop(w.PanelPlayers)
            });
        });

        api.MapPost("/power", async (PanelPower p) =>
        {
            // Exit is handled before the check below, so it never reaches hooks.Power.
            if (p.Action == "exit") { hooks.Exit(); return Results.NoContent(); }
            if (p.Action is not ("start" or "stop" or "restart")) return Results.BadRequest(new { Error = "start, stop, restart or exit" });
            // Power gives back a reason string when it refuses and null when it goes ahead, so 409
            // carries that reason.
            return await hooks.Power(p.Action) is string why ? Results.Conflict(new { Error = why }) : Results.NoContent();
        });

        // The answer is every line the command said by the time the loop has run it.
        api.MapPost("/command", async (PanelText t) =>
        {
            if (hooks.World() is not { } w) return stopped;
            ConsoleHub.Write(LogLevel.Information, AdminTools.Echo(t.Text ?? ""), "PANEL");
            var said = new List<string>();
            // The list is locked on each add and on the copy below, because the callback and the
            // request may not run on the same thread.
            w.RunConsole(t.Text ?? "", line => { lock (said) said.Add(line); });
            await w.OnLoop(() => 0);
            lock (said) return Results.Json(new { Lines = said.ToList() });
        });

        // Roles are listed highest priority first.
        api.MapGet("/roles", () => new PanelRoles(hooks.Roles.Default, hooks.Roles.All.OrderByDescending(r => r.Value.Priority)
            .Select(r => new PanelRole(r.Key, r.Value.Tag, r.Value.Color, r.Value.Priority, r.Value.Permissions)).ToList()));

        // The whole book at once. A role with Was has been renamed, and everyone holding the old
        // name is moved to the new one.
        api.MapPut("/roles", async (PanelRoles book) =>
        {
            var roles = book.Roles ?? [];
            foreach (var r in roles)
            {
                // Every role is checked before anything is written, so one bad name or colour
                // leaves the whole book unchanged.
                if (!RoleBook.ValidName(r.Name ?? "")) return Results.BadRequest(new { Error = $"\"{r.Name}\" is not a role name: 2-24 of a-z, 0-9, - and _." });
                if (!string.IsNullOrEmpty(r.Color) && !RoleBook.ValidColor(r.Color)) return Results.BadRequest(new { Error = $"{r.Name}: a colour is six hex digits, like #f2b632." });
            }
            if (!roles.Any(r => r.Name == book.Default)) return Results.BadRequest(new { Error = "The default role must be one of the roles." });
            // Only real renames count. With Was "mod" and Name "moderator" this gives { mod:
            // moderator }; a null Was, or one equal to Name, is left out.
            var moves = roles.Where(r => r.Was != null && r.Was != r.Name).ToDictionary(r => r.Was!, r => r.Name);
            var w = hooks.World();
            // Renaming needs the world to move its players, but a plain edit is still saved while
            // it is stopped.
            if (moves.Count > 0 && w == null) return Results.Conflict(new { Error = "Start the world to rename roles." });
            hooks.Roles.Change(f =>
            {
                f.Default = book.Default;
                // A blank tag and an empty colour are stored as null.
                f.Roles = roles.ToDictionary(r => r.Name, r => new RoleDef
                {
                    Tag = string.IsNullOrWhiteSpace(r.Tag) ? null : r.Tag, Color = string.IsNullOrEmpty(r.Color) ? null : r.Color,
                    Priority = r.Priority, Permissions = r.Permissions ?? []
                });
            });
            // Players are moved only after the new book is in place, so the names they get already
            // exist.
            if (w != null) await w.OnLoop(() => { w.MoveRoles(moves); w.RefreshRoles(); return 0; });
            return Results.NoContent();
        });

        // Everyone holding one role is given another instead.
        api.MapPost("/roles/move", async (PanelMove m) =>
        {
            if (hooks.World() is not { } w) return stopped;
            // Only the target role is checked; a From that nobody holds just moves no one.
            if (!hooks.Roles.All.ContainsKey(m.To ?? "")) return Results.BadRequest(new { Error = $"There is no role called {m.To}." });
            int moved = await w.OnLoop(() => { int n = w.MoveRoles(new Dictionary<string, string> { [m.From] = m.To }); w.RefreshRoles(); return n; });
            return Results.Json(new { Moved = moved });
        });

        api.MapGet("/settings", () => new PanelSettings(hooks.Props.Get("motd"), hooks.Config.GetValue("Server:Listed", false),
            hooks.Config["Server:Address"] ?? "", hooks.Props.Number("decay-scale"),
            ServerProperties.All.ToDictionary(e => e.Key, e => hooks.Props.Get(e.Key))));

        // server.properties, and Listed and Address beside the key in appsettings.Local.json.
        api.MapPut("/settings", async (PanelSettings s) =>
        {
            var address = (s.Address ?? "").Trim();
            // An empty address is allowed and clears it; any other must normalize to a reachable
            // address.
            if (address.Length > 0 && ServerAddress.Normalize(address) == null) return Results.BadRequest(new { Error = $"\"{address}\" is not an address players can reach." });
            var changes = new Dictionary<string, string>(s.Properties ?? []);
            if (s.Motd != null) changes["motd"] = s.Motd;
            // Invariant culture writes 0.5 with a dot whatever the machine's locale.
            if (s.DecayScale is double scale) changes["decay-scale"] = scale.ToString(CultureInfo.InvariantCulture);
            // SetMany returns an error string when it refuses, and then appsettings.Local.json is
            // left alone.
            if (hooks.Props.SetMany(changes) is string bad) return Results.BadRequest(new { Error = bad });

            var file = Path.Combine(hooks.Home, "appsettings.Local.json");
            // A missing file, or one that is not a JSON object, starts from an empty object.
            var all = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? [] : [];
            if (all["Server"] is not JsonObject server) all["Server"] = server = [];
            server["Listed"] = s.Listed;
            server["Address"] = address;
            File.WriteAllText(file, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // The reload lets hooks.Config see the values just written before the world applies
            // them.
            hooks.Config.Reload();
            if (hooks.World() is { } w) await w.OnLoop(() => { w.ApplyProps(); return 0; });
            return Results.NoContent();
        });

        api.MapGet("/balance", () => new PanelBalance(Balance.All.ToDictionary(e => e.Key, e => (double?)Balance.Get(e.Key))));

        // A null value puts the game's own number back.
        api.MapPut("/balance", async (PanelBalance b) =>
        {
            if (hooks.World() is not { } w) return stopped;
            // SetBalance runs on the loop and returns a message when a value is refused.
            return await w.OnLoop(() => w.SetBalance(b.Values ?? [], "the control panel")) is string bad
                ? Results.BadRequest(new { Error = bad }) : Results.NoContent();
        });

        // Everyone who has played here, and every permission there is to hand out.
        api.MapGet("/players", async () => hooks.World() is { } w
            ? Results.Json((await w.OnLoop(w.KnownPlayers)).Select(f => new { f.Id, f.Name, f.Roles, f.Banned, f.BanReason, f.LastSeen }))
            : stopped);
        api.MapGet("/permissions", async () =>
        {
            // With the world stopped only the built-in permissions are listed, since plugin ones
            // come from the running world.
            var plugins = hooks.World() is { } w ? await w.OnLoop(w.PluginPermissions) : [];
            return RoleBook.Known().Concat(plugins).Select(p => new { Permission = p.Item1, Blurb = p.Item2 });
        });

        api.MapGet("/plugins", Market.Files);
        api.MapPost("/market/install", async (PanelMarket m) => Done(await Market.Install(m.Id), m.Reload));
        // Removal goes by file name when one is given, otherwise by id.
        api.MapPost("/market/remove", async (PanelMarket m) => Done(await Market.Remove(m.File ?? m.Id), m.Reload));

        // Reload asks the world to load its plugins again, as `market ... --reload` does.
        IResult Done(MarketResult r, bool reload)
        {
            // The reload runs only when the market step worked and one was asked for; the reply
            // takes its HTTP status from the result.
            if (r.Ok && reload) hooks.World()?.RunConsole("reload", Program.Say);
            return Results.Json(r, statusCode: r.Status);
        }
    }
}
