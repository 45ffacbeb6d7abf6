using System.Numerics;

namespace Game.Shared;

/// <summary>The pieces and how they sit on the grid, the stations, the day's clock, and the numbers of the body.</summary>
public static class Defs
{
    // Flags: E on a cell edge, T turns, F has a front, O opens, W swings, S runs between two points, C holds things,
    // M a machine, L electric, P picked up whole, U a building part with material tiers, B a workbench.
    static readonly (Piece P, string Id, string Name, string Flags, int Wood, int Stone, float Tall, PieceShape Shape)[] Specs =
    {
        (Piece.Floor, "wood_floor", "Floor", "U", 3, 0, 0.2f, PieceShape.Cube),
        (Piece.StoneFloor, "stone_floor", "Stone Floor", "U", 0, 3, 0.2f, PieceShape.Cube),
        (Piece.Block, "wood_block", "Block", "U", 6, 0, 2f, PieceShape.Cube),
        (Piece.StoneBlock, "stone_block", "Stone Block", "U", 0, 6, 2f, PieceShape.Cube),
        (Piece.Wall, "wood_wall", "Wall", "EU", 4, 0, 3f, PieceShape.Cube),
        (Piece.StoneWall, "stone_wall", "Stone Wall", "EU", 0, 4, 3f, PieceShape.Cube),
        (Piece.LowWall, "low_wall", "Low Wall", "EU", 2, 0, 1f, PieceShape.Cube),
        (Piece.LowStoneWall, "low_stone_wall", "Low Stone Wall", "EU", 0, 2, 1f, PieceShape.Cube),
        (Piece.Beam, "wood_beam", "Beam", "U", 1, 0, 3f, PieceShape.Post),
        (Piece.StoneBeam, "stone_beam", "Stone Beam", "U", 0, 1, 3f, PieceShape.Post),
        (Piece.Roof, "wood_roof", "Roof", "TU", 5, 0, 1.5f, PieceShape.Slope),
        (Piece.StoneRoof, "stone_roof", "Stone Roof", "TU", 0, 5, 1.5f, PieceShape.Slope),
        (Piece.Brace, "wood_brace", "Brace", "TU", 7, 0, 1f, PieceShape.Slope),
        (Piece.StoneBrace, "stone_brace", "Stone Brace", "TU", 0, 7, 1f, PieceShape.Slope),
        (Piece.Edge, "wood_edge", "Edge", "EU", 8, 0, 0.5f, PieceShape.Cube),
        (Piece.StoneEdge, "stone_edge", "Stone Edge", "EU", 0, 8, 0.5f, PieceShape.Cube),
        (Piece.Corner, "wood_corner", "Corner", "TU", 9, 0, 3f, PieceShape.OctStrip),
        (Piece.StoneCorner, "stone_corner", "Stone Corner", "TU", 0, 9, 3f, PieceShape.OctStrip),
        (Piece.Door, "door", "Door", "EOW", 5, 1, 3f, PieceShape.Cube),
        (Piece.DoubleDoor, "double_door", "Double Door", "EOW", 7, 1, 3f, PieceShape.Cube),
        (Piece.Chest, "chest", "Chest", "TFCP", 6, 1, 0.8f, PieceShape.Cube),
        (Piece.Campfire, "campfire", "Campfire", "P", 2, 1, 0.5f, PieceShape.Cube),
        (Piece.Bed, "bed", "Bed", "TFP", 5, 2, 0.6f, PieceShape.Cube),
        (Piece.Claim, "claim", "Claim Marker", "", 4, 4, 1.5f, PieceShape.Post),
        (Piece.Sign, "sign", "Sign", "TFP", 3, 1, 1.2f, PieceShape.Cube),
        (Piece.PictureFrame, "picture_frame", "Picture Frame", "EFP", 3, 3, 1f, PieceShape.Cube),
        (Piece.Lantern, "lantern", "Lantern", "P", 1, 1, 0.6f, PieceShape.Cube),
        (Piece.StoneLantern, "stone_lantern", "Stone Lantern", "P", 2, 3, 0.8f, PieceShape.Cube),
        (Piece.BiscuitSmall, "small_biscuit", "Small Biscuit", "", 0, 0, 0.6f, PieceShape.Cube),
        (Piece.CampTicket, "camp_ticket", "Camp Ticket", "TF", 0, 0, 1.2f, PieceShape.Cube),
        (Piece.Workbench, "workbench", "Workbench", "TFB", 2, 2, 1f, PieceShape.Cube),
        (Piece.Furnace, "furnace", "Furnace", "TFMC", 2, 6, 1.5f, PieceShape.Cube),
        (Piece.ElectricFurnace, "electric_furnace", "Electric Furnace", "TFMCL", 3, 6, 1.5f, PieceShape.Cube),
        (Piece.Still, "still", "Still", "TFMC", 4, 3, 1.5f, PieceShape.Cube),
        (Piece.Belt, "belt", "Belt", "S", 2, 4, 0.3f, PieceShape.Cube),
        (Piece.Wire, "wire", "Wire", "SL", 1, 8, 0.1f, PieceShape.Cube),
        (Piece.Cable, "cable", "Cable", "SL", 3, 4, 0.1f, PieceShape.Cube),
        (Piece.Lamp, "lamp", "Lamp", "LP", 2, 7, 0.6f, PieceShape.Cube),
        (Piece.Solar, "solar_panel", "Solar Panel", "TL", 2, 5, 0.4f, PieceShape.Cube),
        (Piece.Turbine, "turbine", "Turbine", "TL", 7, 2, 2f, PieceShape.WaterWheel),
        (Piece.Battery, "battery", "Battery", "TL", 1, 5, 1f, PieceShape.Cube),
        (Piece.Pipe, "pipe", "Pipe", "S", 1, 4, 0.3f, PieceShape.Cube),
        (Piece.Pipe2, "glass_pipe", "Glass Pipe", "S", 1, 6, 0.3f, PieceShape.Cube),
        (Piece.Pump, "pump", "Pump", "TFL", 3, 5, 1.2f, PieceShape.Cube),
        (Piece.Crank, "hand_pump", "Hand Pump", "TF", 4, 5, 1.2f, PieceShape.Cube),
        (Piece.WaterTank, "water_tank", "Water Tank", "T", 5, 4, 2f, PieceShape.Cube),
        (Piece.Sprinkler, "sprinkler", "Sprinkler", "", 5, 3, 0.5f, PieceShape.Cube),
        (Piece.Spout, "spout", "Spout", "TF", 1, 7, 0.6f, PieceShape.Spout),
        (Piece.Plot, "garden_plot", "Garden Plot", "", 6, 3, 0.4f, PieceShape.Cube),
    };

    /// <summary>One for each piece, indexed by its value.</summary>
    public static readonly PieceDef[] Pieces = BuildPieces();

    static PieceDef[] BuildPieces()
    {
        var all = new PieceDef[(int)Enum.GetValues<Piece>().Max() + 1];
        for (int i = 0; i < all.Length; i++)
        {
            var p = (Piece)i;
            var spec = Array.Find(Specs, s => s.P == p);
            string f = spec.Flags ?? "T";
            // A piece with no line above is named after its enum name: StoneLantern is "Stone Lantern", stone_lantern.
            string name = spec.Name ?? System.Text.RegularExpressions.Regex.Replace(p.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            all[i] = new PieceDef
            {
                Id = spec.Id ?? name.Replace(' ', '_').ToLowerInvariant(), Name = name, Shape = spec.Shape, Wood = spec.Wood, Stone = spec.Stone,
                Tall = spec.Tall > 0 ? spec.Tall : 1f, Edge = f.Contains('E'), Turns = f.Contains('T'), Faces = f.Contains('F'),
                Opens = f.Contains('O'), Swings = f.Contains('W'), Span = f.Contains('S'), Container = f.Contains('C'),
                Machine = f.Contains('M'), Electric = f.Contains('L'), Portable = f.Contains('P'), Structural = f.Contains('U'),
                Bench = f.Contains('B') ? 1 : 0, Mat = !f.Contains('U') ? 0 : name.StartsWith("Stone") || name.Contains(" Stone ") ? 2 : 1, Plain = p,
            };
        }
        return all;
    }

    static PieceDef D(Piece p) => Pieces[(int)p];

    public static bool IsSpan(Piece p) => D(p).Span;
    public static bool IsContainer(Piece p) => D(p).Container;
    public static bool IsMachine(Piece p) => D(p).Machine;
    public static bool Electric(Piece p) => D(p).Electric;
    /// <summary>Whether it is lifted whole into the bag, rather than taken down.</summary>
    public static bool Portable(Piece p) => D(p).Portable;
    public static int BenchLevel(Piece p) => D(p).Bench;
    /// <summary>The plain kind whose item a styled kind may be built from.</summary>
    public static Piece PlainOf(Piece p) => D(p).Plain;

    /// <summary>One placement in one form: what has no turn gets rot 0, and an edge piece on the far edge of a cell moves to the near edge of the next.</summary>
    public static void Normalize(Piece p, ref int gx, ref int gz, ref int rot)
    {
        var d = D(p);
        rot = d.Turns || d.Faces || d.Edge ? rot & 3 : 0;
        if (d.Edge && !d.Faces && rot >= 2) { if (rot == 2) gz++; else gx++; rot -= 2; }
    }

    public static void Normalize(Piece p, ref int gx, ref int gy, ref int gz, ref int rot) => Normalize(p, ref gx, ref gz, ref rot);

    /// <summary>The room a piece takes on the grid: floors, edges, posts and the rest each have their own, so a wall stands on a floor.</summary>
    public static (int, int, int, int, int) Slot(Piece p, int gx, int gy, int gz, int rot)
    {
        var d = D(p);
        int layer = d.Span ? 4 : d.Shape == PieceShape.Post ? 2 : d.Edge ? 1 : d.Tall <= 0.4f ? 0 : 3;
        if (d.Edge && rot >= 2) { if (rot == 2) gz++; else gx++; }
        return (layer, gx, gy, gz, layer == 1 ? rot & 1 : 0);
    }

    /// <summary>The middle of a piece on its grid.</summary>
    public static Vector3 Center(Piece p, int gx, int gy, int gz, int rot)
    {
        var b = Bounds(p, gx, gy, gz, rot);
        return (b.Min + b.Max) / 2;
    }

    /// <summary>The solid boxes of a piece on its grid, written into <paramref name="into"/>; spans have none. Returns the count.</summary>
    public static int Boxes(Piece p, int gx, int y2, int gz, int rot, Span<Box> into)
    {
        if (D(p).Span || into.Length == 0) return 0;
        into[0] = Bounds(p, gx, y2, gz, rot);
        return 1;
    }

    static Box Bounds(Piece p, int gx, int gy, int gz, int rot)
    {
        var d = D(p);
        float x = gx * 2f, y = gy * 0.5f, z = gz * 2f, h = d.Shape == PieceShape.Slope ? d.Tall * 0.5f : d.Tall;
        if (d.Shape == PieceShape.Post) return new Box { Min = new(x - 0.2f, y, z - 0.2f), Max = new(x + 0.2f, y + h, z + 0.2f) };
        if (d.Edge)
        {
            // rot 0 and 2 run along x on the near and far z edge, 1 and 3 along z.
            float e = (rot & 2) == 0 ? 0 : 2;
            return (rot & 1) == 0 ? new Box { Min = new(x, y, z + e - 0.1f), Max = new(x + 2, y + h, z + e + 0.1f) }
                                  : new Box { Min = new(x + e - 0.1f, y, z), Max = new(x + e + 0.1f, y + h, z + 2) };
        }
        float m = d.Structural || d.Tall <= 0.4f ? 0 : 0.2f;
        return new Box { Min = new(x + m, y, z + m), Max = new(x + 2 - m, y + h, z + 2 - m) };
    }

    /// <summary>Where wires meet a piece, on its grid: the top of its middle.</summary>
    public static Vector3 Plug(Piece p, int gx, int y2, int gz) => new(gx * 2f + 1f, y2 * 0.5f + D(p).Tall, gz * 2f + 1f);

    /// <summary>The middle of a span [ax, ay, az, bx, by, bz].</summary>
    public static Vector3 SpanMid(List<float> s) => new((s[0] + s[3]) / 2, (s[1] + s[4]) / 2, (s[2] + s[5]) / 2);

    /// <summary>Why a span cannot run from a to b, or null: too short, too long, or too steep for anything but a wire.</summary>
    public static string? SpanFault(Piece p, Vector3 a, Vector3 b)
    {
        var d = D(p);
        var len = Vector3.Distance(a, b);
        if (!float.IsFinite(len) || !d.Span) return "That cannot be laid there.";
        if (len < 0.5f) return "Too short: pick two points further apart.";
        float most = d.Electric ? 24f : 16f;
        if (len > most) return $"Too long: a {d.Name.ToLowerInvariant()} reaches {most:0} m at most.";
        var flat = new Vector2(b.X - a.X, b.Z - a.Z).Length();
        if (!d.Electric && MathF.Abs(b.Y - a.Y) > flat) return $"Too steep for a {d.Name.ToLowerInvariant()}.";
        return null;
    }

    // Stations: what a recipe is made beside, and the workbench level it needs (a campfire needs only to be near).
    static readonly (string Id, int Level, string Name)[] Stations = { ("campfire", 0, "a campfire"), ("workbench", 1, "a workbench") };

    /// <summary>A station as a recipe names it, or null for none; an unknown one throws.</summary>
    public static string? Station(string? s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return null;
        if (Array.FindIndex(Stations, t => t.Id == s) < 0)
            throw new ArgumentException($"\"{s}\" is not a station: use {string.Join(" or ", Stations.Select(t => t.Id))}.");
        return s;
    }

    public static int StationLevel(string? s) => Array.Find(Stations, t => t.Id == s).Level;
    public static string StationName(string s) => Array.Find(Stations, t => t.Id == s).Name ?? "a " + s;

    // The day: the clock runs from 0 to 1 each day, 0.5 at noon.
    public const double Dawn = 0.25, Dusk = 0.8;
    static double Day(double t) => t - Math.Floor(t);
    public static double ClockHours(double t) => Day(t) * 24;
    public static double AtHour(double hours) => Math.Clamp(hours, 0, 24) / 24 % 1;
    public static bool IsNight(double t) => Day(t) < Dawn || Day(t) >= Dusk;
    /// <summary>How high the sun stands, 0 at night to 1 at midday.</summary>
    public static float Sun(double t) => IsNight(t) ? 0 : (float)Math.Sin(Math.PI * (Day(t) - Dawn) / (Dusk - Dawn));

    /// <summary>Falls: no harm up to SafeFall metres, then this much a metre.</summary>
    public const float SafeFall = 4f, FallDamagePerMetre = 8f;
    /// <summary>Seconds of breath under water, seconds to get it all back, and what drowning takes each second.</summary>
    public const float BreathSeconds = 20f, BreathBack = 4f, DrownDamage = 5f;
    /// <summary>Machines: smelting pace at full power, belt speed (m/s), a storage box's slots, a machine's hold.</summary>
    public const int SmelterSpeed = 1, ChestSlots = 24, MachineCapacity = 200;
    public const float BeltSpeed = 1.2f;
    /// <summary>Watts a solar panel gives in full sun.</summary>
    public const float SolarPower = 40f;
}

/// <summary>The material tiers of building parts, and what they cost to upgrade and mend.</summary>
public static class Materials
{
    /// <summary>A tier: what it is upgraded and mended with, and how well it stands raids and blasts (1 is wood).</summary>
    public sealed record Tier(string Id, string Name, int Level, string Item, float Tough);

    public static readonly Tier[] All =
    {
        new("none", "Plain", 0, "", 1f),
        new("wood", "Wood", 0, "wood", 1f),
        new("stone", "Stone", 3, "stone", 0.5f),
        new("tawnite", "Tawnite", 6, "tawnite", 0.3f),
        new("veldrite", "Veldrite", 10, "veldrite", 0.2f),
    };

    /// <summary>Mending: seconds after a hit before it can start, seconds between blows, and how much a blow mends.</summary>
    public const double MendAfterHit = 10, MendPace = 0.5;
    public const float MendPerBlow = 25f;
    /// <summary>The share of what a piece cost that comes back when it is broken.</summary>
    public const float BreakShare = 0.5f;

    // The wood part each stone part is upgraded from.
    static readonly (Piece Wood, Piece Stone)[] Twins =
    {
        (Piece.Floor, Piece.StoneFloor), (Piece.Block, Piece.StoneBlock), (Piece.Wall, Piece.StoneWall), (Piece.LowWall, Piece.LowStoneWall),
        (Piece.Beam, Piece.StoneBeam), (Piece.Roof, Piece.StoneRoof), (Piece.Brace, Piece.StoneBrace), (Piece.Edge, Piece.StoneEdge),
        (Piece.Corner, Piece.StoneCorner),
    };

    public static bool Structural(Piece p) => Defs.Pieces[(int)p].Structural;

    /// <summary>The tier a piece is at: its own, raised by its stored material.</summary>
    public static int Of(Piece p, int mat) => Structural(p) ? Math.Clamp(Math.Max(Defs.Pieces[(int)p].Mat, mat), 0, All.Length - 1) : Defs.Pieces[(int)p].Mat;

    public static Tier? Def(Piece p, int mat) => Of(p, mat) is var t and > 0 ? All[t] : null;

    public static int Index(string? id) => Array.FindIndex(All, t => t.Id == id);

    /// <summary>"Tawnite wall" for a part above stone; its own name otherwise.</summary>
    public static string Name(Piece p, int mat)
    {
        var name = Defs.Pieces[(int)p].Name;
        return Of(p, mat) is var t and > 2 ? All[t].Name + " " + (name.StartsWith("Stone ") ? name[6..] : name).ToLowerInvariant() : name;
    }

    /// <summary>The piece, stored material and tier a part becomes at tier <paramref name="to"/>, or null if it cannot.</summary>
    public static (Piece, int, int)? Step(Piece p, int mat, int to)
    {
        if (!Structural(p) || to < 1 || to >= All.Length) return null;
        var twin = Array.Find(Twins, t => t.Wood == p || t.Stone == p);
        if (twin.Wood == twin.Stone) return null;
        return to == 1 ? (twin.Wood, 0, 1) : (twin.Stone, to > 2 ? to : 0, to);
    }

    /// <summary>The next tier up, or null at the top or for what has no tiers.</summary>
    public static (Piece, int, int)? Next(Piece p, int mat) => Structural(p) && Of(p, mat) < All.Length - 1 ? Step(p, mat, Of(p, mat) + 1) : null;

    /// <summary>How much of a tier's item a part takes: what it cost to build, at least one.</summary>
    static int Amount(Piece p) => Math.Max(1, Defs.Pieces[(int)p].Wood + Defs.Pieces[(int)p].Stone);

    /// <summary>What going up a tier costs, scaled; null when there is no tier above.</summary>
    public static (string, int)? UpgradeCost(Piece p, int mat, double scale)
        => Next(p, mat) is { } n ? (All[n.Item3].Item, (int)Math.Ceiling(Amount(p) * Math.Max(0, scale))) : null;

    /// <summary>What mending this much costs, in the tier's own item: one for every 50 mended, scaled.</summary>
    public static IEnumerable<(string, int)> RepairCost(Piece p, int mat, double mend, double scale)
    {
        var item = All[Of(p, mat)].Item;
        int n = (int)Math.Ceiling(mend / 50 * Math.Max(0, scale));
        return item.Length > 0 && n > 0 ? new[] { (item, n) } : Array.Empty<(string, int)>();
    }

    /// <summary>What a part above stone was made of, to give a share back when it breaks; null for the rest.</summary>
    public static (string Id, int N)? Made(Piece p, int mat) => Of(p, mat) is var t and > 2 ? (All[t].Item, Amount(p)) : null;

    /// <summary>How hard a blow tells on a piece: tougher tiers take less, and an axe on wood or a pick on stone twice as much.</summary>
    public static float RaidFactor(Piece p, int mat, string? gathers)
    {
        int t = Of(p, mat);
        return All[t].Tough * (gathers == "wood" && t <= 1 || gathers == "stone" && t >= 2 ? 2f : 1f);
    }

    public static float BlastFactor(Piece p, int mat) => All[Of(p, mat)].Tough;
}

/// <summary>Beds: where a sleeper wakes, and a bed's name.</summary>
public static class Beds
{
    /// <summary>Waking: water deeper than WakeDry is no place, a side WakeBeside away is tried first within WakeLevel of the bed, and one stands WakeUp above the floor.</summary>
    public const float WakeDry = 0.3f, WakeBeside = 1.4f, WakeLevel = 0.8f, WakeUp = 0.1f;
    /// <summary>How near one must stand to name a bed.</summary>
    public const int SetReach = 6;

    /// <summary>A bed's name: plain text, one line, at most 24 characters; "Bed" when empty.</summary>
    public static string CleanName(string? name)
    {
        var s = new string(Styled.Strip(name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (s.Length > 24) s = s[..24].TrimEnd();
        return s.Length == 0 ? "Bed" : s;
    }

    /// <summary>A wait as "45 s" or "3 min 5 s".</summary>
    public static string Clock(double seconds)
    {
        int s = (int)Math.Ceiling(Math.Max(0, seconds));
        return s < 60 ? $"{s} s" : s % 60 == 0 ? $"{s / 60} min" : $"{s / 60} min {s % 60} s";
    }
}

/// <summary>Explosions: how they fade, and how many may go off how fast.</summary>
public static class Blasts
{
    /// <summary>Blasts held in hand at once, and how fast that comes back a second.</summary>
    public const double Burst = 4, PerSecond = 0.5;
    /// <summary>Chains: at most PileAtOnce charges of a pile go off together, MaxCharges wait at once, the first after ChainDelay and the rest ChainStep apart.</summary>
    public const int PileAtOnce = 4, MaxCharges = 16;
    public const double ChainDelay = 0.25, ChainStep = 0.15;

    /// <summary>How much of a blast reaches <paramref name="d"/> from its middle: all of it there, none at the radius.</summary>
    public static float Falloff(float d, float radius) => radius <= 0 || d >= radius ? 0 : 1 - d / radius * (d / radius);
}

/// <summary>How boats rest on the water and move over it.</summary>
public static class Boats
{
    /// <summary>How a boat rests: its level, and whether it is afloat or aground.</summary>
    public struct Pose { public float Y; public bool Afloat; }

    /// <summary>How close two boats may come.</summary>
    public const float Apart = 3f;
    const float Draft = 0.15f;
    static readonly (float X, float Z)[] Hull = { (0, 1.6f), (-0.6f, 0), (0.6f, 0), (0, -1.1f), (0, 0) };

    /// <summary>A point of the hull (ex, ez in its own space) in the world.</summary>
    public static (float, float) World(float x, float z, float yaw, float ex, float ez)
    {
        var (s, c) = MathF.SinCos(yaw);
        return (x + ex * c + ez * s, z + ez * c - ex * s);
    }

    /// <summary>A boat at rest here: on the water, or on the highest ground under its hull where that stands higher.</summary>
    public static Pose Rest(WorldGen gen, float x, float z, float yaw)
    {
        float water = float.MinValue, ground = float.MinValue;
        foreach (var (ex, ez) in Hull)
        {
            var (px, pz) = World(x, z, yaw, ex, ez);
            water = MathF.Max(water, gen.Sea(px, pz));
            ground = MathF.Max(ground, gen.HeightAt(px, pz));
        }
        return ground < water - Draft ? new Pose { Y = water - Draft, Afloat = true } : new Pose { Y = ground, Afloat = false };
    }

    /// <summary>Whether a boat may go from one rest to the next over <paramref name="dist"/>: afloat always, aground no higher than <paramref name="step"/> a metre.</summary>
    public static bool MayGo(ref Pose at, ref Pose to, float dist, float step) => to.Afloat || to.Y <= at.Y + step * MathF.Max(1f, dist);
}

/// <summary>Hit shapes: how far a point is from a body, and where a line first meets it.</summary>
public static class Hit
{
    public static readonly HitBox[] Player = { new(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f) };

    static readonly HitBox[] Tree = { new(-0.35f, 0, -0.35f, 0.35f, 4f, 0.35f) }, Outcrop = { new(-0.9f, 0, -0.9f, 0.9f, 1.3f, 0.9f) },
        Ore = { new(-0.7f, 0, -0.7f, 0.7f, 1f, 0.7f) }, Bush = { new(-0.6f, 0, -0.6f, 0.6f, 1f, 0.6f) };

    /// <summary>A resource node's shape; the big trees (variants 6 and 7) are twice as thick.</summary>
    public static HitBox[] Node(NodeKind kind, int variant) => kind switch
    {
        NodeKind.Tree => variant is 6 or 7 ? new[] { new HitBox(-0.7f, 0, -0.7f, 0.7f, 6f, 0.7f) } : Tree,
        NodeKind.Outcrop => Outcrop,
        NodeKind.Ore => Ore,
        _ => Bush,
    };

    /// <summary>A world point in the shape's own space.</summary>
    static Vector3 Local(Vector3 v, float yaw, float scale)
    {
        var (s, c) = MathF.SinCos(yaw);
        return new Vector3(v.X * c - v.Z * s, v.Y, v.X * s + v.Z * c) / scale;
    }

    /// <summary>How far <paramref name="eye"/> is from the nearest box of a shape standing at pos, turned by yaw and scaled.</summary>
    public static float Distance(HitBox[] shape, Vector3 pos, float yaw, float scale, Vector3 eye)
    {
        scale = scale > 0 ? scale : 1;
        var e = Local(eye - pos, yaw, scale);
        float best = float.MaxValue;
        foreach (var b in shape)
        {
            var near = Vector3.Clamp(e, new(b.X0, b.Y0, b.Z0), new(b.X1, b.Y1, b.Z1));
            best = MathF.Min(best, Vector3.Distance(e, near) * scale);
        }
        return best;
    }

    /// <summary>Whether the line from <paramref name="from"/> along the unit <paramref name="dir"/> meets the shape: how far along it, and which box.</summary>
    public static bool Ray(HitBox[] shape, Vector3 pos, float yaw, float scale, Vector3 from, Vector3 dir, out float d, out int box)
    {
        scale = scale > 0 ? scale : 1;
        Vector3 o = Local(from - pos, yaw, scale), v = Local(dir, yaw, scale);
        d = float.MaxValue; box = -1;
        for (int i = 0; i < shape.Length; i++)
        {
            var b = shape[i];
            float t0 = 0, t1 = float.MaxValue;
            bool miss = false;
            for (int axis = 0; axis < 3 && !miss; axis++)
            {
                float oa = axis == 0 ? o.X : axis == 1 ? o.Y : o.Z, va = axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
                float lo = axis == 0 ? b.X0 : axis == 1 ? b.Y0 : b.Z0, hi = axis == 0 ? b.X1 : axis == 1 ? b.Y1 : b.Z1;
                if (MathF.Abs(va) < 1e-9f) { miss = oa < lo || oa > hi; continue; }
                float a = (lo - oa) / va, c = (hi - oa) / va;
                t0 = MathF.Max(t0, MathF.Min(a, c)); t1 = MathF.Min(t1, MathF.Max(a, c));
                miss = t0 > t1;
            }
            if (!miss && t0 < d) { d = t0; box = i; }
        }
        return box >= 0;
    }
}

/// <summary>Hashes for what the world decides by place.</summary>
public static class Hash
{
    /// <summary>A well-mixed number for a grid point and a seed.</summary>
    public static uint H2(int x, int z, int seed)
    {
        uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)z * 0xC2B2AE3Du;
        h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
        return h;
    }
}

/// <summary>What living costs: food walked and run off, and when health comes back.</summary>
public static class Living
{
    /// <summary>Above this speed (m/s) one is running.</summary>
    public const float RunAbove = 4.5f;
    /// <summary>Food used a kilometre walking and running.</summary>
    public const float WalkFoodPerKm = 2f, RunFoodPerKm = 6f;
    /// <summary>Health comes back while food is at least this.</summary>
    public const float RegenAtFood = 60f;
}

/// <summary>The game's own creatures, their bodies, and how they are ridden and owned.</summary>
public static class Mobs
{
    /// <summary>The bodies a creature can be drawn with: half its width, its height, and half its length.</summary>
    static readonly (string Body, float R, float H, float L)[] BodySizes =
    {
        ("wolf", 0.35f, 0.9f, 0.7f), ("boar", 0.4f, 0.9f, 0.8f), ("deer", 0.35f, 1.5f, 0.8f), ("sheep", 0.4f, 1f, 0.7f),
        ("horse", 0.45f, 1.7f, 1.1f), ("spider", 0.6f, 0.7f, 0.6f), ("fish", 0.15f, 0.3f, 0.4f), ("shark", 0.4f, 0.8f, 1.5f),
        ("crab", 0.3f, 0.3f, 0.3f), ("boat", 0.7f, 0.8f, 1.6f),
    };

    public static readonly string[] Bodies = BodySizes.Select(b => b.Body).ToArray();

    public static readonly MobType[] Builtin =
    {
        new() { Id = "wolf", Name = "Wolf", Kind = 2, Body = "wolf", Color = 0x6B6B6B, Color2 = 0xBDBDBD, Health = 30, Walk = 1.6f, Run = 6.5f, Damage = 6, Sight = 14, Group = 3, Weight = 10, Coins = 3,
            Drops = { new("meat", 1, 2), new("hide", 1, 1, 0.5f) } },
        new() { Id = "boar", Name = "Boar", Kind = 1, Body = "boar", Color = 0x5D4037, Color2 = 0x8D6E63, Health = 35, Walk = 1.4f, Run = 5.5f, Damage = 5, Sight = 10, Group = 2, Weight = 12, Coins = 2,
            Drops = { new("meat", 2, 3), new("hide", 1, 2) } },
        new() { Id = "deer", Name = "Deer", Body = "deer", Color = 0xA1887F, Color2 = 0xEFEBE9, Health = 20, Walk = 1.5f, Run = 8, Sight = 16, Group = 3, Weight = 14,
            Drops = { new("meat", 1, 2), new("hide", 1, 2) } },
        new() { Id = "sheep", Name = "Sheep", Body = "sheep", Color = 0xEEEEEE, Color2 = 0x424242, Health = 18, Walk = 1.2f, Run = 4.5f, Sight = 8, Group = 4, Weight = 12, Fleece = "wool",
            Drops = { new("meat", 1, 1), new("wool", 1, 2) } },
        new() { Id = "horse", Name = "Horse", Body = "horse", Color = 0x795548, Color2 = 0x3E2723, Health = 40, Walk = 1.8f, Run = 8, Sight = 12, Group = 2, Weight = 6, Seats = 1, Saddle = true, Speed = 9,
            Drops = { new("hide", 2, 3) } },
        new() { Id = "cave_spider", Name = "Cave Spider", Kind = 2, Body = "spider", Color = 0x212121, Color2 = 0xB71C1C, Health = 22, Walk = 1.8f, Run = 6, Damage = 7, Sight = 12, Cave = true, Group = 2, Weight = 10, Coins = 4,
            Drops = { new("cinder", 1, 2, 0.6f) } },
        new() { Id = "night_wolf", Name = "Night Wolf", Kind = 2, Body = "wolf", Scale = 1.2f, Color = 0x263238, Color2 = 0x90A4AE, Health = 45, Walk = 1.8f, Run = 7, Damage = 9, Sight = 18, Night = true, Group = 2, Weight = 8, Coins = 6,
            Drops = { new("meat", 1, 2), new("hide", 1, 2) } },
        new() { Id = "fish", Name = "Fish", Body = "fish", Color = 0x90CAF9, Color2 = 0xE3F2FD, Health = 6, Walk = 1, Run = 4, Sight = 6, Group = 4, Weight = 12, Swims = true, Depth = 1.5f,
            Drops = { new("fish", 1, 1) } },
        new() { Id = "shark", Name = "Shark", Kind = 2, Body = "shark", Color = 0x607D8B, Color2 = 0xECEFF1, Health = 50, Walk = 1.5f, Run = 6, Damage = 10, Sight = 14, Weight = 3, Coins = 8, Swims = true, Depth = 4,
            Drops = { new("big_fish", 1, 1), new("pearl", 1, 1, 0.1f) } },
        new() { Id = "crab", Name = "Crab", Body = "crab", Color = 0xE64A19, Color2 = 0xFFCCBC, Health = 8, Walk = 0.8f, Run = 2.5f, Sight = 6, Group = 3, Weight = 8, Shore = true,
            Drops = { new("meat", 1, 1, 0.5f), new("pearl", 1, 1, 0.05f) } },
        new() { Id = "boat", Name = "Boat", Body = "boat", Color = 0x8D6E63, Color2 = 0x5D4037, Health = 60, Walk = 0, Run = 0, Sight = 0, Weight = 0, Seats = 2, Speed = 7, Floats = true, Packs = "boat" },
    };

    /// <summary>How many creatures and boats one player may own, and how long a fleece takes to grow back.</summary>
    public const int MaxOwned = 6;
    public const double FleeceSeconds = 300;

    public static float Scale(MobType t) => t.Scale > 0 ? t.Scale : 1f;

    /// <summary>A body's half width and height; an unknown body is a wolf's.</summary>
    public static (float R, float H) Size(string? body)
    {
        var b = Array.Find(BodySizes, s => s.Body == body);
        return b.Body == null ? (BodySizes[0].R, BodySizes[0].H) : (b.R, b.H);
    }

    /// <summary>A creature's hit boxes, unscaled: its own model's boxes (centred on X, Y, Z) or its body's.</summary>
    public static HitBox[] Boxes(MobType t)
    {
        if (t.Boxes is { Count: > 0 } own)
            return own.Select(b => new HitBox(b.X - b.W / 2, b.Y - b.H / 2, b.Z - b.D / 2, b.X + b.W / 2, b.Y + b.H / 2, b.Z + b.D / 2)).ToArray();
        var s = Array.Find(BodySizes, s => s.Body == t.Body);
        if (s.Body == null) s = BodySizes[0];
        return new[] { new HitBox(-s.R, 0, -s.L, s.R, s.H, s.L) };
    }

    /// <summary>Where a seat is, from the creature's feet, turned with it: on its back, one behind the other.</summary>
    public static Vector3 SeatAt(MobType t, int seat, float yaw)
    {
        var (s, c) = MathF.SinCos(yaw);
        float sc = Scale(t), back = Size(t.Body).H * sc, ez = (0.2f - 0.8f * seat) * sc;
        return new Vector3(ez * s, back, ez * c);
    }
}
