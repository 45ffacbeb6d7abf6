using System.Diagnostics;
using Game.Plugins;
using Game.Shared;
using System.Numerics;

namespace Game.Server;

public sealed partial class GameWorld
{
    // The bright projectiles every client draws. Server-side only; they're
    // the ballistic version of an Attack, and a thrown sword sticks like one.

    private void OnThrow(Player p, NetMsg m)
    {
        double now = Now;
        // Repeats closer than 0.35 s apart are dropped, but the time is only recorded later, so a
        // throw that fails the slot or aim checks does not reset the wait.
        if (_lastThrow.TryGetValue(p.Pid, out double last) && now - last < 0.35) return;
        string slot = HeldId(p); ItemInfo it;
        // Creative players may throw an item they hold none of; everyone else needs at least one.
        if (slot == null || (it = Item(slot)) == null || (p.Get(slot) <= 0 && p.Mode != GameMode.Creative)) return;
        if (!float.IsFinite(m.Yaw) || !float.IsFinite(m.Y)) return;
        _lastThrow[p.Pid] = now;
        if (!Throwing && p.Mode != GameMode.Creative)
        {
            Hint(p, "Throwing is off on this server.");
            return;
        }
        if (p.Menu != null || p.OpenBox != null) return;
        // A slow lit burner is checked first; refuse before any plugin hears of it.
        if (it.Fuse > 0 && !MayLight(p, it)) return;
        // The client sends power as 0 to 100. For example, 50 becomes 0.5.
        float power = Math.Clamp(m.A, 0, 100) / 100f;
        // Let a plugin have this shot first.
        PlayerThrowEvent e = new()
        {
            Item = slot,
            Power = power,
            Speed = Items.ThrowSpeed(it, power),
            Damage = Items.ThrownDamage(it) * (0.35f + 0.65f * power) * FxBlow(p),
        };
        // Plugins see the speed and damage before any clamping, and their values are clamped
        // below.
        if (!Ask(p, e)) return;
        // Lighting the fuse is paid after the plugins, so one that stops the
        // throw costs nothing.
        double fuse = 0;
        // Runs after the plugins and before the item is taken, so a refused throw costs neither
        // fuse nor item.
        if (it.Fuse > 0 && !LightFuse(p, it, out fuse)) return;
        // A plugin's speed is held to 2..60, and a non-finite one falls back to the unmodified
        // speed.
        float speed = float.IsFinite(e.Speed) ? Math.Clamp(e.Speed, 2f, 60f) : Items.ThrowSpeed(it, power);
        // A non-finite damage from a plugin becomes zero rather than the original.
        float damage = float.IsFinite(e.Damage) ? Math.Clamp(e.Damage, 0f, 10000f) : 0f;
        bool thrown = p.Mode != GameMode.Creative; // creative flings cost nothing
        if (thrown)
        {
            p.Add(slot, -1);
            SendInv(p);
        }
        p.LastAttack = now; // the swing you threw it with
        Vector3 dir = AimDir(m.Yaw, Math.Clamp(m.Y, -1.5f, 1.5f));
        // Launch appends the new shot, so [^1] is it. Only a shot that really took an item is
        // marked Spent; a failed launch gives the item back.
        if (Launch(it, ThrowFrom(p, dir), dir * speed, p, damage, fuse)) _shots[^1].Spent = thrown;
        else if (thrown) { p.Add(slot, 1); SendInv(p); }
    }

    /// <summary>Put a shot on the wire; false when its numbers are not finite
    /// or the world is full.</summary>
    private bool Launch(ItemInfo item, Vector3 from, Vector3 vel, Player by, float damage, double fuse = 0)
    {
        // Any NaN or infinity in position or velocity makes the sum non-finite and rejects the
        // shot.
        if (!float.IsFinite(from.X + from.Y + from.Z + vel.X + vel.Y + vel.Z) || _shots.Count >= MaxShots) return false;
        float v0 = vel.Length();
        // Caps speed at 60 while keeping direction. For example, 90 is scaled by 2/3.
        if (v0 > 60f) vel *= 60f / v0;
        Shot s = new()
        {
            Id = _nextShot++, Item = item.Id, Pos = from, Vel = vel, By = by,
            Damage = damage, Born = Now, Sticks = item.Sticks, WetLeft = WetReach,
            FuseAt = fuse > 0 ? Now + fuse : 0, Thrown = by != null,
        };
        _shots.Add(s);
        NetMsg sm = new()
        {
            T = "shot", I = s.Id, Id = item.Id, Pid = by?.Pid ?? 0,
            A = item.Sticks ? 1 : 0, Time = fuse > 0 ? fuse : 0, // hiss on the client for as long as it has
            Span = [from.X, from.Y, from.Z, vel.X, vel.Y, vel.Z],
        };
        foreach (Player pl in _players.Values)
            if (Vector3.DistanceSquared(pl.Pos, from) < ShotView * ShotView) pl.Conn.Send(sm);
        return true;
    }

    /// <summary>Advance the shots in flight, dropping those that ended.</summary>
    private void ShotTick(double now)
    {
        ChargeTick(now);
        // Resetting the clock while nothing flies keeps the next shot's first step from seeing a
        // long idle gap.
        if (_shots.Count == 0) { _shotTickAt = now; return; }
        // dt is held to 5..120 ms, so a stall never makes one huge jump.
        float dt = (float)Math.Clamp(now - _shotTickAt, 0.005, 0.12);
        _shotTickAt = now;
        // Walking backwards lets RemoveAt drop a shot without skipping the next one.
        for (int i = _shots.Count - 1; i >= 0; i--)
        {
            if (StepShot(_shots[i], dt, now)) _shots.RemoveAt(i);
        }
    }

    /// <summary>Advance one shot by dt and resolve it; true when it ended.</summary>
    private bool StepShot(Shot s, float dt, double now)
    {
        // A fuse going off in the air ends the shot before anything else is checked.
        if (AirBurst(s, now)) return true;
        // Nothing flies longer than 9 s; it ends where it is, as a ground hit.
        if (now - s.Born > ShotLife) { EndShot(s, s.Pos, "ground", null, null); return true; }
        // sub-steps so a fast dart never hops over a two-cube block
        float left = dt;
        while (left > 5e-4f)
        {
            float speed = MathF.Max(0.5f, s.Vel.Length());
            // Each sub-step moves at most 0.45 units. At speed 60, h is 0.0075 s. The 0.5 speed
            // floor caps h at 0.9 s.
            float h = MathF.Min(left, 0.45f / speed);
            left -= h;
            Vector3 from = s.Pos;
            // Under water, drag replaces gravity: speed falls by 1.4·h per step, never below zero.
            if (s.Wet) s.Vel *= MathF.Max(0f, 1f - h * 1.4f); // water drags
            else s.Vel.Y -= 19f * h;
            Vector3 to = from + s.Vel * h;
            Vector3 step = to - from; float len = step.Length();
            if (len < 1e-5f) continue;
            Vector3 dir = step / len;
            // What it hits first: a living body, an animal, the world, or the water
            float tHit = len; Player hitP = null; Mob hitM = null;
            // The thrower can't be hit for 0.3 s, and creative players are never hit. On equal
            // distance a later body wins, so a creature beats a player.
            foreach (Player pl in _players.Values)
                if (pl != s.By || now - s.Born >= 0.3)
                    if (pl.Mode != GameMode.Creative && Vector3.DistanceSquared(pl.Pos, from) <= 6f * 6f
                        && Hit.Ray(Hit.Player, Body(pl), pl.Yaw, 1f, from, dir, out float d, out _)
                        && d <= tHit) { tHit = d; hitP = pl; hitM = null; }
            // The creature the thrower rides is immune for the first 0.5 s.
            foreach (Mob m in _mobs.Values)
                if (!m.Gone && (s.By == null || s.By.Riding != m || now - s.Born >= 0.5)
                    && Vector3.DistanceSquared(m.Pos, from) <= 7f * 7f
                    && Hit.Ray(Mobs.Boxes(m.Type), m.Pos, m.Yaw, Mobs.Scale(m.Type), from, dir, out float dm, out _)
                    && dm <= tHit) { tHit = dm; hitM = m; hitP = null; }
            Vector3 reached = from + dir * tHit;
            // Something stands in the line: close in on the contact point.
            if (!SightClear(from, reached))
            {
                Vector3 lo = from, hi = reached;
                // Five halvings narrow the contact to 1/32 of the step; lo is always the last
                // clear point.
                for (int k = 0; k < 5; k++) { var m = (lo + hi) / 2; if (SightClear(from, m)) lo = m; else hi = m; }
                // The probe reaches 0.5 past hi so the segment still crosses the box that blocked
                // it.
                EndShot(s, lo, ShotBlocker(lo, hi + dir * 0.5f), null, null);
                return true;
            }
            // The world's own solids
            if (Gen.Solid(reached.X, reached.Y, reached.Z))
            {
                Vector3 lo = from, hi = reached;
                for (int k = 0; k < 5; k++) { var m = (lo + hi) / 2; if (!Gen.Solid(m.X, m.Y, m.Z)) lo = m; else hi = m; }
                // A shot already under water counts as a water landing even when it ends on the
                // bed.
                EndShot(s, lo, s.Wet ? "water" : "ground", null, null);
                return true;
            }
            if (hitP != null || hitM != null)
            { EndShot(s, reached, hitP != null ? "player" : "creature", hitP, hitM); return true; }
            // Crossing the sea surface: a splash, and only a sticking one goes on under it.
            float waterLevel = Gen.Sea(to.X, to.Z);
            // Checked only when nothing was hit, and only on the way down through the surface.
            if (!s.Wet && from.Y > waterLevel && to.Y <= waterLevel)
            {
                // This is the fraction of the step at which the surface is met. For example, 2
                // above and 1 below gives 2/3.
                float f = (from.Y - waterLevel) / MathF.Max(1e-5f, from.Y - to.Y);
                Vector3 w = from + step * f;
                foreach (Player pl in _players.Values)
                    if (Vector3.DistanceSquared(pl.Pos, w) < 90f * 90f)
                        pl.Conn.Send(new NetMsg { T = "shotwet", I = s.Id, X = w.X, Y = w.Y, Z = w.Z });
                // Only sticking items go on under the surface; anything else ends at the splash.
                if (!s.Sticks) { EndShot(s, w, "water", null, null); return true; }
                // Placing the shot at the surface drops the rest of this sub-step.
                s.Wet = true; s.Vel *= 0.55f; s.Pos = w; // a sword slows and sinks
            }
            else
            {
                if (s.Wet)
                {
                    // A sunk shot travels at most 7 units, and stops once its speed is below about
                    // 1.58.
                    s.WetLeft -= len;
                    if (s.WetLeft <= 0f || s.Vel.LengthSquared() < 2.5f)
                    { EndShot(s, to, "water", null, null); return true; } // settles
                }
                s.Pos = to;
            }
        }
        return false;
    }

    /// <summary>What a dart stopped against, between its two samples: a structure
    /// whose boxes the segment crosses, or else a tree.</summary>
    private string ShotBlocker(Vector3 a, Vector3 b)
    {
        Vector3 dir = b - a;
        Span<Box> solids = stackalloc Box[GridN];
        // The chunk range is padded 2.5 units on each side so a structure whose boxes reach over a
        // chunk edge is still found.
        for (int cz = WorldGen.ChunkOf(MathF.Min(a.Z, b.Z) - 2.5f); cz <= WorldGen.ChunkOf(MathF.Max(a.Z, b.Z) + 2.5f); cz++)
            for (int cx = WorldGen.ChunkOf(MathF.Min(a.X, b.X) - 2.5f); cx <= WorldGen.ChunkOf(MathF.Max(a.X, b.X) + 2.5f); cx++)
                if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var list))
                    foreach (Structure s in list)
                    {
                        int n = Placing.Boxes(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr, solids, s.Open);
                        for (int k = 0; k < n; k++)
                            if (SegBox(a, dir, in solids[k])) return "structure";
                    }
        // When no structure box is crossed, the blocker is taken to be a tree.
        return "tree";
    }

    private void EndShot(Shot s, Vector3 at, string what, Player hitP, Mob hitM)
    {
        // The thrower counts only while that same player object is still online; otherwise no
        // credit is given and no warp happens.
        Player by = s.By != null && _players.TryGetValue(s.By.Conn.UserId, out Player alive) && alive == s.By ? s.By : null;
        // Only a hit on a player or creature carries damage.
        float damage = hitP != null || hitM != null ? s.Damage : 0;
        bool keep = true;
        bool cancelled = false;
        if (_plugins.Listens<ProjectileHitEvent>())
        {
            ProjectileHitEvent e = Fire(new ProjectileHitEvent
            {
                Item = s.Item,
                Thrower = by == null ? null : Handle(by),
                What = what,
                Player = hitP == null ? null : Handle(hitP),
                Mob = hitM == null ? null : Handle(hitM),
                X = at.X, Y = at.Y, Z = at.Z,
                Damage = damage,
            });
            // Keep false means nothing lands. Cancelled zeroes the damage and also stops bursting
            // and warping below.
            keep = e.Keep; cancelled = e.Cancelled;
            damage = cancelled || !float.IsFinite(e.Damage) ? 0 : Math.Clamp(e.Damage, 0, 10000);
        }
        // which way it arrived, as the client draws a dropped one
        float ground = MathF.Sqrt(s.Vel.X * s.Vel.X + s.Vel.Z * s.Vel.Z);
        float yaw = MathF.Atan2(s.Vel.X, s.Vel.Z);
        // Tip is positive nose-down; the 0.01 floor makes a straight drop come out near a right
        // angle.
        float tip = MathF.Atan2(-s.Vel.Y, MathF.Max(0.01f, ground));
        var msg = new NetMsg
        {
            T = "shotend", I = s.Id, X = at.X, Y = at.Y, Z = at.Z,
            A = what switch { "water" => 1, "structure" => 2, "tree" => 3, "player" => 4, "creature" => 5, _ => 0 },
        };
        foreach (Player pl in _players.Values)
            if (Vector3.DistanceSquared(pl.Pos, at) < 200f * 200f) pl.Conn.Send(msg);
        // A creature hit takes precedence, and a hit player must still be the same online object.
        if (damage > 0 && hitM != null && !hitM.Gone) HurtMob(hitM, damage, by, s.Item);
        else if (damage > 0 && hitP != null && _players.TryGetValue(hitP.Conn.UserId, out Player victim) && victim == hitP)
            ThrownAt(by, hitP, damage, s.Item);
        // Damage has already been dealt even when the plugin says not to keep the item.
        if (!keep) return;
        ItemInfo kind = Item(s.Item);
        if (kind == null) return;
        if (kind.Bursts && !cancelled && BurstTonic(by, at, kind, hitP, hitM)) return; // shattered, not landed

        if (kind.Teleports && !cancelled && Warp(s, by, at, kind)) return;

        // A burner with a lit fuse settles where it stopped instead of dropping.
        if (s.FuseAt > 0) { Settle(s, at); return; }

        // The new drop's id is the old counter, so an unchanged counter means SpawnDrop made
        // nothing.
        int before = _nextDrop;
        SpawnDrop(s.Item, 1, at, by, "throw");
        if (!s.Sticks || _nextDrop == before || !_drops.TryGetValue(before, out Drop d)) return;
        // Sticking items that end in water or a body fall as an ordinary drop.
        if (what == "water" || what == "player" || what == "creature") return;
        // Lie is never left exactly zero.
        d.Lie = yaw == 0 ? 0.0001f : yaw;
        d.Tip = Math.Clamp(tip, 0.6f, 1.45f);
        // Driven into a structure, it stays at the contact point and may tip up to -0.9.
        if (what == "structure") { d.Pos = at; d.Tip = Math.Clamp(tip, -0.9f, 1.45f); } // driven into it
        SendNear(d.Cx, d.Cz, new NetMsg { T = "drop", Drop = d.Info() });
    }

    /// <summary>Keeps the player's shots still in flight from warping him.</summary>
    private void GroundThrows(Player p)
    {
        foreach (Shot s in _shots)
            if (s.By == p) s.NoWarp = true;
    }

    /// <summary>Whether a standing body at these feet is clear of every structure box.</summary>
    private bool BodyFree(Vector3 feet)
    {
        Vector3 lo = feet + new Vector3(-0.32f, 0.08f, -0.32f);
        Vector3 hi = feet + new Vector3(0.32f, 1.78f, 0.32f);
        Span<Box> solids = stackalloc Box[GridN];
        for (int cz = WorldGen.ChunkOf(lo.Z - 2.5f); cz <= WorldGen.ChunkOf(hi.Z + 2.5f); cz++)
            for (int cx = WorldGen.ChunkOf(lo.X - 2.5f); cx <= WorldGen.ChunkOf(hi.X + 2.5f); cx++)
                if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var list))
                    foreach (Structure s in list)
                    {
                        int n = Placing.Boxes(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr, solids, s.Open);
                        for (int k = 0; k < n; k++)
                        {
                            ref Box b = ref solids[k];
                            // Strict comparisons, so a body merely touching a box still counts as
                            // free.
                            if (lo.X < b.Max.X && hi.X > b.Min.X && lo.Y < b.Max.Y && hi.Y > b.Min.Y && lo.Z < b.Max.Z && hi.Z > b.Min.Z)
                                return false;
                        }
                    }
        return true;
    }

    /// <summary>The highest floor or structure top at or below a height to stand on.</summary>
    private float StandY(float x, float z, float below)
    {
        // The floor search starts 0.95 below the given height.
        float y = Gen.FloorAt(x, below - 0.95f, z);
        Span<Box> solids = stackalloc Box[GridN];
        for (int cz = WorldGen.ChunkOf(z - 2.5f); cz <= WorldGen.ChunkOf(z + 2.5f); cz++)
            for (int cx = WorldGen.ChunkOf(x - 2.5f); cx <= WorldGen.ChunkOf(x + 2.5f); cx++)
                if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var list))
                    foreach (Structure s in list)
                    {
                        int n = Placing.Boxes(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr, solids, s.Open);
                        for (int k = 0; k < n; k++)
                        {
                            ref Box b = ref solids[k];
                            // Only box tops at or below the limit, under a 0.6-wide footprint, can
                            // raise the stand height.
                            if (x + 0.3f > b.Min.X && x - 0.3f < b.Max.X && z + 0.3f > b.Min.Z && z - 0.3f < b.Max.Z
                                && b.Max.Y <= below && b.Max.Y > y)
                                y = b.Max.Y;
                        }
                    }
        return y;
    }

    /// <summary>Where a warp lands: the hit point, or stepping back along the
    /// flight until a body fits. Null when nowhere does.</summary>
    private Vector3? WarpSpot(Vector3 at, Vector3 vel)
    {
        Vector3 back = new(-vel.X, 0f, -vel.Z);
        // With no horizontal velocity there is no way back, and only the hit point is tried.
        back = back.LengthSquared() > 0.0001f ? Vector3.Normalize(back) : Vector3.Zero;
        // Up to eleven spots, 0.3 apart, reaching 3 units back along the flight.
        for (int i = 0; i <= 10; i++)
        {
            Vector3 c = at + back * (0.3f * i);
            Vector3 feet = new(c.X, StandY(c.X, c.Z, at.Y + DropStep), c.Z);
            // A spot under a cave roof with less than 1.95 headroom is skipped.
            if (Gen.Caves && Gen.Under(c.X, at.Y - 0.35f, c.Z) && Gen.HeadroomAt(c.X, c.Z) < 1.9499999f) continue;
            if (BodyFree(feet)) return feet;
            if (back == Vector3.Zero) break;
        }
        return null;
    }

    /// <summary>Move the thrower to where a teleporting item landed. True when
    /// the item is used up by it, whether or not the move happened.</summary>
    private bool Warp(Shot s, Player by, Vector3 at, ItemInfo item)
    {
        // Returning false lets the item land as a normal throw.
        if (by == null || s.NoWarp) return false;
        Vector3? spot = WarpSpot(at, s.Vel);
        if (spot == null)
        {
            // The item goes back to the thrower, and true still stops it from also landing.
            ReturnThrown(s, by, item, "No room to stand there. The " + Styled.Strip(item.Name).ToLowerInvariant() + " came back to you.");
            return true;
        }
        Vector3 from = by.Pos;
        if (!Teleport(by, spot.Value, "throw", item.Id))
        {
            ReturnThrown(s, by, item, null);
            return true;
        }
        Vector3 to = by.Pos;
        foreach (Vector3 v in new[] { from, to })
            Particles(new FxInfo
            {
                X = v.X, Y = v.Y + 1f, Z = v.Z, Count = 26, Kind = "magic",
                Color = 14964011u, Color2 = 33534064u, Glow = true, Size = 0.12f,
                Life = 0.8f, Speed = 2.6f, Oy = 0.8f, Ox = 0.3f, Oz = 0.3f,
            }, null);
        NetMsg wm = new()
        {
            T = "warp", Pid = by.Pid, Id = item.Id,
            Span = [from.X, from.Y, from.Z, to.X, to.Y, to.Z],
        };
        foreach (Player pl in _players.Values)
            if (Vector3.DistanceSquared(pl.Pos, from) < 110f * 110f || Vector3.DistanceSquared(pl.Pos, to) < 110f * 110f)
                pl.Conn.Send(wm);
        return true;
    }

    /// <summary>A thrown item struck a player; the same rules as a melee hit apply.</summary>
    private void ThrownAt(Player by, Player t, float damage, string item)
    {
        // Creative players take no thrown damage from anyone.
        if (t.Mode == GameMode.Creative) return;
        // With no living thrower the hit is not PvP, so the PvP and region rules are not applied.
        if (by == null)
        {
            Hurt(t, damage, "thrown", null, item, true, 0f, null);
            return;
        }
        // A player's own shot never hurts them.
        if (by == t) return;
        if (by.Mode == GameMode.Creative)
        {
            Hint(by, "You can't fight in creative mode.");
            return;
        }
        if (!_rules.Data.Pvp)
        {
            Hint(by, "PvP is off on this server.");
            return;
        }
        // PvP must be allowed where both the thrower and the target stand.
        RegionInfo off = _regions.Off(by.Pos.X, by.Pos.Z, "pvp") ?? _regions.Off(t.Pos.X, t.Pos.Z, "pvp");
        if (off != null)
        {
            Hint(by, "PvP is off in " + off.Name + ".");
            return;
        }
        PlayerAttackEvent e = new() { Target = Handle(t), Item = item, Damage = damage };
        if (!Ask(by, e)) return;
        // The damage is the value a plugin may have changed.
        Hurt(t, e.Damage, "player", by, item, true, 0f, null);
    }

    /// <summary>A plugin launches an item from a point with a velocity of its own.</summary>
    private bool PluginThrow(string item, Vector3 from, Vector3 vel, Player by)
    {
        ItemInfo it = Item((item ?? "").Trim().ToLowerInvariant());
        if (it == null) return false;
        // Power comes from speed, with sticking items divided by 1.2 first. For example,
        // non-sticking speed 16.5 gives 0.5 and 24 gives 1.
        float power = Math.Clamp((vel.Length() / (it.Sticks ? 1.2f : 1f) - 9f) / 15f, 0f, 1f);
        return Launch(it, from, vel, by, Items.ThrownDamage(it) * (0.35f + 0.65f * power), it.Fuse);
    }

    /// <summary>A plugin makes a player throw an item where they look.</summary>
    private bool PluginThrow(Player p, string item, float power)
    {
        ItemInfo it = Item((item ?? "").Trim().ToLowerInvariant());
        if (it == null) return false;
        // A non-finite power becomes a full-power throw.
        power = float.IsFinite(power) ? Math.Clamp(power, 0f, 1f) : 1f;
        Vector3 dir = AimDir(p.Yaw, p.Pitch);
        return Launch(it, ThrowFrom(p, dir), dir * Items.ThrowSpeed(it, power), p,
            Items.ThrownDamage(it) * (0.35f + 0.65f * power), it.Fuse);
    }

    private float WaterTop(float x, float z)
    {
        WaterSpot w = Gen.WaterOver(x, z);
        return w.Kind == Water.None ? float.NegativeInfinity : w.Level;
    }

    /// <summary>How deep the water is over a point, counting a streambed.</summary>
    private float WaterDepth(float x, float z)
    {
        float ground = Gen.HeightAt(x, z);
        WaterSpot w = Gen.WaterOver(x, z, ground);
        return w.Kind == Water.None ? 0 : MathF.Max(0, w.Level - ground);
    }

    /// <summary>Withdraw water from the standing supply. Returns what was granted.</summary>
    private float TakeWater(float x, float z, float litres)
    {
        if (!float.IsFinite(litres) || litres <= 0) return 0;
        float ground = Gen.HeightAt(x, z);
        WaterSpot w = Gen.WaterOver(x, z, ground);
        if (w.Kind == Water.None) return 0;

        WaterSpot seed = Gen.SeedWater(x, z, ground);
        // Loose water standing above the seed level, or with no seed beneath, is drawn from the
        // loose water.
        if (seed.Kind == Water.None || w.Level > seed.Level + 1e-4f)
            return HydroTake(x, z, litres);
        switch (seed.Kind)
        {
            case Water.Sea:
            case Water.River:
                // Sea and river never run out, so the full amount is granted.
                return litres;
            case Water.Lake:
                {
                    Lake lake = Gen.LakeById(seed.Id);
                    return lake == null ? 0 : LakeTake(lake, litres, "taken");
                }
        }
        return 0;
    }

    /// <summary>Put water back into the standing supply.</summary>
    private void PutWater(float x, float z, float litres)
    {
        if (!float.IsFinite(litres) || litres <= 0 || !FlowOn) return;
        float ground = Gen.HeightAt(x, z);
        WaterSpot seed = Gen.SeedWater(x, z, ground);
        // Sea and river absorb poured water without change.
        if (seed.Kind == Water.Sea || seed.Kind == Water.River) return;
        if (seed.Kind == Water.Lake)
        {
            Lake lake = Gen.LakeById(seed.Id);
            if (lake != null) LakeGive(lake, litres, "poured");
            return;
        }
        if (Gen.Caves && Gen.CaveGroundAt(x, z, 1f)) return;
        // Loose water is kept in cells, so litres become cell units.
        HydroPut(x, z, litres / SquareLitres);
    }

    /// <summary>The downhill direction of the water here, x/z.</summary>
    private Vector2 WaterFlow(float x, float z)
    {
        return Gen.FlowAt(x, z);
    }

    /// <summary>How much water one flow cell, two cubes on a side, holds.</summary>
    private static float SquareLitres => MathF.Max(0.5f, FlowRules.LitresPerCube) * 2 * 2;

    /// <summary>A lake's volume in litres from its footprint.</summary>
    private static float LakeLitres(Lake l) => l.Cubes * MathF.Max(0.5f, FlowRules.LitresPerCube);

    /// <summary>Whether loose water is on.</summary>
    private bool FlowOn => Props == null || Props.Bool("loose-water");

    // --- lakes -------------------------------------------------------------

    /// <summary>Take litres out of a lake's pool; returns what was taken.</summary>
    private float LakeTake(Lake lake, float litres, string cause)
    {
        float lf = LakeLitres(lake);
        // A lake never goes below its minimum fill. For example, 100 litres at fill 0.6 with
        // minimum 0.2 leaves 40 to take.
        float floor = MathF.Max(0, (lake.Fill - Math.Clamp(FlowRules.LakeMinFill, 0f, 1f)) * lf);
        float take = MathF.Min(litres, floor);
        return take > 0 && LakeFill(lake, lake.Fill - take / lf, cause) ? take : 0;
    }

    /// <summary>Top a lake up; returns what went in.</summary>
    private float LakeGive(Lake lake, float litres, string cause)
    {
        float lf = LakeLitres(lake);
        float room = (1 - lake.Fill) * lf;
        float give = MathF.Min(litres, room);
        return give > 0 && LakeFill(lake, lake.Fill + give / lf, cause) ? give : 0;
    }

    /// <summary>Set a lake's fill, asking the plugins whenever it crosses a five
    /// percent step. Returns false when a plugin holds the level back.</summary>
    private bool LakeFill(Lake lake, float fill, string cause, bool force = false)
    {
        fill = Math.Clamp(fill, 0, 1);
        float was = lake.Fill;
        // A change under 1e-7 counts as done without asking anyone.
        if (MathF.Abs(fill - was) < 1e-7f) return true;
        // Fill is cut into twenty 5% bands. For example, 0.49 to 0.51 crosses a band.
        bool crossed = (int)(fill * 20) != (int)(was * 20);
        if (force || crossed)
            if (_plugins.Listens<LakeLevelEvent>())
            {
                LakeLevelEvent e = Fire(new LakeLevelEvent { Lake = LakeFace(lake), From = was, To = fill, Cause = cause });
                if (e.Cancelled) return false;
                // A plugin may replace the target, but not with a non-finite value.
                fill = float.IsFinite(e.To) ? Math.Clamp(e.To, 0, 1) : fill;
            }
        Gen.SetFill(lake.Id, fill);
        _watersDirty = true;
        HydroLakeMoved(lake);
        return true;
    }

    private static LakeInfo LakeFace(Lake l) => new()
    {
        Id = l.Id, X = l.X, Z = l.Z, Radius = l.R, Depth = l.D,
        FullLevel = l.L0, Level = l.Level, Fill = l.Fill,
        Litres = LakeLitres(l) * l.Fill, Capacity = LakeLitres(l),
    };

    /// <summary>One tick of the water, timed; every ten seconds the timings are logged.</summary>
    private void FlowTick()
    {
        double now = Now;
        long started = Stopwatch.GetTimestamp();
        // The finally block records the time even when a step throws.
        try
        {
            HydroTick(now);
            if (now >= _nextFlow) FlowStep(now);
        }
        finally
        {
            double ms = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            _flowMs += ms;
            _flowMsMost = Math.Max(_flowMsMost, ms);
            _flowSteps++;
            if (now >= _flowLogAt)
            {
                if (FlowLog && _flowSteps > 0)
                    Console.WriteLine($"[flow] {HydroCensus()}, {Gen.Fills.Count} lakes off full: a tick takes "
                        + $"{_flowMs / _flowSteps:0.000} ms on average, {_flowMsMost:0.000} ms at most ({_flowSteps} ticks)");
                // The counters restart every 10 s whether or not they were logged.
                _flowLogAt = now + 10;
                _flowMs = 0;
                _flowMsMost = 0;
                _flowSteps = 0;
            }
        }
    }

    /// <summary>One half-second step of the lakes and the loose water.</summary>
    private void FlowStep(double now)
    {
        // dt is held to 0.05..1.5 s after long pauses.
        float dt = (float)Math.Clamp(now - _lastFlow, 0.05, 1.5);
        _lastFlow = now;
        _nextFlow = now + 0.5;

        // Lakes fill from below and from the sky.
        if (!Gen.Fills.IsEmpty())
            foreach ((long id, float fill) in Gen.Fills.ToList())
            {
                float rise = MathF.Max(0, FlowRules.LakeSpring);
                Lake l = Gen.LakeById(id);
                if (l != null && FlowRules.LakeRain > 0 && RainingAt(l.X, l.Z)) rise += FlowRules.LakeRain;
                if (rise <= 0) continue;
                // Rise is per minute. For example, 0.06 over 0.5 s adds 0.0005.
                float f = MathF.Min(1, fill + rise * dt / 60);
                if (l != null) LakeFill(l, f, "spring");
                else
                {
                    // A fill with no known lake is set directly without asking plugins.
                    Gen.SetFill(id, f);
                    _watersDirty = true;
                }
            }

        // Loose water carries what is adrift.
        if (_adrift.Count > 0) Drift(dt);

        Tell(now);
        // The waters are saved at most every 15 s, and only when changed.
        if (_watersDirty && now >= _watersSaveAt)
        {
            _watersDirty = false;
            _watersSaveAt = now + 15;
            SaveWaters();
        }
    }

    private void DriftNote(Drop d)
    {
        if (!Gen.Rivers && !Gen.HydroAny) return;
        // At most 300 drops drift at once; further ones are not noted.
        if (_adrift.Count >= 300) return;
        if (Gen.WaterOver(d.Pos.X, d.Pos.Z).Kind == Water.River) _adrift.Add(d);
    }
}
