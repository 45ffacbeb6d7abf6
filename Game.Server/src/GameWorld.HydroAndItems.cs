/*
 * Runs the shallow-water grid kept in square tiles (`_hs`) and the player item and inventory
 * handlers. Fluxes come from `Flux`. `Edges` grows the grid where water reaches a side with no
 * neighbouring square. `Sweep` drops squares that stay dry, and `SoakResting` drains still water
 * in sleeping squares. Every depth change reaches clients and disk through `Publish`: it bumps a
 * square's version, which `HydroSend` diffs against what each square last sent, and sets
 * `_watersDirty` for `HydroSave`. `HydroLoad` rebuilds squares and springs from that save. The
 * item handlers mutate a player, then call `SendInv`, which ends in `Gear` to broadcast what is
 * held and worn.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.RegularExpressions;
using Game.Shared;
using Game.Plugins;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    // ---- water --------------------------------------------------------------
    private float Flux(HSquare a, int ia, HSquare b, int ib, float q, float dt)
    {
        // A side counts as "dry" whenever its cell carries any fixture, not just when it has no
        // water.
        var dryA = a.Fx[ia] != FxNone;
        var dryB = b.Fx[ib] != FxNone;
        if (!dryA && !dryB)
        {
            // Both sides are plain cells with no water on either, so there is nothing to move.
            if (a.H[ia] <= 0f && b.H[ib] <= 0f) return 0f;
        }
        else if (dryA && dryB) return 0f;
        if (a.Fx[ia] == FxWall || b.Fx[ib] == FxWall) return 0f;

        var l = a.G[ia]; var r = b.G[ib];
        var ea = Eta(a, ia); var eb = Eta(b, ib);
        // `hs` is the depth that can cross the shared sill: the higher surface above the higher
        // ground. Example: ground 10 and 11, surfaces 12 and 11.5, gives hs = 12 - 11 = 1.
        float hs = MathF.Max(ea, eb) - MathF.Max(l, r);
        if (hs <= HydroRules.WetDepth) return 0f;

        // A fixture cell that is held cannot push water out toward a lower neighbour.
        if (dryA && ea > eb && Held(a, ia, b, ib)) return 0f;
        if (dryB && eb > ea && Held(b, ib, a, ia)) return 0f;

        var mn = MathF.Max(0.005f, HydroRules.Roughness);
        var slope = (eb - ea) / 2f;
        // Semi-implicit update of the previous flux `q`: gravity drives it down the surface slope,
        // and friction, scaled by roughness squared and divided by hs^(7/3), damps it. Water flows
        // from a to b when ea > eb. Roughness never drops below 0.005.
        var f = (q - Grav * hs * dt * slope) / (1f + Grav * dt * mn * mn * MathF.Abs(q) / MathF.Pow(hs, 7f / 3f));
        // Caps the flux at the crossing depth times a speed, which keeps it finite when hs is
        // tiny.
        var lim = hs * MathF.Max(HStep, HydroRules.MaxSpeed);
        return Math.Clamp(f, -lim, lim);
    }

    private bool Held(HSquare f, int fi, HSquare s, int si)
    {
        // A lake fixture blocks flow while its hold time in `_lakeHeld` is still ahead of `Now`.
        if (f.Fx[fi] == FxLake && f.Lakes[fi] is { } lk && _lakeHeld.TryGetValue(lk.Id, out var u) && u > Now)
            return true;
        // Otherwise the receiving cell blocks flow if its key is in `_floodHeld`.
        return _floodHeld.Count > 0 && _floodHeld.Contains(CellKey(s, si));
    }

    private void Edges()
    {
        // Walks one edge of the square and records, at most once per edge, the chunk just outside
        // it. That happens at the first fixture-free cell deeper than twice WetDepth whose outside
        // ground lies below its water surface.
        void Edge(HSquare sq, int k, int j, int dk, int dj, int ox, int oz)
        {
            for (var n = 0; n < HN; n++, k += dk, j += dj)
            {
                var i = j * HN + k;
                if (sq.Fx[i] != FxNone || sq.H[i] <= 2f * HydroRules.WetDepth) continue;
                // `ox` and `oz` step one cell past the edge into the neighbouring chunk.
                var xg = sq.Cx * HN + k + ox; var zg = sq.Cz * HN + j + oz;
                if (Gen.CellGround(xg, zg) >= sq.G[i] + sq.H[i] - HydroRules.WetDepth) continue;
                _hWant.Add(WorldGen.Key(xg >> 5, zg >> 5));
                return;
            }
        }

        void Bleed(HSquare sq, int k, int j, int dk, int dj)
        {
            // Edge water facing a chunk that could not be created is cut by a fifth on each call,
            // so it drains instead of piling up against a wall.
            for (var n = 0; n < HN; n++, k += dk, j += dj)
            { var i = j * HN + k; if (sq.Fx[i] == FxNone) sq.H[i] *= 0.8f; }
        }

        _hWant.Clear();
        foreach (var sq in _work)
            if (sq.Awake)
            {
                // Only sides with no neighbouring square are probed.
                if (sq.E == null) Edge(sq, HN - 1, 0, 0, 1, 1, 0);
                if (sq.W == null) Edge(sq, 0, 0, 0, 1, -1, 0);
                if (sq.S == null) Edge(sq, 0, HN - 1, 1, 0, 0, 1);
                if (sq.N == null) Edge(sq, 0, 0, 1, 0, 0, -1);
            }
        var made = 0;
        foreach (var k in _hWant)
        {
            // No more than four new squares are made per call. `_hWant` is rebuilt on the next
            // call, so wants not reached here come back then.
            if (made >= 4) return;
            // Chunk keys pack cx into the high 32 bits and cz into the low 32 bits.
            var cx = (int)(k >> 32); var cz = (int)k;
            var got = HNeed(cx, cz);
            // A created square wakes its surroundings so the water can flow into it.
            if (got != null) { made++; WakeAround(got); continue; }
            foreach (var sq in _work)
            {
                if (sq.E == null && cx == sq.Cx + 1 && cz == sq.Cz) Bleed(sq, HN - 1, 0, 0, 1);
                if (sq.W == null && cx == sq.Cx - 1 && cz == sq.Cz) Bleed(sq, 0, 0, 0, 1);
                if (sq.S == null && cx == sq.Cx && cz == sq.Cz + 1) Bleed(sq, 0, HN - 1, 1, 0);
                if (sq.N == null && cx == sq.Cx && cz == sq.Cz - 1) Bleed(sq, 0, 0, 1, 0);
            }
        }
    }

    // ---- rest ----------------------------------------------------------------
    private void Sweep(double now)
    {
        List<HSquare>? empty = null;
        foreach (var sq in _hs.Values)
        {
            var live = false;
            // A square stays live while any fixture-free cell holds more than WetDepth of water.
            for (var i = 0; i < HNN && !live; i++) if (sq.Fx[i] == FxNone && sq.H[i] > HydroRules.WetDepth) live = true;
            // A square that holds a spring's cell also stays live, even when dry.
            if (!live) foreach (var s in _springs.Values) if (s.Ix >> 5 == sq.Cx && s.Iz >> 5 == sq.Cz) { live = true; break; }
            if (live) { sq.DryAt = 0; continue; }
            // A `DryAt` of 0 means "not dry yet". The first dry sweep only stamps the time.
            if (sq.DryAt == 0) { sq.DryAt = now; continue; }
            // Dropped only after more than 20 seconds dry, and never while awake. Drops wait until
            // the loop over `_hs` has finished.
            if (now - sq.DryAt > 20f && !sq.Awake)
                (empty ??= new()).Add(sq);
        }
        if (empty != null) foreach (var sq in empty) HDrop(sq);
    }

    private void SoakResting(float secs)
    {
        // Rates are floored at zero and scaled by the elapsed seconds. Example: 0.01 per second
        // over 2 seconds removes 0.02.
        var soak = MathF.Max(0f, FlowRules.SoakPerSecond) * secs;
        var pool = MathF.Max(0f, FlowRules.PoolSoakPerSecond) * secs;
        var below = FlowRules.SoakBelow;
        if (soak <= 0f && pool <= 0f) return;
        foreach (var sq in _hs.Values)
        {
            // Awake squares are left to the solver. Only resting ones soak.
            if (sq.Awake) continue;
            var changed = false;
            for (var i = 0; i < HNN; i++)
            {
                var h = sq.H[i];
                if (h <= 0f || sq.Fx[i] != FxNone || !Still(sq, i, h)) continue;
                // Water shallower than `SoakBelow` loses the `soak` amount, deeper water loses
                // `pool`, and depth never goes below zero.
                sq.H[i] = MathF.Max(0f, h - (h < below ? soak : pool));
                changed = true;
            }
            if (changed) Publish(sq);
        }
    }

    private void Publish(HSquare sq)
    {
        var top = sq.Pub.Top;
        var changed = false;
        var wet = MathF.Max(0.0005f, HydroRules.WetDepth);
        for (var i = 0; i < HNN; i++)
        {
            // Published value is the surface height (ground plus depth) for wet, fixture-free
            // cells, and NaN for every other cell.
            var v = sq.Fx[i] == FxNone && sq.H[i] > wet ? sq.G[i] + sq.H[i] : float.NaN;
            var was = top[i];
            // NaN never equals NaN, so it is compared by kind. Moves under 0.0001 leave `Top`
            // unchanged.
            var same = float.IsNaN(v) ? float.IsNaN(was) : MathF.Abs(v - was) < 0.0001f;
            if (same) continue;
            top[i] = v;
            changed = true;
        }
        if (changed)
        {
            // The version bump is what `HydroSend` watches, and `_watersDirty` asks for a save.
            sq.Pub.Version++;
            _watersDirty = true;
        }
    }

    private void HydroSend(double now)
    {
        List<long>? live = null;
        if (_liveDirty)
        {
            _liveDirty = false;
            // The live-river list is sent only on the pass after it changed.
            live = Gen.LiveRivers.ToList();
        }
        var changed = new Dictionary<long, HydroInfo>();
        var near = MathF.Max(0.001f, HydroRules.SendDepth);
        foreach (var sq in _hs.Values)
        {
            if (sq.Pub.Version == sq.SentVersion) continue;
            // Marks the square as sent before diffing, so the same version is never scanned twice.
            sq.SentVersion = sq.Pub.Version;
            var top = sq.Pub.Top;
            List<(int, float)>? cells = null;
            var refloor = false;
            for (var i = 0; i < HNN; i++)
            {
                var t = top[i]; var s = sq.Sent[i];
                // Cells within `near` of their last sent value are skipped. `Sent` keeps the old
                // value, so slow creep still goes out once its total passes `near`.
                var same = float.IsNaN(t) ? float.IsNaN(s) : !float.IsNaN(s) && MathF.Abs(t - s) < near;
                if (same) continue;
                // A value the tile encoding cannot hold against the current floor forces a new
                // floor.
                if (!HydroTile.Fits(t, sq.Floor)) refloor = true;
                (cells ??= new()).Add((i, t));
            }
            if (cells == null) continue;
            if (refloor) sq.Floor = FloorOf(top, sq.Floor);
            // A new floor, or more than 380 changed cells, sends the whole packed tile and resyncs
            // all of `Sent`. Otherwise only the changed cells go out.
            if (refloor || cells.Count > 380)
            {
                Array.Copy(top, sq.Sent, HNN);
                changed[sq.Key] = new HydroInfo { Cx = sq.Cx, Cz = sq.Cz, Full = HydroTile.Pack(top, sq.Floor) };
            }
            else
            {
                foreach (var (i, t) in cells) sq.Sent[i] = t;
                changed[sq.Key] = new HydroInfo { Cx = sq.Cx, Cz = sq.Cz, Cells = HydroTile.PackCells(cells, sq.Floor), Floor = sq.Floor };
            }
        }
        foreach (var k in _hGone)
            changed[k] = new HydroInfo { Cx = (int)(k >> 32), Cz = (int)k, Full = "" };
        _hGone.Clear();
        // Versions and `_hGone` are already consumed above, so with nobody connected the changes
        // are dropped, not queued.
        if (_players.Count == 0 || (changed.Count == 0 && live == null)) return;
        foreach (var p in _players.Values)
        {
            List<HydroInfo>? mine = null;
            foreach (var (k, h) in changed)
                if (p.Chunks.Contains(k)) (mine ??= new()).Add(h);
            if (mine == null && live == null) continue;
            if (mine != null)
                foreach (var h in mine) _hBytes += (h.Full?.Length ?? 0) + (h.Cells?.Length ?? 0) + 24;
            p.Conn.Send(new NetMsg { T = "waters", Hydro = mine, LiveRivers = live });
        }
    }

    private static float FloorOf(float[] top, float was)
    {
        var min = float.MaxValue;
        foreach (var t in top) if (!float.IsNaN(t)) min = MathF.Min(min, t);
        // One below the floor of the lowest surface. Example: lowest 12.7 gives 11. With no wet
        // cells, the old floor is kept.
        return min != float.MaxValue ? MathF.Floor(min) - 1f : was;
    }

    private void HydroInto(ChunkInfo info, long key)
    {
        if (!_hs.TryGetValue(key, out var sq) || !sq.Pub.Any()) return;
        // Rebases the floor first if any surface falls outside the encoding, so the full tile can
        // be packed.
        if (sq.Pub.Top.Any(t => !HydroTile.Fits(t, sq.Floor))) sq.Floor = FloorOf(sq.Pub.Top, sq.Floor);
        info.Hydro = HydroTile.Pack(sq.Pub.Top, sq.Floor);
    }

    private string HydroFile => Path.Combine(_store.Folder, "water.json");

    private void HydroSave()
    {
        var doc = new HydroDoc {
            Live = Gen.LiveRivers.Count > 0 ? Gen.LiveRivers.ToList() : null,
            Shares = _springs.Values.Any(s => s.Share != 1) ? _springs.Values.Where(s => s.Share != 1).ToDictionary(s => s.R.Id.ToString(), s => s.Share) : null,
        };
        var b = new byte[HNN * 2];
        foreach (var sq in _hs.Values)
        {
            var any = false;
            for (int i = 0; i < HNN; i++)
            {
                // Depth is stored as whole thousandths in a little-endian ushort, so it saturates
                // at 65.535. Fixture cells are saved as 0.
                var v = (ushort)Math.Clamp((int)MathF.Round((sq.Fx[i] == FxNone ? sq.H[i] : 0f) * 1000f), 0, 65535);
                if (v > 0) any = true;
                BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(i * 2), v);
            }
            // The buffer is reused because each square is turned into Base64 at once. Squares with
            // no water are left out.
            if (any) (doc.Squares ??= new()).Add(new HydroSquareDoc { Cx = sq.Cx, Cz = sq.Cz, H = Convert.ToBase64String(b) });
        }
        // While the previous write is running, the save is put off by marking the water dirty
        // again.
        if (_hSave is { IsCompleted: false })
        {
            _watersDirty = true;
            return;
        }
        var path = HydroFile;
        // An empty document means there is nothing to keep, and the background task deletes the
        // file.
        var text = doc.Live == null && doc.Squares == null && doc.Shares == null ? "" : JsonSerializer.Serialize(doc);
        _hSave = Task.Run(() =>
        {
            try
            {
                if (text == "")
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                var tmp = path + ".new";
                // Writing to a side file and then moving it over the old one keeps a half-written
                // file from ever replacing the save.
                File.WriteAllText(tmp, text);
                File.Move(tmp, path, true);
            }
            catch (Exception e)
            {
                _log.LogWarning(e, "Could not save the running water to {File}", path);
            }
        });
    }

    private void HydroFlushed()
    {
        // Waits up to ten seconds for a pending write.
        try { _hSave?.Wait(10_000); } catch { /* already logged by the task */ }
        if (_watersDirty)
        {
            // If the water changed again meanwhile, `SaveWaters` runs and its write is awaited
            // too.
            _watersDirty = false; SaveWaters();
            try { _hSave?.Wait(10_000); } catch { }
        }
    }

    private void HydroLoad()
    {
        if (!File.Exists(HydroFile)) return;
        HydroDoc? j;
        try
        {
            j = JsonSerializer.Deserialize<HydroDoc>(File.ReadAllText(HydroFile));
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Could not read {File}: the water starts as the world made it", HydroFile);
            return;
        }
        if (j == null) return;
        // Live rivers load only when flow is on and the world has rivers. Ids that no longer name
        // a river are dropped.
        if (FlowOn && Gen.Rivers && j.Live != null)
        {
            var ok = j.Live.Where(id => Gen.RiverById(id) != null).ToList();
            Gen.SetLive(ok);
            foreach (var id in ok)
            {
                var r = Gen.RiverById(id)!;
                // Each spring sits in the cell under the river's first point, with coordinates
                // halved to cell indices.
                var s = new Spring { R = r, Full = r.Carries, Ix = (int)MathF.Floor(r.P[0].X / 2), Iz = (int)MathF.Floor(r.P[0].Y / 2) };
                // Shares are kept only if finite, clamped to 0 to 4.
                if (j.Shares != null && j.Shares.TryGetValue(id.ToString(), out var sh) && float.IsFinite(sh)) s.Share = Math.Clamp(sh, 0f, 4f);
                _springs[id] = s;
            }
        }
        var buf = new byte[HNN * 2];
        var loaded = 0;
        foreach (var sq in j.Squares ?? new())
        {
            // Entries whose Base64 does not decode to exactly one ushort per cell are skipped.
            if (!FlowOn || !Convert.TryFromBase64String(sq.H, buf, out var n) || n != buf.Length) continue;
            var got = HNeed(sq.Cx, sq.Cz);
            // Once a square cannot be created, loading stops for all remaining squares.
            if (got == null) break;
            // Fixture cells keep their current depth, and only plain cells take the saved one.
            for (int i = 0; i < HNN; i++) if (got.Fx[i] == FxNone) got.H[i] = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(i * 2)) / 1000f;
            Publish(got);
            loaded++;
        }
        foreach (var s in _springs.Values)
        {
            // Every spring's square is created before `Choke` runs for it.
            HNeed(s.Ix >> 5, s.Iz >> 5);
            Choke(s);
        }
        foreach (var sq in _hs.Values) { Array.Copy(sq.Pub.Top, sq.Sent, HNN); sq.SentVersion = sq.Pub.Version; }  // The saved water is what the world is solving for from its first tick: nothing is diffed or sent before someone moves it.
        if (loaded > 0 || _springs.Count > 0)
            _log.LogInformation("Running water: {Squares} chunks of it, {Rivers} rivers that run by themselves", loaded, _springs.Count);
    }

    // ---- the rivers ---------------------------------------------------------
    private Plugins.RiverInfo RiverFace(River r)
    {
        var end = r.End;
        _springs.TryGetValue(r.Id, out var s);
        var runs = Gen.RiverLive(r.Id);
        return new Plugins.RiverInfo
        {
            Id = r.Id,
            SpringX = r.P[0].X,
            SpringZ = r.P[0].Y,
            MouthX = r.P[end].X,
            MouthZ = r.P[end].Y,
            Size = r.Grade switch { 0 => "small", 2 => "large", _ => "medium" },
            RunsByItself = runs,
            Share = s?.Share ?? 1f,
            Choked = s?.Choked ?? false,
            Flow = s?.Q ?? r.Carries * MathF.Max(0f, HydroRules.RiverShare),
        };
    }

    private IReadOnlyList<Plugins.RiverInfo> RiversNear(float x, float z, float radius) =>
        Gen.RiversNear(x, z, Math.Clamp(radius, 1f, 2000f)).Select(RiverFace).ToList();

    private bool SetRiver(long id, float share)
    {
        if (!float.IsFinite(share) || !FlowOn) return false;
        var r = Gen.RiverById(id);
        if (r == null) return false;
        RiverRun(r, "a plugin set its spring");
        // `RiverRun` is called first, and if it leaves no spring for the river the call fails.
        if (!_springs.TryGetValue(id, out var s)) return false;
        s.Share = Math.Clamp(share, 0f, 4f);
        var sq = HNeed(s.Ix >> 5, s.Iz >> 5);
        if (sq != null) WakeAround(sq);
        // Marks the water dirty so the new share reaches the next save.
        _watersDirty = true;
        return true;
    }

    // ---- items ---------------------------------------------------------------
    [GeneratedRegex("^[a-z0-9_]{2,32}$")]
    private static partial Regex ItemIdRule();

    private ItemInfo? Item(string? id) => id != null && _items.TryGetValue(id, out var it) ? it : null;

    /// <summary>
    /// The list is built once and cached in `_itemsWire`. Without staged crafting, items needing a
    /// station above level 0 go out as copies with no station.
    /// </summary>
    private List<ItemInfo> ItemsWire() => _itemsWire ??= StagedCrafting
        ? _items.Values.ToList()
        : _items.Values.Select(Unstaged).ToList();

    private static ItemInfo Unstaged(ItemInfo i)
    {
        if (Defs.StationLevel(i.Station) == 0) return i;
        var c = i.Copy(); c.Station = null; return c;
    }

    private string ItemName(string id) => Item(id)?.Name ?? id;
    /// <summary>
    /// The selected slot counts as held only while the player still owns at least one of that item.
    /// </summary>
    private string? HeldId(Player p) { var s = p.Hotbar[p.Sel]; return s.Length > 0 && p.Get(s) > 0 ? s : null; }
    private float ArmorOf(Player p)
    {
        float a = 0;
        foreach (var w in p.Worn) a += Item(w)?.Armor ?? 0;
        // Total armour is capped at 80.
        return MathF.Min(a, 80);
    }

    private void Tidy(Player p)
    {
        for (var i = 0; i < p.Hotbar.Length; i++)
            if (p.Hotbar[i].Length > 0 && p.Get(p.Hotbar[i]) <= 0) p.Hotbar[i] = "";
        if (p.Fresh.Count == 0) return;
        foreach (var id in p.Fresh)
        {
            if (p.Get(id) <= 0 || Array.IndexOf(p.Hotbar, id) >= 0) continue;
            var it = Item(id);
            // Newly gained items that are owned, not already on the hotbar, and neither materials
            // nor equipment fill the first empty slots in order.
            if (it == null || it.Type is ItemType.Material or ItemType.Equip) continue;
            var free = Array.IndexOf(p.Hotbar, "");
            if (free < 0) break;
            p.Hotbar[free] = id;
        }
        // `Fresh` is cleared even when the hotbar filled up before every item found a place.
        p.Fresh.Clear();
    }

    private void SendInv(Player p)
    {
        if (p.Spill.Count > 0)
        {
            // Overflow is copied and cleared before it is scattered, and the toast names at most
            // three items.
            var spilt = new Dictionary<string, int>(p.Spill);
            p.Spill.Clear();
            Scatter(spilt, p.Pos, p, "overflow");
            Toast(p, "Your bag is full. The rest of the " + string.Join(", ", spilt.Keys.Take(3).Select(k => ItemName(k).ToLowerInvariant())) + " is on the ground.");
        }
        if (p.Wear.Count > 0)
            foreach (var id in p.Wear.Keys.ToList())
                if (p.Get(id) <= 0 && Array.IndexOf(p.Worn, id) < 0) p.Wear.Remove(id);
        Tidy(p);
        p.Conn.Send(new NetMsg
        {
            T = "inv", Inv = p.Inv, Hotbar = p.Hotbar.ToList(), I = p.Sel, Worn = p.Worn.ToList(),
            Wear = p.Worn.Select(w => ArmorLeft(p, w)).ToList(),
        });
        Gear(p);
    }

    private void Gear(Player p)
    {
        var held = HeldId(p);
        // The gear signature is "held|worn,worn". A null held id concatenates as empty.
        var gear = held + "|" + string.Join(',', p.Worn);
        if (gear == p.SentGear) return;
        // The hold event fires only when the held part of the signature changed, not when only the
        // worn part did.
        var newHeld = p.SentGear == null || !p.SentGear.StartsWith(held + "|", StringComparison.Ordinal);
        p.SentGear = gear;
        // `SentGear` is updated first. A `Player` that is not the one registered for its user id
        // never broadcasts.
        if (!_players.TryGetValue(p.Conn.UserId, out var live) || !ReferenceEquals(live, p)) return;
        Broadcast(new NetMsg { T = "gear", Pid = p.Pid, Id = held ?? "", Worn = p.Worn.ToList() }, p);
        if (newHeld) Fire(new ItemHoldEvent { Player = Handle(p), Item = held });
    }

    private void OnSlot(Player p, NetMsg m)
    {
        if (m.I < 0 || m.I >= p.Hotbar.Length) return;
        var id = m.Id ?? "";
        if (id.Length > 0)
        {
            var it = Item(id);
            if (it == null || !it.Holdable || p.Get(id) <= 0) return;
            // An item sits in one slot at most, so it is cleared from every other slot before this
            // one takes it.
            for (var i = 0; i < p.Hotbar.Length; i++) if (p.Hotbar[i] == id) p.Hotbar[i] = "";
        }
        p.Hotbar[m.I] = id;
        p.Dirty = true;
        SendInv(p);
    }

    private static List<string> CleanBag(List<string>? bag)
    {
        var clean = new List<string>();
        if (bag == null) return clean;
        var seen = new HashSet<string>();
        foreach (var id in bag.Take(2000))
            clean.Add(id != null && id.Length > 0 && id.Length <= 64 && seen.Add(id) ? id : "");
        while (clean.Count > 0 && clean[^1].Length == 0) clean.RemoveAt(clean.Count - 1);
        return clean;
    }

    private void OnHold(Player p, NetMsg m)
    {
        if (m.I < 0 || m.I >= p.Hotbar.Length || m.I == p.Sel) return;
        p.Sel = m.I;
        p.Dirty = true;
        Gear(p);
    }

    private void OnWear(Player p, NetMsg m)
    {
        var it = Item(m.Id);
        if (it == null || it.Type != ItemType.Equip || it.Wear == WearSlot.None || p.Get(it.Id) <= 0) return;
        // Worn slots are indexed by the `Wear` value minus one.
        var slot = (int)it.Wear - 1;
        if (!Ask(p, new ItemEquipEvent { Item = it.Id, Slot = (Plugins.ArmorSlot)it.Slot, Equip = true })) return;
        // Whatever was in the slot goes back into the bag before one of the new item is taken out.
        if (p.Worn[slot].Length > 0) p.Add(p.Worn[slot], 1);
        p.Add(it.Id, -1); p.Worn[slot] = it.Id;
        SendInv(p);
    }

    private void OnUnwear(Player p, NetMsg m)
    {
        // The client sends a one-based slot number.
        var slot = m.I - 1;
        if (slot < 0 || slot >= p.Worn.Length || p.Worn[slot].Length == 0) return;
        if (!Ask(p, new ItemEquipEvent { Item = p.Worn[slot], Slot = (Plugins.ArmorSlot)m.I, Equip = false })) return;
        p.Add(p.Worn[slot], 1);
        p.Worn[slot] = "";
        SendInv(p);
    }

    private void OnEat(Player p, NetMsg m)
    {
        var id = m.Id;
        if (id == null && HeldId(p) is { } held && Item(held)?.Type == ItemType.Food) id = held;
        // Falls back to the first food found among the inventory keys.
        id ??= p.Inv.Keys.FirstOrDefault(IsFood);
        if (id != null) Eat(p, id);
    }

    private void Eat(Player p, string id)
    {
        var now = Now;
        var t = Item(id);
        // At most one bite per 0.4 seconds.
        if (t == null || t.Type != ItemType.Food || now - p.LastEat < 0.4) return;
        if (p.Get(id) <= 0) return;
        if (p.Hunger >= 99.5f) { if (t.Heal <= 0 || p.Health >= 100) return; }       // full, and no heal to waste it on
        // The cooldown starts before plugins are asked, so a vetoed bite still waits it out.
        p.LastEat = now;
        var ev = new PlayerEatEvent { Item = id, Food = t.Food, Heal = t.Heal };
        if (!Ask(p, ev)) return;
        p.Add(id, -1);
        // The food and heal values come from the event, so a plugin may change them. Health is
        // clamped at 1 or more, so food never kills.
        p.Hunger = Math.Clamp(p.Hunger + ev.Food, 0, 100); if (ev.Heal != 0) p.Health = Math.Clamp(p.Health + ev.Heal, 1, 100);
        SendInv(p); SendStats(p); Progress(p, "eat", 1);
    }
}
