using System.Numerics;

using Game.Plugins;
using Game.Shared;

using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    // ┄┄ incoming actions ┄┄
    /// <summary>Whether a <c>hit</c>/<c>place</c>/... action may go ahead, asking the plugins with a <see cref="PlayerInteractEvent"/> first. Actions the plugins aren't asked about always may.</summary>
    /// <returns>Whether the click may do what it asks.</returns>
    private bool Clicked(Player p, NetMsg m)
    {
        string? held = HeldId(p);
        // An empty held id is passed on as no item.
        var e = new PlayerInteractEvent { Item = string.IsNullOrEmpty(held) ? null : held, Pitch = p.Pitch };
        Structure? s = null;
        Mob? mob = null;
        switch (m.T)
        {
            case "hit":
                e.Button = ClickButton.Left; e.Action = "harvest"; e.Target = "node";
                break;
            case "attack":
                e.Button = ClickButton.Left;
                if (m.Pid != 0)
                {
                    e.Action = "attack"; e.Target = "player";
                    foreach (var other in _players.Values)
                        if (other.Pid == m.Pid) { e.Other = Handle(other); break; }
                }
                else if (m.I != 0 && _mobs.TryGetValue(m.I, out mob)) { e.Action = "attack"; e.Target = "creature"; }
                else e.Action = "swing";
                break;
            case "raid":
                e.Button = ClickButton.Left; e.Action = "raid"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "remove":
                // When Holding answers true, the action goes ahead without asking the plugins.
                if (Holding(p, m.Id, false)) return true;
                e.Button = ClickButton.Left; e.Action = "remove"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "repair":
                e.Button = ClickButton.Left; e.Action = "repair"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "place":
                e.Button = ClickButton.Right; e.Action = "place"; e.Target = "ground";
                break;
            case "plant":
                e.Button = ClickButton.Right; e.Action = "plant"; e.Target = "ground";
                break;
            case "shape":
                e.Button = ClickButton.Right; e.Action = "shape"; e.Target = "ground";
                break;
            case "setdown":
                e.Button = ClickButton.Right; e.Action = "setdown"; e.Target = "ground";
                break;
            case "use":
                e.Button = ClickButton.Right; e.Action = "use";
                // A non-finite pitch is ignored and the player's own is kept. Others are clamped
                // to ±1.6.
                if (float.IsFinite(m.Y)) e.Pitch = Math.Clamp(m.Y, -1.6f, 1.6f);
                break;
            case "eat":
                e.Button = ClickButton.Right; e.Action = "eat";
                break;
            case "fish":
                e.Button = ClickButton.Right; e.Action = "fish";
                break;
            case "open":
                e.Button = ClickButton.Right; e.Action = "open"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "toggle":
                e.Button = ClickButton.Right; e.Action = "toggle"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "interact":
                e.Button = ClickButton.Right; e.Action = "interact"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "lift":
                if (Holding(p, m.Id, true)) return true;
                e.Button = ClickButton.Right; e.Action = "takeback"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "upgrade":
                e.Button = ClickButton.Right; e.Action = "upgrade"; e.Target = "structure";
                s = LiveStructure(m.Id);
                break;
            case "water":
                // Only 1 (fill), 2 (pour) and 3 (interact with a structure) are put to the
                // plugins; others go ahead.
                if (m.A is < 1 or > 3) return true;
                e.Button = ClickButton.Right;
                e.Action = m.A == 1 ? "fill" : m.A == 2 ? "pour" : "interact";
                if (m.A == 3) { e.Target = "structure"; s = LiveStructure(m.Id); }
                else e.Target = "ground";
                break;
            case "mobuse":
                if (m.A == 2) return true;
                e.Button = ClickButton.Right; e.Action = "mob"; e.Target = "creature";
                _mobs.TryGetValue(m.I, out mob);
                break;
            case "pick":
                e.Button = ClickButton.Right; e.Action = "pickup"; e.Target = "drop";
                if (_drops.TryGetValue(m.I, out var drop)) e.Drop = Handle(drop);
                break;
            default:
                return true;
        }
        if (s != null) e.Structure = Handle(s);
        // A mob already gone is not handed to the plugins, though Target stays "creature".
        if (mob != null && !mob.Gone) e.Mob = Handle(mob);
        return Ask(p, e);
    }

    // ┄┄ how far a player may reshape the land ┄┄
    /// <summary>A complaint about a span that reaches beyond the heights the world allows building at, or <c>null</c>. A player with the bypass permission may build above and below them.</summary>
    private string? OutOfLimits(Player? p, float low, float high)
    {
        if (p != null && Can(p, "build.limits.bypass")) return null;
        // The 0.01 m slack lets a span ending right at a limit pass despite float rounding.
        // Example: BuildTop 100 accepts 100.005.
        if (high > BuildTop + 0.01f) return $"Nothing is built higher than {BuildTop:0} m above the sea here.";
        if (low < BuildBottom - 0.01f) return $"Nothing is built deeper than {-BuildBottom:0} m under the sea here.";
        return null;
    }
    /// <summary>What a player may still dig or add at a point, in metres down and up from its untouched level, given the work already done there: keeping what was already done is always allowed.</summary>
    private (float Down, float Up) LandRoom(Player? p, float natural, float was)
    {
        if (p != null && Can(p, "build.limits.bypass"))
            return (float.NegativeInfinity, float.PositiveInfinity);
        // Limits are offsets from the natural level, widened to keep work already done. Example:
        // BuildTop 100, natural 98, was +5 gives up = max(2, 5) = 5.
        float up = MathF.Max(BuildTop - natural, MathF.Max(was, 0));
        float down = MathF.Min(BuildBottom - natural, MathF.Min(was, 0));
        return (down, up);
    }

    // ┄┄ plugin commands ┄┄
    /// <summary>Every loaded plugin's assembly name, name, version, author and description, in load order.</summary>
    public List<(string Assembly, string Name, string Version, string Author, string Description)> PluginAssemblies() =>
        _plugins.Loaded.Select(l => (l.Plugin.GetType().Assembly.GetName().Name ?? "",
            l.Attr.Name, l.Attr.Version, l.Attr.Author, l.Attr.Description)).ToList();

    // ┄┄ the plugin market ┄┄
    //
    // An operator command, in game and on the console: search the market, show, install, update, list or remove plugins.
    /// <summary>The market command, from a player or from the console (<paramref name="p"/> is <c>null</c>), answering through <paramref name="say"/>.</summary>
    private void MarketCommand(Player? p, string[] parts, Action<string> say)
    {
        if (p != null && !Can(p, MarketPermission)) { say("You don't have permission to use that command."); return; }
        if (p != null) _log.LogInformation("{Admin} ran: {Command}", p.Conn.Name, string.Join(' ', parts));
        var items = parts.Skip(1).ToList();
        // The flag may sit anywhere and is removed before the subcommand is read, so "install -r
        // name" works.
        bool reload = items.RemoveAll(w => w.Equals("--reload", StringComparison.OrdinalIgnoreCase) || w.Equals("-r", StringComparison.OrdinalIgnoreCase)) > 0;
        string sub = items.Count > 0 ? items[0].ToLowerInvariant() : "";
        string arg = string.Join(' ', items.Skip(1)).Trim();
        sub = sub switch
        {
            "find" or "browse" => "search",
            "add" or "get" => "install",
            "delete" or "uninstall" or "rm" => "remove",
            "upgrade" => "update",
            "installed" or "ls" => "list",
            "show" => "info",
            _ => sub,
        };
        // Checked after parsing, so even the help list needs a ready market.
        if (!Market.Ready) { say("This server is not set up yet, so it cannot reach the market."); return; }
        switch (sub)
        {
            case "search":
                say(arg.Length > 0 ? $"Looking for \"{arg}\" on the market..." : "Asking the market what is new...");
                Later(() => MarketSearch(arg, say, p));
                return;
            case "info":
                // The MarketHelp indices are fixed: 1 is info, 2 install, 4 remove. Reordering
                // MarketHelp changes these usage lines.
                if (arg.Length == 0) { say($"Usage: {Green(MarketHelp[1].Command)}"); return; }
                Later(() => MarketInfo(arg, say, p));
                return;
            case "install":
                if (arg.Length == 0) { say($"Usage: {Green(MarketHelp[2].Command)}"); return; }
                say($"Getting {arg} from the market...");
                Later(() => MarketInstall(arg, reload, say, p));
                return;
            case "update":
                say("Asking the market for newer versions...");
                Later(() => MarketUpdate(arg, reload, say, p));
                return;
            case "remove":
                if (arg.Length == 0) { say($"Usage: {Green(MarketHelp[4].Command)}"); return; }
                Later(() => MarketRemove(arg, reload, say, p));
                return;
            case "list":
                // The loaded list is read now, before the deferred work runs.
                var on = PluginAssemblies();
                Later(() => MarketList(on, say, p));
                return;
            default:
                say("The plugin market:");
                foreach (var (command, summary) in MarketHelp) say($"{Green(command)}  -  {summary}");
                return;
        }
    }

    // ┄┄ menus (a plugin's window onto the world) ┄┄
    // A plugin makes one with NewMenu(); OpenMenu/CloseMenu move people in and out; clicks come back through the menu's OnClick and a MenuClickEvent.
    /// <summary>Makes a menu for a plugin. The same instance is shown to everyone it is opened for; call Remove() on it when done with it.</summary>
    private IMenu NewMenu(string plugin, string title, int rows)
    {
        // Caps live menus at 5000. Ids come from a counter and are never reused.
        if (_menus.Count >= 5000) throw new InvalidOperationException("Too many menus: call Remove() on the ones you are done with.");
        var s = new Menu(this, plugin, $"m{_nextMenu++}", title, rows);
        _menus[s.Id] = s;
        return s;
    }
    /// <summary>Opens <paramref name="menu"/> for <paramref name="p"/>, asking the plugins first; whatever menu or container they had open is closed first.</summary>
    /// <param name="menu">The menu to show.</param>
    /// <param name="p">Who sees it.</param>
    private void OpenMenu(Menu menu, Player p)
    {
        // Already open: only resent, with no event asked or fired.
        if (p.Menu == menu) { p.Conn.Send(menu.Msg()); return; }
        if (_plugins.Listens<MenuOpenEvent>()
            && !Ask(p, new MenuOpenEvent { Menu = menu })) return;
        // Only after the plugins agreed, so a refused open leaves the old menu and container as
        // they were.
        if (p.Menu != null) CloseMenu(p, false);
        if (p.OpenBox != null)
        {
            // Opening a menu closes the container they had open.
            if (_structById.TryGetValue(p.OpenBox, out var box) && _plugins.Listens<ContainerCloseEvent>())
                Fire(new ContainerCloseEvent { Player = Handle(p), Structure = Handle(box) });
            p.OpenBox = null;
            p.Conn.Send(new NetMsg { T = "box" });
        }
        p.Menu = menu;
        menu.Seen.Add(p);
        p.Conn.Send(menu.Msg());
    }
    /// <summary>Closes the plugin menu <paramref name="p"/> has open, if any: the client is told unless <paramref name="tell"/> is off, the menu's <c>OnClose</c> runs (a plugin that throws is reported) and a <see cref="MenuCloseEvent"/> fires.</summary>
    private void CloseMenu(Player p, bool tell)
    {
        if (p.Menu is not Menu m) return;
        // Cleared before OnClose, so an OnClose that opens another menu does not close this one
        // again.
        p.Menu = null;
        m.Seen.Remove(p);
        if (tell) p.Conn.Send(new NetMsg { T = "unmenu", Id = m.Id });
        try { m.OnClose?.Invoke(Handle(p)); } catch (Exception e) { _plugins.Complain(m.Plugin, "a menu's OnClose", e); }
        if (_plugins.Listens<MenuCloseEvent>())
            Fire(new MenuCloseEvent { Player = Handle(p), Menu = m });
    }
    private void OnMenuClick(Player p, NetMsg m)
    {
        if (p.Menu is not Menu menu || menu.Id != m.Id) return; // one sent before this one knew the window was gone
        var now = Now;
        // 0.04 s allows up to 25 clicks a second.
        if (now - p.LastMenu < 0.04) return; // far faster than a click with the button held needs
        p.LastMenu = now;
        int slot = m.I >= 0 && m.I < menu.Size ? m.I : -1;
        // A slot out of range falls back to a bag item the player holds at least one of. With
        // neither, the click is dropped.
        string? bag = slot < 0 && m.Name != null && p.Get(m.Name) > 0 ? m.Name : null;
        if (slot < 0 && bag == null) return;
        var e = new MenuClickEvent
        {
            Player = Handle(p),
            Menu = menu,
            Slot = slot,
            Item = slot >= 0 ? menu.Get(slot) : null,
            BagItem = bag,
            Right = (m.A & 1) != 0,
            Shift = (m.A & 2) != 0,
        };
        // OnClick runs first. The event still fires when OnClick throws.
        try { menu.OnClick?.Invoke(e); } catch (Exception ex) { _plugins.Complain(menu.Plugin, "a menu's OnClick", ex); }
        if (_plugins.Listens<MenuClickEvent>())
            Fire(e);
    }

    // ┄┄ mobs ┄┄
    /// <summary>The mob kinds as sent to the clients, cached until a kind is added.</summary>
    private List<MobType> MobTypesWire() => _mobTypesWire ??= _mobTypes.Values.ToList();
    /// <summary>A plugin added a kind of mob: drop the cached list and send the new one to the people already here.</summary>
    private void MobTypesChanged()
    {
        _mobTypesWire = null;
        if (_players.Count > 0) Broadcast(new NetMsg { T = "mobtypes", MobTypes = MobTypesWire() });
    }
    /// <summary>Puts the terrain the mob grids read from on the cave layer or back on the surface, and returns whether it was on the cave layer before, so the caller can restore it.</summary>
    private bool MobLayer(bool under)
    {
        bool was = _under;
        // The cached grid belongs to the old layer. The key is reset to a value no chunk key
        // matches, so the next Grid call reloads.
        if (under != was) { _under = under; _gridKey = long.MinValue; _grid = null; }
        return was;
    }
    /// <summary>Whether a mob is in a cave.</summary>
    private bool LayerOf(Mob m) => Gen.Caves && Gen.Under(m.Pos.X, m.Pos.Y + .4f, m.Pos.Z);
    /// <summary>The floor of the cave at a point, or <c>NoGround</c> where there is no cave, its roof is too low to stand under, or it isn't dark enough.</summary>
    private float CaveStand(float x, float z)
    {
        if (!Gen.RoofAt(x, z, out var roof, out _)) return NoGround;
        float floor = Gen.BaseAt(x, z);
        // Needs at least 1.7 m between floor and roof, and darkness of 0.12 or more half a metre
        // above the floor.
        return roof - floor < 1.7f || Gen.DarkAt(x, floor + .5f, z) < .12f ? NoGround : floor;
    }
    /// <summary>Marks a chunk's mob grids, surface and cave, to be rebuilt, and its neighbours' too when <paramref name="around"/> is set.</summary>
    private void MobGroundChanged(int cx, int cz, bool around)
    {
        // With around set, the 3 × 3 chunks centred on this one.
        int r = around ? 1 : 0; // reaching into neighbouring chunks
        for (int dz = -r; dz <= r; dz++)
            for (int dx = -r; dx <= r; dx++)
            {
                if (_mobGrids.TryGetValue(WorldGen.Key(cx + dx, cz + dz), out var g)) g.Ready = false;
                if (_caveGrids.TryGetValue(WorldGen.Key(cx + dx, cz + dz), out var c)) c.Ready = false;
            }
    }
    /// <summary>Whether a cell is empty and where its floor is, read on the current terrain layer.</summary>
    private bool CellOpen(int wx, int wz, out float h)
    {
        // >> 6 and & 63 split a cell into chunk and cell within it, 64 per side. Arithmetic shift
        // floors, so wx = -1 is chunk -1, cell 63.
        var g = Grid(wx >> 6, wz >> 6);
        int i = (wz & 63) * GridN + (wx & 63);
        h = g.H[i];
        return !g.Block[i];
    }
    /// <summary>The cell a horizontal point falls in.</summary>
    private static int CellOf(float v) => (int)MathF.Floor(v);
    /// <summary>Whether a mob can step from one cell onto the next: the next is open, and not more than a step above or below the one it leaves (any step is allowed from a cell without ground).</summary>
    private bool CanStep(int ax, int az, int bx, int bz)
    {
        if (!CellOpen(bx, bz, out float bh)) return false;
        CellOpen(ax, az, out float ah);
        // NoGround is the marker for a cell without ground, and anything at or above it counts as
        // none. The climb or drop allowed is 1.15 m.
        return ah >= NoGround || MathF.Abs(bh - ah) <= 1.15f;
    }
    private bool Standable(float x, float z) => CellOpen(CellOf(x), CellOf(z), out _);
    /// <summary>Where a mob's feet go at a point on the current layer: on top of what is built there, else on the ground.</summary>
    private float MobFloor(float x, float z)
    {
        int wx = CellOf(x), wz = CellOf(z);
        var g = Grid(wx >> 6, wz >> 6);
        int i = (wz & 63) * GridN + (wx & 63);
        // A cell counts as built on when H is over Base by more than 0.01 and Base is real ground.
        if (g.H[i] > g.Base[i] + 0.01f && g.Base[i] < NoGround) return g.H[i];
        return _under ? Gen.BaseAt(x, z) : Gen.HeightAt(x, z);
    }
    /// <summary>Whether a straight walk between two points can be stepped all the way, sampled every 0.4 m (not a whole cell at a time, which could skip across the corner of a cell between samples).</summary>
    private bool ClearWalk(Vector3 a, Vector3 b)
    {
        float dx = b.X - a.X, dz = b.Z - a.Z;
        float dist = MathF.Sqrt(dx * dx + dz * dz);
        // fx/fz follows the last cell sampled, so each check is one step from the cell just left.
        int fx = CellOf(a.X), fz = CellOf(a.Z); // the cell whose side the samples are judged against
        if (dist < .01f) return true;
        // One sample per 0.4 m. Example: a 1 m walk gives ceil(2.5) = 3 samples, at t = 1/3, 2/3
        // and 1.
        int steps = (int)MathF.Ceiling(dist / .4f);
        for (int i = 1; i <= steps; i++)
        {
            float t = (float)i / steps;
            int cx = CellOf(a.X + dx * t), cz = CellOf(a.Z + dz * t);
            if (cx == fx && cz == fz) continue;
            // A walk that crosses a corner is only as clear as the two sides of that corner.
            if (cx != fx && cz != fz) { if (!CanStep(fx, fz, cx, fz) || !CanStep(fx, fz, fx, cz)) return false; }
            if (!CanStep(fx, fz, cx, cz)) return false;
            fx = cx; fz = cz;
        }
        return true;
    }
    /// <summary>A walkable way from one point toward another, searched over the cells within <see cref="PathWindow"/> of the start. A far end is brought just inside the window, a blocked end is moved to a nearby open cell, and when the end can't be reached the way leads to the closest cell found. The way is smoothed into waypoints walkable in straight lines; <c>null</c> when there is no useful way.</summary>
    private List<Vector3>? FindPath(Vector3 from, Vector3 to)
    {
        int sx = CellOf(from.X), sz = CellOf(from.Z), tx = CellOf(to.X), tz = CellOf(to.Z);
        int Key(int x, int z) => (z - sz + PathWindow) * 57 + (x - sx + PathWindow); // 2 * PathWindow + 1 cells wide
        // Octile distance: each diagonal step costs 1.4142 and each straight one costs 1. Example:
        // 3 across and 4 along gives 4 + 0.4142 * 3 ≈ 5.24, which is 3 diagonals (4.24) plus 1
        // straight.
        float Guess(int x, int z) { int ax = Math.Abs(tx - x), az = Math.Abs(tz - z); return Math.Max(ax, az) + 0.4142f * Math.Min(ax, az); }
        if (Math.Max(Math.Abs(tx - sx), Math.Abs(tz - sz)) > PathWindow - 1) // aim for the point on the way there just inside the window
        {
            // Scales the end toward the start until it lies PathWindow - 1 cells out. Example with
            // PathWindow 28: 56 east and 14 north gives f = 27/56, so 27 east and round(6.75) = 7
            // north.
            float f = (float)(PathWindow - 1) / Math.Max(Math.Abs(tx - sx), Math.Abs(tz - sz));
            tx = sx + (int)MathF.Round((tx - sx) * f);
            tz = sz + (int)MathF.Round((tz - sz) * f);
        }
        // Searches rings 1 to 3 around the end, only cells exactly r away. Nearer rings win, and
        // within a ring the first open cell in z-then-x order wins. A cell outside the window
        // never counts.
        if (!CellOpen(tx, tz, out _)) // where it was going is nothing to stand on: end the way at the nearest open cell around it
        {
            bool moved = false;
            for (int r = 1; r <= 3 && !moved; r++)
                for (int z = -r; z <= r && !moved; z++)
                    for (int x = -r; x <= r && !moved; x++)
                        if (Math.Max(Math.Abs(x), Math.Abs(z)) == r)
                        {
                            int x2 = tx + x, z2 = tz + z;
                            if (Math.Abs(x2 - sx) <= PathWindow && Math.Abs(z2 - sz) <= PathWindow && CellOpen(x2, z2, out _))
                            { tx = x2; tz = z2; moved = true; }
                        }
            if (!moved) return null;
        }
        _pathOpen.Clear();
        _pathSeen.Clear();
        // stop starts at the start cell. If nothing closer is ever found, the way back is empty
        // and the method returns null.
        int start = Key(sx, sz), goal = Key(tx, tz), stop = start;
        float best = Guess(sx, sz), startGuess = best;
        _pathSeen[start] = (-1, 0);
        _pathOpen.Enqueue(start, best);
        // Counts dequeues, duplicates included. The window holds 57 * 57 = 3249 cells, so a
        // blocked way stops well short of all of them.
        int left = 900; // a limit on the search, so a blocked way doesn't search the whole window
        bool reached = false;
        while (_pathOpen.TryDequeue(out int cur, out _))
        {
            if (left-- <= 0) break;
            if (cur == goal) { stop = cur; reached = true; break; }
            int x = cur % 57 - PathWindow + sx, z = cur / 57 - PathWindow + sz;
            float g = _pathSeen[cur].G;
            float h = Guess(x, z);
            if (h < best) { best = h; stop = cur; }
            foreach (var (ax, az) in PathDirs)
            {
                int x2 = x + ax, z2 = z + az;
                if (Math.Abs(x2 - sx) > PathWindow || Math.Abs(z2 - sz) > PathWindow) continue;
                // Parsed as (!CanStep) || (diagonal && side blocked). A diagonal needs both of its
                // straight sides steppable, so a way never cuts a blocked corner.
                if (!CanStep(x, z, x2, z2) || ax != 0 && az != 0 && (!CanStep(x, z, x2, z) || !CanStep(x, z, x, z2))) continue;
                float ng = g + (ax != 0 && az != 0 ? 1.4142f : 1);
                int nk = Key(x2, z2);
                // A cell is only re-queued when reached more cheaply. The older, dearer queue
                // entry stays and is expanded again, and it also uses up the search limit.
                if (!_pathSeen.TryGetValue(nk, out var seen) || seen.G > ng)
                {
                    _pathSeen[nk] = (cur, ng);
                    _pathOpen.Enqueue(nk, ng + Guess(x2, z2));
                }
            }
        }
        // Without reaching the goal, a way is only kept if its closest cell guesses at least 1.5
        // nearer than the start. Example: start guess 10, best 9 gives null; best 8.4 gives a way
        // to that closest cell.
        if (!reached && best > startGuess - 1.5f) return null; // not reached, and not much closer than where it started
        var path = new List<Vector3>();
        // Walks back along From links. The start cell is left out because the mob already stands
        // there; its From of -1 also ends the walk.
        for (int k = stop; k != -1 && k != start; k = _pathSeen[k].From)
        {
            int x = k % 57 - PathWindow + sx, z = k / 57 - PathWindow + sz;
            path.Add(new Vector3(x + .5f, 0, z + .5f));
        }
        path.Reverse();
        // Only when the end was not moved by the window clamp or the ring search, so the exact
        // spot is still inside the goal cell.
        if (reached && CellOf(to.X) == tx && CellOf(to.Z) == tz && path.Count > 0)
            path[path.Count - 1] = new Vector3(to.X, 0, to.Z); // the spot within the cell, not only its middle
        var smooth = new List<Vector3>();
        var at = from;
        for (int i = 0; i < path.Count;)
        {
            int reach = i;
            // Looks at most 12 points ahead. If none is clear, reach stays at i and the next cell
            // is taken as is; the search already checked that step.
            for (int j = Math.Min(path.Count - 1, i + 12); j > i; j--) // the furthest point that can be walked to in a straight line from here
                if (ClearWalk(at, path[j])) { reach = j; break; }
            smooth.Add(path[reach]);
            at = path[reach];
            i = reach + 1;
        }
        return smooth.Count > 0 ? smooth : null;
    }
    /// <summary>Makes a mob of a kind at a point, asking the plugins first; its feet are put on the floor of the layer it is on (or at a depth in the water for a swimming kind).</summary>
    /// <param name="typeId">What kind of mob.</param>
    /// <param name="at">Where it goes.</param>
    /// <param name="cause">Why it was spawned (goes to the listeners as is; "natural" is what the wild spawns).</param>
    /// <param name="under">Whether to put it in the cave, or <c>null</c> for whatever the point's height says.</param>
    /// <returns>The new mob, or <c>null</c> for an unknown kind, too many mobs, a bad point or a plugin that cancelled it.</returns>
    private Mob? SpawnMob(string typeId, Vector3 at, string cause, bool? under = null)
    {
        // One sum catches NaN or infinity in any coordinate. Huge finite values that add up to
        // infinity are refused too.
        if (!_mobTypes.TryGetValue(typeId, out var t) || _mobs.Count >= MobLimit || !float.IsFinite(at.X + at.Y + at.Z)) return null;
        if (_plugins.Listens<MobSpawnEvent>())
        {
            var ev = Fire(new MobSpawnEvent { Type = t.Id, Cause = cause, X = at.X, Y = at.Y, Z = at.Z });
            if (ev.Cancelled || !float.IsFinite(ev.X + ev.Y + ev.Z)) return null;
            at = new Vector3(ev.X, ev.Y, ev.Z); // where a plugin put it (or left it), as far as the world is concerned
        }
        // Sea kinds never go in caves. With under null, a point counts as cave if the generator
        // says it is under terrain and it is less than 3 m below the cave floor.
        bool down = !t.Sea && Gen.Caves && (under ?? (Gen.Under(at.X, at.Y, at.Z) && at.Y > Gen.BaseAt(at.X, at.Z) - 3f));
        // The layer is switched only to read the floor, then put back, so the caller's layer is
        // left as it was.
        bool was = MobLayer(down);
        at.Y = t.Swims ? SeaSpawnY(t, at) : MobFloor(at.X, at.Z);
        MobLayer(was);
        var m = new Mob
        {
            Id = _nextMob++, Type = t, Pos = at,
            Yaw = Random.Shared.NextSingle() * MathF.Tau,
            Health = MathF.Max(1, t.Health),
            Cause = cause, Persistent = cause != "natural", Until = Now + 1 + Random.Shared.NextDouble() * 4,
        };
        _mobs[m.Id] = m;
        if (_plugins.Listens<MobSpawnedEvent>()) Fire(new MobSpawnedEvent { Mob = Handle(m) });
        return m;
    }
    /// <summary>Takes a mob out of the world: the plugins are told (unless <paramref name="cause"/> is <c>null</c>), its riders are unseated, and the players who saw it are told, with <paramref name="how"/> saying what happened to it.</summary>
    private void RemoveMob(Mob m, int how, string? cause = null)
    {
        if (m.Gone) return;
        if (cause != null && _plugins.Listens<MobDespawnEvent>())
            Fire(new MobDespawnEvent { Mob = Handle(m), Cause = cause });
        if (m.Riders != null)
            foreach (var rider in m.Riders.ToArray())
                if (rider != null) Unseat(rider, "gone");
        m.Gone = true; m.Target = null;
        _mobs.Remove(m.Id);
        var gone = new NetMsg { T = "unmob", I = m.Id, A = how };
        // Only players who had the mob in MobsSeen are sent the message.
        foreach (var p in _players.Values) if (p.MobsSeen.Remove(m.Id)) p.Conn.Send(gone);
    }

    /// <summary>A spot a mob may be spawned at: standable, and for a wild one also away from spawn, outside regions with mobs off, away from claims and not right next to a player.</summary>
    private bool MobSpot(float x, float z, bool wild)
    {
        if (!Standable(x, z)) return false;
        if (!wild) return true; // only wild ones keep away from spawn, claims and players
        var xz = new Vector2(x, z);
        if (Vector2.DistanceSquared(xz, _spawn) < 26 * 26) return false;
        // Only an explicit false blocks; a region without the flag allows mobs.
        if (_regions.Flag(x, z, "mobs") == false) return false;
        if (NearAnyClaim(xz, Claims.WildKeep)) return false;
        foreach (var p in _players.Values) // not right next to anyone
            if (Vector2.DistanceSquared(xz, new Vector2(p.Pos.X, p.Pos.Z)) < 24 * 24) return false;
        return true;
    }
    /// <summary>A wild land kind of mob picked at random, weighted by <see cref="WildWeight"/>, or <c>null</c> when none may spawn.</summary>
    private MobType? PickWild(bool night)
    {
        float total = 0;
        MobType? pick = null;
        foreach (var t in _mobTypes.Values)
        {
            float w = t.Sea || CaveKind(t) ? 0 : WildWeight(t, night);
            if (w <= 0) continue;
            total += w;
            // Weighted one-pass pick: each kind replaces the choice with chance w / total so far.
            // Example: weights 1 then 3 gives the second kind 3/4 of the time.
            if (Random.Shared.NextSingle() * total < w) pick = t;
        }
        return pick;
    }

    private float WildWeight(MobType t, bool night)
    {
        if (t.Weight <= 0 || t.Night && !night) return 0; // a night-only kind makes nothing in the day
        return t.Temper switch
        {
            Temper.Passive => SpawnPassive ? t.Weight : 0,
            Temper.Neutral => SpawnNeutral ? t.Weight : 0,
            _ => SpawnHostile && Difficulty > 0 ? t.Weight * (night ? 2 : .5f) : 0, // hostile: more at night
        };
    }

    /// <summary>Spawns wild land mobs around the players, up to the cap less the caves' share and a share for each player, picked by the time of day.</summary>
    private void MobSpawnTick()
    {
        if (MobCap <= 0 || _players.Count == 0) return;
        int wild = 0;
        foreach (var m in _mobs.Values)
            if (m.Cause == "natural" && !m.Type.Sea && !CaveKind(m.Type)) wild++;
        int top = MobCap - CaveShare; // what is left after the caves' share
        if (wild >= top) return;
        // Example: MobCap 60 and CaveShare 10 give top 50. With 4 players each gets 12; 1 player
        // is clamped to 14; 20 players are raised to 3.
        int local = Math.Clamp(top / _players.Count, 3, 14); // how many wild mobs each player may have near
        bool night = Defs.IsNight(_time);
        foreach (var p in _players.Values)
        {
            if (wild >= top) return;
            int near = 0;
            foreach (var m in _mobs.Values)
                if (m.Cause == "natural" && !m.Type.Sea && !CaveKind(m.Type) && Vector3.DistanceSquared(m.Pos, p.Pos) < 72 * 72) near++;
            if (near >= local) continue;
            // 30 to 58 m out: past MobSpot's 24 m player gap and inside the 72 m count radius.
            float a = Random.Shared.NextSingle() * MathF.Tau, d = 30 + Random.Shared.NextSingle() * 28;
            float x = p.Pos.X + MathF.Cos(a) * d, z = p.Pos.Z + MathF.Sin(a) * d;
            if (!MobSpot(x, z, true)) continue;
            var kind = PickWild(night);
            if (kind == null) continue;
            // no hostiles near spawn
            if (kind.Temper == Temper.Hostile && Vector2.DistanceSquared(new Vector2(x, z), _spawn) < HavenRadius * HavenRadius) continue;
            // Next(max) gives 0 to max - 1, so the group is 1 to Group. Example: Group 4 gives 1
            // to 4.
            int group = 1 + Random.Shared.Next(Math.Max(1, kind.Group));
            for (int i = 0; i < group && wild < top && near < local; i++)
            {
                // The first of the group goes on the spot MobSpot checked. The rest land within ±3
                // m and are checked only for standing room.
                float px = x + (i == 0 ? 0 : Random.Shared.NextSingle() * 6 - 3), pz = z + (i == 0 ? 0 : Random.Shared.NextSingle() * 6 - 3);
                if (i > 0 && !Standable(px, pz)) continue; // the rest of the group only where they can stand
                // under is false, so wild land mobs always go on the surface layer.
                if (SpawnMob(kind.Id, new Vector3(px, 0, pz), "natural", false) != null) { wild++; near++; }
            }
        }
    }
}
