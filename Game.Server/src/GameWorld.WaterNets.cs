using System;
using System.Collections.Generic;
using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    void WaterIndex(Structure s, bool add)
    {
        List<Structure>? list = s.Piece switch
        {
            Piece.Pipe or Piece.Pipe2 => s.Span == null ? null : _pipes,
            Piece.Crank or Piece.Pump => _pumps,
            Piece.WaterTank => _tanks,
            Piece.Sprinkler or Piece.Spout => _waterUsers,
            Piece.Battery => _batteries,
            Piece.Plot => _plots,
            _ => null
        };
        if (list == null) return;
        if (add)
        {
            list.Add(s);
            s.Water ??= new();
        }
        else list.Remove(s);
        if (s.Piece is Piece.Pump or Piece.Battery) _powerDirty = true;
        // Batteries and plots leave the pipe nets alone, but every change still redoes reach.
        if (s.Piece != Piece.Battery && s.Piece != Piece.Plot) _waterDirty = true;
        _reachDirty = true;
    }

    /// <summary>Group the pipes, pumps, taps and tanks that meet into water nets.</summary>
    void RebuildWater(double now)
    {
        _waterDirty = false;
        _waterNets.Clear();

        // Every pressurised head and every pipe end is a node.
        (Vector3 at, Structure owner)[] nodes = new (Vector3, Structure)[_pumps.Count + _waterUsers.Count + _pipes.Count * 2];
        int n = 0;
        foreach (Structure p in _pumps) nodes[n++] = (PortOf(p), p);
        foreach (Structure u in _waterUsers) nodes[n++] = (PortOf(u), u);
        int heads = n;
        foreach (Structure p in _pipes)
        {
            nodes[n++] = (SpanA(p), p);
            nodes[n++] = (SpanB(p), p);
        }
        int total = n;

        // The cell is as wide as the joining reach, so any port within reach lies in the same cell
        // or in one of the 26 around it.
        const float cell = 0.9f / 2, reach2 = (0.9f / 2) * (0.9f / 2);
        var grid = new Dictionary<(int, int, int), List<Structure>>();
        foreach (Structure k in _tanks)
        {
            k.Water ??= new();
            // Tank links are rebuilt from scratch. A tank that no pipe end reaches keeps Net null
            // until the loop below gives it a net of its own.
            k.Water.Net = null; k.Water.NodeA = -1;
            k.Water.Lines?.Clear();
            Vector3 at = PortOf(k);
            var key = ((int)MathF.Floor(at.X / cell), (int)MathF.Floor(at.Y / cell), (int)MathF.Floor(at.Z / cell));
            if (!grid.TryGetValue(key, out List<Structure>? inCell)) grid[key] = inCell = [];
            inCell.Add(k);
        }
        Structure?[] tankAt = new Structure?[total];
        // A room with no tanks at all has nothing for a pipe to meet.
        if (_tanks.Count > 0)
            for (int i = heads; i < total; i++)
            {
                Vector3 p = nodes[i].at;
                int ix = (int)MathF.Floor(p.X / cell), iy = (int)MathF.Floor(p.Y / cell), iz = (int)MathF.Floor(p.Z / cell);
                for (int dx = -1; dx <= 1 && tankAt[i] == null; dx++)
                for (int dy = -1; dy <= 1 && tankAt[i] == null; dy++)
                for (int dz = -1; dz <= 1 && tankAt[i] == null; dz++)
                    if (grid.TryGetValue((ix + dx, iy + dy, iz + dz), out List<Structure>? near))
                        foreach (Structure tk in near)
                            if (Vector3.DistanceSquared(PortOf(tk), p) <= reach2) { tankAt[i] = tk; break; }
            }

        // Union–find, joining ports at the same place (a joint or a pump on a run).
        var sets = new PipeSets { parent = new int[total] }; int[] parent = sets.parent;
        for (int i = 0; i < total; i++) parent[i] = i;
        var endGrid = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < total; i++)
        {
            // A pipe end at a tank is never joined to other ports. Two pipes that meet only at a
            // tank therefore stay in separate nets, and the tank joins each of those nets through
            // its Lines, with Net holding the first one found.
            if (tankAt[i] != null) continue;
            Vector3 p = nodes[i].at;
            int ix = (int)MathF.Floor(p.X / cell), iy = (int)MathF.Floor(p.Y / cell), iz = (int)MathF.Floor(p.Z / cell);
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
                if (endGrid.TryGetValue((ix + dx, iy + dy, iz + dz), out List<int>? near))
                    foreach (int j in near)
                        if (Vector3.DistanceSquared(nodes[j].at, p) <= reach2) Union(i, j, ref sets);
            // A port is filed only after it has been compared, so each pair is tested once, later
            // against earlier.
            if (!endGrid.TryGetValue((ix, iy, iz), out List<int>? here)) endGrid[(ix, iy, iz)] = here = [];
            here.Add(i);
        }
        int[] rootOf = new int[total];
        for (int i = 0; i < total; i++) rootOf[i] = FindRoot(i, ref sets);

        // Both ends of a pipe belong to one line.
        int[] lineOf = sets.lineOf = new int[total];
        for (int i = 0; i < total; i++) lineOf[i] = i;
        // Pipe ends sit in pairs from heads on: heads+2k is the A end and heads+2k+1 is the B end
        // of the same pipe.
        for (int i = heads; i + 1 < total; i += 2)
        {
            int a = FindLine(rootOf[i], ref sets), b = FindLine(rootOf[i + 1], ref sets);
            if (a != b) lineOf[a] = b;
        }

        Dictionary<int, WaterNet> byRoot = new();
        Dictionary<int, int> nodeFor = new(); // root port -> node number in its net
        for (int i = 0; i < total; i++)
        {
            int r = FindLine(rootOf[i], ref sets);
            if (!byRoot.TryGetValue(r, out WaterNet? net)) { byRoot[r] = net = new WaterNet { Limit = float.MaxValue }; _waterNets.Add(net); }
            // Ports joined at one place share one node number. Numbers run densely from 0 within
            // each net, and Route sizes its arrays by Nodes.
            if (!nodeFor.TryGetValue(rootOf[i], out int node)) nodeFor[rootOf[i]] = node = net.Nodes++;
            var (at, owner) = nodes[i];
            var st = (owner.Water ??= new());
            if (i >= heads)
            {
                Structure? tk = tankAt[i];
                if (tk != null)
                {
                    // A pipe end at a tank ties the tank into this net.
                    WaterState ws = tk.Water!;
                    // TankNodes and TankEnds are parallel, with one entry per pipe end at a tank.
                    // A tank reached by two ends appears twice, while Tanks holds it once.
                    net.TankNodes.Add(node);
                    net.TankEnds.Add(tk);
                    if (!net.Tanks.Contains(tk)) { net.Tanks.Add(tk); ws.Lines ??= []; ws.Lines.Add(net); ws.Net ??= net; }
                }
                // Only the A end registers the pipe, so each pipe counts once in Pipes and in the
                // net's Limit, which is the smallest PipeFlow on the net.
                if ((i - heads) % 2 == 0) { st.NodeA = node; st.Net = net; net.Pipes.Add(owner); net.Limit = MathF.Min(net.Limit, Waterworks.PipeFlow(owner.Piece)); if (st.Wet) net.WetUntil = now + Waterworks.PipeDrain; }
                else st.NodeB = node;
                continue;
            }
            st.Net = net;
            st.NodeA = node;
            (owner.Piece is Piece.Sprinkler or Piece.Spout ? net.Users : net.Pumps).Add(owner);
        }
        // A tank that no pipe reaches gets a net of its own.
        foreach (Structure tk in _tanks)
            if (tk.Water!.Net == null)
            {
                var alone = new WaterNet();
                alone.Tanks.Add(tk);
                tk.Water.Net = alone;
                (tk.Water.Lines ??= []).Add(alone);
                _waterNets.Add(alone);
            }
        // A net without pipes moves nothing. Its line is 0, and it is never pressed.
        foreach (WaterNet net in _waterNets)
            if (net.Pipes.Count == 0) net.Limit = 0;
    }

    void RebuildReach()
    {
        _reachDirty = false;
        // A sprinkler reaches 6. Spouts and cranks reach SpoutRadius, and pumps water no
        // plots.
        foreach (Structure u in _waterUsers) Reach(u, u.Piece == Piece.Sprinkler ? 6 : Waterworks.SpoutRadius);
        foreach (Structure p in _pumps) if (p.Piece == Piece.Crank) Reach(p, Waterworks.SpoutRadius);
    }

    void Reach(Structure s, float radius)
    {
        WaterState st = s.Water ??= new();
        (st.Plots ??= []).Clear();
        Vector3 f = FootOf(s);
        foreach (Structure p in _plots)
        {
            Vector3 q = FootOf(p);
            // Reach is a horizontal circle and a vertical band of less than 6.
            if ((q.X - f.X) * (q.X - f.X) + (q.Z - f.Z) * (q.Z - f.Z) <= radius * radius
                && MathF.Abs(q.Y - f.Y) < 6) st.Plots.Add(p);
        }
    }

    /// <summary>Draw, deliver and raise each net once a tick, then read the level back.</summary>
    void WaterTick(double now)
    {
        float dt = _slowDt;
        // With no water pieces at all, nothing runs, not even a pending rebuild.
        if (_pipes.Count + _pumps.Count + _tanks.Count + _waterUsers.Count + _plots.Count == 0) return;
        if (_waterDirty) RebuildWater(now);
        if (_reachDirty) RebuildReach();

        foreach (WaterNet net in _waterNets)
        {
            // What each tap asks for, and what each tank has room for.
            float want = 0, room = 0, stored = 0, can = 0;
            foreach (Structure u in net.Users) { WaterState s = u.Water!; s.Ask = Asks(u) * dt; want += s.Ask; }
            foreach (Structure k in net.Tanks) { room += MathF.Max(0, Holds(k) - k.Fill); stored += k.Fill; }
            bool pressed = net.Pipes.Count > 0;
            foreach (Structure p in net.Pumps)
            {
                WaterState s = p.Water!;
                s.Can = PumpCan(p, dt, now, pressed && want + room > 0.001f);
                if (!pressed) s.Can = 0;
                can += s.Can;
            }
            // The line's limit caps what moves this tick; the pumps serve the
            // taps first, the tanks cover the rest and take what is left over.
            float line = pressed ? net.Limit * dt : 0;
            float toWant = MathF.Min(want, line);
            float standpipe = MathF.Min(can, toWant);
            float fromTanks = MathF.Min(stored, toWant - standpipe);
            // At most one of fromTanks and feedable is above zero. fromTanks needs the pumps to fall
            // short of toWant, and that leaves them nothing over for feedable.
            float feedable = MathF.Max(0, MathF.Min(MathF.Min(can - standpipe, room), line - standpipe - fromTanks));
            float tankable = standpipe + feedable;
            float raised = 0;
            foreach (Structure p in net.Pumps) raised += Raise(p, can > 0 && tankable > 0 ? tankable * p.Water!.Can / can : 0, dt);
            // A shortfall comes off the tank share first and only then off the taps. fromTanks is
            // not raised to cover it.
            if (raised < tankable - 1e-4f)
            {
                // The pumps raised less than was asked of them.
                float excess = tankable - raised, drop = MathF.Min(feedable, excess);
                feedable -= drop;
                standpipe = MathF.Max(0, standpipe - (excess - drop));
            }
            float delivered = standpipe + fromTanks;
            foreach (Structure u in net.Users) Deliver(u, want > 0 ? delivered * u.Water!.Ask / want : 0, dt);
            // A surplus goes into the tanks by their room, a shortfall is drawn
            // from them by their fill.
            float moved = feedable - fromTanks;
            if (net.Tanks.Count > 0 && MathF.Abs(moved) > 1e-6f)
                foreach (Structure k in net.Tanks)
                {
                    // Weights sum to 1. A surplus is shared by free room and a shortfall by fill,
                    // both taken at the start of the tick.
                    float w = moved > 0
                        ? room > 0 ? MathF.Max(0, Holds(k) - k.Fill) / room : 0
                        : stored > 0 ? k.Fill / stored : 0;
                    k.Fill = Math.Clamp(k.Fill + moved * w, 0, Holds(k));
                }
            // Tanks on a pressed line even out their levels with whatever the
            // line has to spare.
            float equalize = 0f;
            if (pressed && net.Tanks.Count > 1)
            {
                float have = 0, holds = 0;
                foreach (Structure k in net.Tanks) { have += k.Fill; holds += Holds(k); }
                net.Level = holds > 0 ? have / holds : 0;
                float withdraw = 0;
                foreach (Structure k in net.Tanks) withdraw += MathF.Max(0, k.Fill - net.Level * Holds(k));
                float spare = MathF.Max(0, line - delivered - feedable);
                if (withdraw > 0.05f && spare > 0)
                {
                    // Example: two tanks of 100 holding 80 and 20 give Level 0.5 and withdraw 30.
                    // With spare 15, f is 0.5 and they end at 65 and 35. What leaves the fuller
                    // tanks equals what enters the emptier ones.
                    float f = MathF.Min(1, spare / withdraw);
                    foreach (Structure k in net.Tanks)
                        k.Fill = Math.Clamp(k.Fill + (net.Level * Holds(k) - k.Fill) * f, 0, Holds(k));
                    equalize = withdraw * f;
                }
            }
            net.Stored = 0; net.Room = 0; net.Holds = 0;
            foreach (Structure k in net.Tanks)
            {
                LevelNews(k, now, "water");
                net.Stored += k.Fill;
                net.Room += Holds(k) - k.Fill;
                net.Holds += Holds(k);
            }
            // What this net actually moved this tick.
            net.Rate = (delivered + feedable + equalize) / dt;
            if (pressed && (net.Rate > 0.001f || net.Stored > 0.5f)) net.WetUntil = now + Waterworks.PipeDrain;
            // levelling counts only when equalizing was the only thing the net moved this tick.
            if (pressed) Route(net, now, standpipe + feedable > 0.0001f, fromTanks > 0.0001f, feedable > 0.0001f, equalize > 0.0001f && delivered + feedable <= 0.0001f);
        }

        // A crank holding water that its net has no use for runs over where it stands.
        foreach (Structure p in _pumps)
        {
            if (p.Piece != Piece.Crank || p.Fill <= 0.001f) continue;
            WaterNet? net = p.Water!.Net;
            bool pipes = net != null && net.Pipes is { Count: > 0 };
            // The crank empties in full when it has no pipes, or when its net has neither tank
            // room nor a tap asking.
            if (!pipes || (!(net!.Room > 0.01f) && !net.Users.Exists(u => u.Water!.Ask > 0f))) RunOver(p, p.Fill);
        }

        PlotTick(dt, now);
    }

    /// <summary>Litres per second this tap or spout would like, and so has to be withdrawn from its head.</summary>
    float Asks(Structure u)
    {
        if (u.Off) return 0;
        if (u.Piece == Piece.Spout) return RateOf(u);
        WaterState st = u.Water!;
        List<Structure>? wet = st.Plots;
        // With no plots in reach, the sprinkler stops and asks for nothing.
        if (wet == null || wet.Count <= 0) { st.Busy = false; return 0; }
        bool short_ = false, soaked = true;
        foreach (Structure p in wet)
        {
            if (p.Wet < Waterworks.SprinklerAsk) short_ = true;
            if (p.Wet < Waterworks.SprinklerWet - 1) soaked = false;
        }
        // Once running, the sprinkler keeps on until every plot is soaked,
        // so it does not hunt around the threshold.
        st.Busy = short_ || (st.Busy && !soaked);
        return st.Busy ? RateOf(u) : 0;
    }

    /// <summary>Put what the tap was allowed out where it sits, and wet whatever is under it.</summary>
    void Deliver(Structure u, float litres, float dt)
    {
        WaterState st = u.Water!;
        float share = st.Ask > 0 ? Math.Clamp(litres / st.Ask, 0, 1) : 0;
        // Flow is written even when nothing came, so a tap that got no water is shown stopped.
        u.Flow = litres / dt;
        SetRunning(u, litres > 0.0001f);
        if (litres <= 0.0001f) return;
        bool spout = u.Piece == Piece.Spout;
        if (spout) { Vector3 f = FootOf(u); PutWater(f.X, f.Z, litres); }
        if (st.Plots == null) return;
        foreach (Structure p in st.Plots)
            if (spout) WetPlot(p, Waterworks.SpoutWet * share, false, "spout", -1f);
            else WetPlot(p, Waterworks.SprinklerGain * share * dt, true, "sprinkler", Waterworks.SprinklerWet);
    }

    /// <summary>How much this head may lift this tick. Estimated here, taken in Raise.</summary>
    float PumpCan(Structure p, float dt, double now, bool wanted)
    {
        WaterState st = p.Water!;
        // A crank gives what it holds.
        if (p.Piece == Piece.Crank)
        {
            if (!wanted) return 0;
            return p.Fill;
        }
        st.Busy = !p.Off && wanted && Intake(p, now) != null;
        if (!st.Busy) return 0;
        // Power reads as a percentage. For example, RateOf 2, PumpScale 1, Power 50 and dt 0.5
        // give 0.5 litres.
        return RateOf(p) * PumpScale * p.Power / 100 * dt;
    }

    /// <summary>Raise up to <paramref name="litres"/> and return what was actually moved; a crank gives from what it holds.</summary>
    float Raise(Structure p, float litres, float dt)
    {
        if (p.Piece == Piece.Crank)
        {
            litres = MathF.Min(litres, p.Fill);
            p.Fill -= litres;
            p.Flow = litres / dt;
            return litres;
        }
        WaterState st = p.Water!;
        float took = 0;
        if (litres > 0.0001f && st.Intake is { } intake)
        {
            if (_plugins.Listens<PumpEvent>())
            {
                PumpEvent ev = Fire(new PumpEvent { Structure = Handle(p), Litres = litres });
                // A listener may cancel or resize the draw. A non-finite amount counts as 0, and
                // any other amount is clamped to 0..100000.
                litres = ev.Cancelled || !float.IsFinite(ev.Litres) ? 0 : Math.Clamp(ev.Litres, 0, 100000f);
            }
            // An emptied source clears the intake.
            if (litres > 0)
                took = TakeWater(intake.X, intake.Z, litres);
            // An empty draw clears the intake. Intake then returns null until IntakeAt passes, so
            // the pump idles until the next four-second search.
            if (litres > 0 && took <= 0) st.Intake = null;
        }
        p.Flow = took / dt;
        SetRunning(p, took > 0.0001f);
        return took;
    }

    /// <summary>Where this pump draws from: the spot under it or the nearest ring of water around it, looked up again every four seconds.</summary>
    Vector3? Intake(Structure p, double now)
    {
        WaterState st = p.Water!;
        if (st.Intake is { } drew && now < st.IntakeAt && WaterDepth(drew.X, drew.Z) >= Waterworks.PumpDepth) return drew;
        // A failed search is cached as well, so a pump with no water near it searches at most once
        // every four seconds.
        if (st.Intake == null && now < st.IntakeAt) return null;
        st.IntakeAt = now + 4.0;
        Vector3 f = FootOf(p);
        st.Intake = null;
        if (WaterDepth(f.X, f.Z) >= Waterworks.PumpDepth) return st.Intake = f;
        // Rings are tried at radius 1.2, 2.2, 3.2 and so on, up to PumpReach, each at eight points
        // 45 degrees apart.
        for (float r = 1.2f; r <= Waterworks.PumpReach + .01f; r++)
            for (int t = 0; t < 8; t++)
            {
                float a = t * MathF.PI * 2 / 8, x = f.X + MathF.Cos(a) * r, z = f.Z + MathF.Sin(a) * r;
                if (WaterDepth(x, z) >= Waterworks.PumpDepth && MathF.Abs(WaterTop(x, z) - f.Y) < 6)
                    return st.Intake = new Vector3(x, WaterTop(x, z), z);
            }
        return null;
    }

    /// <summary>Pour what a crank holds out where it stands, over the plots it reaches.</summary>
    void RunOver(Structure p, float litres)
    {
        litres = MathF.Min(litres, p.Fill);
        if (litres <= 0) return;
        p.Fill -= litres;
        Vector3 f = FootOf(p);
        PutWater(f.X, f.Z, litres);
        List<Structure>? wet = p.Water?.Plots;
        if (wet != null)
            foreach (Structure s in wet) WetPlot(s, Waterworks.PourWet * litres / Waterworks.BucketLitres, true, "pump", -1f);
    }

    /// <summary>Report a tank's level once it has changed by the reporting threshold, with its handle.</summary>
    void LevelNews(Structure s, double now, string kind)
    {
        WaterState st = s.Water ??= new();
        float hold = Holds(s), frac = hold > 0 ? Math.Clamp(s.Fill / hold, 0, 1) : 0;
        if (frac == st.SentFill) return;
        // Reaching or leaving empty or full is always told.
        bool limit = (frac <= 0 || frac >= 1) != (st.SentFill <= 0 || st.SentFill >= 1) || frac <= 0 || frac >= 1;
        if (MathF.Abs(frac - st.SentFill) < 0.02f && !limit) return;
        // At most once a second, unless nothing has been sent yet.
        if (now - st.FillSent < 1.0 && st.SentFill >= 0) return;
        st.SentFill = frac;
        st.FillSent = now;
        st.Unsaved = true;
        SendStruct(s);
        if (_plugins.Listens<StoreLevelEvent>())
            Fire(new StoreLevelEvent { Structure = Handle(s), Kind = kind, Amount = s.Fill, Capacity = hold });
    }

    /// <summary>Mark each pipe of the net with the way water runs through it, sending only the pipes that changed.</summary>
    void Route(WaterNet net, double now, bool pumping, bool draining, bool filling, bool levelling)
    {
        bool standing = now < net.WetUntil;
        // The pattern packs the rounded rate and the state flags into low bits. It then toggles
        // one bit per running tap or pump, starting at bit 24 and wrapping after bit 62, so it
        // acts as a fingerprint rather than an exact key.
        long pat = (int)MathF.Round(net.Rate * 10f) | (standing ? 1 << 20 : 0)
            | (draining ? 0x200000L : 0) | (filling ? 0x400000L : 0) | (pumping ? 0x800000L : 0) | (levelling ? 0x80000L : 0);
        int b = 24;
        foreach (Structure u in net.Users) { if (u.Flow > 0.0001f) pat ^= 1L << b; b = b >= 62 ? 24 : b + 1; }
        foreach (Structure p in net.Pumps) { if (p.Flow > 0.0001f) pat ^= 1L << b; b = b >= 62 ? 24 : b + 1; }
        // Nothing changed that would move the lines.
        if (pat == net.Pattern) return;
        net.Pattern = pat;

        // Distance along the pipes from every source, then steps from every sink.
        const float inf = float.MaxValue;
        const int far = int.MaxValue;
        float[] from = new float[net.Nodes];
        int[] to = new int[net.Nodes];
        Array.Fill(from, inf);
        Array.Fill(to, far);
        var adj = new List<(int, float)>[net.Nodes];
        foreach (Structure p in net.Pipes)
        {
            WaterState s = p.Water!;
            float len = Vector3.Distance(SpanA(p), SpanB(p));
            (adj[s.NodeA] ??= []).Add((s.NodeB, len));
            (adj[s.NodeB] ??= []).Add((s.NodeA, len));
        }
        var q = new Queue<int>();
        void SeedAt(int node, bool source)
        {
            if (node < 0) return;
            if (source) { if (from[node] > 0) { from[node] = 0; q.Enqueue(node); } }
            else if (to[node] > 0) { to[node] = 0; q.Enqueue(node); }
        }
        // Sources are running pumps, all tank ends while draining, and above-level tanks while
        // levelling. Sinks are running taps, all tank ends while filling, and the remaining tanks
        // while levelling.
        if (net.Rate > 0.001f)
        {
            foreach (Structure p in net.Pumps) if (p.Flow > 0.0001f) SeedAt(p.Water!.NodeA, true);
            if (draining) foreach (int k in net.TankNodes) SeedAt(k, true);
            if (levelling) for (int k = 0; k < net.TankNodes.Count; k++) if (net.TankEnds[k].Fill > net.Level * Holds(net.TankEnds[k])) SeedAt(net.TankNodes[k], true);
            while (q.Count > 0)
            {
                int u = q.Dequeue();
                if (adj[u] != null)
                    foreach (var (v, len) in adj[u])
                        if (from[u] + len < from[v] - .001f)
                        {
                            from[v] = from[u] + len;
                            q.Enqueue(v);
                        }
            }

            foreach (Structure u in net.Users) if (u.Flow > 0.0001f) SeedAt(u.Water!.NodeA, false);
            if (filling) foreach (int k in net.TankNodes) SeedAt(k, false);
            if (levelling) for (int k = 0; k < net.TankNodes.Count; k++) if (net.TankEnds[k].Fill <= net.Level * Holds(net.TankEnds[k])) SeedAt(net.TankNodes[k], false);
            while (q.Count > 0)
            {
                int x = q.Dequeue();
                if (adj[x] != null)
                    foreach (var (y, _) in adj[x])
                        if (to[x] + 1 < to[y])
                        {
                            to[y] = to[x] + 1;
                            q.Enqueue(y);
                        }
            }
        }

        foreach (Structure p in net.Pipes)
        {
            WaterState s = p.Water!;
            float f = 0;
            int along = s.Along;
            if (net.Rate > 0.001f && from[s.NodeA] < inf && from[s.NodeB] < inf
                && to[s.NodeA] < far && to[s.NodeB] < far)
            {
                // A pipe runs from A to B only when A is nearer a source and B is nearer a sink.
                // Pipes where the two measures disagree, or tie, show no flow.
                if (from[s.NodeA] < from[s.NodeB] && to[s.NodeB] < to[s.NodeA]) { f = net.Rate; along = (int)(from[s.NodeA] * 10f); }
                else if (from[s.NodeB] < from[s.NodeA] && to[s.NodeA] < to[s.NodeB]) { f = -net.Rate; along = (int)(from[s.NodeB] * 10f); }
            }
            // A pipe is resent only when its flow moves by at least 0.04, its wet state flips, or
            // its along offset changes.
            bool sameFlow = MathF.Abs(f - p.Flow) < .04f;
            bool stays = standing == s.Wet;
            if (sameFlow && stays && along == s.Along) continue;
            p.Flow = f; s.Wet = standing; s.Along = along;
            SendStruct(p);
        }
    }
}
