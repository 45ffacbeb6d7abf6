using System.Numerics;
using Game.Shared;
using Game.Plugins;

namespace Game.Server;

public sealed partial class GameWorld
{
    void SaveLoads()
    {
        foreach (var b in _belts)
            if (b.LoadsUnsaved) { b.LoadsUnsaved = false; SaveStruct(b); }
    }

    /// <summary>
    /// Null loads send an empty list, and positions are rounded to 2 decimals.
    /// </summary>
    static NetMsg LoadsMsg(Structure b) => new() { T = "belt", Id = b.Id,
        Loads = (b.Loads ?? []).Select(l => new BeltLoad { Item = l.Item, N = l.N, At = MathF.Round(l.At, 2) }).ToList() };

    /// <summary>Hands a load to whatever the belt leads to, answering true once all of it has gone. A belt or a crate takes what fits, a machine only what it takes and never above its capacity; with nothing there the load spills on the ground. Each hand-off is offered to the plugins first, where one may refuse it.</summary>
    bool HandOff(Structure b, BeltItem load)
    {
        var to = b.To ?? b.ToBelt;
        // A machine that won't take this item counts as nothing ahead, so the load spills instead
        // of waiting. Belts and chests skip that check.
        if (to != null && to.Piece != Piece.Belt && to.Piece != Piece.Chest && !MachineTakes(to, Item(load.Item))) to = null;

        // Plugins are asked before room is checked, so the event fires on every try, and a refusal
        // keeps the load on the belt.
        if (_plugins.Listens<BeltDeliverEvent>() && Fire(new BeltDeliverEvent { Belt = Handle(b), To = to == null ? null : Handle(to), Item = load.Item, Amount = load.N }).Cancelled) return false;
        if (to == null)
        {
            var a = SpanA(b); var bb = SpanB(b);            // spills where it falls off
            var d = Vector3.Normalize(bb - a);
            // The spill lands 0.75 past the belt's end along its horizontal direction and 0.3 up.
            SpawnDrop(load.Item, load.N, bb + new Vector3(d.X, 0, d.Z) * 0.75f + new Vector3(0, 0.3f, 0), null, "belt");
            return true;
        }
        if (to.Piece == Piece.Belt)
        {
            // A belt takes the whole load or none of it.
            if (to.Span == null || !RoomAt(to, b.ToAt)) return false;
            PutOn(to, load.Item, load.N, b.ToAt);
            return true;
        }
        var store = to.Store ??= [];
        // A box has room for what RoomFor allows minus what it already holds of this item. A
        // machine shares one capacity over all items, so capacity 100 holding 70 of anything
        // leaves 30.
        var free = to.Piece == Piece.Chest ? Items.RoomFor(store, load.Item, Defs.ChestSlots) - store.GetValueOrDefault(load.Item)
                 : Defs.MachineCapacity - store.Values.Sum();
        var take = Math.Min(load.N, free);
        // When the target is full, free is zero or below; nothing moves and the load waits.
        if (take <= 0) return false;

        store[load.Item] = store.GetValueOrDefault(load.Item) + take;
        to.Scan = to.BoxDirty = true;
        SaveStruct(to);
        foreach (var c in _players.Values) if (c.OpenBox == to.Id) SendBox(c, to);
        // A partial hand-off leaves the rest on the belt. A load of 10 with room for 4 puts 4 in,
        // keeps 6 and answers false. The belt is flagged so the smaller load is sent and saved.
        if (take >= load.N) return true;
        load.N -= take;
        b.LoadsDirty = b.LoadsUnsaved = true;
        return false;
    }

    /// <summary>What it brings in: what the machine feeding it puts out, and one drop lying on the belt, each only where the belt has room for it.</summary>
    void Collect(Structure b, float len)
    {
        if (b.From is { Store.Count: > 0 } a && RoomAt(b, 0))
        {
            var name = MachineOutput(a);
            if (name != null)
            {
                // At most one stack leaves per call: 150 stored with a stack of 64 moves 64 and
                // leaves 86.
                var n = Math.Min(a.Store![name], Items.StackOf(name));
                if (!_plugins.Listens<BeltCollectEvent>() || !Fire(new BeltCollectEvent { Belt = Handle(b), From = Handle(a), Item = name, Amount = n }).Cancelled)
                {
                    // An emptied entry is removed so Store.Count counts only items present.
                    if (a.Store[name] <= n) a.Store.Remove(name); else a.Store[name] -= n;
                    PutOn(b, name, n, 0);
                    a.BoxDirty = true;
                    SaveStruct(a);
                    foreach (var c in _players.Values) if (c.OpenBox == a.Id) SendBox(c, a);
                }
            }
        }

        if (_drops.Count == 0) return;                      // nothing on the ground at all is the common case and costs this much
        var spanA = SpanA(b); var d = SpanB(b) - spanA;
        // The chunks under the belt's extent, widened by 1 on each side, so drops near either edge
        // are found.
        var cx0 = WorldGen.ChunkOf(Math.Min(spanA.X, spanA.X + d.X) - 1); var cx1 = WorldGen.ChunkOf(Math.Max(spanA.X, spanA.X + d.X) + 1);
        var cz0 = WorldGen.ChunkOf(Math.Min(spanA.Z, spanA.Z + d.Z) - 1); var cz1 = WorldGen.ChunkOf(Math.Max(spanA.Z, spanA.Z + d.Z) + 1);
        for (var cz = cz0; cz <= cz1; cz++) for (var cx = cx0; cx <= cx1; cx++)
            if (_dropsAt.TryGetValue(WorldGen.Key(cx, cz), out var pile) && pile.Count > 0)
                foreach (var item in pile)
                {
                    // This is the drop's place along the belt as a fraction, 0 at A and 1 at B.
                    // len is expected to be the length of d.
                    var t = Vector3.Dot(item.Pos - spanA, d) / (len * len);
                    if (t < 0 || t > 1) continue;

                    var s = spanA + d * t;
                    var ox = item.Pos.X - s.X; var oz = item.Pos.Z - s.Z;
                    if (ox * ox + oz * oz > 0.65f * 0.65f) continue;        // not on this belt
                    // The drop may sit up to 0.6 above the belt line and up to DropLift below it.
                    if (s.Y - item.Pos.Y is < -0.6f or > DropLift) continue;

                    if (!RoomAt(b, t * len)) continue;

                    if (_plugins.Listens<BeltCollectEvent>() && Fire(new BeltCollectEvent { Belt = Handle(b), Item = item.Item, Amount = item.N }).Cancelled) continue;

                    var take = Math.Min(item.N, Items.StackOf(item.Item));
                    PutOn(b, item.Item, take, t * len);
                    if (take >= item.N) RemoveDrop(item, 0); else { item.N -= take; SendNear(item.Cx, item.Cz, new() { T = "drop", Drop = item.Info() }); }
                    // At most one drop is taken per call.
                    return;
                }
    }

    /// <summary>Drops what a belt is carrying onto the ground, each load where it sat, as the belt goes.</summary>
    void Spill(Structure b)
    {
        var loads = b.Loads;
        if (loads == null || loads.Count <= 0 || b.Span == null) return;
        var a = SpanA(b); var d = SpanB(b) - a;
        // The floor keeps a zero-length span from dividing by zero; At is then clamped onto the
        // span.
        var len = MathF.Max(0.01f, d.Length());
        // Loads are cleared before the drops spawn so the same loads cannot spill twice.
        b.Loads = null;
        foreach (var l in loads)
            SpawnDrop(l.Item, l.N, a + d * Math.Clamp(l.At / len, 0f, 1f) + new Vector3(0, 0.3f, 0), null, "break");
    }

    void ResetCatches()
    {
        _catches.Clear();
        _catches.AddRange(BuiltinCatches);
    }

    void AddCatch(string item, int weight, float minDepth)
    {
        var id = (item ?? "").Trim().ToLowerInvariant();
        if (!ItemIdRule().IsMatch(id)) throw new ArgumentException("\"" + item + "\" is not an item id.");
        _catches.RemoveAll(c => c.Item == id);
        // Any entry for the id is dropped first, so a weight of 0 or less just removes it. Weight
        // is capped at 100000 and depth clamped to 0 to 100, with a non-finite depth becoming 0.
        if (weight > 0) _catches.Add(new(id, Math.Min(weight, 100000), float.IsFinite(minDepth) ? Math.Clamp(minDepth, 0f, 100f) : 0f));
    }

    bool RemoveCatch(string item)
    {
        var id = (item ?? "").Trim().ToLowerInvariant();
        return _catches.RemoveAll(c => c.Item == id) > 0;
    }

    /// <summary>One catch by weight from what may be caught at this depth; big fish come twice as often in one kind of water and pearls in the other.</summary>
    string? PickCatch(float x, float z, float depth)
    {
        var biome = Gen.Biome(x, z);
        float total = 0;
        string? pick = null;
        foreach (var c in _catches)
        {
            if (depth < c.MinDepth || Item(c.Item) is null) continue;
            float w = c.Weight;
            if (c.Item == "big_fish" && biome < -0.22f) w *= 2f;
            if (c.Item == "pearl" && biome > 0.22f) w *= 2.5f;
            total += w;
            // Weighted pick in one pass. Each eligible entry replaces the pick with chance
            // w/total, so it ends up chosen with chance weight over the sum. With weights 3 and 1,
            // the second replaces the first a quarter of the time. The answer is null when nothing
            // is eligible.
            if (Random.Shared.NextSingle() * total < w) pick = c.Item;
        }
        return pick;
    }

    /// <summary>
    /// A player counts as swimming once the feet are 0.7 below the sea surface; riding never does.
    /// </summary>
    bool Swimming(Player p) => p.Riding == null && p.Pos.Y < Gen.Sea(p.Pos.X, p.Pos.Z) - 1f + 0.3f;

    void OnFish(Player p, NetMsg m)
    {
        var now = Now;
        if (now - p.LastUse < 0.25) return;
        p.LastUse = now;
        var rod = Item(HeldId(p));
        if (rod is null || rod.Acts != "fish") return;
        // With a line already out, the same action reels it in.
        if (_lines.ContainsKey(p.Pid)) { Reel(p, now); return; }
        if (!float.IsFinite(m.X + m.Z)) return;

        var at = new Vector3(m.X, Gen.Sea(m.X, m.Z), m.Z);
        if (Swimming(p)) { Hint(p, "Not while you are swimming."); return; }
        var depth = Gen.Sea(at.X, at.Z) - Gen.HeightAt(at.X, at.Z);
        if (depth < 0.5f) { Hint(p, "Cast it onto water."); return; }
        var eye = Body(p) + new Vector3(0, 1.2f, 0);
        if (Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(eye.X, eye.Z)) > 17.5f || MathF.Abs(eye.Y - at.Y) > 16f) { Hint(p, "Too far away."); return; }
        if (!SightClear(eye, at + new Vector3(0, 0.15f, 0), true)) { Hint(p, "Something is in the way."); return; }

        // The base wait is 4 to 14 s, scaled by BiteWet where rain fishing is on and it rains
        // there.
        var cast = new PlayerCastEvent { Item = rod.Id, X = at.X, Z = at.Z, Depth = depth,
            Wait = (4 + Random.Shared.NextDouble() * 10) * (RainFishing && RainingAt(at.X, at.Z) ? Weathers.BiteWet : 1) };
        if (!Ask(p, cast)) return;
        // A plugin's wait is clamped to 0.2 to 600 s, and a non-finite one becomes 8.
        var wait = double.IsFinite(cast.Wait) ? Math.Clamp(cast.Wait, 0.2, 600) : 8;
        _lines[p.Pid] = new Line { P = p, At = at, BiteAt = now + wait, Depth = depth };
        TellLine(p, at, 1, null);
    }

    /// <summary>Tells the angler, and whoever is within 110 of the float, what the line is doing.</summary>
    void TellLine(Player p, Vector3 at, int what, string? item)
    {
        // A is the line state: 1 cast, 2 bite, 3 got away, 0 line gone, with Id holding the catch
        // if there is one.
        var msg = new NetMsg { T = "fish", Pid = p.Pid, A = what, X = at.X, Z = at.Z, Id = item };
        foreach (var c in _players.Values)
            if (ReferenceEquals(c, p) || Vector3.DistanceSquared(c.Pos, at) < 110f * 110f) c.Conn.Send(msg);
    }

    void Reel(Player p, double now)
    {
        // The line is removed before anything is granted, so a repeated reel cannot catch twice.
        if (!_lines.Remove(p.Pid, out var line)) return;
        string? caught = null;
        // The 0.15 s grace past BiteUntil matches the miss check in LineTick, so a bite is never
        // marked missed while it can still be reeled in.
        if (line.Bit && now <= line.BiteUntil + 0.15 && line.Hooked is { } hooked)
        {
            var ev = new PlayerCatchEvent { Item = hooked, Amount = 1, X = line.At.X, Z = line.At.Z };
            if (Ask(p, ev))
            {
                // A plugin may change the catch, so it is normalised again. An unknown item or an
                // amount of 0 or less gives nothing, though the line still ends.
                var info = Item((ev.Item ?? "").Trim().ToLowerInvariant());
                if (info is not null && ev.Amount > 0)
                {
                    var n = Math.Min(ev.Amount, 1000);
                    p.Add(info.Id, n);
                    SendInv(p);
                    caught = info.Id;
                    Progress(p, "fish", 1);
                    Earn(p, Levels.CatchXp, "fish");
                    Toast(p, n > 1 ? $"Caught: {n} x {info.Name}." : "Caught: " + info.Name + ".");
                }
            }
        }
        TellLine(p, line.At, 0, caught);
    }

    void DropLine(Player p)
    {
        if (_lines.Remove(p.Pid, out var line)) TellLine(p, line.At, 0, null);
    }

    void LineTick(double now)
    {
        if (_lines.Count == 0 || now - _lineTickAt < 0.1) return;
        _lineTickAt = now;
        // The lines are copied because they are removed while being walked.
        foreach (var line in _lines.Values.ToList())
        {
            var p = line.P;
            // The player left or was replaced under the same user id, so the old line ends and
            // onlookers are told.
            if (!_players.TryGetValue(p.Conn.UserId, out var live) || !ReferenceEquals(live, p))
            {
                _lines.Remove(p.Pid);
                TellLine(p, line.At, 0, null);
            }
            else if (Item(HeldId(p)) is not { Acts: "fish" } || Swimming(p)
                     || Vector2.DistanceSquared(new Vector2(p.Pos.X, p.Pos.Z), new Vector2(line.At.X, line.At.Z)) > 21f * 21f)
                DropLine(p);
            else if (!line.Bit && now >= line.BiteAt)
            {
                var bite = new FishBiteEvent { Player = Handle(p), X = line.At.X, Z = line.At.Z, Item = PickCatch(line.At.X, line.At.Z, line.Depth) ?? "", Seconds = 1.6 };
                if (_plugins.Listens<FishBiteEvent>()) Fire(bite);
                // A bite handler may have ended the line.
                if (!_lines.ContainsKey(p.Pid)) continue;
                var id = (bite.Item ?? "").Trim().ToLowerInvariant();
                // With nothing to catch here the line stays out and tries again in 3 to 9 s.
                if (Item(id) is null) line.BiteAt = now + 3 + Random.Shared.NextDouble() * 6;
                else
                {
                    line.Hooked = id;
                    line.Bit = true;
                    line.BiteUntil = now + (double.IsFinite(bite.Seconds) ? Math.Clamp(bite.Seconds, 0.3, 10) : 1.6);
                    TellLine(p, line.At, 2, null);
                }
            }
            else if (line.Bit && now > line.BiteUntil + 0.15)
            {
                line.Bit = false;
                line.Hooked = null;
                // A missed bite re-arms in 3 to 11 s.
                line.BiteAt = now + 3 + Random.Shared.NextDouble() * 8;
                TellLine(p, line.At, 3, null);
            }
        }
    }

    void WildTick(double now)
    {
        ShotTick(now);
        LineTick(now);
    }

    NetMsg HammerMsg() => new() { T = "hammer", A = Upgrading ? 1 : 0, X = (float)UpgradeScale, Y = (float)RepairScale };

    bool HoldsHammer(Player p) => p.Mode == GameMode.Creative || Item(HeldId(p))?.Acts == "hammer";

    int UpgradeLevel(Piece piece, int material)
    {
        if (!Leveling) return 1;
        // Materials above index 1 need their own level, at least 1; the rest need the piece's own
        // level.
        return material > 1 ? Math.Max(1, Materials.All[material].Level) : LevelNeed(Defs.Pieces[(int)piece].Id);
    }

    /// <summary>
    /// Zero and negative amounts are left out, for example "2 wood and 3 stone".
    /// </summary>
    static string CostText(IEnumerable<KeyValuePair<string, int>> cost, Func<string, string> name) =>
        string.Join(" and ", cost.Where(c => c.Value > 0).Select(c => $"{c.Value} {name(c.Key)}"));

    string ItemWord(string id) => (Item(id)?.Name ?? id).ToLowerInvariant();

    void OnRepair(Player p, NetMsg m)
    {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s)) return;
        var now = Now;
        // Blows are accepted up to 15 % early.
        if (now - p.LastMend < Materials.MendPace * 0.85) return;
        p.LastMend = now;
        if (Vector3.Distance(CenterOf(s), p.Pos + new Vector3(0, 1, 0)) > 10.5f) return;
        if (!HoldsHammer(p)) { Hint(p, "Mending takes a hammer in the hand."); return; }
        if (s.Hit <= 0) return;

        var name = Materials.Name(s.Piece, s.Mat);
        if (!MayEdit(p, s)) { Hint(p, "Only " + s.OwnerName + ", or someone who builds on their claim, can repair that."); return; }
        // Mode 1 skips the recent-hit wait and, below, the cost.
        if (p.Mode != GameMode.Creative && now - s.HitAt < Materials.MendAfterHit)
        {
            Hint(p, $"The {name.ToLowerInvariant()} was just hit: it can be mended in {Math.Ceiling(Materials.MendAfterHit - (now - s.HitAt)):0} s.");
            return;
        }

        // Hit is damage taken. One blow mends at most MendPerBlow and never more than there is.
        var mend = Math.Min(s.Hit, Materials.MendPerBlow);
        var cost = new Dictionary<string, int>();
        if (p.Mode != GameMode.Creative)
            foreach (var (item, n) in Materials.RepairCost(s.Piece, s.Mat, mend, RepairScale)) cost[item] = n;

        if (_plugins.Listens<StructureRepairEvent>())
        {
            var ev = new StructureRepairEvent { Structure = Handle(s), Item = HeldId(p), Mended = (float)mend };
            foreach (var (item, n) in cost) ev.Cost[item] = n;
            if (!Ask(p, ev)) return;
            // Plugin costs keep only positive amounts of known items, each capped at 100000.
            cost = ev.Cost.Where(c => c.Value > 0 && Item(c.Key) is not null).ToDictionary(c => c.Key, c => Math.Min(c.Value, 100000));
            mend = float.IsFinite(ev.Mended) ? Math.Clamp(ev.Mended, 0, s.Hit) : mend;
        }
        if (mend <= 0) return;

        // Every item is checked before any is taken, so a player who is short pays nothing.
        if (cost.Any(c => p.Get(c.Key) < c.Value)) { Hint(p, $"Mending the {name.ToLowerInvariant()} takes {CostText(cost, ItemWord)}."); return; }
        if (cost.Count > 0)
        {
            foreach (var (item, n) in cost) p.Add(item, -n);
            SendInv(p);
        }
        // Damage under 0.5 after mending snaps to 0: 3.3 mended by 3 leaves 0.3, which becomes 0.
        s.Hit = s.Hit - mend < 0.5 ? 0 : s.Hit - mend;
        SaveStruct(s);
        SendStruct(s);
        if (s.Hit <= 0) Toast(p, name + " repaired.");
    }

    void OnUpgrade(Player p, NetMsg m)
    {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s)) return;
        var now = Now;
        if (now - p.LastUse < 0.2) return;
        p.LastUse = now;
        var at = CenterOf(s);
        if (Vector3.Distance(at, p.Pos + new Vector3(0, 1, 0)) > 10.5f) return;
        if (!HoldsHammer(p)) return;

        var name = Materials.Name(s.Piece, s.Mat);
        if (Materials.Next(s.Piece, s.Mat) is not { } next)
        {
            Hint(p, s.Piece == Piece.Claim ? "A claim is upgraded from its marker's own window, not with the hammer."
                : !Materials.Structural(s.Piece) ? "A " + name.ToLowerInvariant() + " cannot be upgraded."
                : Materials.All[^1].Name + " is the best there is.");
            return;
        }
        if (!Upgrading && p.Mode != GameMode.Creative) { Hint(p, "Upgrading is off on this server."); return; }
        if (!Can(p, "build.place")) { Toast(p, "You don't have permission to build."); return; }
        if (BlockedBy(p, at) is { } claim) { Toast(p, "This area is claimed by " + claim.OwnerName + "."); return; }
        if (!Can(p, "build.spawn") && Vector2.DistanceSquared(new Vector2(at.X, at.Z), _spawn) < 64f) { Toast(p, "You can't build on the spawn point."); return; }
        if (_regions.Off(at.X, at.Z, "build") is { } region && !Can(p, "build.regions")) { Toast(p, "Building is off in " + region.Name + "."); return; }
        if (!MayEdit(p, s)) { Toast(p, s.Wild ? "Claim the ground it stands on before you upgrade it." : "That belongs to " + s.OwnerName + "."); return; }
        if (p.Mode != GameMode.Creative && now - s.HitAt < Materials.MendAfterHit)
        {
            Hint(p, $"The {name.ToLowerInvariant()} was just hit: it can be upgraded in {Math.Ceiling(Materials.MendAfterHit - (now - s.HitAt)):0} s.");
            return;
        }

        var cost = new Dictionary<string, int>();
        if (p.Mode != GameMode.Creative && Materials.UpgradeCost(s.Piece, s.Mat, UpgradeScale) is { } price && price.Item2 > 0) cost[price.Item1] = price.Item2;

        var mat = next.Item3;
        var level = UpgradeLevel(next.Item1, mat);
        if (_plugins.Listens<StructureUpgradeEvent>())
        {
            var ev = new StructureUpgradeEvent { Structure = Handle(s), From = Materials.All[Materials.Of(s.Piece, s.Mat)].Id, To = Materials.All[mat].Id, Item = HeldId(p), Level = level };
            foreach (var (item, n) in cost) ev.Cost[item] = n;
            if (!Ask(p, ev)) return;
            cost = ev.Cost.Where(c => c.Value > 0 && Item(c.Key) is not null).ToDictionary(c => c.Key, c => Math.Min(c.Value, 100000));
            var to = Materials.Index(ev.To);
            if (to < 0 || Materials.Step(s.Piece, s.Mat, to) is not { } step) return;
            // A level the plugin changed wins. Otherwise it is recomputed only when the plugin
            // chose another material.
            level = ev.Level != level ? ev.Level : to != mat ? UpgradeLevel(step.Item1, to) : level;
            next = step;
            // A step that lands on the current piece and material changes nothing.
            if (next.Item1 == s.Piece && next.Item2 == s.Mat) return;
        }

        var title = Doors.Name(next.Item1, next.Item2, s.Style);
        if (p.Mode != GameMode.Creative && level > p.Level) { Toast(p, $"{title} opens at level {level}."); return; }
        if (cost.Any(c => p.Get(c.Key) < c.Value)) { Toast(p, $"Upgrading to a {title.ToLowerInvariant()} takes {CostText(cost, ItemWord)}."); return; }
        if (cost.Count > 0)
        {
            foreach (var (item, n) in cost) p.Add(item, -n);
            SendInv(p);
        }
        SetMaterial(s, next.Item1, next.Item2, cost.Count > 0);
        Toast(p, title + ".");
    }

    void SetMaterial(Structure s, Piece piece, int mat, bool paid = false)
    {
        // The slot is released under the old piece before it changes and taken again under the new
        // one.
        if (s.Piece != piece)
        {
            SlotSet(s, false);
            s.Piece = piece;
            SlotSet(s, true);
        }
        s.Mat = mat;
        s.Hit = 0;
        // HitAt is set far in the past so the recent-hit wait does not hold back the next repair
        // or upgrade.
        s.HitAt = -1000;
        s.Dmg = 0;
        s.SentDmg = 0;
        // Only a paid change clears Free; an unpaid one leaves it as it was.
        if (paid) s.Free = false;
        // Changing material cancels any pending removal.
        if (s.RemoveAt > 0)
        {
            s.RemoveAt = 0;
            s.RemoveBy = null;
            _removing.Remove(s);
        }
        SaveStruct(s);
        SendStruct(s);
    }

    bool UpgradeByPlugin(Structure s, string? material)
    {
        // Refused for a structure that is no longer the live one under its id.
        if (!_structById.TryGetValue(s.Id, out var live) || !ReferenceEquals(live, s)) return false;
        var step = material == null ? Materials.Next(s.Piece, s.Mat) : Materials.Step(s.Piece, s.Mat, Materials.Index(material));
        if (step is not { } to) return false;
        // A structure already at the target counts as success without changes.
        if (to.Item1 == s.Piece && to.Item2 == s.Mat) return true;
        SetMaterial(s, to.Item1, to.Item2);
        return true;
    }
}
