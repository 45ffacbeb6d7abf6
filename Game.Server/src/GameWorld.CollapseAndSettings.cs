using System.Globalization;
using System.Linq;
using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>A foundation has gone. Work outward from it and take down what it alone held up.</summary>
    void FoundationGone(Structure gone)
    {
        // Only a foundation brings ground down with it.
        if (_collapsing || !Placing.IsFoundation(gone.Piece)) return;
        Vector3 at = CenterOf(gone);

        // Every base piece nearby in the same frame, indexed by the cell it stands in.
        List<Structure> parts = [];
        var cells = new Dictionary<(int, int), List<int>>();
        foreach (var n in PiecesNear(at, LandReachCreative))
        {
            if (n == gone || n.Fid != gone.Fid || !Placing.IsBase(n.Piece)) continue;
            // A cell can hold several bases stacked, so each cell keeps the indexes into parts of
            // all of them.
            if (!cells.TryGetValue((n.Gx, n.Gz), out List<int> below)) cells[(n.Gx, n.Gz)] = below = [];
            below.Add(parts.Count);
            parts.Add(n);
        }
        if (parts.Count == 0) return;
        var scan = new SupportScan { gone = gone, parts = parts, cells = cells };

        // What can be reached from the gone piece, part by part.
        var under = new bool[parts.Count];
        var queue = new Queue<int>();
        // This is a breadth-first walk; the flags make sure each part is queued at most once.
        foreach (var j in scan.HeldBy(gone)) if (!under[j]) { under[j] = true; queue.Enqueue(j); }
        while (queue.Count > 0)
            foreach (var j in scan.HeldBy(parts[queue.Dequeue()]))
                if (!under[j]) { under[j] = true; queue.Enqueue(j); }

        // What still reaches the ground: a foundation, or a loose base whose lowest box is close to the
        // terrain, and everything that connects to those.
        var anchored = new bool[parts.Count];
        for (int i = 0; i < parts.Count; i++)
        {
            Structure n = parts[i];
            bool on = Placing.IsFoundation(n.Piece);
            // The parts all share the gone piece's frame, so inside a frame only a foundation
            // anchors. Only a loose base that no bench holds can also be held by the terrain.
            if (!on && n.Fid == 0 && !scan.HeldByGone(n))
            {
                // The lowest box, measured against the terrain under the piece's centre.
                Span<Box> boxes = stackalloc Box[8];
                int c = Defs.Boxes(n.Piece, n.Gx, n.Y2, n.Gz, n.Rot, boxes);
                float low = float.MaxValue;
                for (int k = 0; k < c; k++) low = MathF.Min(low, boxes[k].Min.Y);
                Vector3 center = CenterOf(n);
                // A loose base is grounded when its lowest box sits less than 0.7 above the
                // terrain, which is sampled DropStep above the centre. A lowest box at 10.5 over
                // ground at 10.0 is grounded; at 10.8 it is not. A piece with no boxes is never
                // grounded.
                on = c > 0 && low - Gen.GroundAt(center.X, center.Y + DropStep, center.Z) < 0.7f;
            }
            if (!on) continue;
            anchored[i] = true;
            queue.Enqueue(i);
        }
        while (queue.Count > 0)
            foreach (var j in scan.HeldBy(parts[queue.Dequeue()]))
                if (!anchored[j]) { anchored[j] = true; queue.Enqueue(j); }

        // What goes: what was reached from the gone piece and is no longer anchored. Then what was set into
        // any piece that came down is checked in turn.
        var fell = new List<Structure>();
        // While this is set, any other call here returns at once, so pieces broken below cannot
        // start a collapse of their own; the finally clears it even if a break throws.
        _collapsing = true;
        try
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Structure n = parts[i];
                // Parts the gone piece never reached, parts still anchored, and parts already
                // removed are left alone. When Breaking refuses, the part stays and is not
                // counted.
                if (!under[i] || anchored[i] || !_structById.ContainsKey(n.Id)) continue;
                if (!Breaking(n, null, "unsupported")) continue;
                BreakOpen(n, null);
                fell.Add(n);
            }

            int showers = 0;
            // The foundation goes first in the list so that whatever was set into it is checked
            // too; it is taken out again afterwards so that the counts name only the parts that
            // fell.
            fell.Insert(0, gone);
            foreach (var first in fell)
                foreach (var d in PiecesNear(CenterOf(first), 6f).ToList())
                {
                    if (!Placing.Anywhere(d.Piece) || !_structById.ContainsKey(d.Id)) continue;
                    float r = Placing.Into(d.Piece, d.Gx, d.Y2, d.Gz, d.Rot, d.Fr, false, first.Piece, first.Gx, first.Y2, first.Gz, first.Rot, first.Fr, false);
                    // A piece that is not at least a rest into the fallen one does not lean on it
                    // and is skipped.
                    if (r <= -Placing.Rest) continue;
                    // More than a rest into a piece that came down. It stays only if it was not sitting on
                    // top of that piece and still rests on the ground or on another piece.
                    bool stands = !SatOn(d, first) && Stands(d);
                    _log.LogDebug("{Piece} stood {On:0.00} m into the {Fell} that came down; still stands: {Stands}", d.Piece, r, first.Piece, stands);
                    if (stands) continue;
                    if (!Breaking(d, null, "unsupported")) continue;
                    BreakOpen(d, null);
                    showers++;
                }
            fell.RemoveAt(0);
            if (fell.Count + showers > 0)
            {
                _log.LogInformation("A foundation of {Owner} went at X {X:0} Z {Z:0}: {N} parts and {T} things it held came down",
                    gone.OwnerName, at.X, at.Z, fell.Count, showers);
                // Only the foundation's owner is told.
                if (_players.TryGetValue(gone.OwnerId, out var owner)) Toast(owner, $"A foundation is gone: {fell.Count} part{(fell.Count == 1 ? "" : "s")}" +
                    (showers > 0 ? $" and {showers} thing{(showers == 1 ? "" : "s")}" : "") + " it held came down.");
            }
        }
        finally { _collapsing = false; }
    }

    /// <summary>
    /// Whether the first block is standing on the top of the second: the middle of its feet lies over one
    /// of the second's boxes and close to that box's top.
    /// </summary>
    static bool SatOn(Structure d, Structure f)
    {
        Span<Vector3> cs = stackalloc Vector3[5]; Placing.Feet(d.Piece, d.Gx, d.Y2, d.Gz, d.Rot, d.Fr, cs);
        Span<Box> fs = stackalloc Box[8]; int count = Defs.Boxes(f.Piece, f.Gx, f.Y2, f.Gz, f.Rot, fs);
        if (count == 0) return false;
        Placing.Frame fr = Placing.Of(f.Fr);
        // The middle foot point is taken into the lower piece's frame, since that is where its
        // boxes lie. It has to fall within 0.05 of a box sideways and within 0.15 of that box's
        // top.
        Vector3 at = fr.ToLocal(cs[4]);
        for (int i = 0; i < count; i++)
            if (at.X >= fs[i].Min.X - 0.05f && at.X <= fs[i].Max.X + 0.05f && at.Z >= fs[i].Min.Z - 0.05f && at.Z <= fs[i].Max.Z + 0.05f
                 && MathF.Abs(at.Y - fs[i].Max.Y) <= 0.15f) return true;
        return false;
    }

    /// <summary>
    /// Whether something still holds a block: touching the land, or resting into a block anywhere near it.
    /// </summary>
    bool Stands(Structure d)
    {
        // The middle of d's feet, against the terrain beneath it.
        Span<Vector3> cs = stackalloc Vector3[5]; Placing.Feet(d.Piece, d.Gx, d.Y2, d.Gz, d.Rot, d.Fr, cs);
        float ground = Gen.GroundAt(cs[4].X, cs[4].Y + DropStep, cs[4].Z);
        // A piece at its rest above the ground, within 0.05, or sunk below it counts as standing.
        if (MathF.Abs(cs[4].Y - ground) <= Placing.Rest + 0.05f || cs[4].Y < ground) return true;
        foreach (var e in PiecesNear(CenterOf(d), 6f))
            if (e != d && Placing.Into(d.Piece, d.Gx, d.Y2, d.Gz, d.Rot, d.Fr, false, e.Piece, e.Gx, e.Y2, e.Gz, e.Rot, e.Fr, e.Open) > -Placing.Rest) return true;
        return false;
    }

    /// <summary>
    /// Puts a piece down at a free position and turn. Given a structure to snap to, the position is taken
    /// onto that structure's grid; given none, the piece gets a loose frame of its own.
    /// </summary>
    IStructure BuildAtFor(string piece, float x, float y, float z, float yaw, IStructure snapTo, Player owner)
    {
        // Only a structure that still stands and is not a span can be snapped to. With nothing to snap to
        // and no turn, this is an ordinary build.
        Structure host = snapTo != null && _structById.TryGetValue(snapTo.Id, out var src) && src.Span is null ? src : null;
        // IEEERemainder brings the turn into -180..180, so 720 or -360 count as no turn and go
        // through the plain build.
        if (host is null && MathF.Abs(MathF.IEEERemainder(yaw, 360)) < 0.01f) return BuildFor(piece, x, y, z, 0, owner);
        piece = (piece ?? "").Trim();
        int id = Array.FindIndex(Defs.Pieces, d => d.Id.Equals(piece, StringComparison.OrdinalIgnoreCase));
        // Item ids are tried before piece names. IsDefined turns away a number that names no
        // piece.
        if (id < 0 && Enum.TryParse<Piece>(piece, ignoreCase: true, out var named) && Enum.IsDefined(named)) id = (int)named;
        if (id < 0) throw new ArgumentException($"Unknown piece \"{piece}\". Use a piece name (Wall, StoneFloor, Chest) or its item id (wood_wall).");
        // Any NaN or infinity makes the sum non-finite, so one test covers all four. A position
        // out of range yields null rather than an exception.
        if (!float.IsFinite(x + y + z + yaw) || MathF.Abs(x) > 3e6f || MathF.Abs(z) > 3e6f || MathF.Abs(y) > 900) return null;

        Piece t = (Piece)id;
        PieceDef def = Defs.Pieces[id];
        if (def.Span) throw new ArgumentException($"A {def.Name.ToLowerInvariant()} runs between two points: use Link, not Build.");
        // The block's spot. On a structure it answers to that structure's grid; otherwise the block gets a
        // loose frame at the spot and turn asked for. A slot some other block holds is refused.
        int gx = 0, y2 = 0, gz = 0, r = 0;
        List<float> frameFr;
        if (host != null)
        {
            frameFr = host.Fr;
            Vector3 al = Placing.Local(frameFr, new Vector3(x, y, z));
            // Cells are 2 wide. A strip piece snaps to the nearest line and any other piece to the
            // cell it falls in: al.X 3.4 gives 2 for a strip and 1 otherwise.
            gx = def.Shape == PieceShape.OctStrip ? (int)MathF.Round(al.X / 2f) : (int)MathF.Floor(al.X / 2f);
            gz = def.Shape == PieceShape.OctStrip ? (int)MathF.Round(al.Z / 2f) : (int)MathF.Floor(al.Z / 2f);
            // Heights go in half steps, so 1.3 becomes 3.
            y2 = (int)MathF.Round(al.Y / 0.5f);
            // The turn snaps to quarter turns wrapped into 0..3: -90 gives 3 and 450 gives 1.
            r = ((int)MathF.Round(yaw / 90) % 4 + 4) % 4;
            Defs.Normalize(t, ref gx, ref gz, ref r);
        }
        else frameFr = Placing.Loose(new Vector3(x, y, z), yaw * MathF.PI / 180f);

        // A structure with no frame of its own puts the piece on the world grid, which is frame 0.
        int fid = frameFr is null ? 0 : FrameId(frameFr);
        if (SlotTaken(t, gx, y2, gz, r, fid)) return null;
        // The chunk is the one the block's centre stands in.
        Vector3 wc = Placing.Center(t, gx, y2, gz, r, frameFr);
        // With no frame, gx * 2 is the world X of the piece.
        int cx = frameFr is null ? WorldGen.ChunkOf(gx * 2f) : WorldGen.ChunkOf(wc.X);
        int cz = frameFr is null ? WorldGen.ChunkOf(gz * 2f) : WorldGen.ChunkOf(wc.Z);

        // A chunk already holding 600 pieces takes no more.
        if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var list) && list.Count >= 600) return null;
        // A piece built with no owner is recorded as the server's.
        var s = new Structure { Id = Store.NewId(), Piece = t, Gx = gx, Y2 = y2, Gz = gz, Rot = r, Cx = cx, Cz = cz, Fr = frameFr, OwnerId = owner?.Conn.UserId ?? "", OwnerName = owner?.Conn.Name ?? "Server", Free = true };
        if (Defs.IsContainer(t)) s.Store = [];
        Index(s);
        _store.Put(new StructureDoc { Id = s.Id, Piece = (int)t, Gx = gx, Y2 = y2, Gz = gz, Rot = r, Cx = cx, Cz = cz, Fr = frameFr, Owner = s.OwnerId, OwnerName = s.OwnerName, At = DateTime.UtcNow, Free = true });
        SendNear(cx, cz, new() { T = "struct", Struct = s.Info(Now) });
        return Handle(s);
    }

    /// <summary>Reads the plugins from the plugins folder under <paramref name="home"/> and hands them this world.</summary>
    public void LoadPlugins(string home)
    {
        // The plugins' shared formatter is the server's, not their own copy of it.
        Text.Stripper = Styled.Strip;
        _plugins = new(this, Path.Combine(home, "plugins")); _plugins.Load();
    }

    /// <summary>What is loaded, as (name, version, author, description).</summary>
    public List<(string Name, string Version, string Author, string Description)> PluginList() =>
        _plugins.Loaded.Select(l => (l.Attr.Name, l.Attr.Version, l.Attr.Author, l.Attr.Description)).ToList();

    /// <summary>
    /// Takes the plugins off and puts them on again, and reads the settings and the roles file as well.
    /// Nothing about what a player is holding or what they have built is touched.
    /// </summary>
    /// <remarks>
    /// A plugin is unloaded rather than swapped for the new version: a context cannot be emptied once code
    /// from it is running, but it can be thrown away. Whatever the old one registered to be called back is
    /// gone with it before the new one is read at all, so a reloaded plugin is never both.
    /// </remarks>
    void Reload(Action<string> say)
    {
        say("Reloading the plugins and settings files...");

        // Before the plugins go, they are told the server is stopping to restart, the way a real stop
        // tells them.
        try { Fire(new ServerStopEvent { Restarting = true }); }
        catch (Exception e) { _log.LogError(e, "Game loop error"); }

        // The old set goes first, with the holos nobody named and the bars that were not saved; players are
        // told to drop any boss bar that no longer exists.
        _plugins.Disable();
        foreach (var h in _holos.Values.Where(h => h.Name is null).ToList()) h.Remove();
        foreach (var b in _bars.Values.Where(b => !b.Saved).ToList()) RemoveBar(b.Id);
        foreach (var p in _players.Values)
        {
            // Bars are checked after the unsaved ones are removed, so a player is told only about
            // bars that are gone. Every player's list is then emptied.
            foreach (var id in p.Bars) if (!_bars.ContainsKey(id)) p.Conn.Send(new() { T = "unboss", Id = id });
            p.Bars.Clear();
        }
        _motdPlugin = null; _infoBeat = 0;

        // What the plugins added or changed is set back before the new ones load: items they added are
        // dropped and builtins they changed are restored, and recipes, stacks, tonics, levels and abilities
        // go back to the server's own.
        foreach (var id in _items.Values.Where(i => i.Custom).Select(i => i.Id).ToList())
        {
            var builtin = Array.Find(Items.Builtin, b => b.Id == id);
            // A plugin item that reused a builtin id gets the builtin back; any other plugin item
            // is removed.
            if (builtin is not null) _items[id] = builtin; else _items.Remove(id);
        }
        // The cached wire copies are cleared so they are rebuilt from the restored data.
        _itemsWire = null;
        ResetRecipes();
        Items.ResetStacks();
        ResetTonics();
        _itemBook = null;
        _rulesFace = null;
        _regionsFace = null;
        _weatherFace = null;
        _weatherLocked = false;
        ResetLevels();
        ResetAbilities();
        _balanceFace = null;

        // The mobs the old plugins made go with them.
        DropPluginMobs();

        Broadcast(SideMsg(), null);

        // The roles file and the settings are read again. A roles file with a mistake in it leaves the
        // roles as they were, and the rest of the reload still happens.
        bool roles = _roles.Load();
        LoadFiles(_home);
        // Settings are reread and applied before the new plugins load, so the plugins start with
        // the new values.
        Props?.Load(null);
        ApplyProps();
        _plugins = new(this, Path.Combine(_home, "plugins")); _plugins.Load();

        // The item book goes out again with what the new plugins registered, and roles and regions are
        // refreshed.
        Broadcast(ItemsMsg(), null); RefreshRoles(); RegionsChanged();
        // Ready is fired only once the new item book has gone out.
        Fire(new ServerReadyEvent());
        say(_plugins.Loaded.Count == 0 ? "Reloaded. No plugins are on." :
            $"Reloaded. {_plugins.Loaded.Count} plugin{(_plugins.Loaded.Count == 1 ? " is" : "s are")} on: {string.Join(", ", _plugins.Loaded.Select(l => l.Attr.Name))}.");
        if (!roles) say("roles.yml has a mistake in it, so the roles stay as they were. The reason is in the log above.");
    }

    /// <summary>
    /// The handle for a connection, made the first time anything asks for it and the same object after,
    /// so holding it is how a plugin keeps track of who left and what those people had done.
    /// </summary>
    IPlayer Handle(Player p) => p.Handle ??= new PlayerHandle(this, p);

    /// <summary>Hands an event to the plugins and gives it back, with whatever they did to it.</summary>
    T Fire<T>(T ev) where T : GameEvent
    {
        _plugins.Fire(ev);
        return ev;
    }

    /// <summary>
    /// Asks the enabled plugins about something that is about to be allowed, and produces the answer.
    /// True means the thing is allowed; false means a plugin said no, and the reason it gave is sent to
    /// whoever asked so that nobody is left wondering why their click did nothing.
    /// </summary>
    bool Ask<T>(Player p, T ev) where T : CancellablePlayerEvent
    {
        // Nothing is asked when no plugin listens for this kind of event.
        if (!_plugins.Listens<T>()) return true;
        // The event carries the player's handle before any plugin sees it.
        ev.Player = Handle(p);
        _plugins.Fire(ev);
        if (!ev.Cancelled) return true;
        // A blank reason sends no toast, but the action is still refused.
        if (!string.IsNullOrWhiteSpace(ev.Reason)) Toast(p, ev.Reason);
        return false;
    }
    /// <summary>
    /// "#ff8800" gives 0xFF8800. Null or unreadable text gives white, and anything wider is cut to
    /// 24 bits.
    /// </summary>
    static uint Rgb(string hex) => uint.TryParse(hex?.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint c) ? c & 0xFFFFFFu : 0xFFFFFFu;

    /// <summary>A plugin's burst, as it is to cross the wire: the colour from a hex string as the server reads it, which is what a packet has to carry.</summary>
    static FxInfo Fx(Particles p) => new()
    {
        X = p.X, Y = p.Y, Z = p.Z, Count = p.Count, Color = Rgb(p.Color),
        Color2 = p.Color2 is null ? 0 : Rgb(p.Color2) | 0x1000000u,
        Size = p.Size, Life = p.Life, Speed = p.Speed, Gravity = p.Gravity,
        Ox = MathF.Abs(p.OffsetX), Oy = MathF.Abs(p.OffsetY), Oz = MathF.Abs(p.OffsetZ),
        Vx = p.VelocityX, Vy = p.VelocityY, Vz = p.VelocityZ,
        Glow = p.Glow, Kind = p.Kind,
        Shape = (int)p.Shape, Grow = p.Grow, Drag = p.Drag, Spin = p.Spin, Bounce = p.Bounce,
        Wind = p.Wind, Fade = p.Fade,
    };

    /// <summary>
    /// A command somebody typed, tried against the plugins. From the server console there is no player
    /// and no permission check; a player without the command's permission is told so and it does not run.
    /// </summary>
    bool PluginCommandFor(Player p, string cmd, string[] parts, Action<string> say)
    {
        // False lets the caller go on to other handlers.
        if (!_plugins.Commands.TryGetValue(cmd, out var c)) return false;
        if (p is not null && c.Permission is not null && !Can(p, c.Permission))
        {
            say("You don't have permission to use that command."); return true;
        }
        // The arguments leave out the command word.
        _plugins.Run(c.Plugin, c, new(this, p, say), parts.Skip(1).ToArray()); return true;
    }

    /// The plugins' commands a player may use, for the help listing beside the server's own.
    List<CmdInfo> PluginCmds(Player p)
    {
        // No plugin commands gives null rather than an empty list.
        if (_plugins.Commands.Count == 0) return null;
        return _plugins.Commands.Values.Where(c => c.Permission is null || Can(p, c.Permission))
            .Select(c => new CmdInfo { Name = c.Name, Usage = c.Usage, Blurb = c.Blurb }).ToList();
    }

    void ListPlugins(Action<string> say)
    {
        if (_plugins.Loaded.Count == 0) { say("No plugins are loaded. Put plugin .dll files in the plugins folder and restart."); return; }
        say($"Plugins ({_plugins.Loaded.Count}):");
        foreach (var (_, a) in _plugins.Loaded)
            say($"  {a.Name} {a.Version}{(a.Author.Length > 0 ? " by " + a.Author : "")}{(a.Description.Length > 0 ? "  -  " + a.Description : "")}");
    }

    // ---- server.properties: things that have to run here ----

    /// <summary>
    /// The settings file this world read, or <c>null</c> when there was none to read.
    /// </summary>
    public ServerProperties Props { get; init; }

    /// <summary>
    /// Takes the settings file apart into the things that act in here.
    /// </summary>
    /// <remarks>
    /// A world with no settings file keeps the values it already has. This can be run again over a world
    /// with anyone in it, for changing a setting on the fly.
    /// </remarks>
    public void ApplyProps()
    {
        var p = Props; if (p is null) return;
        // The player limit is always at least 1.
        MaxPlayers = Math.Max(1, p.Int("max-players"));
        MobCap = p.Int("max-mobs");
        SpawnPassive = p.Bool("spawn-animals");
        SpawnNeutral = p.Bool("spawn-neutral");
        SpawnHostile = p.Bool("spawn-monsters");
        Difficulty = p.DifficultyLevel;
        Raiding = p.Bool("raiding");
        RaidScale = p.Number("raid-damage");
        // Costs are percents, clamped to 0..10000 and stored as factors: 150 gives 1.5. Players
        // are sent the hammer settings only when one of them changed.
        bool on = p.Bool("upgrading"); double cost = Math.Clamp(p.Number("upgrade-cost"), 0, 10000) / 100, fix = Math.Clamp(p.Number("repair-cost"), 0, 10000) / 100;
        if (on != Upgrading || cost != UpgradeScale || fix != RepairScale)
        {
            Upgrading = on; UpgradeScale = cost; RepairScale = fix;
            if (_players.Count > 0) Broadcast(HammerMsg());
        }

        bool claims = p.Bool("claim-upgrades"); double ccost = Math.Clamp(p.Number("claim-upgrade-cost"), 0, 10000) / 100, ctime = Math.Clamp(p.Number("claim-upgrade-time"), 0, 10000) / 100;
        if (claims != ClaimUpgrades || ccost != ClaimCostScale || ctime != ClaimTimeScale)
        { ClaimUpgrades = claims; ClaimCostScale = ccost; ClaimTimeScale = ctime; ClaimsChanged(); }
        DecayScale = p.Number("decay-scale");
        GenerateSites = p.Bool("generate-structures");
        Terraforming = p.Bool("terraforming");
        Throwing = p.Bool("throwing");
        WeatherOn = p.Bool("weather");
        LightningOn = p.Bool("weather-lightning");
        LightningHurts = p.Bool("weather-lightning-damage");
        RainChance = Math.Clamp(p.Number("weather-rain-chance") / 100, 0, 100);
        RainDouses = p.Bool("weather-douse-fires");
        RainFishing = p.Bool("weather-fishing");
        FarmWater = p.Bool("farm-water");
        CropScale = (float)Math.Clamp(p.Number("crop-growth"), 0, 100);
        PumpScale = (float)Math.Clamp(p.Number("pump-rate"), 0, 100);
        // Minutes become seconds: 30 gives 1800.
        WiltSeconds = (float)Math.Clamp(p.Number("crop-wilt-minutes"), 0, 100000) * 60;
        PowerScale = (float)Math.Clamp(p.Number("power-rate"), 0, 100);
        BedCooldown = Math.Clamp(p.Number("bed-cooldown"), 0, 86400);
        MaxBeds = (int)Math.Clamp(p.Number("max-beds"), 0, 100);
        RespawnTimeout = Math.Clamp(p.Number("respawn-timeout"), 0, 3600);
        RespawnScreen = p.Bool("respawn-screen");

        // When beds are switched, every player is sent their beds again.
        if (p.Bool("beds") != BedsOn) { BedsOn = !BedsOn; foreach (var q in _players.Values) SendBeds(q); }

        if (p.Bool("potions") != Potions) { Potions = !Potions; BrewsChanged(); }
        Explosives = p.Bool("explosives");
        BlastScale = p.Number("explosion-damage");
        BreathSeconds = (float)Math.Clamp(p.Number("breath-seconds"), 0, 3600);

        // Switching the crafting stations changes the book, so it is rebuilt and sent the moment it changes.
        if (p.Bool("crafting-stations") != StagedCrafting)
        {
            StagedCrafting = !StagedCrafting; _itemsWire = null; _recipesWire = null;
            if (_players.Count > 0) Broadcast(ItemsMsg());
        }

        // A new crafting time changes the recipes, so the book is sent again.
        float scale = (float)Math.Clamp(p.Number("crafting-time"), 0, 100);
        if (scale != CraftScale) { CraftScale = scale; _recipesWire = null; if (_players.Count > 0) Broadcast(ItemsMsg()); }

        LandLimit = (float)Math.Clamp(p.Number("terraform-depth"), 0, 64);
        BuildTop = (float)Math.Clamp(p.Number("build-height-limit"), 0, 2000);
        // The depth is stored below zero: 64 gives -64.
        BuildBottom = -(float)Math.Clamp(p.Number("build-depth-limit"), 0, 2000);
        XpScale = (float)Math.Clamp(p.Number("xp-rate") / 100, 0, 100);
        bool lv = p.Bool("leveling");
        float price = (float)Math.Clamp(p.Number("ability-prices") / 100, 0, 100), pay = (float)Math.Clamp(p.Number("task-rewards") / 100, 0, 100);
        if (lv != Leveling || price != AbilityScale || pay != RewardScale) { Leveling = lv; AbilityScale = price; RewardScale = pay; EconChanged(); }
        ApplyHud(p);
        PictureHosts = p.Get("picture-hosts").Trim();
        SetOwnerMotd(p.Get("motd"));

        // What is already out comes in line with what is now allowed, so switching the animals off clears
        // the animals rather than leaving them where they were. Only the natural ones: mobs put there some
        // other way stay.
        foreach (var m in _mobs.Values.Where(m => m.Cause == "natural").ToList())
            if (!(MobCap > 0 && (m.Type.Temper == Temper.Passive ? SpawnPassive : m.Type.Temper == Temper.Neutral ? SpawnNeutral : SpawnHostile && Difficulty > 0)))
                RemoveMob(m, RemoveReason.Day, "removed");
        // The limit is sent on every apply, whether or not it changed.
        if (_players.Count > 0) Broadcast(new NetMsg { T = "max", Max = MaxPlayers });
    }

    /// <summary>
    /// Edits the settings file from inside the game. Bare, it lists every setting; with a name it tells
    /// what that one does; with a name and a value it writes server.properties and applies it at once.
    /// </summary>
    void SetCommand(Player p, string[] parts, Action<string> say)
    {
        // Console hints leave off the slash.
        string slash = p is null ? "" : "/";
        var props = Props;
        if (props is null) { say("This server has no settings file."); return; }
        if (parts.Length < 2)
        {
            say("Server settings (server.properties):");
            foreach (var e in ServerProperties.All) say("  " + e.Key + " = " + (props.Get(e.Key).Length == 0 ? "(nothing)" : props.Get(e.Key)));
            say($"Change one with: {slash}set <name> <value>     What one does: {slash}set <name>");
            return;
        }
        var entry = ServerProperties.Find(parts[1]);
        if (entry is null) { say($"There is no setting called {parts[1]}. Type {slash}set to see them all."); return; }
        if (parts.Length < 3)
        {
            say($"{entry.Key} = {(props.Get(entry.Key).Length == 0 ? "(nothing)" : props.Get(entry.Key))}   (usually {(entry.Default.Length == 0 ? "nothing" : entry.Default)})");
            say("  " + entry.Help);
            return;
        }
        string value = string.Join(' ', parts.Skip(2));
        // For the motd, "off", "none" and "clear" empty it.
        if (entry.Key == "motd" && value is "off" or "none" or "clear") value = "";
        // Set gives back the error text, or null when it worked. On an error nothing is applied.
        string error = props.Set(entry.Key, value);
        if (error is not null) { say(error); return; }
        ApplyProps();
        // The value is read back as stored rather than as typed.
        say($"{entry.Key} is now " + (props.Get(entry.Key).Length == 0 ? "(nothing)" : props.Get(entry.Key)) + ". Saved to server.properties.");
    }

    /// <summary>
    /// When raiding is on, the player is sent into a raid on the structure. True means the raid took over.
    /// </summary>
    bool RaidStart(Player p, Structure s)
    {
        // False lets the caller carry on as if raiding were off.
        if (!Raiding) return false;
        p.Conn.Send(new() { T = "raid", Id = s.Id });
        OnRaid(p, new() { Id = s.Id });
        return true;
    }
}
