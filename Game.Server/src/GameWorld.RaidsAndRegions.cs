using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    // ---------- pulling things down (not for everyone) ----------

    /// <summary>
    /// A structure being broken: each swing counts on its own, and after enough of them it
    /// comes down, its things lying where it stood. That only happens when the server allows
    /// raiding, outside the spawn and outside regions that turn building off.
    /// </summary>
    private void OnRaid(Player p, NetMsg m)
    {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s)) return;

        // the pace is the hammer's: a quick tool hits often, a heavy one hard and slowly.
        // Too soon after the last blow and this one is dropped, without a word - a client is
        // allowed a little faster than that
        var heldId = HeldId(p);
        var raidItem = heldId != null ? Item(heldId) : null;
        var now = Now;
        var gap = raidItem is { Cooldown: > 0 } ? raidItem.Cooldown : 0.5f;
        // Blows may come at 85 percent of the tool's cooldown. A hammer with a 1 second cooldown
        // is served every 0.85 seconds. With no cooldown or no tool the gap is 0.5, so 0.425.
        if (now - p.LastRaid < gap * 0.85) return;
        // This is set only for blows that pass the pace check, but before reach and permission. A
        // blow turned down below still uses up its turn.
        p.LastRaid = now;

        var at = CenterOf(s);
        // within reach of someone standing there - not of the whole building, and not of
        // wherever else the claim points (a client that sent a piece as far away as that is
        // mistaken or lying, either way there is nothing there to take)
        if (Vector3.Distance(at, p.Pos + new Vector3(0, 1, 0)) > 6f) return;
        // Structures the player may edit are not raided, and the blow is dropped.
        if (MayEdit(p, s)) return;                          // one's own, at home: edit, not raid
        if (!Raiding)
        {
            Hint(p, "Breaking into other players' buildings is off on this server.");
            return;
        }
        // Inside the spawn, measured on X and Z only, blows are dropped without a hint.
        if (Vector2.DistanceSquared(new Vector2(at.X, at.Z), _spawn) < 64f) return;
        var rg = _regions.Off(at.X, at.Z, "build");          // a region with building off stops blows, not just the raze
        if (rg != null) { Hint(p, "Nothing can be broken in " + rg.Name + "."); return; }

        _ = Defs.Pieces[(int)s.Piece];
        // damage per blow: the tool's own strength, how well it works on what the piece is made
        // of, and the server-wide raid scale, read when the blow is served
        var dmg = raidItem is { Damage: > 0 } ? raidItem.Damage : 5f;
        // Bare hands pass no gathers, so the factor sees null.
        dmg *= Materials.RaidFactor(s.Piece, s.Mat, raidItem?.Gathers);
        dmg *= (float)RaidScale;
        if (_plugins.Listens<StructureDamageEvent>())
        {
            var e = new StructureDamageEvent { Structure = Handle(s), Damage = dmg, Item = raidItem?.Id };
            // A plugin saying no stops the blow before any wear.
            if (!Ask(p, e)) return;
            // a plugin's damage is kept finite and in range: a NaN or an infinity deals nothing
            dmg = float.IsFinite(e.Damage) ? Math.Clamp(e.Damage, 0f, 1000000f) : 0f;
        }
        // With no damage left, such as a plugin's zero, there is no wear and no warning to the
        // owner.
        if (dmg <= 0) return;
        // Damage becomes a percentage of the piece's hit points, so 5 damage on a 200 HP piece is
        // 2.5 percent. A piece with zero HP gives an infinite percentage, which Wear ignores.
        Wear(s, dmg / HpOf(s) * 100f, p);
    }

    /// <summary>
    /// Wears a structure toward breaking, for the sake of whoever broke it. A breaking that
    /// a plugin stops leaves the structure standing just short of broken. The owner, if online,
    /// is warned at most once every half minute.
    /// </summary>
    private void Wear(Structure s, double percent, Player by)
    {
        if (!double.IsFinite(percent) || percent <= 0) return; // a NaN or infinite wear is ignored
        // Wear is capped at 100, and HitAt records when the piece last took wear.
        s.Hit = Math.Min(100, s.Hit + percent);
        s.HitAt = Now;
        if (s.Hit >= 100)
        {
            // BreakOpen destroys the structure, so this returns before it is saved or sent.
            if (Breaking(s, by, "raid")) { BreakOpen(s, by); return; }
            // A stopped break stays at 99, so the next blow reaches 100 and asks again.
            s.Hit = 99;
        }
        SaveStruct(s);
        SendStruct(s);
        // There is no warning without a raider, with the owner offline, or when the owner hits
        // their own piece.
        if (by == null || !_players.TryGetValue(s.OwnerId, out var owner) || owner == by) return;
        var now = Now;
        // The default of -1000 lets the first warning through. The half minute runs per owner,
        // across all their structures.
        if (now - _raidWarned.GetValueOrDefault(s.OwnerId, -1000) < 30) return;
        _raidWarned[s.OwnerId] = now;
        Toast(owner, by.Conn.Name + " is breaking into your "
            + Doors.Name(s.Piece, s.Mat, s.Style).ToLowerInvariant() + "!");
    }

    /// <summary>
    /// A structure that has been broken down: a share of what it was made of, and whatever it
    /// held, is scattered where it stood, in the name of nobody. Its owner, if online, is told.
    /// </summary>
    private void BreakOpen(Structure s, Player by)
    {
        var def = Defs.Pieces[(int)s.Piece];
        var loot = new Dictionary<string, int>();
        // A free piece gives back no materials, only what it held.
        if (!s.Free)
        {
            // only a share of what it is made of comes back, so building up and knocking down
            // again is not a way to live
            var made = Materials.Made(s.Piece, s.Mat);
            if (made is { } alt)
            {
                // The share is truncated. With a share of 0.5, five of something gives two, and
                // one gives nothing.
                var share = (int)(alt.N * Materials.BreakShare);
                if (share > 0) loot[alt.Id] = share;
            }
            else
            {
                // Only costs above one are given back here.
                if (def.Wood > 1) loot["wood"] = (int)(def.Wood * Materials.BreakShare);
                if (def.Stone > 1) loot["stone"] = (int)(def.Stone * Materials.BreakShare);
            }
            // The door fittings' share is added to whatever the material already gave under the
            // same id.
            made = Doors.Cost(s.Piece, s.Style);
            if (made is { } fit)
            {
                var share = (int)(fit.N * Materials.BreakShare);
                if (share > 0) loot[fit.Id] = loot.GetValueOrDefault(fit.Id) + share;
            }
        }
        // and what it held comes out with it
        foreach (var (id, n) in s.Store ?? new())
            if (n > 0) loot[id] = loot.GetValueOrDefault(id) + n;

        // These are read before Destroy, so the log line and the owner's message keep the values
        // from before the structure went.
        var at = BaseOf(s);
        var owner = s.OwnerName;
        var ownerId = s.OwnerId;
        // gone first, so what is spilled lands at the footprint
        Destroy(s);
        // No player is passed, so the spill belongs to nobody even when a raider broke it.
        Scatter(loot, at, null, "break");
        if (by == null) return;
        _log.LogInformation("{Raider} broke through {Owner}'s {Piece} at X {X:0} Z {Z:0}",
            by.Conn.Name, owner, def.Name.ToLowerInvariant(), at.X, at.Z);
        // An owner who broke their own piece is not told.
        if (_players.TryGetValue(ownerId, out var o) && o != by)
            Toast(o, by.Conn.Name + " broke through your " + def.Name.ToLowerInvariant() + "!");
    }

    /// <summary>
    /// Lays loot on the ground around a point, each pile a little way round from the last.
    /// </summary>
    private void Scatter(Dictionary<string, int> loot, Vector3 at, Player by = null, string cause = "break")
    {
        var i = 0;
        foreach (var (id, count) in loot)
        {
            // Each pile sits 0.5 m out and 0.2 m up, turned 2.4 radians from the last. The first
            // lands at (0.5, 0.2, 0) and the second near (-0.37, 0.2, 0.34).
            var a = i++ * 2.4f;
            SpawnDrop(id, count, at + new Vector3(MathF.Cos(a) * 0.5f, 0.2f, MathF.Sin(a) * 0.5f), by, cause);
        }
    }

    /// <summary>
    /// This is the percent of durability left, rounded up and never below 1 while the piece is
    /// worn. 45 wear of 60 shows 25, and 59.9 of 60 shows 1. Empty slots and items without
    /// durability show 100.
    /// </summary>
    private int ArmorLeft(Player p, string id) =>
        id.Length == 0 || Item(id) is not { Durability: > 0 } d ? 100
        : (int)Math.Clamp(Math.Ceiling(100 - p.Wear.GetValueOrDefault(id) / d.Durability * 100), 1, 100);

    /// <summary>
    /// Spends durability on what a blow landed on: the absorbed part of it, shared between
    /// the armor worn in proportion to how much each absorbs, so a tanky piece wears more.
    /// </summary>
    private void WearArmor(Player p, float absorbed)
    {
        if (absorbed <= 0) return;
        // The total counts every worn piece with armour, including pieces without durability.
        // Those take their share of the blow but never wear. With armour 6 and 4 and 10 absorbed,
        // they wear 6 and 4.
        var total = 0f;
        foreach (var id in p.Worn) total += Item(id)?.Armor ?? 0;
        if (total <= 0) return;
        var changed = false;
        for (var i = 0; i < p.Worn.Length; i++)
        {
            var id = p.Worn[i];
            if (id.Length == 0 || Item(id) is not { Durability: > 0 } d || d.Armor <= 0) continue;
            // worn down until it breaks
            var wear = p.Wear.GetValueOrDefault(id)
                       + Math.Max(0.25f, absorbed * d.Armor / total);
            if (wear < d.Durability) { p.Wear[id] = wear; continue; }
            p.Wear.Remove(id);
            p.Worn[i] = "";
            changed = true;
            if (_plugins.Listens<ArmorBreakEvent>()) Fire(new ArmorBreakEvent { Player = Handle(p), Item = id });
            Toast(p, "Your " + d.Name.ToLowerInvariant() + " broke.");
        }
        p.Dirty = true;
        // A broken piece is sent at once. Plain wear is sent at most once a second.
        if (changed || Now - p.WearSent > 1) { p.WearSent = Now; SendInv(p); }
    }

    /// <summary>
    /// Reads the game rules, the regions and the balance from the server's folder.
    /// </summary>
    public void LoadFiles(string home)
    {
        _home = home;
        _rules = new RuleBook(home, _log);
        _rules.Load();
        _regions = new RegionBook(home, _log);
        _regions.Load();
        LoadBalance();
    }

    private List<RegionInfo> RegionsWire() => _regions.All.ToList();

    /// <summary>
    /// The regions have changed: every player is sent the new list, and which regions each
    /// of them stands in is worked out again.
    /// </summary>
    private void RegionsChanged()
    {
        Broadcast(new NetMsg { T = "regions", Regions = RegionsWire() });
        // This runs over a copy, so the player map may change while region events fire.
        foreach (var p in _players.Values.ToList()) UpdateRegions(p);
    }

    /// <summary>
    /// The regions a player is standing in, kept true as they move and as the regions change.
    /// Entering and leaving are events of their own.
    /// </summary>
    private void UpdateRegions(Player p)
    {
        // With no regions and none remembered, there is nothing to work out.
        if (_regions.All.Count == 0 && p.Regions.Count == 0) return;
        List<string> gone = null, came = null;
        // A region that no longer exists counts as left. Both lists are gathered before p.Regions
        // changes, since it is read while looping.
        foreach (var n in p.Regions)
            if (_regions.Get(n) is not { } r || !r.Contains(p.Pos.X, p.Pos.Z))
                (gone ??= new()).Add(n);
        foreach (var r in _regions.All)
            if (!p.Regions.Contains(r.Name) && r.Contains(p.Pos.X, p.Pos.Z))
                (came ??= new()).Add(r.Name);

        // Leaves fire before enters.
        if (gone != null)
            foreach (var n in gone)
            {
                p.Regions.Remove(n);
                Fire(new RegionLeaveEvent { Player = Handle(p), Region = n });
            }
        if (came != null)
            foreach (var n in came)
            {
                p.Regions.Add(n);
                Fire(new RegionEnterEvent { Player = Handle(p), Region = n });
            }
    }

    // ---------- game modes ----------

    private static string ModeName(int mode) => mode == GameMode.Creative ? "creative" : "survival";

    /// <summary>
    /// Sets a player's mode, for whoever asked; a plugin may stop it with
    /// <see cref="GameModeEvent" />. Going creative fills health and hunger and ends combat.
    /// </summary>
    private bool SetMode(Player p, int mode)
    {
        // Being in that mode already counts as done, and no plugin is asked.
        if (p.Mode == mode) return true;
        if (!Ask(p, new GameModeEvent { Mode = ModeName(mode) })) return false;
        p.Mode = mode;
        p.Dirty = true;
        // Only going creative heals and ends combat. Going back to survival keeps health and
        // hunger as they are.
        if (mode == GameMode.Creative) { p.Health = 100f; p.Hunger = 100f; EndCombat(p, true); }
        // a survivor who steps into creative is standing where they had only drifted: no fall is
        // charged, from up there or down
        p.Peak = p.GroundY = p.Pos.Y;
        p.AirSince = 0;
        p.Conn.Send(new NetMsg { T = "mode", Mode = mode });
        SendStats(p, false);
        return true;
    }

    private void GameModeCommand(Player p, string[] parts, Action<string> say)
    {
        var console = p == null;
        var mode = parts.Length < 2 ? (int?)null : parts[1].ToLowerInvariant() switch
        {
            "creative" or "c" or "1" => GameMode.Creative,
            "survival" or "s" or "0" => GameMode.Survival,
            _ => null,
        };
        if (mode == null) { say(Usage("gamemode", console)); return; }
        var target = p;
        if (parts.Length >= 3)
        {
            target = Find(parts[2]);
            if (target == null) { say("Nobody online is called " + parts[2] + "."); return; }
        }
        else if (target == null) { say("From the console, name the player: gamemode <survival|creative> <player>"); return; }
        if (!SetMode(target, mode.Value)) { say("A plugin stopped that."); return; }
        say(target == p
            ? "You are in " + ModeName((int)mode) + " mode."
            : target.Conn.Name + " is in " + ModeName((int)mode) + " mode.");
        // The target hears only when someone else changed their mode, and the console signs as the
        // server.
        if (target != p) Reply(target, (p?.Conn.Name ?? "The server") + " put you in " + ModeName((int)mode) + " mode.");
    }

    private void RuleCommand(string[] parts, Action<string> say, bool console)
    {
        if (parts.Length < 2)
        {
            say("Game rules:");
            foreach (var (name, desc) in RuleBook.Names) say($"  {name} = {_rules.Show(name)}   ({desc})");
            say(console ? "Change one with: rule <name> <value>" : "Change one with: /rule <name> <value>");
            return;
        }
        var rule = parts[1].ToLowerInvariant();
        if (parts.Length < 3)
        {
            if (!Array.Exists(RuleBook.Names, n => n.Name == rule))
            {
                say($"There is no rule called {rule}. Rules: {string.Join(", ", RuleBook.Names.Select(n => n.Name))}.");
                return;
            }
            say(rule + " = " + _rules.Show(rule)); return;
        }
        // a plugin may keep the rule as it is
        if (_plugins.Listens<RuleChangeEvent>()
            && Fire(new RuleChangeEvent { Rule = rule, Value = parts[2] }) is { Cancelled: true } rc)
        { say(rc.Reason ?? "A plugin keeps that rule as it is."); return; }
        // Set returns an error message, or null once the value is taken.
        var err = _rules.Set(rule, parts[2]);
        if (err != null) { say(err); return; }
        say(rule + " is now " + _rules.Show(rule) + ".");
        // Setting the combat timer to zero ends every player's combat at once.
        if (rule == "combat-timer" && _rules.Data.CombatSeconds == 0)
            foreach (var p in _players.Values) EndCombat(p, true);
    }

    // ---------- regions ----------

    /// <summary>A plain decimal the way /region types it: 40, -12.5, 0. The invariant culture, so
    /// 40,5 is not read as 405 where the comma is the decimal mark.</summary>
    private static bool Num(string text, out float value) =>
        float.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) && MathF.Abs(value) <= NoGround;

    /// <summary>
    /// <c>/region</c>: named places with rules of their own. Anyone may list and inspect them;
    /// from the console the leading slash is left off the usage lines, and what needs a player's
    /// position has to be typed out.
    /// </summary>
    private void RegionCommand(Player p, string[] parts, Action<string> say)
    {
        var console = p == null;
        var pre = console ? "" : "/";
        var sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
        switch (sub)
        {
            case "list":
                if (_regions.All.Count == 0)
                {
                    say("There are no regions yet. Make one with: " + pre + "region create <name> <radius>");
                    break;
                }
                say($"Regions ({_regions.All.Count}):");
                // Ordinal order keeps the list the same whatever the server's culture.
                foreach (var r in _regions.All.OrderBy(r => r.Name, StringComparer.Ordinal))
                    say("  " + RegionBook.Describe(r));
                break;
            case "info":
            {
                if (parts.Length >= 3)
                {
                    if (RegionArg(2) is not { } one) break;
                    say(RegionBook.Describe(one));
                }
                else
                {
                    if (p == null) { say("Usage: region info <name>"); break; }
                    // Overlapping regions are all shown.
                    var at = _regions.All.Where(r => r.Contains(p.Pos.X, p.Pos.Z)).ToList();
                    if (at.Count == 0) { say("You are not inside any region."); break; }
                    foreach (var r in at) say(RegionBook.Describe(r));
                }
                break;
            }
            case "flags":
                say("Flags the game reads (all on unless a region turns them off):");
                foreach (var (flag, desc) in RegionBook.Known)
                    say("  " + flag + "  -  " + desc);
                say("Any other flag name is kept for plugins to read.");
                break;
            case "pos1":
            case "pos2":
            {
                if (p == null)
                {
                    say("Only a player can mark corners. From the console: region create <name> <x1> <z1> <x2> <z2>");
                    break;
                }
                // Corners are rounded to whole metres.
                var c = new Vector2(MathF.Round(p.Pos.X), MathF.Round(p.Pos.Z));
                if (sub == "pos1") p.Corner1 = c; else p.Corner2 = c;
                say($"Corner {(sub == "pos1" ? 1 : 2)} set to X {c.X:0}, Z {c.Y:0}."
                    + (p.Corner1 != null && p.Corner2 != null ? " Now: /region create <name>" : ""));
                break;
            }
            case "create":
            case "redefine":
            {
                if (parts.Length < 3)
                {
                    say($"Usage: {pre}region {sub} <name> <radius>   or   {pre}region {sub} <name> <x1> <z1> <x2> <z2>");
                    break;
                }
                // Names are lower-cased, so Spawn and spawn are the same region.
                var name = parts[2].ToLowerInvariant();
                if (!RegionBook.ValidName(name)) { say("Region names are 2 to 24 of a-z, 0-9, - and _."); break; }
                var existing = _regions.Get(name) != null;
                if (sub == "create" && existing) { say($"There is already a region called {name}. To give it a new shape: {pre}region redefine {name} ..."); break; }
                if (sub == "redefine" && !existing) { say("There is no region called " + name + "."); break; }
                // Only create counts against the limit of 200, since redefine reshapes a region
                // already there.
                if (sub == "create" && _regions.All.Count >= 200)
                {
                    say("That is as many regions as one server takes.");
                    break;
                }
                // A box leaves r at 0, and a circle leaves x2 and z2 at 0.
                float x1, z1, x2 = 0, z2 = 0, r = 0;
                // Seven or more parts make a box, six a circle with its centre typed out, four a
                // circle around the player, and three the corners marked with pos1 and pos2.
                if (parts.Length >= 7)
                {
                    // Num turns down NaN and the infinities as well as values out of range, since
                    // their magnitude never compares at or below NoGround.
                    if (!Num(parts[3], out x1) || !Num(parts[4], out z1)
                        || !Num(parts[5], out x2) || !Num(parts[6], out z2))
                    { say("Those are not coordinates."); break; }
                }
                else if (parts.Length >= 6)
                {
                    if (!Num(parts[3], out r) || !Num(parts[4], out x1) || !Num(parts[5], out z1) || r < 1)
                    { say($"Usage: {pre}region {sub} <name> <radius> <x> <z>"); break; }
                }
                else if (parts.Length == 4)
                {
                    if (p == null) { say("From the console say where: region create <name> <radius> <x> <z>"); break; }
                    if (!Num(parts[3], out r) || r < 1) { say("The radius is a number of metres, 1 or more."); break; }
                    x1 = MathF.Round(p.Pos.X);
                    z1 = MathF.Round(p.Pos.Z);
                }
                else if (p?.Corner1 is { } a && p.Corner2 is { } b)
                {
                    x1 = a.X; z1 = a.Y; x2 = b.X; z2 = b.Y;
                }
                else
                {
                    say($"Give a radius ({pre}region {sub} {name} 40), or mark two corners first with /region pos1 and /region pos2.");
                    break;
                }
                if (!_regions.Define(name, x1, z1, x2, z2, r))
                {
                    say("That region would have no size.");
                    break;
                }
                RegionsChanged();
                say((existing ? "Reshaped " : "Created ") + RegionBook.Describe(_regions.Get(name)));
                if (!existing) say($"Now set its rules, for example: {pre}region flag {name} pvp off");
                break;
            }
            case "delete":
            case "remove":
                if (RegionArg(2) is not { } gone) break;
                _regions.Delete(gone.Name);
                RegionsChanged();
                say("Deleted the region " + gone.Name + ".");
                break;
            case "flag":
            {
                if (parts.Length < 5)
                {
                    say($"Usage: {pre}region flag <name> <flag> <on|off|clear>   (see: {pre}region flags)");
                    break;
                }
                if (RegionArg(2) is not { } rg) break;
                var flag = parts[3].ToLowerInvariant();
                if (flag.Length > 24 || flag.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_'))
                { say("Flag names are letters, digits, - and _."); break; }
                var word = parts[4].ToLowerInvariant();
                var clear = word is "clear" or "unset" or "default";
                var on = clear ? null : RuleBook.OnOff(parts[4]);
                if (!clear && on == null) { say("Use on, off or clear."); break; }
                // The limit counts only when a new flag is turned on. Changing or clearing one
                // already set always passes.
                if (on != null && !rg.Flags.ContainsKey(flag) && rg.Flags.Count >= 32)
                { say("That is as many flags as one region takes."); break; }
                _regions.SetFlag(rg.Name, flag, on);
                RegionsChanged();
                say(on.HasValue
                    ? $"{rg.Name}: {flag} is {(on.Value ? "on" : "off")}."
                    : rg.Name + ": " + flag + " is back to the usual.");
                // Flags the game does not know are still stored.
                if (on != null && !Array.Exists(RegionBook.Known, k => k.Name == flag))
                    say("(The game itself does not read that flag; plugins can.)");
                break;
            }
            default:
                say("Regions are named areas with their own rules:");
                say("  " + pre + "region create <name> <radius>              a circle around you" + (console ? " (console: add <x> <z>)" : ""));
                say("  " + pre + "region create <name> <x1> <z1> <x2> <z2>   a box between two corners");
                if (!console) say("  /region pos1, /region pos2, then /region create <name>   a box between two spots you stood on");
                say("  " + pre + "region redefine <name> ...                 a new shape, same flags");
                say("  " + pre + "region flag <name> <flag> <on|off|clear>   for example: pvp off, fall-damage off, build off");
                say("  " + pre + "region flags | list | info [name] | delete <name>");
                break;
        }
        // The region named by the i-th word; when there is none, the caller is told why.
        RegionInfo? RegionArg(int i)
        {
            var r = parts.Length > i ? _regions.Get(parts[i]) : null;
            if (r == null) say(parts.Length > i ? $"There is no region called {parts[i]}. See: {pre}region list" : $"Name the region. See: {pre}region list");
            return r;
        }
    }

    // ---------- reins ----------

    private static bool Owns(Player p, Mob m) =>
        m.Owner != null && string.Equals(m.Owner, p.Conn.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>How many mobs are owned by the player of that name.</summary>
    private int OwnedCount(string name) =>
        _mobs.Values.Count(m => string.Equals(m.Owner, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A mob's type name without the styling it may carry, in lower case.</summary>
    private static string Plain(Mob m) => Styled.Strip(m.Type.Name).ToLowerInvariant();

    /// <summary>
    /// Where a player's feet are: on the ground, or where the body is while riding. The body sits
    /// up in the seat and turns with the mount, so reach is measured from the seat, not from the
    /// spot the rider was standing on.
    /// </summary>
    private static Vector3 Body(Player p)
    {
        var m = p.Riding;
        // A mount that is gone leaves the player at their own position.
        return m == null || m.Gone ? p.Pos
            : p.Pos + Mobs.SeatAt(m.Type, p.Seat, m.Yaw) - new Vector3(0, 0.86f, 0);
    }

    private void OnMobUse(Player p, NetMsg m)
    {
        var now = Now;
        // Uses closer together than a quarter second are dropped and do not restart the wait.
        if (now - p.LastMobUse < 0.25) return;
        p.LastMobUse = now;
        // Getting off is served before the mob is looked up, so it works even when the mount is
        // gone.
        if (m.A == 2) { Unseat(p, "left"); return; }

        if (!_mobs.TryGetValue(m.I, out var mob) || mob.Gone) return;
        var type = mob.Type;
        // Reach is measured from 1.2 m above the body, seat included, to the mob's hit boxes.
        if (Hit.Distance(Mobs.Boxes(type), mob.Pos, mob.Yaw, Mobs.Scale(type),
            Body(p) + new Vector3(0, 1.2f, 0)) > 6f)
        { Hint(p, "Too far away."); return; }   // you ride up to it; you mount from next to it

        var hand = Item(HeldId(p));
        // One event for the whole use: the plugin is told which of the five things the server
        // would have done.
        if (_plugins.Listens<PlayerInteractEntityEvent>())
        {
            // This follows the same order as the branches below, so the plugin hears what will
            // actually be done.
            var act = m.A == 1 ? "take"
                : m.A == 3 ? "none"
                : hand?.Acts == "shear" && type.Fleece != null ? "shear"
                : hand?.Acts == "saddle" && type.Saddle && type.Seats > 0 && !mob.Saddled ? "saddle"
                : type.Seats > 0 && (!type.Saddle || mob.Saddled) ? "mount"
                : "none";
            var ev = new PlayerInteractEntityEvent
            {
                Mob = Handle(mob),
                Item = hand?.Id,
                Held = m.A == 1,
                Action = act,
            };
            // A mob that went while the plugin decided is treated as stopped.
            if (!Ask(p, ev) || mob.Gone)
            // a short wait, so a click right behind a stopped one is not served either
            { p.ClickStopped = now + 0.2; return; }
        }
        if (m.A == 3) { return; } // nothing asked for

        if (m.A == 1) { TakeMob(p, mob); return; }

        // an item the player is carrying does something to a mob, ahead of riding it
        if (hand?.Acts == "shear" && type.Fleece != null) { Shear(p, mob, now); return; }
        if (hand?.Acts == "saddle" && type.Saddle && type.Seats > 0 && !mob.Saddled)
        { PutSaddle(p, mob, hand); return; }

        if (type.Seats > 0)
        {
            if (type.Saddle && !mob.Saddled) { Hint(p, "A " + Plain(mob) + " needs a saddle before it is ridden."); return; }
            SeatPlayer(p, mob, true);
        }
    }

    /// <summary>
    /// Shearing: the mob is not hurt and never leaves. The fleece drops and the mob grows the coat
    /// back on its own (Mobs.FleeceSeconds). A plugin may stop it or change what comes off.
    /// </summary>
    private void Shear(Player p, Mob m, double now)
    {
        var give = m.Type.Fleece;
        if (m.ShornUntil > now)
        { Hint(p, "Its wool has not grown back yet."); return; }      // nothing to take yet

        // Two or three pieces of fleece unless a plugin changes it.
        var ev = new MobShearEvent { Mob = Handle(m), Item = give, Count = 2 + Random.Shared.Next(2) };
        if (!Ask(p, ev) || m.Gone) return;                      // the fleece stays on it

        var item = (ev.Item ?? "").Trim().ToLowerInvariant();
        var count = Math.Clamp(ev.Count, 0, 1000);            // a plugin's number, never a free item supply
        // Regrowth starts even when nothing ends up dropped, for a count of zero or an unknown
        // item.
        m.ShornUntil = now + Mobs.FleeceSeconds;
        m.Moved = true;                                         // standing still falls asleep; it just lost a coat

        if (count <= 0 || Item(item) == null) return;            // nothing to drop
        // the wool comes off on the shearer's side
        var outward = new Vector3(p.Pos.X - m.Pos.X, 0, p.Pos.Z - m.Pos.Z);
        // A shearer standing almost on the mob's spot gets the wool along +X.
        outward = outward.LengthSquared() > 0.01f ? Vector3.Normalize(outward) : new Vector3(1, 0, 0);
        SpawnDrop(item, count, m.Pos + outward * 0.8f + new Vector3(0, 0.3f, 0), null, "shear");
        // Credit is given only for wool that actually dropped.
        Progress(p, item, count);
    }
}
