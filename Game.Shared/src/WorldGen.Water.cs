using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;

namespace Game.Shared;

public sealed partial class WorldGen
{
    const float LakeCell = 256f, RiverCell = 384f, RiverStep = 10f, Bank = 12f, RiverReach = 1520f;
    const long RiverFlag = 1L << 62;

    /// <summary>Whether the world has rivers and lakes; without them the sea is the only water.</summary>
    public bool Rivers { get; private set; } = true;
    /// <summary>The lakes that are not full, by id, 0 to 1.</summary>
    public IReadOnlyDictionary<long, float> Fills => _fills;
    /// <summary>The rivers whose water the running water carries now, in place of the generated show.</summary>
    public IReadOnlyCollection<long> LiveRivers => _live;
    /// <summary>Whether any loose water stands anywhere.</summary>
    public bool HydroAny => !_hydro.IsEmpty;

    HashSet<long> _wetShut = [];
    int _style = 1;
    readonly Dictionary<long, float> _fills = new();
    readonly HashSet<long> _live = new();
    readonly ConcurrentDictionary<long, Lake?> _lakeCells = new();
    readonly ConcurrentDictionary<long, River?> _riverCells = new();
    readonly ConcurrentDictionary<long, HydroTile> _hydro = new();

    /// <summary>Turns rivers and lakes on or off, leaving out the ones listed; the style is the layout of waters
    /// the world was built with.</summary>
    public void SetWaters(bool on, List<long>? shut, int style)
    {
        if (style != _style) { _lakeCells.Clear(); _riverCells.Clear(); }
        Rivers = on;
        _wetShut = shut is null ? [] : [.. shut];
        _style = style;
        _near.Clear();
    }

    /// <summary>The ground cut by the lakes' basins and the rivers' beds.</summary>
    public float RawHeight(float x, float z)
    {
        float h = BaseRaw(x, z);
        if (!Rivers) return h;
        var near = NearOf(x, z);
        foreach (var l in near.Lakes)
        {
            float d = Vector2.Distance(new(x, z), new(l.X, l.Z));
            if (d < l.R + Bank) h = MathF.Min(h, d < l.R ? l.L0 - l.D * (1 - d * d / (l.R * l.R)) : l.L0 + (d - l.R));
        }
        foreach (var (r, g) in near.Runs)
        {
            var (d, t) = Seg(r.P[g], r.P[g + 1], x, z);
            float w = r.W[g] + (r.W[g + 1] - r.W[g]) * t;
            if (d >= w + Bank) continue;
            float lv = r.L[g] + (r.L[g + 1] - r.L[g]) * t, e = d / w;
            h = MathF.Min(h, d < w ? lv - (0.6f + 0.25f * w) * (1 - e * e) : lv + (d - w));
        }
        return h;
    }

    /// <summary>The water the world itself puts over a column with this ground: the sea below sea level, a lake
    /// whose water stands over it, or the run of a river that does not run by itself (whatever its level).</summary>
    public WaterSpot SeedWater(float x, float z, float ground)
    {
        if (ground < SeaLevel) return new WaterSpot { Kind = Water.Sea, Level = SeaLevel };
        if (!Rivers) return default;
        var near = NearOf(x, z);
        foreach (var l in near.Lakes)
            if (l.Level > ground && Vector2.DistanceSquared(new(x, z), new(l.X, l.Z)) < l.R * l.R)
                return new WaterSpot { Kind = Water.Lake, Level = l.Level, Id = l.Id };
        WaterSpot best = default;
        float near2 = float.MaxValue;
        foreach (var (r, g) in near.Runs)
        {
            if (_live.Contains(r.Id)) continue;
            var (d, t) = Seg(r.P[g], r.P[g + 1], x, z);
            float w = r.W[g] + (r.W[g + 1] - r.W[g]) * t, e = d / w;
            if (d >= w || d >= near2) continue;
            near2 = d;
            // The current runs down the river, fastest in the middle.
            var along = Vector2.Normalize(r.P[g + 1] - r.P[g]) * MathF.Min(2.2f, 0.5f + 0.3f * r.Carries) * (1 - e * e);
            best = new WaterSpot { Kind = Water.River, Level = r.L[g] + (r.L[g + 1] - r.L[g]) * t, Id = r.Id, Flow = along };
        }
        return best;
    }

    /// <summary>The water over a column: the world's own, or loose water standing higher.</summary>
    public WaterSpot WaterOver(float x, float z) => WaterOver(x, z, HeightAt(x, z));

    /// <inheritdoc cref="WaterOver(float, float)"/>
    public WaterSpot WaterOver(float x, float z, float ground)
    {
        var w = SeedWater(x, z, ground);
        if (w.Level <= ground) w = default;
        int i = (int)MathF.Floor(x / 2f), j = (int)MathF.Floor(z / 2f);
        float top = HydroTop(i, j);
        if (top > ground && (w.Kind == Water.None || top > w.Level + 1e-4f))
        {
            // Loose water runs down its own surface.
            float Side(int a, int b) { float s = HydroTop(a, b); return float.IsNaN(s) ? top : s; }
            var flow = new Vector2(Side(i - 1, j) - Side(i + 1, j), Side(i, j - 1) - Side(i, j + 1)) * 5f;
            w = new WaterSpot { Kind = Water.Loose, Level = top, Flow = flow.Length() > 2.5f ? Vector2.Normalize(flow) * 2.5f : flow };
        }
        return w;
    }

    /// <summary>The water's surface over a column; the sea's level where there is no water.</summary>
    public float Sea(float x, float z) => WaterOver(x, z).Level;

    /// <summary>Which way and how fast the water over a column runs.</summary>
    public Vector2 FlowAt(float x, float z) => WaterOver(x, z).Flow;

    // ---- lakes --------------------------------------------------------------

    /// <summary>Sets how full a lake is; a full one leaves <see cref="Fills"/>.</summary>
    public void SetFill(long id, float fill)
    {
        fill = Math.Clamp(fill, 0f, 1f);
        if (fill >= 1f) _fills.Remove(id); else _fills[id] = fill;
        if (_lakeCells.TryGetValue(id, out var l) && l != null) l.Fill = fill;
    }

    /// <summary>A lake by its id; null for none, or one left out.</summary>
    public Lake? LakeById(long id) =>
        Rivers && !_wetShut.Contains(id) && _lakeCells.GetOrAdd(id, MakeLake) is { } l && l.Id == id ? l : null;

    /// <summary>The lake whose basin reaches a column, its rim widened by <paramref name="pad"/>.</summary>
    public Lake? LakeAt(float x, float z, float pad)
    {
        if (!Rivers) return null;
        foreach (var l in NearOf(x, z).Lakes)
            if (Vector2.Distance(new(x, z), new(l.X, l.Z)) < l.R + pad) return l;
        return null;
    }

    /// <summary>The lakes that reach within a radius of a point.</summary>
    public IEnumerable<Lake> LakesNear(float x, float z, float radius) =>
        LakesAround(x, z, radius + 40f).Where(l => Vector2.Distance(new(x, z), new(l.X, l.Z)) < radius + l.R);

    /// <summary>The lakes whose middles lie in the cells within reach of a point.</summary>
    IEnumerable<Lake> LakesAround(float x, float z, float reach)
    {
        if (!Rivers) yield break;
        for (int j = CellOf(z - reach, LakeCell); j <= CellOf(z + reach, LakeCell); j++)
            for (int i = CellOf(x - reach, LakeCell); i <= CellOf(x + reach, LakeCell); i++)
                if (_lakeCells.GetOrAdd(Key(i, j), MakeLake) is { } l && !_wetShut.Contains(l.Id)) yield return l;
    }

    /// <summary>A cell's lake, if it has one: a round basin on ground high and level enough to hold it, its full
    /// level just under the lowest of its rim.</summary>
    Lake? MakeLake(long key)
    {
        int cx = (int)(key >> 32), cz = (int)key;
        var r = new Rng(Hash.H2(cx, cz, Seed ^ 0x1A4E ^ _style * 0x3779));
        if (r.Next() > 0.45) return null;
        float R = 10 + 16 * r.NextF();
        float x = (cx + 0.2f + 0.6f * r.NextF()) * LakeCell, z = (cz + 0.2f + 0.6f * r.NextF()) * LakeCell;
        if (x * x + z * z < (R + 80) * (R + 80)) return null;
        float lo = BaseRaw(x, z), hi = lo;
        for (int k = 0; k < 12; k++)
        {
            var (s, c) = MathF.SinCos(k * MathF.PI / 6);
            float h = BaseRaw(x + c * R * 1.2f, z + s * R * 1.2f);
            lo = MathF.Min(lo, h); hi = MathF.Max(hi, h);
        }
        float l0 = lo - 0.4f, d = 1.5f + R * 0.1f;
        if (l0 - d < 1f || hi - l0 > 14f) return null;
        return new Lake { Id = key, X = x, Z = z, R = R, D = d, L0 = l0, Fill = _fills.GetValueOrDefault(key, 1f) };
    }

    // ---- rivers -------------------------------------------------------------

    /// <summary>A river by its id; null for none, or one left out.</summary>
    public River? RiverById(long id) =>
        Rivers && !_wetShut.Contains(id) && _riverCells.GetOrAdd(id ^ RiverFlag, MakeRiver) is { } r && r.Id == id ? r : null;

    /// <summary>The rivers that come within a radius of a point.</summary>
    public IEnumerable<River> RiversNear(float x, float z, float radius) =>
        RiversAround(x, z, radius + RiverReach).Where(r =>
        {
            for (int g = 0; g <= r.End; g++)
                if (Vector2.Distance(r.P[g], new(x, z)) < radius + r.W[g] + RiverStep) return true;
            return false;
        });

    /// <summary>The rivers whose springs lie in the cells within reach of a point.</summary>
    IEnumerable<River> RiversAround(float x, float z, float reach)
    {
        if (!Rivers) yield break;
        for (int j = CellOf(z - reach, RiverCell); j <= CellOf(z + reach, RiverCell); j++)
            for (int i = CellOf(x - reach, RiverCell); i <= CellOf(x + reach, RiverCell); i++)
                if (_riverCells.GetOrAdd(Key(i, j), MakeRiver) is { } r && !_wetShut.Contains(r.Id)) yield return r;
    }

    /// <summary>
    /// A cell's river, if it has one: from a spring high in the hills it takes the steepest way down, 10 m a step,
    /// cutting through a rise of up to six steps, until it meets the sea or ends in a hollow. One shorter than
    /// 12 points, or that comes near the spawn, is none. Its level never rises on the way down, and it widens as it goes.
    /// </summary>
    River? MakeRiver(long key)
    {
        int cx = (int)(key >> 32), cz = (int)key;
        var r = new Rng(Hash.H2(cx, cz, Seed ^ 0x2B07 ^ _style * 0x3779));
        if (r.Next() > 0.55) return null;
        var p = new Vector2((cx + r.NextF()) * RiverCell, (cz + r.NextF()) * RiverCell);
        if (BaseRaw(p.X, p.Y) < 10f || p.Length() < 150f) return null;
        var pts = new List<Vector2> { p };
        float dir = float.NaN;
        for (int climbs = 0; pts.Count <= RiverReach / RiverStep;)
        {
            float here = BaseRaw(p.X, p.Y), best = float.MaxValue, to = 0;
            for (int k = 0; k < 8; k++)
            {
                float a = k * MathF.PI / 4;
                if (!float.IsNaN(dir) && MathF.Cos(a - dir) < -0.1f) continue;     // never back the way it came
                float h = BaseRaw(p.X + MathF.Cos(a) * RiverStep, p.Y + MathF.Sin(a) * RiverStep);
                if (h < best) { best = h; to = a; }
            }
            climbs = best < here - 0.02f ? 0 : climbs + 1;
            // One that cannot climb out of a hollow ends in it.
            if (climbs > 6) { pts.RemoveRange(pts.Count - 6, 6); break; }
            dir = to;
            p += new Vector2(MathF.Cos(to), MathF.Sin(to)) * RiverStep;
            if (p.Length() < 60f) return null;
            pts.Add(p);
            if (best < SeaLevel - 0.5f) break;
        }
        if (pts.Count < 12) return null;
        int end = pts.Count - 1, grade = end < 30 ? 0 : end < 60 ? 1 : 2;
        var w = new float[end + 1];
        var lv = new float[end + 1];
        for (int g = 0; g <= end; g++)
        {
            w[g] = 1.2f + 0.8f * grade + (1.5f + grade) * g / end;
            float b = BaseRaw(pts[g].X, pts[g].Y) - 0.6f;
            lv[g] = MathF.Max(SeaLevel, g == 0 ? b : MathF.Min(lv[g - 1] - 0.01f, b));
        }
        return new River { Id = key ^ RiverFlag, P = [.. pts], W = w, L = lv, End = end, Grade = grade, Carries = 0.3f + 0.03f * end };
    }

    /// <summary>The lakes and rivers that come within a radius of a point, by id.</summary>
    public IEnumerable<long> WetIdsNear(float x, float z, float radius) =>
        LakesNear(x, z, radius).Select(l => l.Id).Concat(RiversNear(x, z, radius).Select(r => r.Id));

    /// <summary>Sets the rivers that run by themselves; null for none.</summary>
    public void SetLive(List<long>? ids)
    {
        _live.Clear();
        if (ids != null) _live.UnionWith(ids);
    }

    /// <summary>Marks a river as running by itself.</summary>
    public void AddLive(long id) => _live.Add(id);

    /// <summary>Whether a river runs by itself.</summary>
    public bool RiverLive(long id) => _live.Contains(id);

    // ---- loose water --------------------------------------------------------

    /// <summary>The shown surface of a chunk's loose water, made the first time it is asked for.</summary>
    public HydroTile HydroNeed(int cx, int cz) => _hydro.GetOrAdd(Key(cx, cz), _ => new HydroTile());

    /// <summary>Forgets a chunk's loose water.</summary>
    public void HydroDrop(int cx, int cz) => _hydro.TryRemove(Key(cx, cz), out _);

    /// <summary>Forgets all loose water.</summary>
    public void HydroClear() => _hydro.Clear();

    /// <summary>The loose water's surface on a 2 m cell; NaN where none stands.</summary>
    public float HydroTop(int i, int j) =>
        _hydro.TryGetValue(Key(i >> 5, j >> 5), out var t) ? t.Top[(j & 31) * 32 + (i & 31)] : float.NaN;
}

/// <summary>A lake: its middle, radius and depth, its level when full, and how full it is.</summary>
public sealed class Lake
{
    public long Id;
    public float X, Z;
    /// <summary>The basin's radius and its depth at the middle.</summary>
    public float R, D;
    /// <summary>The level when full.</summary>
    public float L0;
    /// <summary>How full, 0 to 1.</summary>
    public float Fill = 1f;
    /// <summary>The level now: the basin is a bowl, so half full stands at 0.71 of its depth.</summary>
    public float Level => L0 - D + D * MathF.Sqrt(Fill);
    /// <summary>How many cubic metres it holds when full.</summary>
    public float Cubes => MathF.PI * R * R * D / 2f;
}

/// <summary>A river: its course from the spring (P[0]) to the mouth (P[End]), its half width and water level at
/// each point, what it carries (m³/s) and its size (0 small, 1 medium, 2 large).</summary>
public sealed class River
{
    public long Id;
    public Vector2[] P = [];
    public float[] W = [];
    internal float[] L = [];
    public int End;
    public int Grade;
    public float Carries;
}

/// <summary>The water over a spot: its kind (<see cref="Water"/>), its surface, the lake or river it is, and its current.</summary>
public struct WaterSpot
{
    public int Kind;
    public float Level;
    public long Id;
    public Vector2 Flow;
}

/// <summary>
/// The shown surface of one chunk's loose water, a 32 × 32 grid of 2 m cells (NaN where dry), and its version,
/// which goes up when it changes. On the wire each cell is two bytes: 0 for dry, else 1 plus centimetres above
/// the floor.
/// </summary>
public sealed class HydroTile
{
    public readonly float[] Top = Enumerable.Repeat(float.NaN, 1024).ToArray();
    public int Version;

    /// <summary>Whether any water stands in it.</summary>
    public bool Any() => Top.Any(t => !float.IsNaN(t));

    /// <summary>Whether a surface can be sent above this floor.</summary>
    public static bool Fits(float top, float floor) => float.IsNaN(top) || top >= floor && (top - floor) * 100f < 65534f;

    static ushort Cell(float top, float floor) =>
        float.IsNaN(top) ? (ushort)0 : (ushort)Math.Clamp((int)MathF.Round((top - floor) * 100f) + 1, 1, 65535);

    /// <summary>Every cell, in base64.</summary>
    public static string Pack(float[] top, float floor)
    {
        var b = new byte[top.Length * 2];
        for (int i = 0; i < top.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(i * 2), Cell(top[i], floor));
        return Convert.ToBase64String(b);
    }

    /// <summary>Some cells, each as its index and then its value, in base64.</summary>
    public static string PackCells(List<(int I, float Top)> cells, float floor)
    {
        var b = new byte[cells.Count * 4];
        for (int k = 0; k < cells.Count; k++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(k * 4), (ushort)cells[k].I);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(k * 4 + 2), Cell(cells[k].Top, floor));
        }
        return Convert.ToBase64String(b);
    }
}
