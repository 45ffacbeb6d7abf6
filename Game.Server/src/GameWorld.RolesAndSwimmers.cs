using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    void RoleCommand(Player p, string[] parts, Action<string> say)
    {
        // The console, with no player, ranks int.MaxValue, so every "below your own" check passes
        // for it.
        var rank = p == null ? int.MaxValue : _roles.Rank(p.Conn.Roles);
        var sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";

        switch (sub)
        {
            case "list":
                say("Roles (new players get " + _roles.Default + "):");
                foreach (var (name, def) in _roles.All.OrderByDescending(kv => kv.Value.Priority))
                    say($"  {name}  -  priority {def.Priority}{(def.Tag != null ? ", tag " + def.Tag : "")}{(def.Color != null ? ", " + def.Color : "")}, {def.Permissions.Count} permission{(def.Permissions.Count == 1 ? "" : "s")}");
                break;

            case "info":
            {
                var name = Arg(parts, 2).ToLowerInvariant();
                if (!_roles.All.TryGetValue(name, out var def)) { say("There is no role called " + name + ". See: role list"); break; }
                say($"{name}: priority {def.Priority}, tag {def.Tag ?? "none"}, colour {def.Color ?? "none"}{(name == _roles.Default ? ", given to new players" : "")}");
                say(def.Permissions.Count == 0 ? "  no permissions" : "  " + string.Join("  ", def.Permissions));
                var on = _players.Values.Where(o => o.Conn.Roles?.Contains(name) == true).Select(o => o.Conn.Name).ToList();
                if (on.Count > 0) say("  online now: " + string.Join(", ", on));
                break;
            }

            case "create":
            {
                var name = Arg(parts, 2).ToLowerInvariant();
                if (!RoleBook.ValidName(name)) { say("Role names are 2-24 characters: a-z, 0-9, - and _."); break; }
                if (_roles.All.ContainsKey(name)) { say("There is already a role called " + name + "."); break; }
                // "Between default and you", which for a player means below them; an operator already has every permission, so they can go as high as a number goes.
                int priority = 10;
                // A failed parse sets priority to 0, but the message and break follow, so that
                // value is never used.
                if (parts.Length > 3 && (!int.TryParse(parts[3], out priority) || priority < 0 || priority > 1000000)) { say("The priority is a number from 0 up."); break; }
                if (priority >= rank) { say("You can only create roles below your own."); break; }
                _roles.Change(f => f.DefineRole(name, false, priority, null, null, null));
                RefreshRoles();
                say($"Created the {name} role (priority {priority}). Next: role set {name} tag ..., role allow {name} <permission>, role give <player> {name}");
                break;
            }

            case "delete":
            {
                if (!RoleName(parts, 2, say, out var name)) break;
                // The default role must exist for new players, so it cannot be deleted.
                if (name == _roles.Default) { say("That is the role new players get. Choose another first: role default <role>"); break; }
                if (_roles.All[name].Priority >= rank) { say("You can only delete roles below your own."); break; }
                _roles.Change(f => f.Remove(name));
                // Written out now rather than left to the save loop: take a role away, then delete it before the minute is up, and a quit in that gap would put the role back on disk until the next save.
                foreach (var o in _players.Values)
                    if (o.Conn.Roles?.Remove(name) == true) SaveRoles(o.Conn.UserId, o.Conn.Roles);
                // Also strip it from stored players who are not online.
                _store.ChangeAll(f => f.Roles.Remove(name));
                RefreshRoles();
                say("Deleted the " + name + " role and took it from everyone who had it.");
                break;
            }

            case "set":
            {
                if (!RoleName(parts, 2, say, out var name)) break;
                if (_roles.All[name].Priority >= rank) { say("You can only change roles below your own."); break; }
                var field = Arg(parts, 3).ToLowerInvariant();
                var value = string.Join(' ', parts.Skip(4)).Trim();
                var none = value.Length == 0 || value.Equals("none", StringComparison.OrdinalIgnoreCase);
                switch (field)
                {
                    case "tag":
                        // These use return, not break, so a rejected value skips RefreshRoles and
                        // the confirmation below.
                        if (value.Length > 12) { say("Tags are 12 characters at most."); return; }
                        _roles.Change(f => f.DefineRole(name, none ? null : value));
                        break;
                    case "color":
                    case "colour":
                        if (!none && !RoleBook.ValidColor(value)) { say("Colours look like #E8562A."); return; }
                        _roles.Change(f => f.DefineRole(name, null, null, none ? null : value));
                        break;
                    case "priority":
                        if (!int.TryParse(value, out var n) || n < 0 || n > 1000000) { say("The priority is a number from 0 up."); return; }
                        if (n >= rank) { say("You can't raise a role to your own rank."); return; }
                        _roles.Change(f => f.DefineRole(name, null, n));
                        break;
                    default: say("Usage: " + RoleForms[4]); return;
                }
                RefreshRoles();
                say($"{name}: {field} is now {(none ? "none" : value)}.");
                break;
            }

            case "deny":
            case "allow":
            case "clear":
            {
                if (!RoleName(parts, 2, say, out var name)) break;
                if (_roles.All[name].Priority >= rank) { say("You can only change roles below your own."); break; }
                // Leading dashes are dropped, so "-node" and "node" name the same permission.
                var node = Arg(parts, 3).ToLowerInvariant().TrimStart('-');
                if (node.Length == 0 || node.Length > 64 || node.Any(char.IsWhiteSpace)) { say("Usage: role " + sub + " <role> <permission>   (see: role permissions)"); break; }
                // You can't give a permission you don't have. (The console has no player behind it, so has every permission already.)
                if (p != null && sub == "allow" && !Can(p, node)) { say("You can't give a permission you don't have."); break; }
                // Deny stores the node as false. Clear removes it from the role altogether.
                _roles.Change(f => { if (sub == "clear") f.ClearNode(name, node); else f.SetNode(name, node, sub == "allow"); });
                RefreshRoles();
                say(sub == "allow" ? name + " now allows " + node + "." : sub == "deny" ? name + " now forbids " + node + "." : name + " no longer mentions " + node + ".");
                break;
            }

            case "give":
            case "take":
                if (parts.Length < 4) { say("Usage: role give <player> <role>  |  role take <player> <role>"); break; }
                GrantRole(p, rank, parts[2], parts[3], sub == "give", say);
                break;

            case "default":
            {
                var name = Arg(parts, 2).ToLowerInvariant();
                if (!_roles.All.TryGetValue(name, out var def)) { say("There is no role called " + name + ". See: role list"); break; }
                if (def.Priority >= rank) { say("You can only choose a role below your own."); break; }
                _roles.Change(f => f.Default = name);
                say("New players now get the " + name + " role. Players who already joined keep what they have.");
                break;
            }

            case "permissions":
                say("Permissions (a role can also use command.* or * for everything, and plugins may add their own):");
                foreach (var (node, desc) in RoleBook.Known().OrderBy(k => k.Node))
                    say("  " + node + "  -  " + desc);
                break;

            case "reload":
                // The console, or a player whose rank reads as int.MaxValue, passes without the *
                // check.
                if (p != null && rank < int.MaxValue && !Can(p, "*")) { say("Only someone with every permission can reload the roles file."); break; }
                // Keep what we had when the new text doesn't read, so a typo in it can't lock everyone out mid-edit.
                if (_roles.Load()) { RefreshRoles(); say("Read roles.yml: " + string.Join(", ", _roles.All.OrderByDescending(kv => kv.Value.Priority).Select(kv => kv.Key)) + "."); }
                else say("roles.yml has a mistake in it; nothing changed. The reason is in the log above.");
                break;

            default:
                foreach (var form in RoleForms) say(p == null ? form : "/" + form);
                break;
        }
    }

    /// <summary>How deep the water is over the ground at a column; negative on land.</summary>
    float DepthAt(float x, float z) => Gen.Sea(x, z) - Gen.HeightAt(x, z);

    /// The back of a swimmer's body below the point the heart is at, in metres.
    static float SeaBack(MobType t) => Mobs.Boxes(t)[0].Y1 * Mobs.Scale(t);

    bool SeaOpen(MobType t, float x, float z)
    {
        float g = Gen.HeightAt(x, z), sea = Gen.Sea(x, z);
        // The shore band runs from 0.4 m below the sea to 1.9 m above it.
        if (t.Shore) return g > sea - 0.4f && g < sea + 1.9f && Standable(x, z);
        float d = sea - g;
        return d >= t.Depth || (t.Lands && d > 0.1f) || (t.Lands && g < sea + 1.3f && Standable(x, z));
    }

    /// The height a swimmer keeps at a column: on or near land it is the floor; in the water it stays below the surface by its own hull, a group drifting between the bottom and there over time. `aim`, when given, is the height it is headed for instead.
    float SeaLevel(Mob m, float x, float z, float? aim, double now)
    {
        var t = m.Type;
        if (t.Shore) return MobFloor(x, z);
        float g = Gen.HeightAt(x, z);
        if (g > Gen.Sea(x, z) - 0.1f) return MobFloor(x, z);
        // The highest it may sit, keeping its back under the surface by 0.1.
        float sea = Gen.Sea(x, z) - SeaBack(t) - 0.1f;
        // Water too shallow to hold it under: it rests on the bottom.
        if (sea <= g + 0.1f) return g;
        // A group drifts between 0.12 and 0.72 of the way from floor to top height (0.42 ± 0.3).
        // It cycles about every 27 s, and the phase is offset by Id so members are not in step.
        float l = aim ?? (t.Group > 2 ? g + (sea - g) * (0.42f + 0.3f * MathF.Sin((float)(now * 0.23) + m.Id * 1.7f)) : sea);
        return Math.Clamp(l, g + 0.1f, sea);
    }

    /// The height a swimmer is put in at: the floor on land, otherwise just below the surface, or halfway down for a group.
    float SeaSpawnY(MobType t, Vector3 at)
    {
        float g = Gen.HeightAt(at.X, at.Z), sea = Gen.Sea(at.X, at.Z);
        if (g > sea - 0.1f) return MobFloor(at.X, at.Z);
        float w = sea - SeaBack(t) - 0.1f;
        if (w <= g + 0.1f) return g;
        return t.Group > 2 ? (g + w) / 2f : w;
    }

    /// <summary>
    /// C# % keeps the sign of a - b, so the gap lies in (-2π, 2π) and is folded into [-π, π]. For
    /// 0.1 and 6.2 it gives 0.18 rather than 6.1.
    /// </summary>
    static float AngleGap(float a, float b) { float g = (a - b) % (MathF.PI * 2); if (g > MathF.PI) g -= MathF.PI * 2; else if (g < -MathF.PI) g += MathF.PI * 2; return MathF.Abs(g); }

    /// <summary>
    /// Horizontal only, since wander and flee goals carry Y = 0.
    /// </summary>
    bool SeaNear(Mob m, Vector3 goal, float within) { var d = goal - m.Pos; return d.X * d.X + d.Z * d.Z < within * within; }

    /// A fresh place to head for. One that can go ashore sometimes heads for the beach, or back to deep water when stranded; a member of a group stays close to the goal of a nearby one of its kind; anything else wanders a distance that grows with its size.
    void SeaWander(Mob m, double now)
    {
        var t = m.Type;
        float d = Mobs.Size(t.Body).R * Mobs.Scale(t);
        // A swimmer is stranded once the ground under it is higher than 0.25 below the sea.
        bool stuck = t.Swims && Gen.HeightAt(m.Pos.X, m.Pos.Z) > Gen.Sea(m.Pos.X, m.Pos.Z) - 0.25f;
        if (t.Lands && (stuck || Random.Shared.Next(9) == 0))
        {
            for (int i = 0; i < 14; i++)
            {
                float a = Random.Shared.NextSingle() * MathF.PI * 2, reach = 4 + Random.Shared.NextSingle() * 16;
                float x = m.Pos.X + MathF.Cos(a) * reach, z = m.Pos.Z + MathF.Sin(a) * reach;
                float gy = Gen.HeightAt(x, z);
                // While stranded it wants water of its full Depth. Otherwise it wants beach
                // between 0.15 and 0.9 m above the sea that it can stand on.
                if (stuck ? Gen.Sea(x, z) - gy >= t.Depth : gy > Gen.Sea(x, z) + 0.15f && gy < Gen.Sea(x, z) + 0.9f && Standable(x, z))
                {
                    m.Goal = new Vector3(x, 0, z); m.State = MobState.Go; m.GoRun = false; m.Until = now + 45; m.Stuck = 0;
                    return;
                }
            }
            // No water found: try again in 3 s rather than wander inland.
            if (stuck) { m.Until = now + 3; return; }
        }
        Mob? near = null;
        if (t.Group > 2)
        {
            float m2 = 12f * 12f;
            // Only a wandering one of the same kind with a lower Id can lead. This makes every
            // chain end at the lowest Id and no two can follow each other. The nearest within 12 m
            // wins.
            foreach (var o in _mobs.Values)
                if (ReferenceEquals(o.Type, t) && o.Id < m.Id && o.State == MobState.Wander && Vector3.DistanceSquared(o.Pos, m.Pos) is var dd && dd < m2) { m2 = dd; near = o; }
        }
        for (int i = 0; i < 6; i++)
        {
            float a = Random.Shared.NextSingle() * MathF.PI * 2;
            // Alone, a size of 0.5 gives (3 + 5) scaled by 0.5 to 1.5, so 4 to 12 m. With a leader
            // it stays within 1.8 m of the leader's goal.
            float reach = near == null ? (3 + d * 10f) * (0.5f + Random.Shared.NextSingle()) : Random.Shared.NextSingle() * 1.8f;
            var c = near != null ? near.Goal : m.Pos;
            float x = c.X + MathF.Cos(a) * reach, z = c.Z + MathF.Sin(a) * reach;
            // Unless stranded, one that can land must wander only to water of its full Depth.
            if (!SeaOpen(t, x, z) || (t.Lands && !stuck && DepthAt(x, z) < t.Depth)) continue;
            m.Goal = new Vector3(x, 0, z); m.State = MobState.Wander; m.Until = now + 14;
            m.Stuck = 0;
            return;
        }
        // All six tries failed; think again in a second.
        m.Until = now + 1;
    }

    /// The whole of a swimmer's mind, held out from the walker's tick. Returns whether it dealt with it (which it does even when there is nothing to do).
    bool SeaTick(Mob m, Player? nearest, float nearSq, float dt, double now)
    {
        var t = m.Type;
        if (!t.Sea) return false;

        // Stranded on land: there is nothing for it to do until it is back in the water.
        if (t.Swims && !t.Lands && DepthAt(m.Pos.X, m.Pos.Z) < 0.2f) { m.Anim = m.Flags(now); return true; }
        if (m.Target != null)
        {
            var p = m.Target;
            // The target must still be the very object registered under its user id, as well as
            // not building and not dead.
            bool seen = _players.TryGetValue(p.Conn.UserId, out var gp) && ReferenceEquals(gp, p) && p.Mode != GameMode.Creative && !p.Dead;
            // A swimmer can only reach a target that is swimming over water the swimmer itself can
            // enter.
            bool into = seen && (!t.Swims || Swimming(p) && SeaOpen(t, p.Pos.X, p.Pos.Z));
            // Shut counts the seconds the target has been out of reach and resets the moment it is
            // reachable.
            m.Shut = into ? 0 : m.Shut + dt;
            // Give up on one that has gone far beyond sight, has been out of reach for a while, or, for a neutral one no longer angry, is simply out of sight.
            float over = t.Sight * 2.2f + 8;
            if (!seen || m.Shut > 3.5f || Vector3.DistanceSquared(p.Pos, m.Pos) > over * over
                || (t.Temper == Temper.Neutral && now > m.AngryUntil && Vector3.DistanceSquared(p.Pos, m.Pos) > t.Sight * t.Sight))
            { m.CalmUntil = now + 5; m.AngryUntil = 0; m.Shut = 0; SetTarget(m, null, "lost"); m.State = MobState.Idle; m.Until = now + 1; }
        }
        if (now >= m.NextLook)
        {
            // Looks every 0.4 to 0.6 s, so mobs do not all look on the same tick.
            m.NextLook = now + 0.4 + Random.Shared.NextDouble() * 0.2;
            if (nearest != null && nearest.Mode != GameMode.Creative && !nearest.Dead && nearSq < t.Sight * t.Sight)
            {
                if (t.Temper == Temper.Hostile && m.Target == null && Difficulty > 0 && now >= m.CalmUntil && t.Damage > 0
                    && (!t.Swims || Swimming(nearest) && SeaOpen(t, nearest.Pos.X, nearest.Pos.Z))
                    && _regions.Flag(nearest.Pos.X, nearest.Pos.Z, "mobs") != false
                    && (new Vector2(nearest.Pos.X, nearest.Pos.Z) - _spawn).LengthSquared() > 18 * 18)
                    SetTarget(m, nearest, "sight");
                else if (t.Temper == Temper.Passive && m.Target == null && m.State != MobState.Flee) SeaFlee(m, nearest.Pos, 3.5);
            }
        }
        if (m.Gone) return true;
        int a = 0;
        if (m.Target is { } g)
        {
            float tx = g.Pos.X - m.Pos.X, tz = g.Pos.Z - m.Pos.Z, near = MathF.Sqrt(tx * tx + tz * tz), zt = g.Pos.Y + 0.15f;
            // Bites within 0.8 of its reach plus 0.3 m and within 2.6 m in height. Below 0.05 m
            // the heading is left alone, as atan2 of a near-zero offset points anywhere.
            if (near <= t.Reach * 0.8f + 0.3f && MathF.Abs(g.Pos.Y - m.Pos.Y) < 2.6f)
            { if (near > 0.05f) m.Yaw = Turn(m.Yaw, MathF.Atan2(tx, tz), 6 * dt); m.Moved = true; a = 4; if (now >= m.NextBite) Bite(m, g, now); }
            else a = SeaMove(m, g.Pos, t.Run, dt, now, zt) ? 6 : 4;
        }
        else switch (m.State)
            {
                // SeaMove runs inside the when guard, so moving is the test. If it fails, the next
                // Flee case rests it. The order of these cases is load-bearing.
                case MobState.Flee when now < m.Until && !SeaNear(m, m.Goal, 0.8f) && SeaMove(m, m.Goal, t.Run, dt, now): a = 2; break;
                case MobState.Flee: Rest(m, now, 0.2, 1); break;
                case MobState.Wander or MobState.Go when now < m.Until && !SeaNear(m, m.Goal, 0.6f) && SeaMove(m, m.Goal, m.State == MobState.Go && m.GoRun ? t.Run : t.Walk, dt, now): a = m.State == MobState.Go && m.GoRun ? 2 : 1; break;
                case MobState.Wander or MobState.Go:
                    // One that has got up onto dry ground rests a long while; a member of a group only pauses, so the group keeps milling about; anything else rests a little.
                    if (t.Lands && Gen.HeightAt(m.Pos.X, m.Pos.Z) > Gen.Sea(m.Pos.X, m.Pos.Z)) Rest(m, now, 16, 40);
                    else if (t.Group > 2) Rest(m, now, 0.1, 1.2);
                    else Rest(m, now, 1, 5);
                    break;
                default:
                    if (now >= m.Until) SeaWander(m, now);
                    else if (t.Swims && DepthAt(m.Pos.X, m.Pos.Z) > 0.3f)
                    {
                        // Idle in the water: ease toward its resting height, a little each second.
                        float lvl = SeaLevel(m, m.Pos.X, m.Pos.Z, null, now), ynow = m.Pos.Y;
                        // Moves at most 0.8 m per second and ignores gaps under 0.02 m, so it does
                        // not jitter.
                        float stepV = MathF.Abs(lvl - ynow) > 0.02f ? ynow + Math.Clamp(lvl - ynow, -0.8f * dt, 0.8f * dt) : ynow;
                        if (stepV != ynow) { m.Pos = new Vector3(m.Pos.X, stepV, m.Pos.Z); m.Moved = true; }
                    }
                    break;
            }
        // Bit 8 stays on for 0.4 s after a bite.
        if (now - m.BitAt < 0.4) a |= 8;
        m.Anim = a | m.Flags(now);
        return true;
    }

    /// Whether at least six of eight points around <paramref name="x"/>, <paramref name="z"/>, a little way out, have enough water over them, so the spot is open sea rather than a pond or an inlet.
    bool OpenWater(float x, float z, float depth)
    {
        // The ring is at least 5 m out. For depth 3 it is 7.8 m. The water needed there is capped
        // at 1 m, so deep kinds are not ruled out by a shallow ring.
        float step = MathF.Max(5, depth * 2.6f), goal = MathF.Min(depth, 1f);
        int a = 0;
        for (int i = 0; i < 8; i++)
            if (DepthAt(x + MathF.Cos(i * MathF.PI / 4) * step, z + MathF.Sin(i * MathF.PI / 4) * step) >= goal) a++;
        // 6 of 8 tolerates a little coast on one side.
        return a >= 6;
    }

    /// Whether such a one could be put in the world at a seed column all by itself.
    bool SeaSpot(MobType t, float x, float z)
    {
        float g = Gen.HeightAt(x, z);
        if (t.Shore) return g > Gen.Sea(x, z) + 0.05f && g < Gen.Sea(x, z) + 1.3f && MobSpot(x, z, true);
        if (Gen.Sea(x, z) - g < t.Depth || !OpenWater(x, z, t.Depth)) return false;
        if (_regions.Flag(x, z, "mobs") == false) return false;
        // Not within 16 m of any player, so nothing appears in plain view.
        foreach (var p in _players.Values) if (Vector2.DistanceSquared(new Vector2(x, z), new Vector2(p.Pos.X, p.Pos.Z)) < 16 * 16) return false;
        return true;
    }

    /// Natural spawning in the water, up to half the mob cap: a few tries around each player, each picking a kind that fits the spot by its weight for the time of day, and putting down a small group of it.
    void SeaSpawnTick()
    {
        if (MobCap <= 0 || _players.Count == 0) return;
        // Half the mob cap, but never below 4: MobCap 20 gives 10, and MobCap 5 gives 4.
        int cap = Math.Max(4, MobCap / 2);
        int k = 0; foreach (var m in _mobs.Values) if (m.Cause == "natural" && m.Type.Sea) k++;
        if (k >= cap) return;
        // The per-player target: a cap of 10 gives 10 with one player, and 4 players would give 2,
        // raised to 4.
        int near = Math.Clamp(cap / _players.Count, 4, 16);
        bool night = Defs.IsNight(_time);
        float total = 0;
        foreach (var t in _mobTypes.Values) if (t.Sea) total += WildWeight(t, night);
        if (total <= 0) return;
        foreach (var p in _players.Values)
        {
            if (k >= cap) break;
            int nearNow = 0;
            foreach (var m in _mobs.Values) if (m.Cause == "natural" && m.Type.Sea && Vector3.DistanceSquared(m.Pos, p.Pos) < 80 * 80) nearNow++;
            // Skip a player who already has this many natural swimmers within 80 m.
            if (nearNow >= near + 3) continue;
            for (int s = 0; s < 3; s++)
            {
                float a = Random.Shared.NextSingle() * MathF.PI * 2, r = 20 + Random.Shared.NextSingle() * 42;
                float x = p.Pos.X + MathF.Cos(a) * r, z = p.Pos.Z + MathF.Sin(a) * r;
                // Any kind that fits here, each as likely as its weight.
                float sum = 0; MobType? pick = null;
                foreach (var t in _mobTypes.Values)
                {
                    if (!t.Sea) continue;
                    float w = WildWeight(t, night);
                    if (w <= 0 || !SeaSpot(t, x, z)) continue;
                    sum += w;
                    // Weighted pick in one pass: each fitting kind replaces the pick with chance w
                    // over the running sum, so each ends up chosen with chance weight over total.
                    // With weights 2 and 6 the first is kept with chance 2/8.
                    if (Random.Shared.NextSingle() * sum < w) pick = t;
                }
                if (pick == null) continue;
                // No hostile kind is put within 70 m of the world spawn.
                if (pick.Temper == Temper.Hostile && Vector2.DistanceSquared(new Vector2(x, z), _spawn) < HavenRadius * HavenRadius) continue;
                int same = 0;
                foreach (var m in _mobs.Values) if (ReferenceEquals(m.Type, pick) && Vector3.DistanceSquared(m.Pos, p.Pos) < 80 * 80) same++;
                // This kind's part of the per-player target, by weight. With near 8, weight 2 and
                // total 8, that is 2.
                int share = Math.Max(1, (int)MathF.Round(near * WildWeight(pick, night) / total));
                if (same >= Math.Min(pick.Group * 2 + 1, share)) continue;
                // A group of 4 or more puts down half to all of it: for a group of 6, that is 3 to
                // 6. A smaller group puts down 1 to Group.
                int count = pick.Group >= 4 ? pick.Group / 2 + Random.Shared.Next(pick.Group / 2 + 1) : 1 + Random.Shared.Next(Math.Max(1, pick.Group));
                // same is below share here, so count stays at least 1.
                count = Math.Min(count, share - same);
                for (int i = 0; i < count && k < cap && nearNow < near + 3; i++)
                {
                    // The first is put at the seed column, which SeaSpot already passed. The rest
                    // scatter within ±2.5 m and are checked with SeaOpen only.
                    float sx = x + (i == 0 ? 0 : Random.Shared.NextSingle() * 5 - 2.5f);
                    float sz = z + (i == 0 ? 0 : Random.Shared.NextSingle() * 5 - 2.5f);
                    if (i > 0 && !SeaOpen(pick, sx, sz)) continue;
                    if (SpawnMob(pick.Id, new Vector3(sx, 0, sz), "natural", null) != null) { k++; nearNow++; }
                }
                // At most one group per player per tick, even when the pick spawned nothing.
                break;
            }
        }
    }

    static bool Covers(in Box b, in ResourceNode n, float margin)
    {
        float r = n.Radius + margin;
        if (n.X < b.Min.X - r || n.X > b.Max.X + r || n.Z < b.Min.Z - r || n.Z > b.Max.Z + r) return false;
        // Vertically the box must reach below 90% of the node's height and above 0.3 m under its
        // base.
        return b.Min.Y < n.Y + n.Height * 0.9f && b.Max.Y > n.Y - 0.3f;
    }

    // Whether a structure sits over a resource node. A built one never covers the first 36 nodes of a chunk; how close counts depends on whether the structure is wild and whether the node is a tree.
    bool Blocks(Structure s, in ResourceNode n)
    {
        if (!s.Wild && n.Index < 36) return false;
        Span<Box> b = stackalloc Box[GridN];
        int count = Placing.Boxes(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr, b);
        // Wild structures use 1.5 or 0.6. Built ones use 0.35 m for trees and 0.1
        // otherwise.
        float m = s.Wild ? (n.Kind == NodeKind.Tree ? 1.5f : 0.6f) : (n.Kind == NodeKind.Tree ? 0.35f : 0.1f);
        for (int i = 0; i < count; i++) if (Covers(b[i], n, m)) return true;
        return false;
    }

    void ClearNodes(Structure s, bool tell)
    {
        var c = CenterOf(s);
        int x0 = WorldGen.ChunkOf(c.X - 5), x1 = WorldGen.ChunkOf(c.X + 5), z0 = WorldGen.ChunkOf(c.Z - 5), z1 = WorldGen.ChunkOf(c.Z + 5);
        for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
        {
            long key = WorldGen.Key(x, z);
            foreach (var n in Nodes(x, z))
            {
                if (!Blocks(s, n)) continue;
                if (!_gone.TryGetValue(key, out var g)) _gone[key] = g = new();
                bool was = g.TryGetValue(n.Index, out var back);
                if (was && back == Never) continue; // It already has no way back.
                g[n.Index] = Never;
                // Drop its damage so it comes back whole.
                _damage.Remove((key, n.Index));
                // Only nodes that were not already gone are sent. One already hidden with a return
                // time needs no message.
                if (tell && !was) SendNear(x, z, new NetMsg { T = "node", Cx = x, Cz = z, I = n.Index, A = 1 });
            }
        }
    }

    void ReleaseNodes(Structure s)
    {
        var c = CenterOf(s);
        int x0 = WorldGen.ChunkOf(c.X - 5), x1 = WorldGen.ChunkOf(c.X + 5), z0 = WorldGen.ChunkOf(c.Z - 5), z1 = WorldGen.ChunkOf(c.Z + 5);
        // Every node freed by this structure shares one return time, 4 minutes out.
        var back = DateTime.UtcNow.AddMinutes(4);
        for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
        {
            if (!_gone.TryGetValue(WorldGen.Key(x, z), out var g)) continue;
            foreach (var n in Nodes(x, z))
            {
                if (!g.TryGetValue(n.Index, out var was)) continue;
                if (was != Never || !Blocks(s, n)) continue; // Already coming back, or nothing here that could sit on it.
                bool covered = false;
                // Look through this chunk and its eight neighbours for any other structure that
                // still sits on the node. The one being released is skipped. A still-covered node
                // stays held.
                for (int dz = -1; dz <= 1 && !covered; dz++) for (int dx = -1; dx <= 1; dx++)
                        if (_structs.TryGetValue(WorldGen.Key(x + dx, z + dz), out var list))
                            foreach (var other in list) if (ReferenceEquals(other, s)) continue; else if (Blocks(other, n)) { covered = true; break; }
                if (!covered) g[n.Index] = back;
            }
        }
    }
}
