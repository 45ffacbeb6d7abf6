using Game.Plugins;
using Game.Shared;
using RegionInfo = Game.Shared.RegionInfo;
using System.Numerics;

namespace Game.Server;

public sealed partial class GameWorld
{
    // Where a player waking in this bed stands: beside it on dry, level ground, else on it; null (and why) if it is under water.
    private Vector3? WakeSpot(Structure s, out string why)
    {
        why = null;
        // This is the bed cell's center in its frame: Gx 3 gives x 7, and Y2 4 gives y 2.
        Vector3 at = Placing.At(s.Fr, new Vector3(s.Gx * 2f + 1f, s.Y2 * 0.5f, s.Gz * 2f + 1f));
        float floor = at.Y;
        float x = at.X, z = at.Z;
        if (Gen.Sea(x, z) > floor + Beds.WakeDry) { why = "under water"; return null; }

        // Odd turns try the z sides first, even turns the x sides.
        Vector2[] beside = (s.Rot & 1) == 1
            ? [new(0, 1), new(0, -1), new(1, 0), new(-1, 0)]
            : [new(1, 0), new(-1, 0), new(0, 1), new(0, -1)];
        // The mob layer is switched to the bed's cave or surface layer for the probes below. The
        // finally block restores it on every exit, including the early return.
        bool under = MobLayer(Gen.Caves && Gen.Under(x, floor + 1f, z));
        try
        {
            foreach (Vector2 o in beside)
            {
                float ox = x + o.X * Beds.WakeBeside, oz = z + o.Y * Beds.WakeBeside;
                if (!Standable(ox, oz)) continue;
                float f = MobFloor(ox, oz);
                // A side more than WakeLevel above or below the bed floor is skipped, so nobody
                // wakes on a ledge or in a pit.
                if (MathF.Abs(f - floor) > Beds.WakeLevel) continue;
                if (Gen.Sea(ox, oz) > f + Beds.WakeDry) continue;
                return new Vector3(ox, f + Beds.WakeUp, oz);
            }
        }
        finally { MobLayer(under); }

        // With no usable side, the player stands on the bed, 0.62 above its floor plus WakeUp.
        return new Vector3(x, floor + 0.62f + Beds.WakeUp, z);
    }

    // The player's beds, as the client lists them.
    private List<BedInfo> BedList(Player p, Structure without = null)
    {
        var list = new List<BedInfo>();
        if (!BedsOn) return list;
        foreach (Structure s in BedsOf(p.Conn.UserId))
        {
            if (s == without) continue;
            Vector3 c = CenterOf(s);
            // Only the reason is wanted here; a null why means the bed can be woken in.
            WakeSpot(s, out string why);
            list.Add(new BedInfo { Id = s.Id, Name = BedName(s), X = c.X, Y = s.Y2 * 0.5f, Z = c.Z, On = BedWakes(s), Wait = (float)BedWait(s), Why = why });
        }
        return list;
    }

    private void SendBeds(Player p, Structure without = null)
        => p.Conn.Send(new NetMsg { T = "beds", Beds = BedList(p, without), Max = MaxBeds, A = BedsOn ? 1 : 0 });

    // A player has died. Decide whether the death screen waits for them (RespawnScreen) and tell them why.
    private void Fallen(Player p, string cause, string told)
    {
        p.DeadCause = cause;
        p.DeadTold = told;
        if (!RespawnScreen || !_players.ContainsKey(p.Conn.UserId))
        {
            // No pause: wake them at once.
            Wake(p, null, null);
            return;
        }
        // Dead is set before the event fires, so a plugin that calls Wake clears it and the check
        // below sees that.
        p.Dead = true; p.DeadAt = Now; p.DeadFor = RespawnTimeout;
        if (p.Riding != null) Unseat(p, "died");
        if (p.OpenBox != null) { p.OpenBox = null; p.Conn.Send(new NetMsg { T = "box" }); }
        if (p.Menu != null) CloseMenu(p, true);
        if (_plugins.Listens<PlayerFallenEvent>())
        {
            var ev = Fire(new PlayerFallenEvent { Player = Handle(p), Cause = cause, Timeout = RespawnTimeout });
            // Wake has already sent the "died" message, so nothing more may be sent here.
            if (!p.Dead) return; // a plugin woke them itself
            // A non-finite timeout from a plugin falls back to RespawnTimeout, and a negative one
            // becomes 0. With 0, BedsTick never wakes the player, who waits until they choose.
            p.DeadFor = double.IsFinite(ev.Timeout) ? Math.Max(0, ev.Timeout) : RespawnTimeout;
        }
        p.Conn.Send(new NetMsg { T = "dead", Text = told, X = p.Pos.X, Y = p.Pos.Y, Z = p.Pos.Z, A = (int)Math.Ceiling(p.DeadFor), Beds = BedList(p) });
        SendInv(p);
        SendStats(p);
    }

    private void OnRespawn(Player p, NetMsg m)
    {
        if (!p.Dead) return;
        if (string.IsNullOrEmpty(m.Id)) { Wake(p, null, null); return; }
        if (!BedsOn) { Wake(p, null, "Beds are switched off here"); return; }
        if (!_structById.TryGetValue(m.Id, out Structure bed) || bed.Piece != Piece.Bed || bed.OwnerId != p.Conn.UserId || bed.Wild)
        { Wake(p, null, "That bed is gone"); return; }   // a stale or forged id: the spawn
        if (!BedWakes(bed)) { Wake(p, null, "\"" + BedName(bed) + "\" is switched off"); return; }
        // A bed slept in too lately says when it will be ready.
        double wait = BedWait(bed);
        if (wait > 0) { Wake(p, null, "\"" + BedName(bed) + "\" was slept in too lately (ready in " + Beds.Clock(wait) + ")"); return; }
        if (WakeSpot(bed, out string why) == null) { Wake(p, null, "\"" + BedName(bed) + "\" is " + (why ?? "blocked")); return; }
        Wake(p, bed, null);
    }

    // Put the player on their feet at their bed or the spawn, with the plugins told, in one place.
    private void Wake(Player p, Structure bed, string reason)
    {
        // The spot is found again here because the world may have changed since the list was sent.
        Vector3 at = bed != null && WakeSpot(bed, out _) is Vector3 spot ? spot : SpawnPoint();
        if (bed != null && at == SpawnPoint()) bed = null;   // a bed spot that is the spawn counts as no bed
        var ev = Fire(new PlayerRespawnEvent { Player = Handle(p), X = at.X, Y = at.Y, Z = at.Z, Cause = p.DeadCause, Bed = bed == null ? null : Handle(bed), Reason = reason });
        // Any NaN or infinity in the plugin's coordinates makes the sum non-finite, and the move
        // is then ignored.
        if (float.IsFinite(ev.X + ev.Y + ev.Z) && (ev.X != at.X || ev.Y != at.Y || ev.Z != at.Z))
        {
            // A plugin's spot is lifted to at least the ground there, so nobody wakes inside the
            // terrain.
            at = new Vector3(ev.X, MathF.Max(ev.Y, Gen.FloorAt(ev.X, ev.Y, ev.Z)), ev.Z);
            // A plugin move also skips the bed cooldown below, because bed is now null.
            bed = null; // they did not wake up where the bed is
        }
        p.Dead = false; p.Health = 100f; p.Hunger = 70f; p.Air = 100f;
        p.Pos = at; p.Allow = 4d; p.AirSince = 0; p.GroundY = at.Y; p.Peak = at.Y;
        p.NightSecs = 0; p.Dirty = true;
        string said = bed != null ? "You woke in your bed \"" + BedName(bed) + "\"." :
                      reason != null ? reason + ": you woke at the spawn point." : "You woke at the spawn point.";
        if (!string.IsNullOrWhiteSpace(ev.Message)) said = ev.Message;
        p.Conn.Send(new NetMsg { T = "died", X = at.X, Y = at.Y, Z = at.Z, Text = p.DeadTold.Length > 0 ? p.DeadTold : "You died", Name = said });
        // A bed just woken in rests for the cooldown.
        if (bed != null && BedCooldown > 0) SetBed(bed, BedName(bed), BedWakes(bed), UnixNow + BedCooldown);
        SendInv(p);
        UpdateChunks(p);
        TellMove(p);
        UpdateRegions(p);
        SyncCave(p);
        SendStats(p);
        SendBeds(p);
    }

    // The bed tick: deliver queued bed news to those still here, and wake everyone whose time is up.
    private void BedsTick()
    {
        double now = Now;
        foreach ((Player p, string text) in _bedNews)
            if (_players.TryGetValue(p.Conn.UserId, out Player ok) && ok == p) Toast(p, text);
        _bedNews.Clear();

        // The players are collected first because Wake fires plugin events, and these must not run
        // while _players is being enumerated.
        List<Player> waking = null;
        foreach (Player p in _players.Values)
            if (p.Dead && (!RespawnScreen || (p.DeadFor > 0 && now - p.DeadAt >= p.DeadFor)))
                (waking ??= []).Add(p);
        if (waking != null) foreach (Player p in waking) Wake(p, null, null);
    }

    // A dead player leaving: stand them up at the spawn so the next login is not a death.
    private void BedsLeave(Player p)
    {
        if (!p.Dead) return;
        // No events or messages are sent here, because the player is leaving.
        p.Dead = false;
        p.Pos = SpawnPoint(); p.Health = 100f; p.Hunger = 70f; p.Air = 100f; p.Dirty = true;
    }

    private IReadOnlyList<IStructure> BedHandles(Player p)
        => BedsOf(p.Conn.UserId).Select(Handle).ToList();

    // A plugin waking a player: at a bed of theirs, or back at the spawn (null). False if they were not down.
    private bool PluginRespawn(Player p, string bedId)
    {
        if (!p.Dead) return false;
        // A null or empty id wakes at the spawn. A refused bed also wakes at the spawn, and the
        // result is still true.
        OnRespawn(p, new NetMsg { Id = bedId });
        return true;
    }

    // A fuse a player means to light. False means they cannot, and why has been said.
    private bool MayLight(Player p, ItemInfo item)
    {
        string named = Styled.Strip(item.Name);
        if (!Explosives) { Hint(p, "Explosives are off on this server: the " + named + " can't be lit."); return false; }
        RegionInfo pen = _regions.Off(p.Pos.X, p.Pos.Z, "explosions");
        if (pen != null) { Hint(p, "Nothing can be lit in " + pen.Name + "."); return false; }
        if (p.Mode != GameMode.Creative && item.Lighter is { Length: > 0 } needs && p.Get(needs) <= 0)
        {
            Hint(p, $"You need a {Styled.Strip(ItemName(needs))} in your bag to light the {named}.");
            return false;
        }
        return true;
    }

    // Light one, asking the plugins first; they may change the fuse time.
    private bool LightFuse(Player p, ItemInfo item, out double seconds)
    {
        seconds = item.Fuse;
        var ev = new FuseLitEvent { Item = item.Id, Lighter = p.Mode != GameMode.Creative && item.Lighter is { Length: > 0 } lighter ? lighter : null, Seconds = item.Fuse };
        if (!Ask(p, ev)) return false;
        // The plugin's fuse is kept to between 0.2 and 60 seconds, and NaN falls back to the
        // item's fuse.
        seconds = float.IsFinite(ev.Seconds) ? Math.Clamp(ev.Seconds, 0.2f, 60f) : item.Fuse;
        return true;
    }

    // A lit thrown shot that came to rest: it lies there as a charge until its fuse runs out.
    private void Settle(Shot s, Vector3 at)
    {
        at.Y = RestY(at);
        var c = new Charge { Id = _nextCharge++, Item = s.Item, Pos = at, By = s.By, Thrown = s.Thrown, At = s.FuseAt };
        _charges.Add(c);
        Tell(c);
    }

    private void Tell(Charge c)
    {
        var wire = new NetMsg { T = "charge", I = c.Id, Id = c.Item, X = c.Pos.X, Y = c.Pos.Y, Z = c.Pos.Z, Time = Math.Max(0, c.At - Now) };
        foreach (Player p in _players.Values)
            if (Vector3.DistanceSquared(p.Pos, c.Pos) < 52900f) p.Conn.Send(wire);
    }

    // Fire the due charges, never more than the blast budget allows: a big pile goes off as a wave, not a wall.
    private void ChargeTick(double now)
    {
        // The blast budget is a token bucket that refills at PerSecond up to Burst, and the first
        // tick adds nothing. With PerSecond 4, a 0.5 s gap adds 2 tokens.
        if (_blastTickAt >= 0) _blastTokens = Math.Min(Blasts.Burst, _blastTokens + (now - _blastTickAt) * Blasts.PerSecond);
        _blastTickAt = now;
        int i = 0;
        // When the tokens run below one, the due charges still in the list wait for a later tick,
        // in list order.
        while (i < _charges.Count && _blastTokens >= 1)
        {
            Charge c = _charges[i];
            if (c.At > now) { i++; continue; }
            // The charge leaves the list before it goes off, so the BlastDrops scan of _charges
            // during this blast never finds it again. Chain charges that scan brings forward can
            // still fire later in this same loop while tokens last.
            _charges.RemoveAt(i);
            _blastTokens--;
            Blow(c.Item, c.Pos + new Vector3(0, 0.15f, 0), c.By, c.Thrown, c.Id, c.Cause);
        }
    }

    // A shot whose fuse ran out in the air bursts where it is, if the blast budget allows.
    private bool AirBurst(Shot s, double now)
    {
        // Air bursts draw on the same budget. Without a token this returns false and the shot
        // keeps flying until a later call finds one.
        if (s.FuseAt <= 0 || now < s.FuseAt || _blastTokens < 1) return false;
        _blastTokens--;
        var star = new NetMsg { T = "shotend", I = s.Id, X = s.Pos.X, Y = s.Pos.Y, Z = s.Pos.Z, A = 6 };
        foreach (Player p in _players.Values)
            if (Vector3.DistanceSquared(p.Pos, s.Pos) < 40000f) p.Conn.Send(star);
        Blow(s.Item, s.Pos, s.By, s.Thrown, 0, "fuse");
        return true;
    }

    // A charge or shot going off: the one who lit it counts only while still online.
    private void Blow(string id, Vector3 at, Player lit, bool thrown, int charge, string cause)
    {
        // An igniter who has left, or who has rejoined as a new object, counts as nobody. Their
        // blast then skips the PvP checks and spares no piece of theirs.
        Player by = lit != null && _players.TryGetValue(lit.Conn.UserId, out Player me) && me == lit ? lit : null;
        ItemInfo it = Item(id);
        // An unknown item has radius 0: only the flash is sent and Explode returns true.
        Explode(at, it?.Blast ?? 0, it?.BlastDamage ?? 0, it?.BlastPieces ?? 0, by, thrown, id, charge, cause);
    }

    private bool PluginBlast(Vector3 at, float radius, float damage, float pieces, Player by)
    {
        if (!float.IsFinite(at.X + at.Y + at.Z) || !float.IsFinite(radius) || !float.IsFinite(damage)) return false;
        // The default piece damage is 16/3 of the player damage: damage 30 gives 160.
        if (!float.IsFinite(pieces) || pieces < 0) pieces = damage * 5.3333335f;
        return Explode(at, radius, damage, pieces, by, by != null, null, 0, "plugin");
    }

    // One blast: the flash for those nearby, hurt for players and creatures in sight of it, damage to built pieces,
    // and the charges, shots and drops near it set off or pushed. True if it happened (regions and plugins may say no).
    private bool Explode(Vector3 at, float radius, float damage, float pieces, Player by, bool thrown, string item, int charge, string cause)
    {
        // Blasts caused by plugins ignore regions where explosions are off at the center.
        bool cancelled = cause != "plugin" && _regions.Off(at.X, at.Z, "explosions") != null;
        if (!cancelled && _plugins.Listens<ExplosionEvent>())
        {
            var ev = Fire(new ExplosionEvent
            {
                X = at.X, Y = at.Y, Z = at.Z, Player = by == null ? null : Handle(by),
                Item = item, Cause = cause, Radius = radius, Damage = damage, PieceDamage = pieces,
            });
            cancelled = ev.Cancelled;
            if (float.IsFinite(ev.X + ev.Y + ev.Z)) at = new Vector3(ev.X, ev.Y, ev.Z);
            radius = ev.Radius; damage = ev.Damage; pieces = ev.PieceDamage;
        }
        // Values changed by plugins are clamped again here: radius 0–40, and NaN becomes 0.
        radius = float.IsFinite(radius) ? Math.Clamp(radius, 0, 40) : 0;
        damage = float.IsFinite(damage) ? Math.Clamp(damage, 0, 10000) : 0;
        pieces = float.IsFinite(pieces) ? Math.Clamp(pieces, 0, 1000000f) : 0;

        // A carries the radius in hundredths, at least 1, so radius 3.5 sends 350. 0 tells clients
        // the blast was cancelled.
        var boom = new NetMsg { T = "boom", I = charge, Id = item, X = at.X, Y = at.Y, Z = at.Z, A = cancelled ? 0 : Math.Max(1, (int)MathF.Round(radius * 100)) };
        foreach (Player p in _players.Values)
            if (Vector3.DistanceSquared(p.Pos, at) < 52900f) p.Conn.Send(boom);

        if (cancelled || radius <= 0) return !cancelled;

        // Those near it and in its line of sight are hurt; others than the one who threw it only where PvP is allowed.
        if (damage > 0)
        {
            bool pvp = _rules.Data.Pvp && _regions.Off(at.X, at.Z, "pvp") == null;
            // These lists are copied because Hurt can remove a player; the check below skips those
            // removed during the loop.
            foreach (Player p in _players.Values.ToList())
            {
                if (p.Mode == GameMode.Creative || !_players.ContainsKey(p.Conn.UserId)) continue;
                Vector3 mid = Body(p) + new Vector3(0, 0.9f, 0);
                float d = Vector3.Distance(at, mid);
                if (d >= radius || !Sees(at, mid, 0.7f) || _regions.Off(p.Pos.X, p.Pos.Z, "explosions") != null) continue;
                float scale = Blasts.Falloff(d, radius);
                // The igniter, and everyone near a blast that was not thrown, are hurt whatever
                // the PvP rules are.
                if (p == by || !thrown) { Hurt(p, damage * scale, "explosion", null, item, armored: true, from: at); continue; }
                if (!pvp || _regions.Off(p.Pos.X, p.Pos.Z, "pvp") != null) continue;
                if (by != null && by.Mode == GameMode.Creative) continue;   // a creative thrower hurts nobody else
                float keep = damage * scale;
                if (by != null)
                {
                    var hit = new PlayerAttackEvent { Target = Handle(p), Item = item, Damage = keep };
                    if (!Ask(by, hit)) continue;
                    keep = hit.Damage;
                }
                Hurt(p, keep, "explosion", by, item, armored: true, from: at);
            }
            foreach (Mob m in _mobs.Values.ToList())
            {
                if (m.Gone) continue;
                Vector3 mid = m.Pos + new Vector3(0, 0.5f, 0);
                float d = Vector3.Distance(at, mid);
                if (d >= radius || !Sees(at, mid, 0.5f)) continue;
                HurtMob(m, damage * Blasts.Falloff(d, radius), by, item);
            }
        }

        if (pieces > 0) BlastPieces(at, radius, pieces, by, item);
        BlastDrops(at, radius, by, thrown);
        return true;
    }

    // Can the blast see the point, at the point itself or a little above it?
    private bool Sees(Vector3 at, Vector3 mid, float up)
        => SightClear(at, mid) || SightClear(at, mid + new Vector3(0, up, 0));

    // How near the blast is to this piece: the nearest point of its boxes, or its center for spans and box-less pieces.
    private float PieceDistance(Structure s, Vector3 at, Span<Box> boxes)
    {
        // Spans are measured to their center.
        if (s.Span != null) return Vector3.Distance(at, CenterOf(s));
        int n = Placing.Boxes(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr, boxes, s.Open);
        float near = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            Vector3 on = Vector3.Clamp(at, boxes[i].Min, boxes[i].Max);
            near = MathF.Min(near, Vector3.Distance(at, on));
        }
        // A piece with no boxes is measured to its center.
        return n > 0 ? near : Vector3.Distance(at, CenterOf(s));
    }

    // The damage to built pieces in reach, scaled by distance, material and the raid settings.
    // Pieces near the spawn, in protected regions or editable by the one who lit it are spared.
    private void BlastPieces(Vector3 at, float radius, float pieces, Player by, string item)
    {
        double k = RaidScale * BlastScale;
        if (!Raiding || k <= 0) return;
        Span<Box> boxes = stackalloc Box[64];
        List<(Structure s, float d)> hit = null;

        // The chunk scan reaches 2.5 beyond the radius; the distance test below decides which
        // pieces are hit.
        float reach = radius + 2f + 0.5f;
        int z0 = WorldGen.ChunkOf(at.Z - reach), z1 = WorldGen.ChunkOf(at.Z + reach);
        int x0 = WorldGen.ChunkOf(at.X - reach), x1 = WorldGen.ChunkOf(at.X + reach);
        for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
            {
                if (!_structs.TryGetValue(WorldGen.Key(x, z), out List<Structure> list)) continue;
                foreach (Structure s in list)
                {
                    float d = PieceDistance(s, at, boxes);
                    if (d >= radius) continue;
                    (hit ??= []).Add((s, d));
                }
            }
        if (hit == null) return;

        // Damage is applied in a second pass because Wear can remove pieces from the chunk lists
        // being scanned. The check below skips pieces already removed.
        foreach ((Structure s, float d) in hit)
        {
            if (!_structById.ContainsKey(s.Id)) continue;
            Vector3 c = CenterOf(s);
            if (by != null && MayEdit(by, s)) continue;   // what the one who lit it may edit takes no harm
            // 64 is 8 squared: pieces within 8 units of the spawn, measured flat, are spared.
            if (Vector2.DistanceSquared(new Vector2(c.X, c.Z), _spawn) < 64f) continue;
            if (_regions.Off(c.X, c.Z, "build") != null) continue;
            if (_regions.Off(c.X, c.Z, "explosions") != null) continue;
            float dmg = pieces * Blasts.Falloff(d, radius) * Materials.BlastFactor(s.Piece, s.Mat) * (float)k;
            if (by != null && _plugins.Listens<StructureDamageEvent>())
            {
                var ev = new StructureDamageEvent { Structure = Handle(s), Damage = dmg, Item = item };
                if (!Ask(by, ev)) continue;
                dmg = float.IsFinite(ev.Damage) ? Math.Clamp(ev.Damage, 0, 1000000f) : 0;
            }
            // Wear takes a percentage of full HP: 50 damage on a 200 HP piece gives 25.
            if (dmg > 0) Wear(s, dmg / HpOf(s) * 100f, by);
        }
    }

    // What lies in a blast: lit charges and shots go off now, loose explosives are lit as a chain, other loot is pushed away a little.
    private void BlastDrops(Vector3 at, float radius, Player by, bool thrown)
    {
        double now = Now;
        foreach (Charge o in _charges)
            if (o.At > now && Vector3.DistanceSquared(o.Pos, at) < radius * radius)
            { o.At = now; o.Cause = "chain"; }
        foreach (Shot o in _shots)
            if (o.FuseAt > now && Vector3.DistanceSquared(o.Pos, at) < radius * radius)
                o.FuseAt = now;

        List<Drop> near = null;
        int z0 = WorldGen.ChunkOf(at.Z - radius), z1 = WorldGen.ChunkOf(at.Z + radius);
        int x0 = WorldGen.ChunkOf(at.X - radius), x1 = WorldGen.ChunkOf(at.X + radius);
        for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
                if (_dropsAt.TryGetValue(WorldGen.Key(x, z), out List<Drop> list))
                    foreach (Drop d in list)
                        if (!d.Gone && Vector3.DistanceSquared(d.Pos, at) < radius * radius) (near ??= []).Add(d);
        if (near == null) return;

        int pushed = 0;
        foreach (Drop d in near)
        {
            ItemInfo info = Item(d.Item);
            if (info != null && info.Fuse > 0)
            {
                if (!Explosives) continue;   // explosives off: they just lie there
                // The pack is capped by PileAtOnce and by the room left under MaxCharges. At zero
                // or less the pile is left untouched.
                int pack = Math.Min(d.N, Math.Min(Blasts.PileAtOnce, Blasts.MaxCharges - _charges.Count));
                for (int i = 0; i < pack; i++)
                {
                    var c = new Charge { Id = _nextCharge++, Item = info.Id, Pos = d.Pos, By = by, Thrown = thrown,
                        At = now + Blasts.ChainDelay + Blasts.ChainStep * i, Cause = "chain" };
                    _charges.Add(c);
                    Tell(c);
                }
                if (pack >= d.N) RemoveDrop(d);
                else if (pack > 0) { d.N -= pack; SendNear(d.Cx, d.Cz, new NetMsg { T = "drop", Drop = d.Info() }); }
                continue;
            }
            // Only drops lying loose are pushed, at most 16 per blast.
            if (d.Lie != 0 || pushed >= 16) continue;
            var dir = new Vector3(d.Pos.X - at.X, 0, d.Pos.Z - at.Z);
            float len = dir.Length();
            // A drop at the very center takes a direction from its id, so drops stacked there
            // spread apart.
            dir = len > 0.05f ? dir / len : new Vector3(MathF.Cos(d.Id * 2.4f), 0, MathF.Sin(d.Id * 2.4f));
            Vector3 to = d.Pos + dir * (0.4f + 1.4f * Blasts.Falloff(len, radius));
            // A drop is filed under its chunk, so a push that would leave the chunk is skipped.
            if (WorldGen.ChunkOf(to.X) != d.Cx || WorldGen.ChunkOf(to.Z) != d.Cz) continue;
            to.Y = RestY(to + new Vector3(0, 0.4f, 0));
            // Pushes that would change a drop's height by more than 1.5 are refused.
            if (MathF.Abs(to.Y - d.Pos.Y) > 1.5f) continue;
            d.Pos = to;
            pushed++;
            SendNear(d.Cx, d.Cz, new NetMsg { T = "drop", Drop = d.Info() });
        }
    }

    // How a boat would rest at this place and heading.
    private Boats.Pose BoatPose(float x, float z, float yaw) => Boats.Rest(Gen, x, z, yaw);

    // Whether the one at the helm may move the boat to this place and heading.
    private bool BoatMayGo(Player p, Mob boat, float x, float z, float yaw)
    {
        var rid = boat.Riders;
        // Passengers, and calls for riderless boats, are never held back.
        if (rid == null || rid.Length == 0 || rid[0] != p) return true;   // only the one at the helm is held back
        Boats.Pose at = BoatPose(p.Pos.X, p.Pos.Z, p.Yaw), to = BoatPose(x, z, yaw);
        float dx = x - p.Pos.X, dz = z - p.Pos.Z;
        // Moves shorter than 0.001 units always pass, so the boat can turn in place.
        if (dx * dx + dz * dz < 1e-6f) return true;
        // The hull cannot be lifted over steps and banks (Boats.MayGo), and moving
        // must not worsen: building under the hull, or standing deeper with its nodes.
        if (!Boats.MayGo(ref at, ref to, MathF.Sqrt(dx * dx + dz * dz), 0.08f)) return false;
        // Only starting to touch built pieces is refused, so a boat already touching them can
        // still move away.
        if (BoatHitsBuilt(x, z, yaw, to.Y) && !BoatHitsBuilt(p.Pos.X, p.Pos.Z, p.Yaw, at.Y)) return false;
        if (BoatNodeDepth(x, z, yaw, to.Y, 0.7f) > BoatNodeDepth(p.Pos.X, p.Pos.Z, p.Yaw, at.Y, 0.7f) + 0.03f) return false;
        // No drawing closer to another boat that is already too near.
        foreach (Mob o in _mobs.Values)
            if (o != boat && !o.Gone && o.Type.Floats
                && (x - o.Pos.X) * (x - o.Pos.X) + (z - o.Pos.Z) * (z - o.Pos.Z) is var hgap && hgap < Boats.Apart * Boats.Apart
                && hgap < (o.Pos.X - p.Pos.X) * (o.Pos.X - p.Pos.X) + (o.Pos.Z - p.Pos.Z) * (o.Pos.Z - p.Pos.Z) - 1e-4f)
                return false;
        return true;
    }

    // Does anything built under the boat's deck reach into its hull at this place and level?
    private bool BoatHitsBuilt(float x, float z, float yaw, float level)
    {
        foreach ((float ex, float ez) in BoatProbes)
        {
            (float px, float pz) = Boats.World(x, z, yaw, ex, ez);
            float top = SupportTop(px, pz);
            // Only tops from just under the hull up to 3 above the level count; anything higher
            // overhead is ignored.
            if (top > level - 0.2f + 0.05f && top < level + 3f) return true;
        }
        return false;
    }

    private bool BoatHitsNode(float x, float z, float yaw, float level) => BoatNodeDepth(x, z, yaw, level, 0.85f) > 0;
}
