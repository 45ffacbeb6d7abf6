using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>How long a piece is held before it comes away, in seconds.</summary>
    private const double HoldSecs = 0.6;
    /// <summary>What each player holds the button down on: the piece, whether it is picked up or
    /// taken down, when the hold began and when it was last heard of.</summary>
    private readonly Dictionary<Player, (string Id, bool Lift, double Since, double Last)> _holds = new();

    /// <summary>A player arrives: their saved self is put back where they left it (a newcomer at the
    /// spawn, with the starting roles), they are told the world, and everyone is told of them.</summary>
    private void Join(Conn c)
    {
        // A second link for one account takes the place of the first.
        if (_players.TryGetValue(c.UserId, out var was)) { was.Conn.Kick("You joined again from somewhere else."); Leave(was.Conn); }
        bool fresh = _store.Player(c.UserId) == null;
        var file = _store.Seen(c.UserId, c.Name);
        c.Roles = fresh || file.Roles == null ? _roles.Initial(c.WasAdmin) : file.Roles;
        if (fresh) SaveRoles(c.UserId, c.Roles);
        var d = file.State ?? c.Doc;
        var p = new Player
        {
            Conn = c, Pid = _nextPid++, Pos = file.State == null ? SpawnPoint() : new Vector3(d.X, d.Y, d.Z), Yaw = d.Yaw,
            Health = d.Health, Hunger = d.Hunger, Coins = d.Coins, Xp = d.Xp, Level = Levels.LevelOf(d.Xp), Mode = d.Mode,
            Inv = new(d.Inv), Sel = Math.Clamp(d.Sel, 0, 8), Tasks = new(d.Tasks), Tiers = new(d.Tiers), Abilities = new(d.Abilities),
            Bag = d.Bag != null ? new(d.Bag) : new(), Wear = d.Wear != null ? new(d.Wear) : new(), Meta = d.Meta != null ? new(d.Meta) : null,
        };
        for (int i = 0; i < p.Hotbar.Length && i < (d.Hotbar?.Count ?? 0); i++) p.Hotbar[i] = d.Hotbar![i] ?? "";
        for (int i = 0; i < p.Worn.Length && i < (d.Worn?.Count ?? 0); i++) p.Worn[i] = d.Worn![i] ?? "";
        p.GroundY = p.Peak = p.Pos.Y;
        p.Allow = 4;
        RestoreEffects(p, d.Effects);
        _players[c.UserId] = p;
        TallyJoin(c.UserId);

        c.Send(new NetMsg
        {
            T = "welcome", Pid = p.Pid, Name = c.Name, Text = Motd, X = p.Pos.X, Y = p.Pos.Y, Z = p.Pos.Z, Yaw = p.Yaw,
            Mode = p.Mode, Time = _time, Sx = _spawn.X, Sz = _spawn.Y, Max = MaxPlayers, Seed = Gen.Seed
        });
        c.Send(ItemsMsg());
        c.Send(EconMsg());
        c.Send(BalanceMsg());
        c.Send(HammerMsg());
        c.Send(new NetMsg { T = "mobtypes", MobTypes = MobTypesWire() });
        c.Send(new NetMsg { T = "regions", Regions = RegionsWire() });
        c.Send(WeatherMsg(1));
        foreach (var h in _holos.Values) c.Send(h.Msg());
        foreach (var b in _bars.Values) c.Send(b.Msg());
        SendHud(p);
        TonicsJoin(p);
        SendInv(p);
        SendProg(p);
        SendStats(p);
        PushNames();
        UpdateChunks(p);
        UpdateRegions(p);
        SyncCave(p);
        BedsJoin(p);
        SendRole(p);
        TellMove(p);
        OnCosmetics(p);
        _log.LogInformation("{Name} joined", c.Name);
    }

    /// <summary>Where a player stands, which way they face and how they move (the A bits of their move).</summary>
    private static NetMsg MoveMsg(Player p) => new() { T = "move", Pid = p.Pid, X = p.Pos.X, Y = p.Pos.Y, Z = p.Pos.Z, Yaw = p.Yaw, A = p.Anim };

    /// <summary>Shows the others who have the player's chunk in view where the player is now.</summary>
    private void TellMove(Player p)
    {
        long key = WorldGen.Key(WorldGen.ChunkOf(p.Pos.X), WorldGen.ChunkOf(p.Pos.Z));
        var m = MoveMsg(p);
        foreach (var o in _players.Values) if (o != p && o.Chunks.Contains(key)) o.Conn.Send(m);
    }

    /// <summary>A player goes: a fight left behind costs them their bag, whatever they had going is
    /// ended, and they are saved and taken off the list.</summary>
    private void Leave(Conn c)
    {
        if (!_players.TryGetValue(c.UserId, out var p) || p.Conn != c) return;
        if (InCombat(p)) CombatLog(p);
        BedsLeave(p);
        Unseat(p, "left");
        CraftStop(p, "left");
        GroundThrows(p);
        CloseMenu(p, false);
        CloseBox(p, false);
        _holds.Remove(p);
        _players.Remove(c.UserId);
        Save(p);
        TallyLeave(c.UserId);
        PushNames();
        _log.LogInformation("{Name} left", c.Name);
    }

    /// <summary>One message from a player, handed to its handler once the plugins have had their say
    /// on a click. The dead can only chat and get up again.</summary>
    private void Apply(Player p, NetMsg m)
    {
        if (p.Dead && m.T is not ("respawn" or "chat" or "cosmetics")) return;
        if (!Clicked(p, m)) return;
        switch (m.T)
        {
            case "move": OnMove(p, m); break;
            case "hit": OnHit(p, m); break;
            case "attack": OnAttack(p, m); break;
            case "raid": OnRaid(p, m); break;
            case "remove": OnRemove(p, m); break;
            case "repair": OnRepair(p, m); break;
            case "upgrade": OnUpgrade(p, m); break;
            case "place": OnPlace(p, m); break;
            case "plant": OnPlant(p, m); break;
            case "shape": OnShape(p, m); break;
            case "setdown": OnSetDown(p, m); break;
            case "use": OnUse(p, m); break;
            case "eat": OnEat(p, m); break;
            case "fish": OnFish(p, m); break;
            case "open": OnOpen(p, m); break;
            case "toggle": OnToggle(p, m); break;
            case "interact": OnInteract(p, m); break;
            case "lift": OnLift(p, m); break;
            case "water": OnWater(p, m); break;
            case "mobuse": OnMobUse(p, m); break;
            case "pick": OnPick(p, m); break;
            case "chat": OnChat(p, m); break;
            case "craft": OnCraft(p, m); break;
            case "craftstop": OnCraftStop(p); break;
            case "cosmetics": OnCosmetics(p); break;
            case "slot": OnSlot(p, m); break;
            case "hold": OnHold(p, m); break;
            case "wear": OnWear(p, m); break;
            case "unwear": OnUnwear(p, m); break;
            case "style": OnStyle(p, m); break;
            case "buy": OnBuy(p, m); break;
            case "ability": OnAbility(p, m); break;
            case "dash": OnDash(p); break;
            case "claimup": OnClaimUp(p, m); break;
            case "menu": OnMenuClick(p, m); break;
            case "respawn": OnRespawn(p, m); break;
            case "sign": OnSign(p, m); break;
            case "throw": OnThrow(p, m); break;
            // The client shut the container or the menu it had open.
            case "close": CloseBox(p, false); CloseMenu(p, false); break;
        }
    }

    /// <summary>Shuts the container a player has open; the plugins hear of it, and the client is told
    /// when <paramref name="tell"/> is on.</summary>
    private void CloseBox(Player p, bool tell)
    {
        if (p.OpenBox == null) return;
        if (_structById.TryGetValue(p.OpenBox, out var box) && _plugins.Listens<ContainerCloseEvent>())
            Fire(new ContainerCloseEvent { Player = Handle(p), Structure = Handle(box) });
        p.OpenBox = null;
        if (tell) p.Conn.Send(new NetMsg { T = "box" });
    }

    /// <summary>Whether the player is in the middle of holding on this piece, so the plugins were
    /// asked when the hold began.</summary>
    private bool Holding(Player p, string? id, bool lift) =>
        _holds.TryGetValue(p, out var h) && h.Id == id && h.Lift == lift && Now - h.Last < 1;

    /// <summary>Whether the button has been held on the piece at <paramref name="at"/> long enough for
    /// it to come away. The first message starts the hold and those that follow carry it on; a gap
    /// of a second, or another piece, starts it again.</summary>
    private bool HeldLong(Player p, Structure s, bool lift, Vector3 at)
    {
        double now = Now;
        var since = Holding(p, s.Id, lift) ? _holds[p].Since : now;
        if (now - since >= HoldSecs) { _holds.Remove(p); return true; }
        _holds[p] = (s.Id, lift, since, now);
        if (since == now) Sound("dig", at, 0.4f, 1.2f, 16f, p);
        return false;
    }

    /// <summary>Takes down a piece of one's own, or one on a claim they are on (anyone's with
    /// build.remove.any): held a moment, then it comes away, and it and whatever it held go to the
    /// bag.</summary>
    private void OnRemove(Player p, NetMsg m)
    {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s)) return;
        var now = Now;
        if (now - p.LastUse < 0.2) return;
        p.LastUse = now;
        var at = CenterOf(s);
        if (Vector3.Distance(at, p.Pos + new Vector3(0f, 1.0f, 0f)) > 6.5f) return;
        var label = Defs.Pieces[(int)s.Piece].Name.ToLowerInvariant();
        var blocked = _regions.Off(at.X, at.Z, "build");
        if (blocked != null && !Can(p, "build.regions")) { Toast(p, "Building is off in " + blocked.Name + "."); return; }
        if (!Can(p, "build.remove.any"))
        {
            if (BlockedBy(p, at) is { } on) { Toast(p, "This area is claimed by " + on.OwnerName + "."); return; }
            if (!s.Wild && s.OwnerId != p.Conn.UserId && !OnAnyClaim(p, at)) { Toast(p, $"That {label} belongs to {s.OwnerName}."); return; }
            if (!Can(p, "build.remove")) { Toast(p, "You don't have permission to take things down."); return; }
        }
        if (!HeldLong(p, s, false, at)) return;
        if (!Breaking(s, p, "remove")) return;
        bool back = !s.Free;
        TakeDown(s, p.Conn.UserId, true);
        if (back) OweBuild(p);
        p.Dirty = true;
    }

    /// <summary>Plants the held seed on a crop plot, or picks what is ripe there.</summary>
    private void OnPlant(Player p, NetMsg m)
    {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s) || s.Piece != Piece.Plot) return;
        if (Vector3.Distance(CenterOf(s), p.Pos + new Vector3(0f, 1.0f, 0f)) > 7f) return;
        UsePlot(p, s, HeldId(p) ?? "");
    }

    /// <summary>How far round the point one stroke of shaping reaches, and how far it moves the
    /// ground at the middle, in metres.</summary>
    private const float ShapeReach = 2.5f, ShapeStep = 0.5f;

    /// <summary>Shapes the ground at X, Z: A is the way (ShapeWords: raise, lower, level to the height
    /// Y, smooth, restore). Digging gives less the deeper it already is, nothing built may stand there,
    /// and ore a stroke lays open is asked of the plugins: one that says no puts the ground back.</summary>
    private void OnShape(Player p, NetMsg m)
    {
        var now = Now;
        if (now - p.LastUse < 0.25) return;
        p.LastUse = now;
        if (m.A < 0 || m.A >= ShapeWords.Length || !float.IsFinite(m.X + m.Y + m.Z)) return;
        if (!Terraforming && p.Mode != GameMode.Creative) { Hint(p, "Shaping the ground is switched off on this server."); return; }
        var at = new Vector3(m.X, Gen.HeightAt(m.X, m.Z), m.Z);
        if (Vector3.Distance(at, p.Pos + new Vector3(0f, 1.0f, 0f)) > 8f) return;
        if (!Can(p, "build.place")) { Toast(p, "You don't have permission to build."); return; }
        if (BlockedBy(p, at) is { } claim && !Can(p, "build.claims")) { Toast(p, "This area is claimed by " + claim.OwnerName + "."); return; }
        if (!Can(p, "build.spawn") && Vector2.DistanceSquared(new Vector2(at.X, at.Z), _spawn) < 64f) { Toast(p, "You can't build on the spawn point."); return; }
        if (_regions.Off(at.X, at.Z, "build") is { } off && !Can(p, "build.regions")) { Toast(p, "Building is off in " + off.Name + "."); return; }
        if (PiecesNear(at, ShapeReach + 1).Any()) { Hint(p, "Something built stands on this ground."); return; }
        var mode = (LandMode)m.A;
        var covered = OreCovered(at.X, at.Z, ShapeReach);
        // What the chunks were before, so a plugin that will not have the ore laid open can have it back.
        var was = new Dictionary<(int, int), float[]?>();
        for (int cz = WorldGen.ChunkOf(at.Z - ShapeReach - 2); cz <= WorldGen.ChunkOf(at.Z + ShapeReach + 2); cz++)
            for (int cx = WorldGen.ChunkOf(at.X - ShapeReach - 2); cx <= WorldGen.ChunkOf(at.X + ShapeReach + 2); cx++)
                was[(cx, cz)] = Gen.Land.Get(cx, cz)?.ToArray();
        float step = mode == LandMode.Lower ? ShapeStep * DigShare(at.X, at.Z) : ShapeStep;
        if (PluginShape(at.X, at.Z, ShapeReach, mode, step, m.Y) == 0) return;
        if (!OreAsk(p, covered, out var struck))
        {
            foreach (var ((cx, cz), t) in was)
            {
                Gen.Land.Set(cx, cz, t);
                _nodeCache.Remove(WorldGen.Key(cx, cz));
                MobGroundChanged(cx, cz, true);
                LandChanged(cx, cz);
            }
            HydroShaped(at.X, at.Z, ShapeReach);
            return;
        }
        OreFound(p, struck);
        Sound("dig", at, 0.8f, 1f, 24f);
    }

    /// <summary>Uses what is in the hand: a tonic is drunk, a flask filled, and an explosive lit and
    /// set down in front of the player.</summary>
    private void OnUse(Player p, NetMsg m)
    {
        if (float.IsFinite(m.Y)) p.Pitch = Math.Clamp(m.Y, -1.6f, 1.6f);
        if (Item(HeldId(p)) is not { } item || TonicUse(p, item)) return;
        if (item.Fuse <= 0 || _charges.Count >= Blasts.MaxCharges || !MayLight(p, item) || !LightFuse(p, item, out var fuse)) return;
        if (p.Mode != GameMode.Creative) { p.Add(item.Id, -1); SendInv(p); }
        var at = p.Pos + Forward(p.Yaw) * 0.8f;
        at.Y = RestY(at + new Vector3(0, 0.4f, 0));
        var c = new Charge { Id = _nextCharge++, Item = item.Id, Pos = at, By = p, At = Now + fuse };
        _charges.Add(c);
        Tell(c);
    }

    /// <summary>Opens a container, a machine or a claim marker within reach, for those who may.</summary>
    private void OnOpen(Player p, NetMsg m)
    {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s) || !(Defs.IsContainer(s.Piece) || Defs.IsMachine(s.Piece) || s.Piece == Piece.Claim)) return;
        if (Vector3.Distance(CenterOf(s), p.Pos + new Vector3(0f, 1.0f, 0f)) > 7f) return;
        if (!MayWork(p, s)) return;
        CloseMenu(p, true);
        CloseBox(p, false);
        p.OpenBox = s.Id;
        SendBox(p, s);
    }

    /// <summary>Opens or shuts a door, or switches a machine on or off.</summary>
    private void OnToggle(Player p, NetMsg m)
    {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s)) return;
        var now = Now;
        if (now - p.LastUse < 0.15) return;
        p.LastUse = now;
        var at = CenterOf(s);
        if (Vector3.Distance(at, p.Pos + new Vector3(0f, 1.0f, 0f)) > 7f) return;
        if (Defs.IsMachine(s.Piece)) { Switch(p, s); return; }
        if (!Defs.Pieces[(int)s.Piece].Opens || !MayWork(p, s)) return;
        s.Open = !s.Open;
        SaveStruct(s);
        SendStruct(s);
        Sound("switch", at, 0.5f, s.Open ? 1.1f : 0.9f, 16f);
    }

    /// <summary>Picks an item up off the ground, as much of it as the bag has room for.</summary>
    private void OnPick(Player p, NetMsg m)
    {
        if (!_drops.TryGetValue(m.I, out var d) || d.Gone) return;
        if (Vector3.Distance(d.Pos, p.Pos + new Vector3(0f, 1.0f, 0f)) > 4f) return;
        int take = Math.Min(d.N, p.Room(d.Item) - p.Get(d.Item));
        if (take <= 0) { Hint(p, "Your bag is full: no slot has room for it."); return; }
        p.Add(d.Item, take);
        if (take >= d.N) RemoveDrop(d, p.Pid);
        else { d.N -= take; SendNear(d.Cx, d.Cz, new NetMsg { T = "drop", Drop = d.Info() }); }
        SendInv(p);
    }
}
