/*
 * Runs the server's mob behaviour once per world tick: timed spawning, despawning, picking and
 * dropping targets, a small state machine for moving, pushing crowded mobs apart, and sending each
 * player what changed. MobTick drives the round: it sets each mob's ground layer with MobLayer
 * before any pathing or sight test, then puts the layer back to false when the round ends. Walk,
 * Rest, Flee and SetTarget change the per-mob state that the switch reads on the next tick. Player
 * hits go AttackMob → HurtMob → KillMob, mob hits go through Bite, and plugin events along both
 * paths can cancel a hit or change its numbers. SendMobs runs last because it reads the Moved,
 * Anim and Fresh values set earlier in the same tick.
 */
global using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>
    /// The three spawn passes share one timer and run every 1.5 s, before the empty check, so a
    /// world with no mobs can still get new ones.
    /// </summary>
    private void MobTick(float dt)
    {
        var now = Now;
        // _mobTick only counts ticks; its parity and remainders spread the costly passes below
        // over several ticks.
        _mobTick++;
        if (now >= _mobSpawnAt)
        {
            _mobSpawnAt = now + 1.5;
            MobSpawnTick();
            SeaSpawnTick();
            CaveSpawnTick();
        }
        if (_mobs.Count == 0)
        {
            // With no mobs left, each player's seen-list is cleared on every tenth empty tick, so
            // players stop showing mobs that are gone.
            if (_mobTick % 10 == 0) ForgetMobs();
            return;
        }
        var night = Defs.IsNight(_time);
        // One budget of six FindPath calls is shared by all mobs this tick through `ref`. Once it
        // is used up, Walk leaves a mob's old plan alone and does not count it as stuck.
        var paths = 6;
        List<Mob>? done = null;
        _mobRound.Clear();
        // The loop walks over a copy, so mobs that change the dictionary during the round don't
        // break it; removed ones are skipped through Gone.
        _mobRound.AddRange(_mobs.Values);
        foreach (var m in _mobRound)
        {
            if (m.Gone) continue;
            // Walk and Nudge set Moved, and SendMobs reads it to decide whether a position update
            // is needed.
            m.Moved = false;
            var mt = m.Type;
            // Pathing and sight read this mob's layer's mind (above / below ground).
            MobLayer(LayerOf(m));
            // A mob someone rides or owns, or one that floats, is driven by its own tick;
            // the mob AI only runs when that tick leaves it be.
            if ((m.Riders == null && m.Owner is null && !mt.Floats) || !OwnedTick(m, now))
            {
                // The player this mob can see and smell.
                Player? to = null;
                // First pass: the nearest player on any layer, as a squared distance. That value
                // is kept in `nearest` and used for despawning.
                float dist = float.MaxValue;
                foreach (var p in _players.Values)
                {
                    var dd = Vector3.DistanceSquared(p.Pos, m.Pos);
                    if (dd < dist)
                    {
                        dist = dd;
                        to = p;
                    }
                }
                var nearest = dist;
                // When the nearest player is on another layer from _under, a second pass picks the
                // nearest player on the same layer, so a mob doesn't chase through ground.
                if (to != null && to.Under != _under)
                {
                    to = null;
                    dist = float.MaxValue;
                    foreach (var p in _players.Values)
                    {
                        if (p.Under != _under) continue;
                        var dd = Vector3.DistanceSquared(p.Pos, m.Pos);
                        if (dd < dist)
                        {
                            dist = dd;
                            to = p;
                        }
                    }
                }
                if (!m.Persistent)
                {
                    // A mob that isn't persistent and has had no player within 104 blocks for more
                    // than 20 s is queued for removal. AloneSince is -1 while a player is near.
                    if (nearest > 104 * 104)
                    {
                        if (m.AloneSince < 0) m.AloneSince = now;
                        else if (now - m.AloneSince > 20)
                        {
                            (done ??= new List<Mob>()).Add(m);
                            continue;
                        }
                    }
                    else m.AloneSince = -1;
                    // Night mobs above ground in daytime each have a 1-in-40 chance per tick to
                    // go. Health -1 is how the removal below picks the daylight reason.
                    if (mt.Night && !night && !_under && Random.Shared.Next(40) == 0)
                    {
                        m.Health = -1;
                        (done ??= new List<Mob>()).Add(m);
                        continue;
                    }
                }
                // SeaTick returns true when it has fully handled a sea mob this tick; otherwise
                // the land AI below runs.
                if (mt.Sea && SeaTick(m, to, dist, dt, now))
                {
                }
                else
                {
                    if (m.Target != null)
                    {
                        // A target is only live if the player list still holds that same object
                        // under its user id, so a player who reconnects counts as a new player.
                        var live = _players.TryGetValue(m.Target.Conn.UserId, out var cur)
                                    && ReferenceEquals(cur, m.Target);
                        // Leash range for the chase, e.g. Sight 16 gives 16·2.2+8 = 43.2 blocks. A
                        // neutral mob also gives up once its anger has run out and the target is
                        // beyond Sight.
                        var far = mt.Sight * 2.2f + 8;
                        if (!live || m.Target.Mode == GameMode.Creative || m.Target.Dead
                            || m.Target.Under != _under
                            || Vector3.DistanceSquared(m.Target.Pos, m.Pos) > far * far
                            || (mt.Temper == Temper.Neutral && now > m.AngryUntil
                                && Vector3.DistanceSquared(m.Target.Pos, m.Pos) > mt.Sight * mt.Sight))
                            SetTarget(m, null, "lost");
                    }
                    if (now >= m.NextLook)
                    {
                        // Looking around is throttled to every 0.4–0.6 s, with random jitter so
                        // mobs don't all look on the same tick.
                        m.NextLook = now + .4 + Random.Shared.NextDouble() * .2;
                        // `dist` is squared, so it is compared with Sight².
                        if (to != null && to.Mode != GameMode.Creative && !to.Dead && dist < mt.Sight * mt.Sight)
                        {
                            // Hostile mobs chase anyone who comes close — but a region or the spawn can keep its hands off.
                            if (mt.Temper == Temper.Hostile && m.Target == null && Difficulty > 0
                                && now >= m.CalmUntil && mt.Damage > 0 && _regions.Flag(to.Pos.X, to.Pos.Z, "mobs") != false
                                && Vector2.DistanceSquared(new Vector2(to.Pos.X, to.Pos.Z), _spawn) > 18 * 18)
                                SetTarget(m, to, "sight");
                            // Passive mobs shy away.
                            else if (mt.Temper == Temper.Passive && m.Target == null && m.State != MobState.Go)
                                Flee(m, to.Pos, 3.5);
                        }
                    }
                    // Having a target always means Chase, whatever State holds; dropping the
                    // target falls back to the stored state.
                    switch (m.Target != null ? MobState.Chase : m.State)
                    {
                        case MobState.Chase:
                        {
                            var tg = m.Target;
                            if (tg is null) { m.State = MobState.Idle; break; }
                            var ddx = tg.Pos.X - m.Pos.X;
                            var ddz = tg.Pos.Z - m.Pos.Z;
                            var flat = MathF.Sqrt(ddx * ddx + ddz * ddz);
                            // In reach when the horizontal distance is within 80% of Reach plus .3
                            // (Reach 2 → 1.9) and the height difference is under 2.4.
                            var near = flat <= mt.Reach * .8f + .3f && MathF.Abs(tg.Pos.Y - m.Pos.Y) < 2.4f;
                            if (near && !SightClear(MobEye(m), tg.Pos + new Vector3(0, 1.2f, 0), true))
                            {
                                // Reach done, eyes not: stops pressing at a face it can't see (but waits a while first).
                                near = false;
                                // Shut adds up the seconds a target in reach stays hidden from the
                                // mob's eye. It resets as soon as the target can be seen or is out
                                // of reach.
                                m.Shut += dt;
                            }
                            else
                                m.Shut = 0;
                            if (near)
                            {
                                // Faces the target at up to 12 rad/s; under .05 apart the angle is
                                // too unstable to use.
                                if (flat > .05f) m.Yaw = Turn(m.Yaw, MathF.Atan2(ddx, ddz), 12 * dt);
                                m.Anim = 4;
                                if (now >= m.NextBite) Bite(m, tg, now);
                            }
                            else if (!Walk(m, tg.Pos, mt.Run, dt, now, ref paths) || m.Shut > 7)
                            {
                                m.Anim = 4; // keeps trying to hit you
                                // Stuck goes up each time Walk fails to plan or to step. Five
                                // failures, or more than 7 s unseen, end the chase with 8 s of
                                // calm and 2 s idle.
                                if (m.Stuck >= 5 || m.Shut > 7) // *Nothing* in reach, or eyes shut for too long: gives up.
                                {
                                    m.CalmUntil = now + 8;
                                    m.AngryUntil = 0;
                                    m.Shut = 0;
                                    SetTarget(m, null, "lost");
                                    m.State = MobState.Idle;
                                    m.Until = now + 2;
                                }
                            }
                            else m.Anim = 6;
                            break;
                        }
                        case MobState.Flee:
                            // A flee ends when time runs out, or when walking fails and the mob is
                            // stuck twice or has arrived; otherwise it stays in Flee and retries.
                            if (now >= m.Until || !Walk(m, m.Goal, mt.Run, dt, now, ref paths)) { if (now >= m.Until || m.Stuck >= 2 || Near(m, m.Goal)) Rest(m, now, 1, 3); m.Anim = 0; }
                            else m.Anim = 2;
                            break;
                        case MobState.Go:
                            // Go ends on arrival, four stuck counts, or timeout, then rests 2–5 s;
                            // GoRun picks run speed and its animation value.
                            if (Near(m, m.Goal) || m.Stuck >= 4 || now >= m.Until) { Rest(m, now, 2, 5); m.Anim = 0; }
                            else m.Anim = Walk(m, m.Goal, m.GoRun ? mt.Run : mt.Walk, dt, now, ref paths) ? (m.GoRun ? 2 : 1) : 0;
                            break;
                        case MobState.Wander:
                            // Wander gives up sooner than Go (two stuck counts) and rests longer,
                            // 2–7 s.
                            if (Near(m, m.Goal) || m.Stuck >= 2 || now >= m.Until) { Rest(m, now, 2, 7); m.Anim = 0; }
                            else m.Anim = Walk(m, m.Goal, mt.Walk, dt, now, ref paths) ? 1 : 0;
                            break;
                        default:
                            m.Anim = 0;
                            if (now >= m.Until)
                            {
                                // Up to three tries at a random point 4–13 blocks away that
                                // Standable accepts. The goal's height is 0 because Walk only
                                // plans on X and Z.
                                for (var tries = 0; tries < 3; tries++)
                                {
                                    var a = Random.Shared.NextSingle() * MathF.PI * 2;
                                    var r = 4 + Random.Shared.NextSingle() * 9;
                                    var h = new Vector3(m.Pos.X + MathF.Cos(a) * r, 0, m.Pos.Z + MathF.Sin(a) * r);
                                    if (!Standable(h.X, h.Z)) continue;
                                    m.Goal = h;
                                    m.State = MobState.Wander;
                                    m.Until = now + 14;
                                    m.Stuck = 0;
                                    m.Path = null;
                                    break;
                                }
                                // When no try found a standable point, the mob stays idle and
                                // tries again in 1.5 s.
                                if (m.State is MobState.Idle) m.Until = now + 1.5;
                            }
                            break;
                    }
                    // Bit 8 marks the 0.4 s after a bite, on top of the base animation value.
                    if (now - m.BitAt < .4) m.Anim |= 8;
                    m.Anim |= m.Flags(now);
                }
            }
        }
        // Resets the layer once at the end, after each mob changed it during the round.
        MobLayer(false);
        // Removal happens after the loop so the round's copy stays in step with the dictionary.
        if (done != null) foreach (var d in done) RemoveMob(d, d.Health < 0 ? RemoveReason.Day : RemoveReason.Far, d.Health < 0 ? "daylight" : "far");
        // Mobs don't walk through each other.
        if (_mobs.Count > 1 && _mobTick % 2 == 0)
            foreach (var m in _mobs.Values)
                foreach (var o in _mobs.Values)
                {
                    // Checks each pair once (lower Id first); this is quadratic in the mob count,
                    // so it runs every other tick.
                    if (m.Id >= o.Id) continue;
                    // Things that float just have to be let by.
                    if (m.Type.Floats || o.Type.Floats) continue;
                    float dx = o.Pos.X - m.Pos.X, dz = o.Pos.Z - m.Pos.Z;
                    var len = dx * dx + dz * dz;
                    // Only pairs closer than .8 are pushed; near-zero gaps are skipped to avoid
                    // dividing by zero. E.g. a gap of .4 gives push (.8−.4)·.25 = .1 each way, so
                    // the gap grows by .2.
                    if (len > .8f * .8f || len < .0001f) continue;
                    len = MathF.Sqrt(len);
                    var push = (.8f - len) * .25f;
                    Nudge(m, -dx / len * push, -dz / len * push);
                    Nudge(o, dx / len * push, dz / len * push);
                }
        if (_mobTick % 2 == 0) KeepOutOfBoats();
        SendMobs();
    }

    /// Bump a mob by a little, only if that's still somewhere it's meant to stand.
    private void Nudge(Mob m, float dx, float dz)
    {
        // The bump is dropped when CanStep refuses the cell change; Y is snapped to that layer's
        // floor, and the previous layer is restored.
        var x = m.Pos.X + dx;
        var z = m.Pos.Z + dz;
        var was = MobLayer(LayerOf(m));
        if (CanStep(CellOf(m.Pos.X), CellOf(m.Pos.Z), CellOf(x), CellOf(z)))
        {
            m.Pos = new Vector3(x, MobFloor(x, z), z);
            m.Moved = true;
        }
        MobLayer(was);
    }

    /// <summary>
    /// Horizontal only: within .5 of the goal (.25 squared), with height ignored.
    /// </summary>
    private static bool Near(Mob m, Vector3 goal)
    {
        var dx = goal.X - m.Pos.X;
        var dz = goal.Z - m.Pos.Z;
        return dx * dx + dz * dz < .25f;
    }

    private static void Rest(Mob m, double now, double least, double most)
    {
        m.State = MobState.Idle;
        // Idle time is a uniform random value between least and most; the path and stuck count
        // reset so the next move starts clean.
        m.Until = now + least + Random.Shared.NextDouble() * (most - least);
        m.Path = null;
        m.Stuck = 0;
    }

    /// Turn towards an angle by at most `most` radians.
    private static float Turn(float from, float to, float most)
    {
        // Wraps the difference into [−π, π] so the turn takes the short way. E.g. from 3.0 to
        // −3.0: −6 wraps to about .283, not −6.
        var d = (to - from) % (MathF.PI * 2);
        if (d > MathF.PI) d -= MathF.PI * 2;
        else if (d < -MathF.PI) d += MathF.PI * 2;
        return from + Math.Clamp(d, -most, most);
    }

    private void Flee(Mob m, Vector3 from, double seconds)
    {
        // Sea mobs flee by their own rules; land mobs flee within their own layer, which is then
        // restored.
        if (m.Type.Sea)
        {
            SeaFlee(m, from, seconds);
            return;
        }
        var was = MobLayer(LayerOf(m));
        FleeOn(m, from, seconds);
        MobLayer(was);
    }

    /// Walk to `goal`; steers around what it can, otherwise heads straight. Steps are
    /// capped so a mob doesn't slip through a wall it only clipped.
    private bool Walk(Mob m, Vector3 goal, float speed, float dt, double now, ref int paths)
    {
        // Status effects scale the speed through MobPace.
        if (m.Fx != null) speed *= MobPace(m); // a slow mob can't outrun its own chase
        // Replans when there is no path, the path is used up, the goal moved more than 1.5 on a
        // path older than .5 s, or the path is older than 4 s.
        if (m.Path == null || m.Step >= m.Path.Count
            || (now - m.PathAt > .5 && Vector3.DistanceSquared(new Vector3(goal.X, 0, goal.Z), m.PathGoal) > 1.5f * 1.5f)
            || now - m.PathAt > 4)
        {
            // A mob that failed to plan in the last .3 s waits, so failed plans don't use up the
            // shared budget every tick.
            if (now - m.PathAt < .3 && m.Path == null) return false;
            var go = new Vector3(goal.X, 0, goal.Z);
            List<Vector3>? path = null;
            var ask = true;
            // A clear straight walk costs nothing. Otherwise FindPath uses one unit of the budget,
            // and a path that ends where the mob already stands (short of the goal) counts as no
            // path.
            if (ClearWalk(m.Pos, goal)) path = new List<Vector3> { go };
            else if (paths > 0)
            {
                paths--;
                path = FindPath(m.Pos, goal);
                if (path != null && Near(m, path[^1]) && !Near(m, go)) path = null;
            }
            else ask = false;
            // Only a real planning attempt changes the path state; when the budget ran out, the
            // old path and Stuck are kept.
            if (ask)
            {
                m.Path = path;
                m.Step = 0;
                m.PathGoal = go;
                m.PathAt = now;
                m.Stuck = path == null ? m.Stuck + 1 : 0;
            }
            if (m.Path == null || m.Step >= m.Path.Count) return false;
        }
        // The distance this tick (speed·dt) is spent across waypoints; points closer than .12
        // count as reached.
        var budget = speed * dt;
        while (budget > .001f && m.Step < m.Path.Count)
        {
            var q = m.Path[m.Step];
            var dx = q.X - m.Pos.X;
            var dz = q.Z - m.Pos.Z;
            var l = MathF.Sqrt(dx * dx + dz * dz);
            if (l < .12f) { m.Step++; continue; }
            var d = MathF.Min(budget, l);
            var x = m.Pos.X + dx / l * d;
            var z = m.Pos.Z + dz / l * d;
            // A blocked cell change drops the path and backdates PathAt by .3, so the throttle
            // above lets the mob replan on its next call.
            if (!CanStep(CellOf(m.Pos.X), CellOf(m.Pos.Z), CellOf(x), CellOf(z)))
            {
                m.Path = null;
                m.Stuck++;
                m.PathAt = now - .3;
                return false;
            }
            m.Pos = new Vector3(x, MobFloor(x, z), z);
            // Walking turns more slowly (9 rad/s) than facing during a chase.
            m.Yaw = Turn(m.Yaw, MathF.Atan2(dx, dz), 9 * dt);
            m.Moved = true;
            budget -= d;
            if (d >= l - .001f) m.Step++;
        }
        return m.Moved;
    }

    private void ForgetMobs()
    {
        foreach (var p in _players.Values)
            if (p.MobsSeen.Count > 0)
            {
                foreach (var id in p.MobsSeen) p.Conn.Send(new NetMsg { T = "unmob", I = id });
                p.MobsSeen.Clear();
            }
    }

    /// <summary>
    /// Within MobView a mob the player hasn't seen yet, or a Fresh one, gets a full "mob" message.
    /// Others get a compact snapshot when they moved, their animation or hp changed, or every tenth
    /// tick (offset by Id so resends are spread out). Past 136 a seen mob is dropped with "unmob";
    /// in between, nothing is sent and the mob stays seen.
    /// </summary>
    private void SendMobs()
    {
        foreach (var p in _players.Values)
        {
            List<MobSnap>? list = null;
            foreach (var m in _mobs.Values)
            {
                var dd = Vector3.DistanceSquared(m.Pos, p.Pos);
                if (dd < MobView * MobView)
                {
                    if (p.MobsSeen.Add(m.Id) || m.Fresh) p.Conn.Send(new NetMsg { T = "mob", Mob = m.Info() });
                    else
                    {
                        var hp = m.Hp;
                        if (m.Moved || m.Anim != m.SentAnim || hp != m.SentHp || (_mobTick + m.Id) % 10 == 0)
                            (list ??= new()).Add(new MobSnap { I = m.Id, X = m.Pos.X, Y = m.Pos.Y, Z = m.Pos.Z, Yaw = m.Yaw, H = hp, A = m.Anim });
                    }
                }
                else if (dd > 136 * 136 && p.MobsSeen.Remove(m.Id))
                    p.Conn.Send(new NetMsg { T = "unmob", I = m.Id });
            }
            if (list != null) p.Conn.Send(new NetMsg { T = "mobs", Mobs = list });
        }
        // The sent values are recorded only after every player has been handled, so every player
        // is compared with the same previous state.
        foreach (var m in _mobs.Values)
        {
            m.SentAnim = m.Anim;
            m.SentHp = m.Hp;
            m.Fresh = false;
        }
    }

    /// Point a mob at a player (or nobody). Plugins get to say no.
    private void SetTarget(Mob m, Player? to, string cause)
    {
        // Setting the same target again does nothing and fires no event.
        if (ReferenceEquals(m.Target, to)) return;
        if (_plugins.Listens<MobTargetEvent>())
        {
            var ev = Fire(new MobTargetEvent { Mob = Handle(m), Target = to is null ? null : Handle(to), Cause = cause });
            // A cancelled pick of a target calms the mob for 2 s so it doesn't ask again on each
            // look.
            if (ev.Cancelled) { if (to != null) m.CalmUntil = Now + 2; return; }
        }
        // The plugin may have removed the mob during the event.
        if (m.Gone) return;
        m.Target = to;
        m.Path = null;
        m.Stuck = 0;
        if (to == null && m.State == MobState.Chase) m.State = MobState.Idle;
    }

    /// A name lower-cased, with "a" or "an" in front.
    private static string AOrAn(string name) =>
        name.Length > 0 && "aeiouAEIOU".Contains(name[0]) ? "an " + name.ToLowerInvariant() : "a " + name.ToLowerInvariant();

    private void Bite(Mob m, Player p, double now)
    {
        // The bite cooldown is at least .3 s, whatever the type says.
        m.NextBite = now + MathF.Max(.3f, m.Type.Cooldown);
        // In peaceful mode, or in a region with mobs turned off, a bite does no damage and calms
        // the mob for 6 s instead.
        if (Difficulty == 0 || _regions.Flag(p.Pos.X, p.Pos.Z, "mobs") == false)
        {
            m.CalmUntil = now + 6;
            m.AngryUntil = 0;
            SetTarget(m, null, "lost");
            return;
        }
        // Difficulty 1 scales damage by .6, 2 by 1, 3 and up by 1.5: e.g. 4 damage at difficulty 3
        // is 6 before MobBlow.
        var dmg = m.Type.Damage * (Difficulty == 1 ? .6f : Difficulty >= 3 ? 1.5f : 1) * MobBlow(m);
        if (_plugins.Listens<MobAttackEvent>())
        {
            var ev = new MobAttackEvent { Mob = Handle(m), Damage = dmg };
            if (!Ask(p, ev) || m.Gone) return;
            // Damage set by a plugin is clamped to 0–10000; a non-finite value becomes 0.
            dmg = float.IsFinite(ev.Damage) ? Math.Clamp(ev.Damage, 0, 10000) : 0;
        }
        // BitAt is set even for zero damage, so the bite still shows.
        m.BitAt = now;
        if (dmg <= 0) return;
        p.Slayer = m.Name is { Length: > 0 } nm ? Styled.Strip(nm) : AOrAn(m.Type.Name);
        // When Hurt returns true and the mob still exists, the mob drops its target.
        if (Hurt(p, dmg, "mob", armored: true, from: m.Pos) && !m.Gone)
            SetTarget(m, null, "lost");
    }

    /// A player swings at a mob: it has to be in reach and in sight to get hurt.
    private void AttackMob(Player a, int id, ItemInfo? weapon, double now)
    {
        if (!_mobs.TryGetValue(id, out var m)) return;
        if (ReferenceEquals(a.Riding, m)) return; // can't hit your own mount
        // Reach is the weapon's Reach, or 2.8, plus 1.2, measured from the eye to the mob's boxes.
        var reach = (weapon is { Reach: > 0 } ? weapon.Reach : 2.8f) + 1.2f;
        var eye = Body(a) + new Vector3(0, 1.2f, 0);
        if (Hit.Distance(Mobs.Boxes(m.Type), m.Pos, m.Yaw, Mobs.Scale(m.Type), eye) > reach) return;
        // LastAttack is recorded before the sight test, so a blocked swing still counts as an
        // attack.
        a.LastAttack = now;
        var top = MobTop(m);
        // Sight is tried at half and at .92 of the mob's height; when both are blocked the swing
        // happens but hits nothing.
        if (!SightClear(eye, m.Pos + new Vector3(0, top * .5f, 0), true)
            && !SightClear(eye, m.Pos + new Vector3(0, top * .92f, 0), true))
        {
            Swung(a, weapon);
            return;
        }
        Swung(a, weapon, null, m);
        if (m.Gone) return;
        // Damage is the weapon's, or 5 bare-handed, scaled by the attacker's effects through
        // FxBlow.
        HurtMob(m, (weapon is { Damage: > 0 } ? weapon.Damage : 5) * FxBlow(a), a, weapon?.Id);
    }

    /// How tall a mob stands at its current size, feet to head — for "is the thing in
    /// my way the floor or the mob" questions.
    private static float MobTop(Mob m)
    {
        // The box tops set the height, with at least .5, then scaled by the type's scale.
        var t = .5f;
        foreach (var b in Mobs.Boxes(m.Type)) t = MathF.Max(t, b.Y1);
        return t * Mobs.Scale(m.Type);
    }

    /// Where a mob's eyes are, roughly — a touch below the crown, by its look.
    private static Vector3 MobEye(Mob m) => m.Pos + new Vector3(0, MobTop(m) * .72f, 0);

    private static bool SegBox(Vector3 a, Vector3 d, in Box b)
    {
        // A slab test on the segment a→a+d with t in [0,1]. An axis with no motion misses when the
        // start lies outside that slab.
        float t0 = 0, t1 = 1;
        for (var axis = 0; axis < 3; axis++)
        {
            var o = axis == 0 ? a.X : axis == 1 ? a.Y : a.Z;
            var dd = axis == 0 ? d.X : axis == 1 ? d.Y : d.Z;
            var mn = axis == 0 ? b.Min.X : axis == 1 ? b.Min.Y : b.Min.Z;
            var mx = axis == 0 ? b.Max.X : axis == 1 ? b.Max.Y : b.Max.Z;
            if (MathF.Abs(dd) < 1e-6f) { if (o < mn || o > mx) return false; continue; }
            var u = (mn - o) / dd;
            var v = (mx - o) / dd;
            if (u > v) (u, v) = (v, u);
            t0 = MathF.Max(t0, u);
            t1 = MathF.Min(t1, v);
            if (t0 > t1) return false;
        }
        // Requiring t0 > 0 means a segment that starts inside a box does not count as blocked.
        return t0 > 0; // the eyes are never looking from inside a wall
    }

    /// Is there a clear line between two points — no wall, floor, tree or rock strictly
    /// between them? <paramref name="rock"/> turns the cave rock test on or off.
    private bool SightClear(Vector3 a, Vector3 b, bool rock = true)
    {
        var d = b - a;
        // Points closer than .05 are always clear.
        if (d.LengthSquared() < .05f * .05f) return true;
        var lo = Vector3.Min(a, b);
        var hi = Vector3.Max(a, b);
        var xz = d.X * d.X + d.Z * d.Z;
        // Structures and trees in the chunks around the segment.
        Span<Box> pb = stackalloc Box[64];
        // Chunks are scanned with 2.5 of padding around the segment's bounds, so objects near a
        // chunk edge are still tested.
        for (var cz = WorldGen.ChunkOf(lo.Z - 2.5f); cz <= WorldGen.ChunkOf(hi.Z + 2.5f); cz++)
        for (var cx = WorldGen.ChunkOf(lo.X - 2.5f); cx <= WorldGen.ChunkOf(hi.X + 2.5f); cx++)
        {
            if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var built))
                foreach (var sc in built)
                {
                    var ox = sc.Fr is null ? sc.Gx * 2f : CenterOf(sc).X - 1;
                    var oz = sc.Fr is null ? sc.Gz * 2f : CenterOf(sc).Z - 1;
                    // Each structure is culled by a 2×2 footprint at its origin before its boxes
                    // (up to 64 in the stack buffer) are built.
                    if (ox > hi.X + 2.5f || ox + 2 < lo.X - 2.5f || oz > hi.Z + 2.5f || oz + 2 < lo.Z - 2.5f) continue;
                    var k = Placing.Boxes(sc.Piece, sc.Gx, sc.Y2, sc.Gz, sc.Rot, sc.Fr, pb, sc.Open);
                    for (var n = 0; n < k; n++)
                        if (SegBox(a, d, pb[n])) return false;
                }
            _gone.TryGetValue(WorldGen.Key(cx, cz), out var gone);
            foreach (var nd in Nodes(cx, cz))
            {
                // Seen through: things a hand goes through.
                if (nd.Kind == NodeKind.Berry && nd.Variant != 1) continue;
                if (gone?.ContainsKey(nd.Index) == true) continue;
                var wr = nd.Radius * .85f;
                // Each node is a vertical cylinder, 85% of its radius wide, from DropStep below
                // its base to its top. The node's centre is projected onto the segment in X/Z,
                // clamped to the ends.
                var u = xz < 1e-6f ? 0 : Math.Clamp(((nd.X - a.X) * d.X + (nd.Z - a.Z) * d.Z) / xz, 0, 1);
                var ox = a.X + d.X * u - nd.X;
                var oz = a.Z + d.Z * u - nd.Z;
                var y = a.Y + d.Y * u;
                if (ox * ox + oz * oz < wr * wr && y < nd.Y + nd.Height && y > nd.Y - DropStep) return false;
            }
        }
        // Caves: near one, the segment is sampled every .4 for solid rock under a cave roof.
        if (rock && Gen.Caves && (Gen.CaveNear(a.X, a.Z) != null || Gen.CaveNear(b.X, b.Z) != null))
        {
            var len = d.Length();
            // Samples run from .4 to .3 short of the end, so neither endpoint is tested against
            // rock.
            for (float s = .4f; s < len - .3f; s += .4f)
            {
                var p = a + d * (s / len);
                if (Gen.RoofAt(p.X, p.Z, out _, out _) && Gen.Solid(p.X, p.Y, p.Z))
                    return false;
            }
        }
        return true;
    }

    /// Returns whether the mob died.
    private bool HurtMob(Mob m, float dmg, Player? by = null, string? item = null)
    {
        // Non-finite or non-positive damage is ignored before any event fires.
        if (m.Gone || !float.IsFinite(dmg) || dmg <= 0) return false;
        if (_plugins.Listens<MobDamageEvent>())
        {
            var ev = Fire(new MobDamageEvent { Mob = Handle(m), Attacker = by is null ? null : Handle(by), Item = item, Damage = dmg });
            if (ev.Cancelled || m.Gone) return false;
            // After a plugin, damage is clamped to 0–1e6, and zero cancels the hit.
            dmg = float.IsFinite(ev.Damage) ? Math.Clamp(ev.Damage, 0, 1e6f) : 0;
            if (dmg <= 0) return false;
        }
        m.Health -= dmg;
        // The shown amount is rounded with at least 1, and only players who have this mob in their
        // seen-list get it.
        var msg = new NetMsg { T = "mobhit", I = m.Id, A = Math.Max(1, (int)MathF.Round(dmg)), Pid = by?.Pid ?? 0, X = m.Pos.X, Y = m.Pos.Y, Z = m.Pos.Z };
        foreach (var p in _players.Values)
            if (p.MobsSeen.Contains(m.Id)) p.Conn.Send(msg);
        if (m.Health <= 0)
        {
            KillMob(m, by);
            return true;
        }
        // Damage with no attacker gets no reaction: no knockback, no anger.
        if (by == null) return false;
        var now = Now;
        var dx = m.Pos.X - by.Pos.X;
        var dz = m.Pos.Z - by.Pos.Z;
        var d = MathF.Sqrt(dx * dx + dz * dz);
        // Knockback moves the mob .45 away from the attacker, through Nudge's step check.
        if (d > .05f) Nudge(m, dx / d * .45f, dz / d * .45f);
        // Passive or harmless mobs, or any mob in peaceful mode, run for 7 s instead of fighting
        // back.
        if (m.Type.Temper == Temper.Passive || m.Type.Damage <= 0 || Difficulty <= 0)
        {
            m.Target = null;
            Flee(m, by.Pos, 7);
            return false;
        }
        if (by.Mode == GameMode.Creative) return false;
        m.AngryUntil = now + 25;
        m.CalmUntil = 0;
        SetTarget(m, by, "hurt");
        // A copy is iterated because SetTarget fires plugin events. Untargeted mobs of the same
        // type within 14 blocks join in.
        foreach (var o in _mobs.Values.ToList())
            if (!ReferenceEquals(o, m) && ReferenceEquals(o.Type, m.Type) && o.Target == null && Vector3.DistanceSquared(o.Pos, m.Pos) <= 14 * 14)
            {
                o.AngryUntil = now + 25;
                o.CalmUntil = 0;
                SetTarget(o, by, "hurt"); // they've seen it: they all get angry
            }
        return false;
    }

    private void KillMob(Mob m, Player? killer)
    {
        if (m.Gone) return;
        var drops = new Dictionary<string, int>();
        foreach (var d in m.Type.Drops)
        {
            // A drop with Chance below 1 is rolled; the count is uniform in [Min, Max]. E.g. 1–3
            // gives 1, 2 or 3, and Max below Min gives just Min.
            if (d.Chance < 1 && Random.Shared.NextSingle() >= d.Chance) continue;
            var n = d.Min + Random.Shared.Next(Math.Max(1, d.Max - d.Min + 1));
            if (n > 0) drops[d.Item] = drops.GetValueOrDefault(d.Item) + n;
        }
        // A shorn mob doesn't drop its fleece item.
        if (m.Type.Fleece is { } wool && m.ShornUntil > Now) drops.Remove(wool);
        if (m.Saddled)
        {
            var got = m.SaddleItem ?? "saddle";
            drops[got] = drops.GetValueOrDefault(got) + 1;
        }
        if (!Potions) foreach (var name in drops.Keys.Where(TonicLoot).ToList()) drops.Remove(name);
        var coins = m.Type.Coins;
        if (_plugins.Listens<MobDeathEvent>())
        {
            var ev = Fire(new MobDeathEvent { Mob = Handle(m), Killer = killer is null ? null : Handle(killer), Drops = drops, Coins = coins });
            // A plugin may replace the drops (null means none); its coin value is clamped to
            // 0–1,000,000.
            drops = ev.Drops ?? new();
            coins = Math.Clamp(ev.Coins, 0, 1000000);
        }
        // Floating mobs give the killer no progress and no earnings.
        if (killer is not null && !m.Type.Floats)
        {
            var hostile = m.Type.Temper != Temper.Passive && m.Type.Damage > 0;
            if (hostile) Progress(killer, "hunt");
            Earn(killer, Levels.KillWorth(m.Type.Health, hostile), "kill");
        }
        var pos = m.Pos;
        // The mob is removed before its loot is scattered at where it stood.
        RemoveMob(m, RemoveReason.Death);
        var real = new Dictionary<string, int>();
        foreach (var (name, n) in drops)
            if (n > 0 && Item(name) is not null) real[name] = Math.Min(n, 100000);
        if (real.Count > 0) Scatter(real, pos + new Vector3(0, .3f, 0), null, "mob");
        // Coins only go to a killer who is still online as the same player object.
        if (killer != null && coins > 0 && _players.TryGetValue(killer.Conn.UserId, out var kp) && ReferenceEquals(kp, killer)) { AddCoins(killer, coins, "mob"); SendProg(killer); }
    }
}
