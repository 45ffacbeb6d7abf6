using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Game.Shared;
using Game.Plugins;

namespace Game.Server;

/// <summary>The server's whole world: terrain, players, build, fluid, combat, needs.</summary>
public sealed partial class GameWorld
{
    // Putting a saddle on your own animal or boat: one item turns a pet into something you can take for a ride.
    private void PutSaddle(Player p, Mob m, ItemInfo saddle)
    {
        var owner = p.Conn.Name;
        if (m.Owner != null && !Owns(p, m)) { Hint(p, $"This is {m.Owner}'s {Plain(m)}."); return; }
        if (p.Mode != GameMode.Creative && OwnedCount(owner) >= Mobs.MaxOwned)
        { Hint(p, "You have enough animals and boats out already."); return; }
        // Checked again after Ask, so a mob removed or saddled by then is left alone and no saddle
        // is spent.
        if (!Ask(p, new MobSaddleEvent { Mob = Handle(m) }) || m.Gone || m.Saddled) return;
        if (p.Mode != GameMode.Creative) { p.Add(saddle.Id, -1); SendInv(p); }
        m.Saddled = true; m.SaddleItem = saddle.Id; m.Owner = owner; m.Persistent = true;
        m.Target = null; m.State = MobState.Idle; m.Path = null; m.Fresh = true; // stop walking mid-step
        Toast(p, "Saddled. This " + Plain(m) + " is yours now.");
    }

    // Pack an owned mob back into its item, or take the saddle off it and put that back in your inventory.
    private void TakeMob(Player p, Mob m)
    {
        if (m.Owner == null) return;
        if (!Owns(p, m) && p.Mode != GameMode.Creative) { Hint(p, $"This is {m.Owner}'s {Plain(m)}."); return; }
        if (m.Riders?.Any(r => r != null) == true) { Hint(p, m.Type.Floats ? "Somebody is in it." : "Somebody is on it."); return; }
        if (m.Type.Packs is { } pack && Item(pack) != null)
        {
            if (!Ask(p, new MobPickUpEvent { Mob = Handle(m), Item = pack }) || m.Gone) return;
            p.Add(pack, 1); SendInv(p); RemoveMob(m, RemoveReason.Far, "packed"); return;
        }
        if (m.Saddled)
        {
            if (!Ask(p, new MobSaddleEvent { Mob = Handle(m), Off = true }) || m.Gone) return;
            // An unknown stored saddle falls back to "saddle"; if that is unknown too, nothing is
            // given back.
            var back = m.SaddleItem is { } s && Item(s) != null ? s : "saddle";
            if (Item(back) != null) { p.Add(back, 1); SendInv(p); }
            m.Saddled = false; m.SaddleItem = null; m.Owner = null; m.Fresh = true; // free: nobody owns it any more
            // Wild or reloaded mobs stop being kept once freed; others, such as ones set down by a
            // player, stay persistent.
            m.Persistent = m.Cause is not ("natural" or "saved");
            m.State = MobState.Idle; m.Until = Now + 2; Toast(p, "The saddle is off.");
        }
    }

    // `asked` is true when the player asked to sit down — then a hint means something.
    // Otherwise any open seat is taken and nothing is reported back.
    private bool SeatPlayer(Player p, Mob m, bool asked)
    {
        var type = m.Type;
        if (type.Seats <= 0 || m.Gone) return false;
        if (p.Riding == m) return true;
        // Created once with 1 to 4 slots; seat 0 is the helm.
        m.Riders ??= new Player[Math.Clamp(type.Seats, 1, 4)];
        // The helm is someone's only if it's theirs or nobody else's.
        var own = m.Owner == null || Owns(p, m) || !asked;
        int seat = -1;
        if (m.Riders[0] == null && own) seat = 0;
        else for (var i = 1; i < m.Riders.Length; i++) if (m.Riders[i] == null) { seat = i; break; }
        if (seat < 0)
        {
            if (asked) Hint(p, !own && m.Riders[0] == null ? $"This is {m.Owner}'s {Plain(m)}."
                               : m.Riders.Length == 1 ? "Somebody is riding it." : "There is no room.");
            return false;
        }
        // The seat is checked again because it may have been filled while the event was handled.
        if (!Ask(p, new MobMountEvent { Mob = Handle(m), Seat = seat }) || m.Gone || m.Riders[seat] != null) return false;
        // p.Riding is never m here, so this leaves a different mob before the new seat is taken.
        if (p.Riding != null) Unseat(p, "moved");
        m.Riders[seat] = p; p.Riding = m; p.Seat = seat;
        if (type.Floats && seat == 0) p.Pos = m.Pos;
        // Allow the jump from where the player stood to the seat.
        p.Allow += Vector3.Distance(p.Pos, m.Pos) + 2f;
        if (seat == 0) { m.Target = null; m.Path = null; m.State = MobState.Idle; }
        m.Fresh = true;
        p.Conn.Send(new NetMsg { T = "ride", I = m.Id, A = seat });
        return true;
    }

    // `cause` is why the seat was left — a dismount listener gets it.
    private void Unseat(Player p, string cause)
    {
        var m = p.Riding;
        if (m == null) return;
        var seat = p.Seat;
        p.Riding = null; p.Seat = 0;
        // The uint cast also rejects a negative seat, and the slot is cleared only if it still
        // holds this player.
        if (m.Riders is { } riders && (uint)seat < (uint)riders.Length && riders[seat] == p) riders[seat] = null;
        m.Fresh = true; m.Moved = true;
        p.GroundY = p.Pos.Y; p.Peak = p.Pos.Y; p.AirSince = 0; // don't judge the fall from the seat
        p.Conn.Send(new NetMsg { T = "ride" });
        if (_plugins.Listens<MobDismountEvent>())
            Fire(new MobDismountEvent { Player = Handle(p), Mob = Handle(m), Seat = seat, Cause = cause });
    }

    /// <summary>
    /// True means the mob was handled here this tick; false hands it to the wild herd rules.
    /// </summary>
    private bool OwnedTick(Mob m, double now)
    {
        if (m.Riders != null)
        {
            for (var i = 0; i < m.Riders.Length; i++)
            {
                var r = m.Riders[i];
                // A rider counts as gone when no longer listed, replaced by a new Player object
                // under the same id, or riding another mob.
                if (r != null && (!_players.TryGetValue(r.Conn.UserId, out var cur) || cur != r || r.Riding != m))
                { m.Riders[i] = null; m.Fresh = true; } // left without telling us
            }
            if (m.Riders[0] is { } helm) // the helm sets the way
            {
                var next = helm.Pos;
                if (m.Type.Floats) next.Y = BoatPose(next.X, next.Z, helm.Yaw).Y;
                if (next != m.Pos || helm.Yaw != m.Yaw) { m.Pos = next; m.Yaw = helm.Yaw; m.Moved = true; }
                // Only the rider's two low animation bits are kept; the rest come from the mob.
                m.Anim = (helm.Anim & 3) | m.Flags(now);
                m.Target = null; m.State = MobState.Idle; m.Path = null; m.Until = now + 3; // whoever is steering
                return true;
            }
        }
        // Unowned boats stay here too and keep settling on the water.
        if (m.Owner == null && !m.Type.Floats) return false; // a plain wild beast — herd rules
        if (m.Type.Floats) SettleBoat(m, now);
        m.Anim = m.Flags(now);
        m.Target = null;
        return true; // an owner's animal or boat: not a taker of turns
    }

    // Using a placeable mob item on the sea or a shore puts it there.
    private void OnSetDown(Player p, NetMsg m)
    {
        if (Now - p.LastMobUse < 0.3) return; // held button; one per press
        var it = Item(HeldId(p));
        // Admins may place without holding the item; the && binds before ||.
        if (it?.Sets == null || p.Get(it.Id) <= 0 && p.Mode != GameMode.Creative) return;
        // Stamped before the type lookup, so a failed press still waits out the 0.3 seconds.
        p.LastMobUse = Now;
        if (!_mobTypes.TryGetValue(it.Sets, out var type)) return;
        // The sum is non-finite if either value is NaN or infinite, or if together they overflow.
        if (!float.IsFinite(m.X + m.Z)) return;
        var at = new Vector3(m.X, 0, m.Z);
        if (Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(p.Pos.X, p.Pos.Z)) > 10.5f) { Hint(p, "Too far away."); return; }
        if (type.Floats)
        {
            // A boat may go on water, or on a shore spot that is standable.
            if (Gen.HeightAt(at.X, at.Z) >= Gen.Sea(at.X, at.Z) && !Standable(at.X, at.Z)) { Hint(p, "Not there."); return; }
            at.Y = BoatPose(at.X, at.Z, p.Yaw).Y;
            if (BoatHitsNode(at.X, at.Z, p.Yaw, at.Y) || BoatHitsBuilt(at.X, at.Z, p.Yaw, at.Y)) { Hint(p, "Not there: something stands in the way."); return; }
        }
        else if (!Standable(at.X, at.Z)) { Hint(p, "Not there."); return; }
        if (BlockedBy(p, at) is { } blockedBy) { Hint(p, "This area is claimed by " + blockedBy.OwnerName + "."); return; }
        if (p.Mode != GameMode.Creative && OwnedCount(p.Conn.Name) >= Mobs.MaxOwned) { Hint(p, "You have enough animals and boats out already."); return; }
        if (!Ask(p, new MobSetDownEvent { Type = type.Id, Item = it.Id, X = at.X, Y = at.Y, Z = at.Z })) return;
        if (SpawnMob(type.Id, at, "player") is not { } mob) return;
        // The spawn may move the mob, so its float height is worked out again.
        if (type.Floats) mob.Pos = new Vector3(mob.Pos.X, BoatPose(mob.Pos.X, mob.Pos.Z, p.Yaw).Y, mob.Pos.Z);
        mob.Owner = p.Conn.Name;
        mob.Yaw = p.Yaw;
        mob.Persistent = true;
        mob.Fresh = true;
        // The item is taken only after the spawn succeeded.
        if (p.Mode != GameMode.Creative) { p.Add(it.Id, -1); SendInv(p); }
    }

    // ---- breathing --------------------------------------------------------------------------------------
    // Underwater means standing below the sea surface by more than 1.5 while not riding.
    private bool BreathTick(Player p)
    {
        var under = p.Riding == null && p.Pos.Y < Gen.Sea(p.Pos.X, p.Pos.Z) - 1.5f;
        // BreathSeconds of 20 drains 5 per call at FxBreath 1, so full air lasts 20 calls; zero or
        // less keeps air full.
        var want = BreathSeconds <= 0 ? 100f
            : under ? MathF.Max(0f, p.Air - 100f / BreathSeconds * FxBreath(p))
            : MathF.Min(100f, p.Air + 100f / Defs.BreathBack);
        if (want != p.Air && _plugins.Listens<PlayerBreathEvent>())
        {
            var ev = Fire(new PlayerBreathEvent { Player = Handle(p), From = p.Air, To = want, Underwater = under });
            // A cancelled or non-finite plugin value keeps the current air; others are clamped to
            // 0..100.
            want = ev.Cancelled || !float.IsFinite(ev.To) ? p.Air : Math.Clamp(ev.To, 0f, 100f);
        }
        p.Air = want;
        return under && p.Air <= 0 && Hurt(p, Defs.DrownDamage, "drowning");
    }

    // ---- body heat --------------------------------------------------------------------------------------
    // Dressed warm = every worn item is a warm one.
    private bool DressedWarm(Player p)
    {
        // An empty Worn list counts as warm; an unknown item counts as not warm.
        foreach (var it in p.Worn) if (Item(it) is not { Warm: true }) return false;
        return true;
    }

    // ---- the herd's memory ------------------------------------------------------------------------------
    // Owned animals are written down and spawned again after a restart.
    private static HerdDoc Doc(Mob m, double now) => new()
    {
        Type = m.Type.Id, X = m.Pos.X, Y = m.Pos.Y, Z = m.Pos.Z, Yaw = m.Yaw,
        Health = m.Health, Owner = m.Owner, Saddled = m.Saddled, SaddleItem = m.SaddleItem,
        Name = m.Name, Shorn = Math.Max(0, m.ShornUntil - now),
    };

    // One row that no longer fits — unknown type, non-finite numbers — is kept aside rather than being dropped.
    private void LoadHerd()
    {
        foreach (var d in _store.Herd())
            if (!Revive(d)) _herdLost.Add(d);
    }

    private bool Revive(HerdDoc d)
    {
        // One sum checks all four numbers are finite.
        if (d.Type == null || !_mobTypes.TryGetValue(d.Type, out var type)
            || !float.IsFinite(d.X + d.Y + d.Z + d.Yaw)) return false;
        // Saved mobs get fresh ids; health is clamped to at least 1, and remaining shear time is
        // turned back into an end time, so 30 saved at Now 5 gives 35.
        var mob = new Mob
        {
            Id = _nextMob++, Type = type,
            Pos = new Vector3(d.X, d.Y, d.Z), Yaw = d.Yaw,
            Health = float.IsFinite(d.Health) ? Math.Clamp(d.Health, 1, MathF.Max(1, type.Health)) : MathF.Max(1, type.Health),
            Cause = "saved", Persistent = true,
            Owner = d.Owner, Saddled = d.Saddled, SaddleItem = d.SaddleItem, Name = d.Name,
            ShornUntil = d.Shorn > 0 ? Now + d.Shorn : 0, Until = Now + 2,
        };
        _mobs[mob.Id] = mob;
        return true;
    }

    // The catalogue just gained a kind that a record in the file was waiting for: put back what fits that kind.
    private void ReviveLost(string type)
    {
        // Backwards so RemoveAt doesn't skip the next entry.
        for (var i = _herdLost.Count - 1; i >= 0; i--)
            if (_herdLost[i].Type == type && Revive(_herdLost[i])) _herdLost.RemoveAt(i);
    }

    private void SaveHerd()
    {
        var now = Now;
        var docs = new List<HerdDoc>();
        // Only owned mobs are written; unowned persistent ones are not kept across restarts.
        foreach (var m in _mobs.Values) if (m.Owner != null && !m.Gone) docs.Add(Doc(m, now));
        docs.AddRange(_herdLost); // still owned — their kind just isn't in this world any more, so they wait
        _store.PutHerd(docs);
    }

    private bool Can(Player p, string node) => _roles.Can(p.Conn.Roles, node);

    private List<string> Cmds(Player p)
        => Economy.Commands.Where(c => Can(p, "command." + c.Name)).Select(c => c.Name).ToList();

    private PlayerInfo Info(Player o)
    {
        var (tag, color) = _roles.Display(o.Conn.Roles);
        return new PlayerInfo { Pid = o.Pid, Name = o.Conn.Name, Avatar = o.Conn.Avatar,
            Tag = tag, Color = color, Held = HeldId(o), Worn = new List<string>(o.Worn), Display = o.Display,
            Cosmetics = Wearing(o) };
    }

    // Old ids take the new one, and a list that held both keeps one reference.
    public static bool Renamed(List<string>? held, IReadOnlyDictionary<string, string> moves)
    {
        if (held == null) return false;
        var hit = false;
        // One pass per entry, so chains are not followed: with a→b and b→c, "a" becomes "b", not
        // "c".
        for (var i = 0; i < held.Count; i++)
            if (moves.TryGetValue(held[i], out var to)) { held[i] = to; hit = true; }
        // Duplicates are removed only when something was renamed; the first occurrence is kept,
        // order is preserved, and the comparison is case-sensitive.
        if (hit)
        {
            var seen = new HashSet<string>();
            held.RemoveAll(r => !seen.Add(r));
        }
        return hit;
    }

    // Renames roles everywhere: online players first, then the stored files of everyone else.
    public int MoveRoles(IReadOnlyDictionary<string, string> moves)
    {
        if (moves.Count == 0) return 0;
        // Compared by reference, so a list shared by two connections or by a connection and its
        // file is renamed only once; a second pass with a→b and b→c would turn a into c.
        var done = new HashSet<List<string>>(ReferenceEqualityComparer.Instance);
        var changed = 0;
        foreach (var o in _players.Values)
        {
            var held = o.Conn.Roles;
            if (held != null && done.Add(held) && Renamed(held, moves)) { SaveRoles(o.Conn.UserId, held); changed++; }
        }
        var online = _players.Values.Select(o => o.Conn.UserId).ToHashSet();
        // Online players are skipped because their files were already written from the live list
        // above.
        changed += _store.ChangeAll(f => !online.Contains(f.Id) && f.Roles is { } roles && done.Add(roles) && Renamed(roles, moves));
        return changed;
    }

    private void SaveRoles(string userId, List<string> roles)
    {
        // The store gets its own copy, so later edits to the live list don't reach the file until
        // saved again.
        var copy = new List<string>(roles);
        if (_store.Player(userId) is { } file) _store.Change(file, f => f.Roles = copy);
    }

    private void SendRole(Player t)
    {
        var (tag, color) = _roles.Display(t.Conn.Roles);
        Broadcast(new NetMsg { T = "role", Pid = t.Pid, Tag = tag ?? "", Color = color }, t);
        t.Conn.Send(new NetMsg { T = "role", Pid = t.Pid, Tag = tag ?? "", Color = color, Cmds = Cmds(t), More = PluginCmds(t) ?? new List<CmdInfo>() });
    }

    public void RefreshRoles()
    {
        foreach (var o in _players.Values) SendRole(o);
        PushNames();
        ConsoleHub.SetRoles(_roles.All.OrderByDescending(r => r.Value.Priority).Select(r => r.Key).ToArray());
    }

    private void GrantRole(Player by, int rank, string playerName, string role, bool give, Action<string> say)
    {
        // Role names are matched lower-cased.
        role = role.ToLowerInvariant();
        if (!_roles.All.TryGetValue(role, out var def)) { say("There is no role called " + role + ". See: role list"); return; }
        // Equal priority is refused too: only roles strictly below the giver's rank can be handed
        // out.
        if (def.Priority >= rank) { say("You can only hand out roles below your own."); return; }
        if (!NameRule().IsMatch(playerName)) { say(NoSuchPlayer(playerName)); return; }
        var done = give ? "{0} now has the {1} role." : "{0} no longer has the {1} role.";
        if (Exact(playerName) is { } t)
        {
            // A player without roles gets the default list, attached to the connection so the
            // change below persists.
            var held = t.Conn.Roles ??= _roles.Initial(false);
            // Changing your own roles skips this check; the offline path below has no such
            // exception.
            if (t != by && _roles.Rank(held) >= rank) { say(t.Conn.Name + " holds a role as high as yours."); return; }
            if (give == held.Contains(role))
            {
                say(give ? t.Conn.Name + " already has the " + role + " role." : t.Conn.Name + " does not have the " + role + " role.");
                return;
            }
            if (give) held.Add(role); else held.Remove(role);
            SaveRoles(t.Conn.UserId, held);
            SendRole(t);
            PushNames();
            Fire(new PlayerRolesEvent { Player = Handle(t) });
            say(string.Format(done, t.Conn.Name, role));
            if (t != by) Reply(t, give ? "You were given the " + role + " role." : "The " + role + " role was taken from you.");
            return;
        }
        var file = _store.PlayerByName(playerName);
        if (file == null) { say(NoSuchPlayer(playerName)); return; }
        // A copy, so the stored list is left untouched when the rank or membership check refuses.
        var theirs = new List<string>(file.Roles ?? _roles.Initial(false));
        if (_roles.Rank(theirs) >= rank) { say(file.Name + " holds a role as high as yours."); return; }
        if (give == theirs.Contains(role))
        {
            say(give ? file.Name + " already has the " + role + " role." : file.Name + " does not have the " + role + " role.");
            return;
        }
        if (give) theirs.Add(role); else theirs.Remove(role);
        _store.Change(file, f => f.Roles = theirs);
        say(string.Format(done, file.Name, role) + " (offline)");
    }
}
