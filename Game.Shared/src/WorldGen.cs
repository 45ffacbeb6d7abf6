using System.Collections.Concurrent;
using System.Numerics;

namespace Game.Shared;

/// <summary>
/// The world as its seed makes it: the ground, the biomes, resource nodes, buried ore, caves, lakes and rivers,
/// with what the running world lays over them (shaped ground, lake fills, rivers that run by themselves and loose
/// water). Chunks are 64 m on a side; the ground is read on a grid of 2 m points, 32 to a chunk side.
/// Everything here follows from the seed, so only what players change is ever saved.
/// </summary>
public sealed partial class WorldGen
{
    /// <summary>A chunk's side in metres.</summary>
    const float ChunkSize = 64f;
    /// <summary>The height of the sea's surface.</summary>
    const float SeaLevel = 0f;
    const float CaveCell = 160f, CaveStep = 6f, Rock = 0.8f;
    static readonly string[] OreItems = { "cinder", "tawnite_ore", "veldrite_ore", "emberglass" };
    static readonly string[] OreNames = { "cinder", "tawnite", "veldrite", "emberglass" };

    /// <summary>The item an ore of this grade gives, and its name.</summary>
    internal static string OreItem(int variant) => OreItems[Math.Clamp(variant, 0, 3)];
    internal static string OreName(int variant) => OreNames[Math.Clamp(variant, 0, 3)];

    public int Seed { get; }
    /// <summary>Whether the world has caves.</summary>
    public bool Caves { get; private set; } = true;
    /// <summary>Whether the better ore lies buried, to be dug out.</summary>
    public bool Buried { get; private set; } = true;
    /// <summary>The ground players shaped.</summary>
    public LandLayer Land { get; } = new();

    float _oreLimit = OreRules.EmberglassDepthMax;
    HashSet<long> _cavesShut = [];
    readonly ConcurrentDictionary<long, Cave?> _caveCells = new();
    readonly ConcurrentDictionary<long, Near> _near = new();
    readonly Func<long, Near> _build;

    public WorldGen(int seed) { Seed = seed; _build = BuildNear; }

    /// <summary>One number for a pair of grid coordinates: x in the high 32 bits, z in the low 32.</summary>
    public static long Key(int x, int z) => (long)x << 32 | (uint)z;

    /// <summary>The chunk a coordinate falls in.</summary>
    public static int ChunkOf(float v) => (int)MathF.Floor(v / ChunkSize);

    // ---- the ground ---------------------------------------------------------

    /// <summary>The ground as the noise makes it, before waters and caves cut it.</summary>
    public float BaseRaw(float x, float z)
    {
        float d = MathF.Sqrt(x * x + z * z), hills = Fbm(x / 160f, z / 160f, 4, 0x2000);
        // The middle of the world leans to land, so the spawn has a country round it.
        float c = Fbm(x / 900f, z / 900f, 3, 0x1000) + 0.3f * Math.Clamp(1f - d / 1500f, 0f, 1f);
        // Inland the hills grow into mountains.
        float h = c * 45f + 3f + hills * (5f + 22f * Math.Clamp((c - 0.05f) / 0.4f, 0f, 1f));
        // Within 300 m of the middle of the world the ground is drawn up out of the sea, so the spawn is on land.
        float w = Math.Clamp(1f - d / 300f, 0f, 1f);
        return h + (MathF.Max(h, 5f + hills * 3f) - h) * w;
    }

    /// <summary>The ground as the world made it, before anyone shaped it: where a cave runs too near the top to
    /// keep a roof, it lies open down to the cave's floor.</summary>
    public float NaturalAt(float x, float z)
    {
        float raw = RawHeight(x, z);
        return CaveAt(x, z, 0, out _, out float floor, out float roof, out _) && roof > raw - Rock ? MathF.Min(raw, floor) : raw;
    }

    /// <summary>The top of the ground as it stands now.</summary>
    public float HeightAt(float x, float z) => NaturalAt(x, z) + Land.At(x, z);

    /// <summary>The ground at one of the 2 m grid points.</summary>
    public float VertexHeight(int i, int j) => HeightAt(i * 2f, j * 2f);

    /// <summary>The bed of one 2 m cell: the mean of two opposite corners.</summary>
    public float CellGround(int i, int j) => (VertexHeight(i + 1, j) + VertexHeight(i, j + 1)) * 0.5f;

    /// <summary>The ground to stand on at a column.</summary>
    public float FloorAt(float x, float z) => HeightAt(x, z);

    /// <summary>The ground under a point: a cave's floor for a point inside a cave, else the top of the ground.</summary>
    public float FloorAt(float x, float y, float z) => RoofAt(x, z, out float roof, out float floor) && y < roof ? floor : HeightAt(x, z);

    /// <inheritdoc cref="FloorAt(float, float, float)"/>
    public float GroundAt(float x, float y, float z) => FloorAt(x, y, z);

    /// <summary>The lowest floor of a column: a cave's floor where one runs under it, else the ground.</summary>
    public float BaseAt(float x, float z) => RoofAt(x, z, out _, out float floor) ? floor : HeightAt(x, z);

    /// <summary>Whether a point is inside the rock.</summary>
    public bool Solid(float x, float y, float z) =>
        y < HeightAt(x, z) && !(RoofAt(x, z, out float roof, out float floor) && y >= floor && y < roof);

    /// <summary>How warm a place is, -1 (frozen) to 1 (parched).</summary>
    public float Biome(float x, float z) => Math.Clamp(Fbm(x / 1100f, z / 1100f, 2, 0x3000) * 1.7f, -1f, 1f);

    /// <summary>The biome's name: tundra, forest, plains or desert.</summary>
    public string BiomeName(float x, float z) => Biome(x, z) switch
    {
        < -0.35f => "tundra", < 0.05f => "forest", <= 0.35f => "plains", _ => "desert",
    };

    float Lattice(int x, int z, int salt) => Hash.H2(x, z, Seed ^ salt) * (2f / uint.MaxValue) - 1f;

    float Noise(float x, float z, int salt)
    {
        int ix = (int)MathF.Floor(x), iz = (int)MathF.Floor(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3 - 2 * fx); fz = fz * fz * (3 - 2 * fz);
        float a = Lattice(ix, iz, salt), b = Lattice(ix + 1, iz, salt), c = Lattice(ix, iz + 1, salt), d = Lattice(ix + 1, iz + 1, salt);
        return a + (b - a) * fx + (c - a) * fz + (a - b - c + d) * fx * fz;
    }

    float Fbm(float x, float z, int octaves, int salt)
    {
        float sum = 0, amp = 1, norm = 0;
        for (int o = 0; o < octaves; o++, x *= 2.03f, z *= 2.03f, amp *= 0.5f) { sum += Noise(x, z, salt + o) * amp; norm += amp; }
        return sum / norm;
    }

    static (float D, float T) Seg(Vector2 a, Vector2 b, float x, float z)
    {
        var ab = b - a;
        float t = Math.Clamp(Vector2.Dot(new Vector2(x, z) - a, ab) / MathF.Max(1e-6f, ab.LengthSquared()), 0, 1);
        return (Vector2.Distance(a + ab * t, new Vector2(x, z)), t);
    }

    static int CellOf(float v, float size) => (int)MathF.Floor(v / size);

    /// <summary>What reaches into one chunk: its caves, lakes and river runs (a river and a segment index).</summary>
    sealed class Near
    {
        public Cave[] Caves = [];
        public Lake[] Lakes = [];
        public (River R, int G)[] Runs = [];
    }

    Near NearOf(float x, float z) => _near.GetOrAdd(Key(ChunkOf(x), ChunkOf(z)), _build);

    Near BuildNear(long key)
    {
        float x0 = (int)(key >> 32) * ChunkSize, z0 = (int)key * ChunkSize, mx = x0 + ChunkSize / 2, mz = z0 + ChunkSize / 2;
        bool Meets(float ax, float az, float bx, float bz, float pad) =>
            MathF.Max(ax, bx) + pad >= x0 && MathF.Min(ax, bx) - pad <= x0 + ChunkSize
            && MathF.Max(az, bz) + pad >= z0 && MathF.Min(az, bz) - pad <= z0 + ChunkSize;
        var runs = new List<(River, int)>();
        foreach (var r in RiversAround(mx, mz, ChunkSize + RiverReach))
            for (int g = 0; g < r.End; g++)
                if (Meets(r.P[g].X, r.P[g].Y, r.P[g + 1].X, r.P[g + 1].Y, MathF.Max(r.W[g], r.W[g + 1]) + Bank)) runs.Add((r, g));
        return new Near
        {
            Caves = [.. CavesAround(mx, mz, ChunkSize + 120f).Where(c => Meets(c.MinX, c.MinZ, c.MaxX, c.MaxZ, 8f))],
            Lakes = [.. LakesAround(mx, mz, ChunkSize + 60f).Where(l => Meets(l.X, l.Z, l.X, l.Z, l.R + Bank))],
            Runs = [.. runs],
        };
    }

    // ---- caves --------------------------------------------------------------

    /// <summary>Turns caves on or off, leaving out the ones listed.</summary>
    public void SetCaves(bool on, List<long>? shut)
    {
        Caves = on;
        _cavesShut = shut is null ? [] : [.. shut];
        _near.Clear();
    }

    /// <summary>The caves whose mouths lie in the cells within reach of a point; none with caves off.</summary>
    IEnumerable<Cave> CavesAround(float x, float z, float reach)
    {
        if (!Caves) yield break;
        for (int j = CellOf(z - reach, CaveCell); j <= CellOf(z + reach, CaveCell); j++)
            for (int i = CellOf(x - reach, CaveCell); i <= CellOf(x + reach, CaveCell); i++)
                if (_caveCells.GetOrAdd(Key(i, j), MakeCave) is { } c && !_cavesShut.Contains(c.Id)) yield return c;
    }

    /// <summary>A cell's cave, if it has one: a mouth in a hillside and a passage winding down into the hill.</summary>
    Cave? MakeCave(long key)
    {
        int cx = (int)(key >> 32), cz = (int)key;
        var r = new Rng(Hash.H2(cx, cz, Seed ^ 0x0CA7E));
        if (r.Next() > 0.5) return null;
        float x = (cx + 0.15f + 0.7f * r.NextF()) * CaveCell, z = (cz + 0.15f + 0.7f * r.NextF()) * CaveCell;
        int n = 7 + (int)(r.Next() * 10);
        float deep = 10f + 18f * r.NextF(), w = 2.4f + 1.2f * r.NextF(), h = 3.2f + 1.5f * r.NextF();
        float b = BaseRaw(x, z), gx = BaseRaw(x + 4, z) - BaseRaw(x - 4, z), gz = BaseRaw(x, z + 4) - BaseRaw(x, z - 4);
        // Only into a hill, never near the spawn.
        if (b < 3f || gx * gx + gz * gz < 0.16f || x * x + z * z < 90f * 90f) return null;
        float yaw = MathF.Atan2(gx, gz), look = yaw;
        var c = new Vector2[n + 1]; var f = new float[n + 1];
        c[0] = new(x, z); f[0] = b - 0.4f;
        for (int i = 1; i <= n; i++)
        {
            yaw += (r.NextF() - 0.5f) * 0.6f;
            c[i] = c[i - 1] + new Vector2(MathF.Sin(yaw), MathF.Cos(yaw)) * CaveStep;
            f[i] = MathF.Max(f[0] - deep, f[i - 1] - 1.5f - r.NextF());
        }
        if (c.Any(p => p.LengthSquared() < 40f * 40f)) return null;
        return new Cave
        {
            Id = key, C = c, F = f, W = w, H = h,
            Mouth = new(x, f[0], z), MouthYaw = look, Length = n * CaveStep, Deepest = f.Min(),
            MinX = c.Min(p => p.X) - w, MaxX = c.Max(p => p.X) + w, MinZ = c.Min(p => p.Y) - w, MaxZ = c.Max(p => p.Y) + w,
        };
    }

    /// <summary>The cave passage over a column, its sides drawn in by <paramref name="shrink"/>: its floor and roof
    /// there, and how far in from the mouth.</summary>
    bool CaveAt(float x, float z, float shrink, out Cave? cave, out float floor, out float roof, out float along)
    {
        cave = null; floor = roof = along = 0;
        float best = float.MaxValue;
        foreach (var c in NearOf(x, z).Caves)
            for (int i = 0; i + 1 < c.C.Length; i++)
            {
                var (d, t) = Seg(c.C[i], c.C[i + 1], x, z);
                if (d >= c.W - shrink || d >= best) continue;
                float e = d / c.W, f = c.F[i] + (c.F[i + 1] - c.F[i]) * t;
                best = d; cave = c; along = (i + t) * CaveStep;
                floor = f + 0.5f * e * e;
                roof = f + c.H * (1 - 0.45f * e * e);
            }
        return cave != null;
    }

    /// <summary>Whether a roofed cave runs under a column: its roof and its floor there.</summary>
    public bool RoofAt(float x, float z, out float roof, out float floor)
    {
        if (CaveAt(x, z, 0, out _, out floor, out roof, out _) && roof <= RawHeight(x, z) - Rock) return true;
        roof = floor = 0;
        return false;
    }

    /// <summary>Whether a point is under a cave's roof.</summary>
    public bool Under(float x, float y, float z) => RoofAt(x, z, out float roof, out _) && y < roof;

    /// <summary>The cave roof over a point inside a cave; infinity elsewhere.</summary>
    public float CeilingAt(float x, float y, float z) => RoofAt(x, z, out float roof, out _) && y < roof ? roof : float.PositiveInfinity;

    /// <summary>The room between a cave's floor and its roof; infinity where no cave runs.</summary>
    public float HeadroomAt(float x, float z) => RoofAt(x, z, out float roof, out float floor) ? roof - floor : float.PositiveInfinity;

    /// <summary>How dark a point is down in a cave, 0 at the mouth to 1 from 30 m in; 0 outside caves.</summary>
    public float DarkAt(float x, float y, float z) =>
        CaveAt(x, z, 0, out _, out _, out float roof, out float along) && y < roof && roof <= RawHeight(x, z) - Rock
            ? Math.Clamp((along - 6f) / 24f, 0f, 1f) : 0f;

    /// <summary>Whether a column lies on a cave's floor, its sides drawn in by <paramref name="shrink"/>.</summary>
    public bool CaveGroundAt(float x, float z, float shrink) => CaveAt(x, z, shrink, out _, out _, out _, out _);

    /// <summary>The cave whose bounds, widened by 8 m, take in a column.</summary>
    public Cave? CaveNear(float x, float z)
    {
        foreach (var c in NearOf(x, z).Caves)
            if (x >= c.MinX - 8 && x <= c.MaxX + 8 && z >= c.MinZ - 8 && z <= c.MaxZ + 8) return c;
        return null;
    }

    /// <summary>Whether a cave's mouth opens within <paramref name="r"/> of a point.</summary>
    public bool CaveOpenAt(float x, float z, float r) =>
        CavesAround(x, z, r).Any(c => Vector2.DistanceSquared(new(c.Mouth.X, c.Mouth.Z), new(x, z)) < r * r);

    /// <summary>The cave with the nearest mouth, looking <paramref name="cells"/> cave cells (160 m) each way.</summary>
    public Cave? NearestCave(float x, float z, int cells) =>
        CavesAround(x, z, cells * CaveCell).MinBy(c => Vector2.DistanceSquared(new(c.Mouth.X, c.Mouth.Z), new(x, z)));

    // ---- resource nodes and buried ore --------------------------------------

    /// <summary>Whether ore lies buried, and how deep a spade reaches (no deposit lies deeper).</summary>
    public void SetBuried(bool on, float limit) { Buried = on; _oreLimit = limit; }

    /// <summary>
    /// The nodes of one chunk: trees, rocks, ore and berry bushes on a jittered 8 m grid (indices 0-63), ore on the
    /// cave floors (from 64), and the deposits (from 128): buried where ore lies buried, else on the cave floors or,
    /// in a world without caves, on the surface.
    /// </summary>
    public ResourceNode[] NodesFor(int cx, int cz)
    {
        var list = new List<ResourceNode>();
        for (int i = 0; i < 64; i++)
        {
            int gx = cx * 8 + (i & 7), gz = cz * 8 + (i >> 3);
            var r = new Rng(Hash.H2(gx, gz, Seed ^ 0x40DE));
            float x = (gx + 0.1f + 0.8f * r.NextF()) * 8f, z = (gz + 0.1f + 0.8f * r.NextF()) * 8f;
            double roll = r.Next(), pick = r.Next();
            float scale = 0.8f + 0.45f * r.NextF(), g = HeightAt(x, z);
            var wet = SeedWater(x, z, g);
            // Nothing grows in the water, in a cave's way, or on the spawn.
            if (g < SeaLevel + 0.4f || wet.Kind != Water.None && wet.Level > g - 0.2f || CaveAt(x, z, -1.5f, out _, out _, out _, out _)
                || x * x + z * z < 64f) continue;
            string biome = BiomeName(x, z);
            var (tree, rock, ore, berry) = biome switch
            {
                "forest" => (0.42, 0.05, 0.025, 0.07), "plains" => (0.14, 0.07, 0.025, 0.08),
                "desert" => (0.04, 0.10, 0.04, 0.015), _ => (0.22, 0.10, 0.04, 0.03),
            };
            if (g > 28f) { tree *= 0.4; rock *= 2; }
            var n = new ResourceNode { X = x, Y = g, Z = z, Scale = scale, Index = i };
            if ((roll -= tree) < 0)
                (n.Kind, n.Variant) = (NodeKind.Tree, biome switch
                {
                    "tundra" => pick < 0.08 ? 7 : 2 + (int)(pick * 2) % 2,
                    "desert" => 4 + (int)(pick * 2) % 2,
                    "forest" when pick < 0.1 => 6,
                    _ => (int)(pick * 2) % 2,
                });
            else if ((roll -= rock) < 0) (n.Kind, n.Variant) = (NodeKind.Outcrop, (int)(pick * 3) % 3);
            // Cinder, and the half of the tawnite that lies in the open.
            else if ((roll -= ore) < 0) (n.Kind, n.Variant) = (NodeKind.Ore, pick < 0.6 ? 0 : 1);
            else if ((roll -= berry) < 0) (n.Kind, n.Variant) = (NodeKind.Berry, (int)(pick * 3) % 3);
            else continue;
            n.MaxHp = ResourceNode.HpOf(n.Kind, n.Variant);
            list.Add(n);
        }
        float x0 = cx * ChunkSize, z0 = cz * ChunkSize;
        int k = 64;
        foreach (var c in NearOf(x0 + 1, z0 + 1).Caves)
            for (int i = 2; i < c.C.Length; i += 2)
            {
                var p = c.C[i];
                if (ChunkOf(p.X) != cx || ChunkOf(p.Y) != cz || !RoofAt(p.X, p.Y, out _, out float floor)) continue;
                // Down in the caves the ore is better the deeper it lies, where none is buried.
                float down = c.Mouth.Y - floor;
                int v = Buried ? (i % 4 == 0 ? 1 : 0) : down < 8 ? 1 : down < 16 ? 2 : 3;
                list.Add(Node(NodeKind.Ore, v, p.X, floor, p.Y, k++, false));
            }
        foreach (var d in DepositsIn(cx, cz))
            if (Buried) list.Add(Node(NodeKind.Ore, d.Variant, d.X, d.Y, d.Z, d.Index, true));
            else if (!Caves) list.Add(Node(NodeKind.Ore, d.Variant, d.X, HeightAt(d.X, d.Z), d.Z, d.Index, false));
        return [.. list];
    }

    static ResourceNode Node(NodeKind kind, int variant, float x, float y, float z, int index, bool buried) => new()
    {
        Kind = kind, Variant = variant, X = x, Y = y, Z = z, Index = index, Buried = buried, Scale = 1f,
        MaxHp = ResourceNode.HpOf(kind, variant),
    };

    /// <summary>The deposits of one chunk: none to three, tawnite shallow, veldrite deeper, emberglass deepest.</summary>
    List<Deposit> DepositsIn(int cx, int cz)
    {
        var list = new List<Deposit>();
        var r = new Rng(Hash.H2(cx, cz, Seed ^ 0x0DE905));
        int n = (int)(r.Next() * 3.2);
        for (int k = 0; k < n; k++)
        {
            // Every draw is taken whether or not the deposit is kept, so the others stay where they are.
            float x = (cx + 0.05f + 0.9f * r.NextF()) * ChunkSize, z = (cz + 0.05f + 0.9f * r.NextF()) * ChunkSize;
            double kind = r.Next(); float deep = r.NextF();
            int v = kind < 0.5 ? 1 : kind < 0.82 ? 2 : 3;
            var (lo, hi) = v switch { 1 => (1.5f, 6f), 2 => (5f, 14f), _ => (12f, OreRules.EmberglassDepthMax) };
            float depth = lo + (hi - lo) * deep, g = NaturalAt(x, z);
            if (Buried) depth = MathF.Min(depth, _oreLimit);
            if (g < 1f || depth < 1f) continue;
            list.Add(new Deposit { X = x, Y = g - depth, Z = z, Depth = depth, Index = 128 + k, Variant = v });
        }
        return list;
    }

    /// <summary>The buried deposits within a radius, nearest first: of one ore (1 tawnite, 2 veldrite, 3 emberglass),
    /// or of every one for 0. None where nothing lies buried.</summary>
    public List<Deposit> DepositsNear(float x, float z, float radius, int variant)
    {
        var found = new List<Deposit>();
        if (!Buried) return found;
        for (int cz = ChunkOf(z - radius); cz <= ChunkOf(z + radius); cz++)
            for (int cx = ChunkOf(x - radius); cx <= ChunkOf(x + radius); cx++)
                foreach (var d in DepositsIn(cx, cz))
                    if ((variant == 0 || d.Variant == variant) && (d.X - x) * (d.X - x) + (d.Z - z) * (d.Z - z) <= radius * radius)
                        found.Add(d);
        return [.. found.OrderBy(d => (d.X - x) * (d.X - x) + (d.Z - z) * (d.Z - z))];
    }

    /// <summary>Whether the ground over a deposit has been dug down to within a metre of it.</summary>
    public bool Uncovered(ref Deposit d) => HeightAt(d.X, d.Z) <= d.Y + 1f;
}

/// <summary>
/// The ground players shaped: for each shaped chunk, how far each of its 32 × 32 points (2 m apart, row by row in z)
/// was raised, or lowered below 0.
/// </summary>
public sealed class LandLayer
{
    readonly ConcurrentDictionary<long, float[]> _tiles = new();

    /// <summary>Every shaped chunk.</summary>
    public IEnumerable<(int Cx, int Cz, float[] Tiles)> All() => _tiles.Select(p => ((int)(p.Key >> 32), (int)p.Key, p.Value));

    /// <summary>A chunk's shaping, null where it is as the world made it.</summary>
    public float[]? Get(int cx, int cz) => _tiles.GetValueOrDefault(WorldGen.Key(cx, cz));

    /// <summary>Sets a chunk's shaping; one that moves nothing takes the chunk back to the world's own.</summary>
    public void Set(int cx, int cz, float[]? tiles)
    {
        if (tiles is null || LandEdits.Flat(tiles)) _tiles.TryRemove(WorldGen.Key(cx, cz), out _);
        else _tiles[WorldGen.Key(cx, cz)] = tiles;
    }

    float Point(int i, int j) => _tiles.TryGetValue(WorldGen.Key(i >> 5, j >> 5), out var t) ? t[(j & 31) * 32 + (i & 31)] : 0f;

    /// <summary>How far the ground at a column was moved, between its four grid points.</summary>
    internal float At(float x, float z)
    {
        if (_tiles.IsEmpty) return 0f;
        float u = x / 2f, v = z / 2f;
        int i = (int)MathF.Floor(u), j = (int)MathF.Floor(v);
        float fx = u - i, fz = v - j, a = Point(i, j), b = Point(i + 1, j), c = Point(i, j + 1), d = Point(i + 1, j + 1);
        return a + (b - a) * fx + (c - a) * fz + (a - b - c + d) * fx * fz;
    }
}

/// <summary>A tree, rock, ore vein or berry bush the world grows: where it stands, what it is and what it gives.</summary>
public struct ResourceNode
{
    static readonly string[] TreeNames = { "oak", "birch", "pine", "spruce", "palm", "acacia", "great oak", "great pine" };
    static readonly string[] RockNames = { "boulder", "rock", "crag" };
    static readonly string[] BerryNames = { "berry shrub", "berry bush", "bilberry" };

    public float X, Y, Z;
    /// <summary>How big it grew; its shape is scaled by this.</summary>
    public float Scale;
    /// <summary>Its number within its chunk.</summary>
    public int Index;
    /// <summary>Which of its kind: the tree, the rock, the ore's grade (0 cinder to 3 emberglass), the bush.</summary>
    public int Variant;
    public NodeKind Kind;
    /// <summary>Buried ore, to be dug out before it can be struck.</summary>
    public bool Buried;
    /// <summary>The hits it takes; 0 for no node at all.</summary>
    public int MaxHp;

    /// <summary>The hits a node of this kind takes.</summary>
    internal static int HpOf(NodeKind kind, int variant) => kind switch
    {
        NodeKind.Tree => variant is 6 or 7 ? 9 : 5, NodeKind.Outcrop => 6, NodeKind.Ore => 4 + 2 * variant, _ => 1,
    };

    readonly bool Big => Kind == NodeKind.Tree && Variant is 6 or 7;
    public readonly float Radius => Scale * (Kind switch { NodeKind.Tree => Big ? 0.7f : 0.35f, NodeKind.Outcrop => 0.9f, NodeKind.Ore => 0.7f, _ => 0.6f });
    public readonly float Height => Scale * (Kind switch { NodeKind.Tree => Big ? 6f : 4f, NodeKind.Outcrop => 1.3f, _ => 1f });
    /// <summary>The pickaxe tier it asks for: rock any, ore its grade.</summary>
    public readonly int Tier => Kind switch { NodeKind.Outcrop => 1, NodeKind.Ore => Math.Max(1, Variant), _ => 0 };
    /// <summary>The item it gives.</summary>
    public readonly string Gives => Kind switch
    {
        NodeKind.Tree => "wood", NodeKind.Outcrop => "stone", NodeKind.Ore => WorldGen.OreItem(Variant), _ => "berries",
    };
    public readonly string KindName => Kind switch { NodeKind.Tree => "tree", NodeKind.Outcrop => "rock", NodeKind.Ore => "ore", _ => "berry" };
    public readonly string Name => Kind switch
    {
        NodeKind.Tree => TreeNames[Variant & 7], NodeKind.Outcrop => RockNames[Variant % 3],
        NodeKind.Ore => WorldGen.OreName(Variant) + " vein", _ => BerryNames[Variant % 3],
    };
}

/// <summary>A deposit of buried ore: where it lies, how far under the made ground, and which ore (1 tawnite,
/// 2 veldrite, 3 emberglass). Index is its node's number in its chunk.</summary>
public struct Deposit
{
    public float X, Y, Z;
    public float Depth;
    public int Index;
    public int Variant;
    public readonly string Name => WorldGen.OreName(Variant);
    public readonly string Item => WorldGen.OreItem(Variant);
}

/// <summary>A cave: its mouth and which way it looks into the hill, its length, its deepest floor and its bounds.</summary>
public sealed class Cave
{
    public long Id;
    public Vector3 Mouth;
    public float MouthYaw;
    public float Length;
    public float Deepest;
    public float MinX, MaxX, MinZ, MaxZ;
    /// <summary>The passage: its points, its floor at each, its half width and its height.</summary>
    internal Vector2[] C = [];
    internal float[] F = [];
    internal float W, H;
}
