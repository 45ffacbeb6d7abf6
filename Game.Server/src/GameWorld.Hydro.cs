using System.Diagnostics;
using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

/// <summary>The one shared, persistent world. Connections talk to it
/// through <see cref="Join"/>, <see cref="Apply"/>, and <see cref="Leave"/>.</summary>
public sealed partial class GameWorld
{
    /// <summary>The short name a /hud word or a 'hud hide' word asks about, null for a word no
    /// known box has (dotted names resolve here exactly as /game hide takes
    /// them; underscores and spaces read as dashes, /hud chat_bubble works).</summary>
    private static string HudName(string feature)
    {
        var w = (feature ?? "").Trim().ToLowerInvariant().Replace('_', '-').Replace(" ", "-");
        foreach (var (s, f) in HudFeatures) if (w == s || w == f) return s;
        // null although the type says non-null; callers check for it.
        return null!;
    }

    /// <summary>What the switches say now, names withdrawn when their feature stops and offered
    /// when it comes back (decided here, the moment settings load or /game sets a switch).</summary>
    private void ApplyHud(ServerProperties s)
    {
        var off = HudFeatures.Where(f => !s.Bool(f.Full)).Select(f => f.Short).ToHashSet();
        if (off.SetEquals(_hudOff)) return;                 // nothing changed
        // True whenever cosmetics changes state, in either direction. It must be read before
        // _hudOff is overwritten below.
        bool cosmeticsChanged = !off.Contains("cosmetics") == _hudOff.Contains("cosmetics");
        _hudOff.Clear(); _hudOff.UnionWith(off);
        foreach (var q in _players.Values) SendHud(q);
        if (cosmeticsChanged) foreach (var q in _players.Values) TellCosmetics(q);
    }

    /// <summary>Whether a player's own switch lets a feature be drawn: nobody switched (null or
    /// absent) means the running mode says.</summary>
    private bool HudShown(Player p, string feature)
        => p.Hud != null && p.Hud.TryGetValue(feature, out var shown) ? shown : !_hudOff.Contains(feature);

    /// <summary>The 'hud' message that carries the boxes the screen should hide: every box its
    /// player has switched off, or the running mode has where the player said nothing.</summary>
    private NetMsg HudMsg(Player p)
        => new() { T = "hud", Lines = HudFeatures.Select(f => f.Short)
                                    .Where(f => !HudShown(p, f)).ToList() };

    private void SendHud(Player p) => p.Conn.Send(HudMsg(p));

    /// <summary>Sets the box under its full dotted name, or a message's whole word away again so
    /// the running mode answers (shown null forgets what the player set). The word goes back to the
    /// player whose box this is, and only when their screen would change. An unknown word
    /// is nobody's to answer: nothing is sent.</summary>
    private void SetHud(Player p, string feature, bool? shown)
    {
        var name = HudName(feature);
        if (name == null) return;             // just a word, or nothing: the caller answers
        // Read before the change, so a reply goes out only when what the screen shows changes.
        bool was = HudShown(p, name);
        // A null shown removes the player's own switch; Hud is created on the first set.
        if (shown != null) (p.Hud ??= [])[name] = shown.Value; else p.Hud?.Remove(name);
        if (HudShown(p, name) != was) SendHud(p);
    }


    // ---- Waters that run on their own -------------------------------------
    // Every load square of running water holds a 32x32 grid of depth and bed height, and knows
    // its four neighbours' squares (or that there is none).

    private static int Cell(int ix, int iz) => (iz & (HN - 1)) * HN + (ix & (HN - 1));

    /// <summary>The world cell a square's point number stands on.</summary>
    private static long CellKey(HSquare s, int i)
        => WorldGen.Key(s.Cx * HN + (i & (HN - 1)), s.Cz * HN + (i >> 5));

    /// <summary>The world-metre spot at the middle of one of a load square's points.</summary>
    private static Vector2 CellMid(HSquare s, int i)
        => new((s.Cx * HN + (i & (HN - 1)) + 0.5f) * 2f, (s.Cz * HN + (i >> 5) + 0.5f) * 2f);

    /// <summary>The running-water square at a load square, null where none stands yet.</summary>
    private HSquare? Sq(int cx, int cz) => _hs.TryGetValue(WorldGen.Key(cx, cz), out var s) ? s : null;

    /// <summary>Clears all running water.</summary>
    private void HydroReset()
    {
        _hs.Clear();
        _springs.Clear();
        _lakeSquares.Clear();
        _lakeWoke.Clear();
        _lakeHeld.Clear(); _floodHeld.Clear(); _floodAsked.Clear();
        _hWant.Clear(); _hGone.Clear();
        Gen.HydroClear();
        Gen.SetLive(null);
    }

    /// <summary>Adds a milliseconds span to a timing slot.</summary>
    private void Spent(int part, long from, long to)
    {
        // Stopwatch ticks are turned into ms: at 10,000,000 ticks a second, 25,000 ticks is 2.5
        // ms.
        var ms = (to - from) * 1000.0 / Stopwatch.Frequency;
        _hSpent[part] += ms;
        _hMost[part] = Math.Max(_hMost[part], ms);
    }

    /// <summary>The counts behind the flow-performance log line.</summary>
    private string HydroCensus()
    {
        int wet = 0, awake = 0; double v = 0;
        foreach (var b in _hs.Values)
        {
            if (b.Awake) awake++;
            for (int i = 0; i < HNN; i++)
                if (b.Fx[i] == FxNone)
                {
                    if (b.H[i] > HydroRules.WetDepth) wet++;
                    // Each point is 2 m by 2 m, so depth times 4 gives m3; only plain points
                    // count.
                    v += b.H[i] * 2.0 * 2.0;
                }
        }
        var lap = $"steps {_hSpent[0]:0}/{_hMost[0]:0.0}, edges {_hSpent[1]:0}/{_hMost[1]:0.0}, sweep {_hSpent[2]:0}/{_hMost[2]:0.0}, send {_hSpent[3]:0}/{_hMost[3]:0.0} ms (all/most)";
        lap += $", {_hBytes / 1024.0:0.0} KB sent; {v:0} m3 in all, {_hToSea:0} m3 ran into the sea, {_hToRiver:0} into rivers, springs give {_springs.Values.Sum(s => s.Q):0.00} m3/s";
        var census = $"{_hs.Count} squares of running water ({awake} awake), {wet} wet 2 m squares, {_springs.Count} springs [{lap}]";
        // The figures restart after every census, so each log line covers one interval.
        _hToSea = _hToRiver = 0;
        Array.Clear(_hSpent); Array.Clear(_hMost);
        _hBytes = 0;
        return census;
    }

    /// <summary>The running square at a load square, built and grounded the first time; null
    /// once as many squares run as hydro.max-squares lets.</summary>
    private HSquare? HNeed(int cx, int cz)
    {
        long k = WorldGen.Key(cx, cz);
        if (_hs.TryGetValue(k, out var have)) return have;
        // At least four squares may always run, whatever the setting says.
        if (_hs.Count >= Math.Max(4, HydroRules.MaxSquares))
        {
            if (!_hFullWarned)
            {
                _hFullWarned = true;
                _log.LogWarning("Water runs in {Count} chunks at once, the most hydro.max-squares lets it: water reaching another soaks away at the edge", _hs.Count);
            }
            return null;
        }
        var b = new HSquare(cx, cz, Gen.HydroNeed(cx, cz));
        Array.Fill(b.Pub.Top, float.NaN);       // never sent: init differs from a dry square's 0
        // This fills G, so it must come before the lowest bed is sought.
        Ground(b, 0, 0, HN - 1, HN - 1);
        float minG = float.MaxValue;
        for (int i = 0; i < HNN; i++) minG = MathF.Min(minG, b.G[i]);
        // The floor is one metre below the lowest bed, rounded down: a lowest bed of 12.3 gives
        // 11.
        b.Floor = MathF.Floor(minG) - 1f;
        _hs[k] = b;
        // A square built again is no longer reported as gone.
        _hGone.Remove(k);
        // Links both ways, so each existing neighbour sees the new square.
        if ((b.E = Sq(cx + 1, cz)) is HSquare e) e.W = b;
        if ((b.W = Sq(cx - 1, cz)) is HSquare w) w.E = b;
        if ((b.S = Sq(cx, cz + 1)) is HSquare s) s.N = b;
        if ((b.N = Sq(cx, cz - 1)) is HSquare n) n.S = b;
        Wake(b);
        return b;
    }

    /// <summary>Forgets a square and everything that pointed at it.</summary>
    private void HDrop(HSquare sq)
    {
        // Unlinks the neighbours so none keeps a reference to the dropped square.
        if (sq.E != null) sq.E.W = null;
        if (sq.W != null) sq.W.E = null;
        if (sq.S != null) sq.S.N = null;
        if (sq.N != null) sq.N.S = null;
        _hs.Remove(sq.Key);
        // Only a square holding lake points can be in a lake's set.
        if (sq.Lakes != null)
            foreach (var set in _lakeSquares.Values) set.Remove(sq);
        Gen.HydroDrop(sq.Cx, sq.Cz);
        _hGone.Add(sq.Key);
        _watersDirty = true;
    }

    /// <summary>Wakes a square (depth change or ground change).</summary>
    private static void Wake(HSquare? sq) { if (sq != null) sq.Calm = 0; }

    /// <summary>Wakes a square and the four next to it, for what a change there sets in motion.</summary>
    private static void WakeAround(HSquare sq)
    {
        Wake(sq); Wake(sq.E); Wake(sq.W); Wake(sq.S); Wake(sq.N);
    }

    // ---- grounds ----------------------------------------------------------

    /// <summary>(Re)grounds a rectangle of a square in its load square's cell grid (inclusive):
    /// bed height is the mean of two opposite corners, except near a cave where it is the height
    /// at the middle; water on a plain point keeps its surface where it stood, and every point
    /// is classified again.</summary>
    private void Ground(HSquare sq, int k0, int j0, int k1, int j1)
    {
        // A rectangle of n points needs n+1 vertices across, so the whole square (0..31) reads 33
        // by 33 vertex heights.
        int pw = k1 - k0 + 2;
        var v = new float[pw * (j1 - j0 + 2)];
        for (int j = j0; j <= j1 + 1; j++)
            for (int k = k0; k <= k1 + 1; k++)
                v[(j - j0) * pw + (k - k0)] = Gen.VertexHeight(sq.Cx * HN + k, sq.Cz * HN + j);
        for (int j = j0; j <= j1; j++)
            for (int k = k0; k <= k1; k++)
            {
                int i = j * HN + k;
                var mid = CellMid(sq, i);
                float nb = Gen.Caves && Gen.CaveNear(mid.X, mid.Y) != null
                    ? Gen.HeightAt(mid.X, mid.Y)
                    : (v[(j - j0) * pw + (k + 1 - k0)] + v[(j + 1 - j0) * pw + (k - k0)]) * 0.5f;
                float old = sq.G[i];
                // This must be read before the bed is replaced: old bed plus depth is the surface
                // to keep. A point with bed 10 and 0.5 m of water that is dug to 9.8 holds 0.7 m;
                // raised to 11 it holds none.
                bool dug = sq.Fx[i] == FxNone && sq.H[i] > 0;
                sq.G[i] = nb;
                if (dug) sq.H[i] = MathF.Max(0, old + sq.H[i] - nb);
                Classify(sq, i);
            }
    }

    /// <summary>What a point is: dry ground, sea, a lake bed, a river bed that runs, or inside
    /// a cave.</summary>
    private void Classify(HSquare sq, int i)
    {
        var mid = CellMid(sq, i);
        float g = sq.G[i];
        byte fx = FxNone;
        // The lake reference is cleared first, so a point that stops being lake keeps none.
        if (sq.Lakes != null) sq.Lakes[i] = null;
        if (Gen.Caves && Gen.CaveGroundAt(mid.X, mid.Y, 1f)) fx = FxWall;   // shrink matches the mesh's wall allowance
        else if (g < 0) fx = FxSea;
        else
        {
            // A lake that reaches the point owns it.
            var lake = Gen.Rivers ? Gen.LakeAt(mid.X, mid.Y, 0.5f) : null;
            if (lake != null)
            {
                fx = FxLake;
                (sq.Lakes ??= new Lake[HNN])[i] = lake;
                if (!_lakeSquares.TryGetValue(lake.Id, out var set)) _lakeSquares[lake.Id] = set = [];
                set.Add(sq);
            }
            else if (Gen.Rivers)
            {
                var sp = Gen.SeedWater(mid.X, mid.Y, g);     // a river's own run
                // A river owns the point only where its level stands above the bed.
                if (sp.Kind == Water.River && sp.Level > g) { fx = FxRiver; sq.Lv[i] = sp.Level; }
            }
        }
        sq.Fx[i] = fx;
        if (fx != FxNone) sq.H[i] = 0;        // lake, river and cave points hold no depth of their own
    }

    /// <summary>The water surface of a point, whatever its kind holds.</summary>
    private static float Eta(HSquare s, int i) => s.Fx[i] switch
    {
        FxNone => s.G[i] + s.H[i],
        FxSea => MathF.Max(0, s.G[i]),
        FxLake => MathF.Max(s.Lakes![i].Level, s.G[i]),
        FxRiver => MathF.Max(s.Lv[i], s.G[i]),
        _ => s.G[i],
    };

    /// <summary>Adds depth to the point under a world position: capped at 30 m a visit,
    /// and where no square can be held it changes nothing.</summary>
    private void HydroPut(float x, float z, float depth)
    {
        // Rejects NaN, infinities, zero and negative depths.
        if (!float.IsFinite(depth) || depth <= 0) return;
        // Floor, not truncation, so x = -0.5 falls in point -1 of square -1.
        int ix = (int)MathF.Floor(x / 2f), iz = (int)MathF.Floor(z / 2f);
        var sq = HNeed(ix >> 5, iz >> 5);
        if (sq == null) return;
        int i = Cell(ix, iz);
        // Sea, lake, river and cave points take no depth.
        if (sq.Fx[i] != FxNone) return;
        sq.H[i] += MathF.Min(depth, 30);
        WakeAround(sq);
        Publish(sq);
    }

    /// <summary>Takes up to the given litres from the point under a position, then from its four
    /// neighbours; the litres actually found there.</summary>
    private float HydroTake(float x, float z, float litres)
    {
        int ix = (int)MathF.Floor(x / 2f), iz = (int)MathF.Floor(z / 2f);
        // want and got are metres of depth on one point; SquareLitres converts them.
        float want = litres / SquareLitres, got = 0;
        // Tries the centre, then east, west, south and north, and stops as soon as enough is
        // found.
        for (int i = 0; i < 5 && got < want; i++)
        {
            int qx = ix + (i == 1 ? 1 : i == 2 ? -1 : 0), qz = iz + (i == 3 ? 1 : i == 4 ? -1 : 0);
            // Taking never builds a square.
            var sq = Sq(qx >> 5, qz >> 5);
            if (sq == null) continue;
            int c = Cell(qx, qz);
            if (sq.Fx[c] != FxNone || sq.H[c] <= 0) continue;
            float part = MathF.Min(sq.H[c], want - got);
            sq.H[c] -= part; got += part;
            WakeAround(sq); Publish(sq);
        }
        return got * SquareLitres;
    }

    /// <summary>A lake's level moved: wakes the squares holding its points, unless the level is
    /// within 5 mm of the one that last woke them.</summary>
    private void HydroLakeMoved(Lake lake)
    {
        if (!_lakeSquares.TryGetValue(lake.Id, out var set) || set.Count == 0) return;
        // A level within 5 mm of the last waking one wakes nothing, so small ripples don't keep
        // squares awake.
        if (_lakeWoke.TryGetValue(lake.Id, out float woke) && MathF.Abs(woke - lake.Level) < 0.005f) return;
        _lakeWoke[lake.Id] = lake.Level;
        foreach (var sq in set) Wake(sq);
    }

    /// <summary>Lets the running water find a new shape: a river whose bed the change touches
    /// runs by itself, the points in reach are grounded again in the squares that stand (or, where
    /// water is seeded nearby, are built) and woken, and springs nearby are checked.</summary>
    private void HydroShaped(float x, float z, float radius)
    {
        if (!FlowOn) return;
        float half = radius + 4f;       // the 4 m the flow listens for change past a brush's ring
        if (Gen.Rivers)
            foreach (var r in Gen.RiversNear(x, z, half + 40))
                if (!Gen.RiverLive(r.Id) && Touches(r, x, z, radius)) RiverRun(r, "its bed was shaped");
        int x0 = (int)MathF.Floor((x - half) / 2f), x1 = (int)MathF.Floor((x + half) / 2f);
        int z0 = (int)MathF.Floor((z - half) / 2f), z1 = (int)MathF.Floor((z + half) / 2f);
        bool seeded = false;
        // The inner break leaves only the inner loop; the !seeded test stops the outer one.
        for (int qz = z0 - 1; qz <= z1 + 1 && !seeded; qz++)
            for (int qx = x0 - 1; qx <= x1 + 1; qx++)
            {
                if (!float.IsNaN(Gen.HydroTop(qx, qz))) { seeded = true; break; }     // a well's mark
                var s = new Vector2((qx + 0.5f) * 2f, (qz + 0.5f) * 2f);
                if (Gen.SeedWater(s.X, s.Y, Gen.HeightAt(s.X, s.Y)).Kind != Water.None) { seeded = true; break; }
            }
        for (int qz = z0 >> 5; qz <= z1 >> 5; qz++)
            for (int qx = x0 >> 5; qx <= x1 >> 5; qx++)
            {
                var sq = Sq(qx, qz) ?? (seeded ? HNeed(qx, qz) : null);     // no square left to wake: the edit is all
                if (sq == null) continue;
                // Clips the reach to this square's points: x0 = 60 in square 1 starts at point 28.
                int ka = Math.Max(0, x0 - qx * HN), kb = Math.Min(HN - 1, x1 - qx * HN);
                int ja = Math.Max(0, z0 - qz * HN), jb = Math.Min(HN - 1, z1 - qz * HN);
                if (ka > kb || ja > jb) continue;
                Ground(sq, ka, ja, kb, jb);
                // the flood answers given for these points no longer hold
                for (int jj = ja; jj <= jb; jj++)
                    for (int kk = ka; kk <= kb; kk++)
                    {
                        long k = CellKey(sq, jj * HN + kk);
                        // Dropping both lets these points be offered as floods again.
                        _floodHeld.Remove(k); _floodAsked.Remove(k);
                    }
                WakeAround(sq);      // what a new bed means to a square's points (and shoreline edges)
                Publish(sq);
            }
        // A spring nearby is buried or dug free as the ground over it changes.
        foreach (var sp in _springs.Values)
            if (Vector2.DistanceSquared(new Vector2((sp.Ix + 0.5f) * 2f, (sp.Iz + 0.5f) * 2f),
                                        new Vector2(x, z)) < (half + 4f) * (half + 4f)) Choke(sp);
    }

    /// <summary>True if a water brush's ring reaches any segment of a river's spline, widened by
    /// the river's width there: what decides that a river's bed just changed.</summary>
    private static bool Touches(River r, float x, float z, float radius)
    {
        var p = new Vector2(x, z);
        // Walks the segments from g to g+1, so End is the index of the last point.
        for (int i = r.End, g = 0; g < i; g++)
        {
            var a = r.P[g]; var d = r.P[g + 1] - a;
            // t projects the brush centre onto the segment, clamped to its ends; 1e-6 guards a
            // zero-length segment.
            float t = Math.Clamp(Vector2.Dot(p - a, d) / MathF.Max(1e-6f, d.LengthSquared()), 0, 1);
            float reach = radius + MathF.Max(r.W[g], r.W[g + 1]) + BrushMin;
            if (Vector2.DistanceSquared(a + d * t, p) < reach * reach) return true;
        }
        return false;
    }

    /// <summary>Fills or frees a river's spring as the ground by it changes: enough fill above its
    /// natural height stops it (its river runs dry), taking the spot clear carries it back.</summary>
    private void Choke(Spring sp)
    {
        var p = new Vector2((sp.Ix + 0.5f) * 2f, (sp.Iz + 0.5f) * 2f);
        bool was = sp.Choked;
        // A spring is choked once fill over its natural height reaches SpringBury, never less than
        // 5 cm.
        sp.Choked = Gen.HeightAt(p.X, p.Y) - Gen.NaturalAt(p.X, p.Y) >= MathF.Max(0.05f, HydroRules.SpringBury);
        if (was != sp.Choked)
        {
            _log.LogInformation("The spring of river {Id} {What}", sp.R.Id,
                sp.Choked ? "was filled in: the river below it runs dry" : "was dug free: it runs again");
            Wake(Sq(sp.Ix >> 5, sp.Iz >> 5));
            _watersDirty = true;
        }
    }

    /// <summary>Takes a river's water over from the generated show: the run goes to the squares
    /// along it, and its spring gives from then on.</summary>
    private void RiverRun(River r, string why)
    {
        // Guards against taking a river over twice.
        if (Gen.RiverLive(r.Id) || !FlowOn) return;
        // Cells whose boxes overlap between spline points are sampled once. NaN marks a cell the
        // river does not cover.
        var seen = new Dictionary<long, float>();
        for (int i = r.End, g = 0; g <= i; g++)
        {
            float reach = r.W[g] + BrushMin;
            int ax = (int)MathF.Floor((r.P[g].X - reach) / 2f), bx = (int)MathF.Floor((r.P[g].X + reach) / 2f);
            int az = (int)MathF.Floor((r.P[g].Y - reach) / 2f), bz = (int)MathF.Floor((r.P[g].Y + reach) / 2f);
            for (int qz = az; qz <= bz; qz++)
                for (int qx = ax; qx <= bx; qx++)
                {
                    long k = WorldGen.Key(qx, qz);
                    if (seen.ContainsKey(k)) continue;
                    float cx = (qx + 0.5f) * 2f, cz = (qz + 0.5f) * 2f;
                    float g0 = Gen.HeightAt(cx, cz);
                    var sp = Gen.SeedWater(cx, cz, g0);
                    // the river's own level where its bed lies below it
                    seen[k] = sp.Kind == Water.River && sp.Id == r.Id && sp.Level > g0 ? sp.Level : float.NaN;
                }
        }
        // Points are classified again only after the river is marked live; those that come out
        // plain take the river's depth below.
        Gen.AddLive(r.Id);
        int took = 0;
        foreach (var (k, lv) in seen)
            if (!float.IsNaN(lv))
            {
                // The key is split as x in the high 32 bits and z in the low 32.
                var (qx, qz) = ((int)(k >> 32), (int)k);
                var sq = HNeed(qx >> 5, qz >> 5);
                if (sq == null) continue;
                int i = Cell(qx, qz);
                Classify(sq, i);
                // Max keeps any deeper water already standing there.
                if (sq.Fx[i] == FxNone) { sq.H[i] = MathF.Max(sq.H[i], lv - sq.G[i]); WakeAround(sq); took++; }
            }
        foreach (var sq in _hs.Values) Publish(sq);
        // The spring stands at the river's first spline point.
        var spring = new Spring { R = r, Full = r.Carries, Ix = (int)MathF.Floor(r.P[0].X / 2f), Iz = (int)MathF.Floor(r.P[0].Y / 2f) };
        _springs[r.Id] = spring;
        // This can build nothing once the square limit is reached; Step then skips the spring
        // because its square is absent.
        HNeed(spring.Ix >> 5, spring.Iz >> 5);        // its spring's own square runs from its first flow
        Choke(spring);
        _liveDirty = true;
        _watersDirty = true;
        _log.LogInformation("River {Id} runs by itself now ({Why}): {Squares} squares of its water taken over, its spring gives {Q:0.00} m3/s",
            r.Id, why, took, spring.Q);
    }

    // ---- the water simulation ----------------------------------------------

    /// <summary>One tick of running water: the awake squares and their neighbours step, the edges
    /// are brought up to date, and now and then the sweep, the soak and the send run.</summary>
    private void HydroTick(double now)
    {
        if (!FlowOn || _hs.Count == 0)
        {
            if (_hGone.Count > 0 || _liveDirty) HydroSend(now);     // still settled rivers say their farewell
            return;
        }
        _work.Clear();
        // Work flags from the last tick are cleared before the queue is rebuilt.
        foreach (var s in _hs.Values) s.Work = false;
        // An awake square queues itself and its four neighbours.
        foreach (var s in _hs.Values)
            if (s.Awake) { QueueWork(s); QueueWork(s.E); QueueWork(s.W); QueueWork(s.S); QueueWork(s.N); }
        if (_work.Count > 0)
        {
            // Substeps keep each one short enough that the fastest wave, sqrt(Grav*depth) plus the
            // speed limit, crosses at most 1.4 m of a 2 m point. With Grav 9.81, 1 m of depth and
            // a limit of 3, pace is about 6.13. A 0.5 s step then splits into ceil(0.5/0.228) = 3
            // substeps. There is never less than 1 substep or more than 8.
            float pace = MathF.Sqrt(Grav * MathF.Max(1f, _hDeep)) + MathF.Max(0.5f, HydroRules.MaxSpeed);
            int ticks = Math.Clamp((int)MathF.Ceiling(HStep / (1.4f / pace)), 1, 8);
            long a0 = Stopwatch.GetTimestamp();
            for (int k = 0; k < ticks; k++) Step(HStep / ticks);
            long a1 = Stopwatch.GetTimestamp();
            Edges();
            Spent(0, a0, a1); Spent(1, a1, Stopwatch.GetTimestamp());
        }
        long s0 = Stopwatch.GetTimestamp();
        // The sweep runs every 2 s, and the soak every 5 s with a matching 5 s span.
        if (now >= _hSlowAt)
        {
            _hSlowAt = now + 2;
            Sweep(now);
        }
        if (now >= _hSoakAt)
        {
            _hSoakAt = now + 5;
            SoakResting(5f);
        }
        long s1 = Stopwatch.GetTimestamp();
        if (now >= _hSendAt)
        {
            // The send interval is held to 0.05..5 s.
            _hSendAt = now + Math.Clamp(HydroRules.SendSeconds, 0.05f, 5f);
            HydroSend(now);
        }
        // Slot 2 covers the sweep and soak, and slot 3 the send.
        Spent(2, s0, s1); Spent(3, s1, Stopwatch.GetTimestamp());
    }

    /// <summary>One step of the flow over the queued squares: the face flows, each point's outflow
    /// capped at what it holds, the springs, the flood events and the lakes' share, then the
    /// depths applied, soaked and published.</summary>
    private void Step(float dt)
    {
        // scratch: what reached each point, edge cap decisions, what the lakes gained or lost
        _hStamp++; _touched.Clear(); _lakeNet.Clear(); _floods.Clear();
        // deep starts at 1, so _hDeep, which sets the next substep count, never falls below 1 m.
        float deep = 1f;
        // phase A: this tick's cells
        foreach (var sq in _work) Touch(sq);
        // The phase order matters: 0 sets every face's flux, 1 sums each point's outflow, the loop
        // below turns that sum into a cap, and 2 moves water with the capped flux. Moving water
        // before the cap exists would let a point drain below zero.
        Faces(0, dt);
        Faces(1, dt);
        foreach (var sq in _touched)
            for (int i = 0; i < HNN; i++)
            {
                float o = sq.Out[i];
                // Each point's summed outflow becomes a scale factor so the point never sends more
                // than it holds. A face moves q*dt/2 m of depth, so the cap is H*2/(o*dt). With
                // 0.1 m held, 0.4 of outflow and dt 1, the factor is 0.5 and every outgoing face
                // is halved. Points with no outflow, and non-plain points, keep 1.
                sq.Out[i] = o <= 0 || sq.Fx[i] != FxNone ? 1f
                          : MathF.Min(1f, sq.H[i] * 2f / (o * dt));
            }
        Faces(2, dt);
        // springs: they give at their own rate
        foreach (var sp in _springs.Values)
        {
            if (sp.Q <= 0) continue;
            var sq = Sq(sp.Ix >> 5, sp.Iz >> 5);
            if (sq == null || !sq.Work) continue;
            int i = Cell(sp.Ix, sp.Iz);
            // Q m3/s spread over a 4 m2 point gives Q*dt/4 m of depth. A spring gives only while
            // its square is queued and its point is plain.
            if (sq.Fx[i] == FxNone) sq.D[i] += sp.Q * dt / 4;
        }
        // queued flood offers become cancellable events
        foreach (var (sq, c, from, lake) in _floods)
        {
            long k = CellKey(sq, c);
            // Each point is asked once. HydroShaped clears the answer when the ground there
            // changes.
            if (!_floodAsked.Add(k)) continue;
            var mid = CellMid(sq, c);
            // A cancelled flood is recorded in _floodHeld, and any gain the point had this step is
            // dropped.
            if (Fire(new FloodEvent { X = mid.X, Y = sq.G[c], Z = mid.Y,
                From = from == FxLake ? "lake" : from == FxSea ? "sea" : "river",
                Lake = lake != null ? LakeFace(lake) : null }).Cancelled)
            { _floodHeld.Add(k); sq.D[c] = MathF.Min(sq.D[c], 0); }
        }
        // the lakes feel the net of what crossed their rims
        foreach (var (lake, v) in _lakeNet)
        {
            // v is in m3; LitresPerCube is held to at least 0.5.
            float net = v * MathF.Max(0.5f, FlowRules.LitresPerCube);
            // When a drain finds less than half of what it asked for, the lake is held for one
            // second.
            if (net > 0) _ = LakeGive(lake, net, "run in");
            else if (net < 0 && LakeTake(lake, -net, "drained") < -net * 0.5f)
                _lakeHeld[lake.Id] = Now + 1;
        }
        // phase B: apply, sink, rest where flat, record where everything stands
        float deepEnough = MathF.Max(0.0005f, HydroRules.WetDepth);
        foreach (var sq in _touched)
        {
            float peak = 0;
            for (int i = 0; i < HNN; i++)
            {
                float d = sq.D[i];
                if (d == 0 || sq.Fx[i] != FxNone) continue;
                float h = sq.H[i] + d;
                // Anything under 10 µm is dried to exactly zero.
                if (h < 1e-5f) h = 0;
                sq.H[i] = h;
                peak = MathF.Max(peak, MathF.Abs(d));
                if (h > deep) deep = h;
            }
            // Only queued squares soak; squares stepped only as neighbours keep their water.
            if (sq.Work)
            {
                // still water shallower than SoakBelow soaks away at one rate, deeper still water at another
                float soak = MathF.Max(0, FlowRules.SoakPerSecond) * dt, parked = MathF.Max(0, FlowRules.PoolSoakPerSecond) * dt;
                float heavy = FlowRules.SoakBelow;
                for (int i = 0; i < HNN; i++)
                {
                    float h = sq.H[i];
                    if (h <= 0 || sq.Fx[i] != FxNone) continue;
                    if (!Still(sq, i, h)) continue;
                    h -= h < heavy ? soak : parked;
                    // Still water thinner than half of WetDepth goes at once instead of soaking
                    // down slowly.
                    if (h < deepEnough * 0.5f && h < heavy) h = 0;     // thin water dries out
                    sq.H[i] = MathF.Max(0, h);
                }
            }
            // Calm counts quiet steps up to 31; any step that moves more than CalmDepth resets it.
            sq.Calm = peak < HydroRules.CalmDepth ? Math.Min(sq.Calm + 1, 31) : 0;
            Publish(sq);
        }
        _hDeep = deep;
    }

    /// <summary>True when the flow through a point's four faces is small beside its depth.</summary>
    private static bool Still(HSquare sq, int i, float h)
    {
        // These masks and shifts fix a row at 32 points.
        int k = i & (HN - 1), j = i >> 5;
        // A point's west and north faces are stored on the point before it, or on the neighbour
        // square's last column (i+HN-1) or last row (i+HNN-HN). With no neighbour they count as zero.
        float across = MathF.Abs(sq.Qx[i])
            + MathF.Abs(k > 0 ? sq.Qx[i - 1] : sq.W?.Qx[i + HN - 1] ?? 0f)
            + MathF.Abs(sq.Qz[i])
            + MathF.Abs(j > 0 ? sq.Qz[i - HN] : sq.N?.Qz[i + HNN - HN] ?? 0f);
        // Half the summed flow through the four faces is compared with 5% of depth. At 0.2 m deep,
        // the faces together must carry under 0.02.
        return across * 0.5f < 0.05f * h;
    }

    /// <summary>Starts one square's step this tick with empty scratch.</summary>
    private void Touch(HSquare sq)
    {
        // _hStamp changes every Step, so a square's scratch is cleared once per step however many
        // faces touch it.
        if (sq.Stamp == _hStamp) return;
        sq.Stamp = _hStamp;
        Array.Clear(sq.Out); Array.Clear(sq.D);
        _touched.Add(sq);
    }

    /// <summary>Runs one phase over every east and south face of the queued squares, and over the
    /// edges they share with a resting west or north neighbour.</summary>
    private void Faces(int phase, float dt)
    {
        foreach (var sq in _work)
        {
            for (int j = 0; j < HN; j++)
            {
                int row = j * HN;
                for (int k = 0; k < HN; k++)
                {
                    int a = row + k;
                    // The last column's east face joins the east neighbour's first column in the
                    // same row. Without a neighbour, the face carries nothing.
                    if (k < HN - 1) Face(phase, sq, a, sq, a + 1, ref sq.Qx[a], dt);
                    else if (sq.E != null) Face(phase, sq, a, sq.E, row, ref sq.Qx[a], dt);
                    else sq.Qx[a] = 0;
                    if (j < HN - 1) Face(phase, sq, a, sq, a + HN, ref sq.Qz[a], dt);
                    else if (sq.S != null) Face(phase, sq, a, sq.S, k, ref sq.Qz[a], dt);
                    else sq.Qz[a] = 0;
                }
            }
            // edges shared with a resting neighbour are worked from here
            if (sq.W is { Work: false } w)
                for (int j = 0; j < HN; j++)
                    Face(phase, w, j * HN + HN - 1, sq, j * HN, ref w.Qx[j * HN + HN - 1], dt);
            // HNN - HN is the first point of the last row, 31*32.
            if (sq.N is { Work: false } n)
                for (int k = 0; k < HN; k++)
                    Face(phase, n, HNN - HN + k, sq, k, ref n.Qz[HNN - HN + k], dt);
        }
    }

    private void Face(int phase, HSquare a, int ia, HSquare b, int ib, ref float q, float dt)
    {
        switch (phase) {
        case 0:
            q = Flux(a, ia, b, ib, q, dt);
            break;
        case 1:
            // Phase 1 charges each face's flux to the point the water leaves.
            if (q > 0) { Touch(a); a.Out[ia] += q; }
            else if (q < 0) { Touch(b); b.Out[ib] -= q; }
            break;
        default:
            if (q == 0) break;
            // The flux is scaled by the cap of the point the water leaves.
            q *= q > 0 ? a.Out[ia] : b.Out[ib];
            float lift = q * dt / 2f;
            Touch(a); Touch(b);
            // Equal and opposite lifts keep water conserved between two plain points.
            Move(a, ia, -lift, b, ib);
            Move(b, ib, lift, a, ia);
            break;
        }
    }

    /// <summary>Applies one lift: onto a plain point, or into sea, river or lake, where it is
    /// tallied instead; water leaving a nearly dry point may be offered as a flood.</summary>
    private void Move(HSquare s, int i, float d, HSquare from, int fi)
    {
        if (s.Fx[i] == FxNone) { s.D[i] += d; return; }
        // These tallies are net: water the sea or a river gives back is subtracted.
        if (s.Fx[i] == FxSea) _hToSea += d * 2f * 2f;
        else if (s.Fx[i] == FxRiver) _hToRiver += d * 2f * 2f;
        if (s.Fx[i] == FxLake && s.Lakes![i] is Lake lake)
            _lakeNet[lake] = _lakeNet.GetValueOrDefault(lake) + d * 2f * 2f;
        // d is negative here when sea, river or lake gives water to the plain point from, which
        // gets the matching lift in the other Move call. Only a point at or under WetDepth is
        // offered, and only while a plugin listens for FloodEvent.
        if (d < 0 && from.Fx[fi] == FxNone && from.H[fi] <= HydroRules.WetDepth && _plugins.Listens<FloodEvent>())
            _floods.Add((from, fi, s.Fx[i], s.Fx[i] == FxLake ? s.Lakes![i] : null));
    }
}
