/*
 * Handles a player's water actions (scooping with a bucket, pouring, filling flasks at a tank,
 * cranking a hand pump and switching machines), builds the status lines sent when a player looks
 * at a block, and keeps the slot and frame bookkeeping used when pieces are placed. OnWater is the
 * entry point for one message: it checks the target and reach, then dispatches on the action code
 * and held item to the helpers. Each helper checks permission through MayWork and lets plugins
 * veto or reshape the action through Ask or Fire before any water or inventory changes. After an
 * interaction, Peek sends a fresh reading of the block. SlotSet, SlotTaken, FrameId and PlaceFrame
 * share _slots, _fslots and _frameIds, so a piece on a frame is keyed by its frame id as well as
 * its grid slot.
 */
using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

/// Buckets, pumps, tanks and switched machines, the readings a player gets on looking at a
/// block, and the slot bookkeeping used when placing pieces.
public sealed partial class GameWorld
{
    // ---- water ------------------------------------------------------------

    void OnWater(Player p, NetMsg m)
    {
        // The time is read once, so the cooldown check and the stored LastUse use the same value.
        var now = Now;
        Structure? st = null;
        // An Id that names no known structure, or one out of reach from a point one metre above
        // the player's feet, drops the message. Looking (action 4) allows 20 m; the other actions
        // allow bucket reach plus 2.5 m. With no Id, st stays null and the action targets open
        // ground.
        if (m.Id != null && (!_structById.TryGetValue(m.Id, out st)
            || Vector3.Distance(CenterOf(st), p.Pos + new Vector3(0, 1, 0)) > (m.A == 4 ? 20f : Waterworks.BucketReach + 2.5f)))
            return;

        // Looking is handled before the cooldown, so readings can be requested at any rate.
        switch (m.A)
        {
            case 4: if (st != null) Peek(p, st); return;   // just looking
        }
        if (now - p.LastUse < Waterworks.BucketEvery) return;
        // The cooldown is spent before the held item is checked, so a mismatched action still
        // waits out BucketEvery.
        p.LastUse = now;

        var held = HeldId(p);
        switch (m.A)
        {
            // With a structure, Scoop only acts on a tank or a crank pump; with none it scoops
            // from open ground at the message's X and Z.
            case 1 when held == "bucket": Scoop(p, st, m); break;
            case 2 when held == "water_bucket": Pour(p, st, m); break;
            case 3:
                // Action 3 is a direct use of a block, so it needs a target and a passing
                // Interacted check.
                if (st == null || !Interacted(p, st)) return;
                if (held == "bucket" && (st.Piece == Piece.WaterTank
                                         || st.Piece == Piece.Crank)) Scoop(p, st, m);
                else if (held == "water_bucket"
                         && (st.Piece == Piece.WaterTank || st.Piece == Piece.Plot)) Pour(p, st, m);
                else
                {
                    // Only items whose Acts is "fill" reach the flask path; any other held item
                    // falls through to the plot, crank and switch cases.
                    if (st.Piece == Piece.WaterTank && Item(held) is {Acts: "fill"} flask)
                        FlasksAtTank(p, st, flask);
                    else if (st.Piece == Piece.Plot) UsePlot(p, st, held);
                    else if (st.Piece == Piece.Crank) Crank(p, st, now);
                    else if (Waterworks.Switches(st.Piece)) Switch(p, st);
                }
                // The reading is resent even when the action was refused, so the player sees the
                // current state.
                Peek(p, st);
                break;
        }
    }

    /// True if the player may work on this machine; otherwise the player is told why not.
    bool MayWork(Player p, Structure s)
    {
        if (MayOpen(p, s, out var why)) return true;
        // MayOpen is relied on to set the reason whenever it returns false.
        Hint(p, why!); return false;
    }

    void SwapHeld(Player p, string from, string to)
    {
        // In creative mode the source item is only taken if the player has one, but the result is
        // always given.
        if (p.Mode != GameMode.Creative || p.Get(from) > 0) p.Add(from, -1);
        p.Add(to, 1);
        // The selected hotbar slot switches to the new item only once the old one is used up and
        // the new one is not already on the hotbar.
        if (p.Get(from) <= 0 && p.Hotbar[p.Sel] == from && Array.IndexOf(p.Hotbar, to) < 0)
        { p.Hotbar[p.Sel] = to; p.Fresh.Remove(to); }
        p.Dirty = true; SendInv(p);
    }

    void Scoop(Player p, Structure? s, NetMsg m)
    {
        Vector3 at;
        float got;
        if (s != null)
        {
            if (!MayWork(p, s)) return;
            at = FootOf(s);
            if (s.Piece == Piece.WaterTank)
            {
                // A tank must hold a whole bucketful; partial scoops from a tank are not allowed.
                if (s.Fill < Waterworks.BucketLitres)
                { Hint(p, "There is not a bucketful left in the tank."); return; }
            }
            else if (s.Piece == Piece.Crank)
            {
                // A crank pump without an intake may still fill a bucket from what it already
                // holds.
                if (Intake(s, Now) == null && s.Fill < Waterworks.BucketLitres)
                { Hint(p, "The pump finds no water. Stand it within three metres of some."); return; }
            }
            else return;
        }
        else
        {
            // Adding X and Z rejects a NaN or infinity in either coordinate with one check.
            if (!float.IsFinite(m.X + m.Z)) return;
            at = new Vector3(m.X, WaterTop(m.X, m.Z), m.Z);
            if (WaterDepth(m.X, m.Z) <= .02f) { Hint(p, "A bucket is filled at water."); return; }
            if (Vector3.Distance(at, p.Pos + new Vector3(0, 1.2f, 0)) > Waterworks.BucketReach + BrushMin)
            { Hint(p, "Too far away."); return; }
        }

        // Plugins can cancel the fill here, before any water is moved.
        if (!Ask(p, new BucketFillEvent {X = at.X, Y = at.Y, Z = at.Z, Structure = s==null ? null : Handle(s), Litres = Waterworks.BucketLitres})) return;

        if (s == null) got = TakeWater(at.X, at.Z, Waterworks.BucketLitres);
        else if (s.Piece == Piece.WaterTank)
        { got = Waterworks.BucketLitres; s.Fill -= got; LevelNews(s, Now - 2, "water"); }
        else
        {
            // The pump gives its stored fill first and draws the rest from its intake. With a 10 L
            // bucket and 3 L stored, 3 L comes from the pump and up to 7 L from the intake.
            var take = MathF.Min(s.Fill, Waterworks.BucketLitres);
            s.Fill -= take;
            // Without an intake only the stored fill counts, which can leave a shortfall.
            got = take + (s.Water.Intake is {} src ? TakeWater(src.X, src.Z, Waterworks.BucketLitres - take) : 0);
            Sound("pump", at, .7f, 1f, 28);
            // On a shortfall the pump gets its fill back and the intake its water.
            if (got < Waterworks.BucketLitres - .01f) { s.Fill += take; if (s.Water.Intake is {} back) PutWater(back.X, back.Z, got - take); }
        }
        // Water taken from open ground is put back on a shortfall.
        if (got < Waterworks.BucketLitres - .01f)
        {
            // Only open-ground water is returned here; the pump case has already undone its own
            // draw above.
            if (s == null) PutWater(at.X, at.Z, got);
            Hint(p, "There is not a bucketful of water there."); return;
        }
        SwapHeld(p, "bucket", "water_bucket");
        Sound("scoop", at, .7f);
    }

    void Pour(Player p, Structure? s, NetMsg m)
    {
        Vector3 at;
        if (s != null)
        {
            // Only tanks and plots accept poured water; other structures drop the action silently.
            if (s.Piece is not (Piece.WaterTank or Piece.Plot)) return;
            if (!MayWork(p, s)) return;
            at = FootOf(s);
            // A tank within half a litre of its capacity counts as full.
            if (s.Piece == Piece.WaterTank && s.Fill > Holds(s) - .5f)
            { Hint(p, "The tank is full."); return; }
        }
        else
        {
            if (!float.IsFinite(m.X + m.Y + m.Z)) return;
            at = new Vector3(m.X, m.Y, m.Z);
            if (Vector3.Distance(at, p.Pos + new Vector3(0, 1.2f, 0)) > Waterworks.BucketReach + BrushMin)
            { Hint(p, "Too far away."); return; }
        }

        // Pouring into a tank wets nothing (radius 0); other targets wet plots within PourRadius
        // for PourWet seconds unless a plugin changes these.
        var e = new BucketPourEvent {X = at.X, Y = at.Y, Z = at.Z, Structure = s==null ? null : Handle(s),
            Litres = Waterworks.BucketLitres, Wets = s!=null && s.Piece==Piece.WaterTank ? 0f : Waterworks.PourRadius,
            Seconds = Waterworks.PourWet};
        if (!Ask(p, e)) return;

        // The tank is capped at its capacity, so water beyond it is lost rather than spilled.
        if (s != null && s.Piece == Piece.WaterTank)
        { s.Fill = MathF.Min(Holds(s), s.Fill + Waterworks.BucketLitres); LevelNews(s, Now - 2, "water"); }
        else
        {
            // A plot target also gets its water put into the ground at its foot before soaking
            // nearby plots.
            PutWater(at.X, at.Z, Waterworks.BucketLitres);
            // Plugin values are bounded: a non-finite value becomes 0, the radius stays within
            // 64 and the time within one day (86400 s).
            Soak(at, float.IsFinite(e.Wets) ? Math.Clamp(e.Wets, 0, 64f) : 0,
                 float.IsFinite(e.Seconds) ? Math.Clamp(e.Seconds, 0, 86400) : 0, "bucket");
        }
        SwapHeld(p, "water_bucket", "bucket");
        Sound("pour", at, .7f); Particles(new()
        { X=at.X, Y=at.Y + .25f, Z=at.Z, Count=18, Kind="splash", Color=0x3f9bd6, Color2=0x18fd0f0,
          Size=.09f, Life=.55f, Speed=2.2f, Gravity=12, Vy=1.6f }, null);
    }

    void FlasksAtTank(Player p, Structure tank, ItemInfo flask)
    {
        if (!MayWork(p, tank) || Item("water_flask") == null) return;
        // The count is the smallest of the flasks held (32 in creative), 32, and the whole flasks
        // the tank can fill. Holding 5 with 7.5 L in the tank and 2 L per flask gives min(5, 32,
        // 3) = 3.
        var n = Math.Min(Math.Min(p.Mode == GameMode.Creative ? 32 : p.Get(flask.Id), 32),
                         (int)(tank.Fill / Waterworks.FlaskLitres));
        if (n <= 0) { Hint(p, "The tank is empty."); return; }
        var ev = new FlaskFillEvent {Item=flask.Id, Amount=n, Output = "water_flask"};
        if (!Ask(p, ev)) return;
        // A plugin may lower the amount but never raise it above what the tank and inventory
        // allow.
        n = Math.Clamp(ev.Amount, 0, n);
        // The plugin's output name is trimmed and lowercased; a null or unknown item makes the
        // fill do nothing.
        var into = (ev.Output ?? "").Trim().ToLowerInvariant();
        if (n <= 0 || Item(into) == null) return;
        // Max with 0 keeps the level from going negative through float rounding.
        tank.Fill = MathF.Max(0, tank.Fill - n * Waterworks.FlaskLitres); LevelNews(tank, Now - 2, "water");
        if (p.Mode != GameMode.Creative) p.Add(flask.Id, -n);
        p.Add(into, n);
        // As in SwapHeld, the selected slot moves to the filled item once the empty flasks run
        // out.
        if (p.Get(flask.Id) <= 0 && p.Hotbar[p.Sel] == flask.Id && !p.Hotbar.Contains(into))
        { p.Hotbar[p.Sel] = into; p.Fresh.Remove(into); }
        p.Dirty = true; SendInv(p);
        Sound("scoop", FootOf(tank), .5f, 1.3f, 16);
        Hint(p, n == 1 ? "Filled the flask." : $"Filled {n} flasks.");
    }

    /// Wets the crop plots within the radius, measured on the flat; unless any height is
    /// allowed, only plots within five metres up or down are reached.
    void Soak(Vector3 at, float radius, float seconds, string cause, bool anyHeight = false)
    {
        // A zero or negative radius or duration means nothing is wetted.
        if (radius <= 0 || seconds <= 0) return;
        foreach (var s in _plots)
        {
            var f = FootOf(s);
            // Comparing squared horizontal distances avoids a square root; height is not part of
            // this test.
            if ((f.X-at.X)*(f.X-at.X) + (f.Z-at.Z)*(f.Z-at.Z) > radius*radius) continue;
            // A plot exactly five metres above or below is excluded.
            if (!anyHeight && MathF.Abs(f.Y - at.Y) >= 5) continue;
            WetPlot(s, seconds, true, cause);
        }
    }

    void Crank(Player p, Structure s, double now)
    {
        if (!MayWork(p, s)) return;
        // The water state is created on first use, so a new pump can be cranked at once.
        var w = s.Water ??= new();
        if (now - w.LastCrank < Waterworks.CrankEvery) return;
        // The crank time is stored before the intake check, so a failed crank also waits out
        // CrankEvery.
        w.LastCrank = now;
        if (Intake(s, now) is not {} at) { Hint(p, "The pump finds no water. Stand it within three metres of some."); return; }

        var want = RateOf(s) * PumpScale;
        // The event is only built and fired when some plugin listens for it.
        if (_plugins.Listens<PumpEvent>())
        {
            var e = Fire(new PumpEvent {Structure=Handle(s), Player=Handle(p), Litres=want});
            if (e.Cancelled) { if (!string.IsNullOrWhiteSpace(e.Reason)) Toast(p, e.Reason); return; }
            // A plugin's litres are bounded: non-finite becomes 0, and the range is 0 to 10000.
            want = float.IsFinite(e.Litres) ? Math.Clamp(e.Litres, 0, 10000) : 0;
        }
        var got = TakeWater(at.X, at.Z, want);
        // An intake that yields nothing is forgotten, so the next Intake call looks for water
        // again.
        if (got <= 0) { w.Intake = null; Hint(p, "The pump brings nothing up."); return; }

        s.Fill += got;
        Sound("pump", FootOf(s), .75f, 1f, 28); SendNear(s.Cx, s.Cz, new NetMsg { T = "crank", Id = s.Id });
        // Water above CrankHold is passed to RunOver as the excess.
        if (s.Fill > Waterworks.CrankHold) RunOver(s, s.Fill - Waterworks.CrankHold);
    }

    void Switch(Player p, Structure s)
    {
        if (!MayWork(p, s)) return;
        // The event's On is the state after the switch: true when the machine is currently off.
        if (!Ask(p, new MachineSwitchEvent {Structure=Handle(s), On = s.Off})) return;
        s.Off = !s.Off;
        // Switching off zeroes the flow and closes the machine.
        if (s.Off) { s.Flow = 0; s.Open = false; }
        SaveStruct(s); SendStruct(s);
        Sound("switch", FootOf(s), .5f, s.Off ? .9f : 1.1f, 16);
    }

    void SaveWaterStates()
    {
        // Structures across the tank, battery, plot and pump lists are saved only if their water
        // state is marked unsaved, and the mark is cleared first.
        foreach (var list in new[] { _tanks, _batteries, _plots, _pumps })
            foreach (var s in list)
                if (s.Water is {Unsaved: true} w) { w.Unsaved = false; SaveStruct(s); }
    }

    /// Sets a level by hand, clamped to what the block holds, and reports it as news.
    void SetFill(Structure s, float v, string kind)
    {
        // A non-finite value becomes 0; otherwise the level is clamped between empty and capacity.
        s.Fill = float.IsFinite(v) ? Math.Clamp(v, 0, Holds(s)) : 0;
        (s.Water ??= new()).SentFill = -1;
        LevelNews(s, Now, kind);
    }

    // ---- the readings -----------------------------------------------------

    static string Litres(float v) => v >= 100 ? $"{v:0}" : $"{v:0.#}";
    /// <summary>
    /// From 90 s up the time rounds to whole minutes (150 s gives 2.5, which MathF.Round takes to
    /// the even 2, so "2 MIN"); below that seconds round up with a floor of 1, so 0.2 s shows "1
    /// S".
    /// </summary>
    static string Mins(float seconds) => seconds >= 90 ? $"{MathF.Round(seconds / 60):0} MIN" : $"{MathF.Max(1, MathF.Ceiling(seconds)):0} S";

    void Peek(Player p, Structure s)
    {
        var lines = new List<string>();
        string? act = null;
        // The level fraction stays -1 for blocks that have no level to show.
        float frac = -1;
        var name = Defs.Pieces[(int)s.Piece].Name.ToUpperInvariant();
        var held = HeldId(p);
        var w = s.Water;
        switch (s.Piece)
        {
            case Piece.WaterTank:
                lines.Add($"{name}  {Litres(s.Fill)} / {Litres(Holds(s))} L");
                // With more than one line feeding the tank, up to four are shown side by side;
                // otherwise the single network line is shown.
                if (w?.Lines is {Count: >1} l) lines.Add(string.Join("   ", l.Take(4).Select(
                    l => $"LINE: {Litres(l.Rate)} OF {Litres(l.Limit)} L/S")));
                else lines.Add(PipeLine(w?.Net));
                frac = s.Fill / Holds(s);
                act = held == "bucket" ? "FILL THE BUCKET"
                    : held == "water_bucket" ? "POUR IT IN"
                    : Item(held)?.Acts == "fill" ? "FILL THE FLASKS" : null;
                break;
            case Piece.Crank:
                lines.Add(name + (s.Fill > .5f ? "  HOLDS " + Litres(s.Fill) + " L" : ""));
                // The crank's second line depends first on finding water, then on whether any pipe
                // is joined.
                lines.Add(Intake(s, Now) is not null
                    ? (w?.Net?.Pipes is {Count: >0} ? PipeLine(w.Net) : "NO PIPE: IT RUNS OUT AT ITS FOOT")
                    : "NO WATER WITHIN REACH");
                act = held == "bucket" ? "FILL THE BUCKET" : "PUMP";
                break;
            case Piece.Pump:
                lines.Add(name + (s.Off ? "  OFF" : s.Flow > .001f ? "  " + Litres(s.Flow) + " L/S" : "  ON"));
                // The checks run in order, so a switched-off pump reports only that, even if it
                // also has no water or pipe.
                lines.Add(s.Off ? "SWITCHED OFF"
                    : Intake(s, Now) is null ? "NO WATER WITHIN REACH"
                    : w?.Net?.Pipes is not {Count: >0} ? "NO PIPE JOINS IT"
                    : w.Busy ? (s.Power > 0 ? $"POWER {s.Power}%   {PipeLine(w.Net)}" : "NO POWER")
                    : "NOTHING ASKS FOR WATER");
                act = s.Off ? "SWITCH IT ON" : "SWITCH IT OFF";
                break;
            case Piece.Sprinkler:
            case Piece.Spout:
                lines.Add(name + (s.Off ? "  OFF" : s.Flow > .001f ? "  " + Litres(s.Flow) + " L/S" : "  ON"));
                // For a sprinkler, missing plots and all-wet plots are reported before flow; a
                // spout skips both and goes to flow and the network line.
                lines.Add(s.Off ? "SWITCHED OFF"
                    : s.Piece == Piece.Sprinkler && w?.Plots is not {Count: >0} ? "NO CROP PLOT IN REACH"
                    : s.Piece == Piece.Sprinkler && w!.Ask <= 0 ? $"{w.Plots.Count} PLOTS, ALL WET"
                    : s.Flow <= .001f ? "NO WATER REACHES IT"
                    : s.Piece == Piece.Sprinkler ? $"WATERING {w!.Plots.Count} PLOTS"
                    : PipeLine(w?.Net));
                act = s.Off ? "SWITCH IT ON" : "SWITCH IT OFF";
                break;
            case Piece.Pipe:
            case Piece.Pipe2:
                // Pipe flow is shown without its sign, so either direction reads the same.
                lines.Add(name + (MathF.Abs(s.Flow) > .001f ? "  " + Litres(MathF.Abs(s.Flow)) + " L/S"
                    : w is {Wet: true} ? "  FULL, STANDING" : "  EMPTY"));
                lines.Add(PipeLine(w?.Net));
                break;
            case Piece.Plot:
                PlotLines(s, held, lines, out act, out frac);
                break;
            case Piece.Turbine:
                WheelLines(s, name, lines);
                break;
            default:
                var n = s.Net;
                // Electric and wire pieces without a network show two lines; other pieces produce
                // none and no reading is sent.
                if (n == null) { if (Defs.Electric(s.Piece) || Waterworks.IsWire(s.Piece)) { lines.Add(name); lines.Add("NOT WIRED TO ANYTHING"); } }   // a lamp in the air has nothing to say
                else
                {
                    if (s.Piece == Piece.Battery)
                    { lines.Add($"{name}  {s.Fill:0.#} / {Holds(s):0} WM");
                      // Flow within 0.05 W of zero counts as idle, and the battery is then
                      // described as full, empty or idle by its level.
                      lines.Add(s.Flow > .05f ? $"CHARGING {s.Flow:0.#} OF {RateOf(s):0.#} W"
                          : s.Flow < -.05f ? $"GIVING {-s.Flow:0.#} OF {BatteryGives(s):0.#} W"
                          : s.Fill >= Holds(s)-.01f ? "FULL" : s.Fill <= .01f ? "EMPTY" : "IDLE");
                      frac = s.Fill / Holds(s); }
                    else lines.Add(name);
                    var bank = n.Batteries.Count > 0
                        ? $"   STORED {n.Stored:0.#} / {n.Capacity:0} WM" + (n.Charge > .05f ? $" (+{n.Charge:0.#} W)" : n.Charge < -.05f ? $" ({n.Charge:0.#} W)" : "") : "";
                    lines.Add($"MADE {n.Supply:0.#} W   USED {n.Used:0.#} OF {n.Demand:0.#} W{bank}");
                    // The wire warning shows only for a limited network whose supply plus battery
                    // discharge exceeds the limit.
                    if (n.Limit < 100000 && n.Supply + MathF.Max(0, -n.Charge) > n.Limit + .01f)
                        lines.Add($"THE WIRE CARRIES {n.Limit:0} W AT MOST");
                }
                break;
        }
        // An empty reading sends nothing.
        if (lines.Count == 0) return;
        p.Conn.Send(new NetMsg { T = "peek", Id = s.Id, Text = act, Lines = lines, X = frac });
    }

    // ---- the machines at one contour -------------------------------------

    int FrameId(List<float>? fr)
    {
        if (fr == null) return 0;
        // The first frame value is rounded at 1/2000 steps and the next three at 1/200, so frames
        // closer than that share one id. The list must hold at least four values.
        var k = ((int)MathF.Round(fr[0] * 2000), (int)MathF.Round(fr[1] * 200), (int)MathF.Round(fr[2] * 200), (int)MathF.Round(fr[3] * 200));
        // Each new rounded frame gets the next number in sequence; id 0 is kept for "no frame".
        if (!_frameIds.TryGetValue(k, out var id)) _frameIds[k] = id = ++_frameSeq;
        return id;
    }

    void SlotSet(Structure s, bool on)
    {
        // The slot key comes from the piece kind, grid position and rotation; pieces on a frame
        // are also keyed by the frame id, so equal slots on different frames do not collide.
        var k = Defs.Slot(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot);
        if (s.Fr == null) { s.Fid = 0; if (on) _slots.Add(k); else _slots.Remove(k); }
        else
        {
            s.Fid = FrameId(s.Fr);
            if (on) _fslots.Add((s.Fid, k)); else _fslots.Remove((s.Fid, k));
        }
    }

    bool SlotTaken(Piece piece, int gx, int y2, int gz, int rot, int fid) =>
        fid == 0 ? _slots.Contains(Defs.Slot(piece, gx, y2, gz, rot))
                 : _fslots.Contains((fid, Defs.Slot(piece, gx, y2, gz, rot)));

    /// <summary>
    /// Chunks covering the square around the point are scanned, then pieces are kept by true
    /// distance from their centres. Spanning pieces are skipped, and results are produced lazily.
    /// </summary>
    IEnumerable<Structure> PiecesNear(Vector3 at, float reach = 8)
    {
        for (var cz = WorldGen.ChunkOf(at.Z - reach); cz <= WorldGen.ChunkOf(at.Z + reach); cz++)
        for (var cx = WorldGen.ChunkOf(at.X - reach); cx <= WorldGen.ChunkOf(at.X + reach); cx++)
            if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var list))
                foreach (var s in list)
                    if (s.Span == null && Vector3.DistanceSquared(CenterOf(s), at) < reach * reach) yield return s;
    }

    string? PlaceFrame(NetMsg m, Piece piece, ref int gx, ref int y2, ref int gz, ref int rot,
        out List<float>? fr, out int fid)
    {
        fr = null;
        fid = 0;
        // A piece placed on a base piece takes that base's frame and frame id unchanged.
        var under = m.On != null && _structById.TryGetValue(m.On, out var p) && p.Span == null
            && Placing.IsBase(p.Piece) ? p : null;
        if (under != null) { fr = under.Fr; fid = under.Fid; return null; }
        // With no frame in the message, or for a piece that needs a base, the placement stays on
        // the world grid.
        if (m.Fr == null || Placing.NeedsBase(piece)) return null;
        if (!Placing.Valid(m.Fr)) return "Can't build there.";
        fr = new List<float>(m.Fr);
        // The frame's first value is brought into the range -π to π.
        fr[0] = MathF.IEEERemainder(fr[0], MathF.Tau);
        gx = gz = y2 = 0;
        var def = Defs.Pieces[(int)piece];
        // Pieces that neither turn, face nor sit on an edge get rotation 0; the others keep
        // rotation modulo 4.
        if (!def.Turns && !def.Faces && !def.Edge) rot = 0; else rot &= 3;
        Defs.Normalize(piece, ref gx, ref gz, ref rot);
        if (def.Edge) { gx = 0; gz = 0; rot = 0; }
        fid = FrameId(fr);
        return null;
    }

    /// A wheel stands only where water stands under its paddles; the refusal is returned.
    string? NeedsWaterRefused(Piece piece, Vector3 c)
    {
        // The 3×3 samples are WheelReach apart around the centre: i % 3 - 1 and i / 3 - 1 each
        // give -1, 0 or 1, so i = 5 samples one step along +X at the centre's Z.
        if (!Placing.NeedsWater(piece)) return null;
        var step = Placing.WheelReach;
        for (var i = 0; i < 9; i++)
        {
            var x = c.X + (i % 3 - 1) * step;
            var z = c.Z + (i / 3 - 1) * step;
            var y = WaterTop(x, z);
            // One sample is enough if it has at least WheelWater depth and the centre lies between
            // 2.2 m below and 1.2 m above its surface.
            if (float.IsFinite(y) && WaterDepth(x, z) >= Placing.WheelWater && c.Y < y + 1.2f && c.Y > y - 2.2f) return null;
        }
        return "Needs water under its paddles: stand it in a river or a lake.";
    }
}
