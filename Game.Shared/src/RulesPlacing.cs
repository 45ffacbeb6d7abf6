using System.Numerics;

namespace Game.Shared;

/// <summary>
/// Where pieces go and what holds them up. A piece stands at (gx, y2, gz, rot) on a grid of 2 m cells and half
/// metre steps; the grid is the world's, or a frame of its own: fr = [turn in radians, origin x, y, z].
/// </summary>
public static class Placing
{
    /// <summary>Whether the server checks placements itself rather than trusting the client's preview.</summary>
    public static bool Enforced { get; set; } = true;
    /// <summary>How far into another piece one may stand and still only rest on it.</summary>
    public const float Rest = 0.05f;
    /// <summary>A wheel's paddles: the spacing of the points it looks for water at, and the depth it needs.</summary>
    public const float WheelReach = 1.2f, WheelWater = 0.5f;

    /// <summary>A frame: a turn about the upright and an origin.</summary>
    public readonly struct Frame(float yaw, Vector3 origin)
    {
        public Vector3 ToWorld(Vector3 local) => origin + DirToWorld(local);
        public Vector3 ToLocal(Vector3 world) => DirToLocal(world - origin);
        public Vector3 DirToWorld(Vector3 d) { var (s, c) = MathF.SinCos(yaw); return new(d.X * c + d.Z * s, d.Y, d.Z * c - d.X * s); }
        public Vector3 DirToLocal(Vector3 d) { var (s, c) = MathF.SinCos(yaw); return new(d.X * c - d.Z * s, d.Y, d.X * s + d.Z * c); }
    }

    /// <summary>The frame fr describes; no frame is the world's grid.</summary>
    public static Frame Of(List<float>? fr) => fr is { Count: 4 } ? new(fr[0], new(fr[1], fr[2], fr[3])) : default;
    public static Vector3 At(List<float>? fr, Vector3 local) => Of(fr).ToWorld(local);
    public static Vector3 Local(List<float>? fr, Vector3 world) => Of(fr).ToLocal(world);
    /// <summary>A frame of its own for a piece put down loose, its first cell centred on the spot.</summary>
    public static List<float> Loose(Vector3 at, float yaw)
    {
        var o = at - new Frame(yaw, default).DirToWorld(new(1, 0, 1));
        return [yaw, o.X, o.Y, o.Z];
    }
    /// <summary>Whether a frame that came in is one: four finite numbers within the world.</summary>
    public static bool Valid(List<float>? fr) =>
        fr is { Count: 4 } && fr.All(float.IsFinite) && MathF.Abs(fr[1]) <= 3e6f && MathF.Abs(fr[2]) <= 900 && MathF.Abs(fr[3]) <= 3e6f;

    /// <summary>The building parts, which others are set on.</summary>
    public static bool IsBase(Piece p) => p is >= Piece.Floor and <= Piece.StoneCorner;
    /// <summary>The parts that stand on the ground and carry the rest.</summary>
    public static bool IsFoundation(Piece p) => p is >= Piece.Floor and <= Piece.StoneBlock;
    /// <summary>Parts that are not foundations go on a base or on the world's grid, never in a frame of their own.</summary>
    public static bool NeedsBase(Piece p) => IsBase(p) && !IsFoundation(p);
    /// <summary>What is set anywhere, held up by whatever it rests on.</summary>
    public static bool Anywhere(Piece p) => p > Piece.None && !IsBase(p);
    /// <summary>A wheel stands only in water.</summary>
    public static bool NeedsWater(Piece p) => p == Piece.Turbine;

    public static Vector3 Center(Piece p, int gx, int y2, int gz, int rot, List<float>? fr) => At(fr, Defs.Center(p, gx, y2, gz, rot));

    /// <summary>The piece's solid boxes in the world, written into <paramref name="into"/>; an open door has none. Returns the count.</summary>
    public static int Boxes(Piece p, int gx, int y2, int gz, int rot, List<float>? fr, Span<Box> into, bool open = false)
    {
        int n = open && Defs.Pieces[(int)p].Opens ? 0 : Defs.Boxes(p, gx, y2, gz, rot, into);
        if (fr == null) return n;
        var f = Of(fr);
        for (int i = 0; i < n; i++)
        {
            Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
            for (int k = 0; k < 4; k++)
            {
                var c = f.ToWorld(new((k & 1) == 0 ? into[i].Min.X : into[i].Max.X, into[i].Min.Y, (k & 2) == 0 ? into[i].Min.Z : into[i].Max.Z));
                lo = Vector3.Min(lo, c); hi = Vector3.Max(hi, c);
            }
            hi.Y += into[i].Max.Y - into[i].Min.Y;
            into[i].Min = lo; into[i].Max = hi;
        }
        return n;
    }

    /// <summary>The four corners under the piece and the middle of them (the last), in the world.</summary>
    public static void Feet(Piece p, int gx, int y2, int gz, int rot, List<float>? fr, Span<Vector3> cs)
    {
        Span<Box> b = stackalloc Box[8];
        int n = Defs.Boxes(p, gx, y2, gz, rot, b);
        Vector3 lo = n > 0 ? b[0].Min : Defs.Center(p, gx, y2, gz, rot) with { Y = y2 * 0.5f }, hi = n > 0 ? b[0].Max : lo;
        for (int i = 1; i < n; i++) { lo = Vector3.Min(lo, b[i].Min); hi = Vector3.Max(hi, b[i].Max); }
        var f = Of(fr);
        for (int k = 0; k < 4; k++) cs[k] = f.ToWorld(new((k & 1) == 0 ? lo.X : hi.X, lo.Y, (k & 2) == 0 ? lo.Z : hi.Z));
        cs[4] = f.ToWorld(new((lo.X + hi.X) / 2, lo.Y, (lo.Z + hi.Z) / 2));
    }

    /// <summary>How far the first piece stands into the second: above 0 they overlap, below it they are that far apart.</summary>
    public static float Into(Piece a, int agx, int ay2, int agz, int arot, List<float>? afr, bool aopen,
        Piece b, int bgx, int by2, int bgz, int brot, List<float>? bfr, bool bopen)
    {
        Span<Box> x = stackalloc Box[8], y = stackalloc Box[8];
        int nx = Boxes(a, agx, ay2, agz, arot, afr, x, aopen), ny = Boxes(b, bgx, by2, bgz, brot, bfr, y, bopen);
        float most = float.NegativeInfinity;
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++) most = MathF.Max(most, Depth(x[i], y[j]));
        return most;
    }

    /// <summary>Whether the lower piece holds up the upper one, both on one grid: they touch and the upper reaches no lower.</summary>
    public static bool Holds(Piece low, int lgx, int ly2, int lgz, int lrot, Piece up, int ugx, int uy2, int ugz, int urot)
    {
        Span<Box> x = stackalloc Box[8], y = stackalloc Box[8];
        int nx = Defs.Boxes(low, lgx, ly2, lgz, lrot, x), ny = Defs.Boxes(up, ugx, uy2, ugz, urot, y);
        float bottom = float.MaxValue;
        for (int i = 0; i < nx; i++) bottom = MathF.Min(bottom, x[i].Min.Y);
        for (int j = 0; j < ny; j++) if (y[j].Min.Y < bottom - 0.01f) return false;
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++) if (Depth(x[i], y[j]) > -Rest) return true;
        return false;
    }

    /// <summary>The least overlap of two boxes along the three axes.</summary>
    static float Depth(in Box a, in Box b)
    {
        var d = Vector3.Min(a.Max, b.Max) - Vector3.Max(a.Min, b.Min);
        return MathF.Min(d.X, MathF.Min(d.Y, d.Z));
    }
}
