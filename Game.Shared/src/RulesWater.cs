using System.Numerics;

namespace Game.Shared;

/// <summary>
/// The figures of the water and power pieces: buckets, pumps, pipes, taps, plots, wires and batteries,
/// and which pieces are which.
/// </summary>
public static class Waterworks
{
    /// <summary>Litres in a bucket and in a flask.</summary>
    public const float BucketLitres = 10f, FlaskLitres = 1f;
    /// <summary>How far a bucket reaches, and the seconds between two bucket uses.</summary>
    public const float BucketReach = 4f;
    public const double BucketEvery = 0.4;
    /// <summary>A poured bucket wets the plots within PourRadius for PourWet seconds.</summary>
    public const float PourRadius = 2.5f, PourWet = 180f;
    /// <summary>The least depth a pump draws from, and how far around it looks for some.</summary>
    public const float PumpDepth = 0.25f, PumpReach = 3.2f;
    /// <summary>A hand pump: litres a stroke, what it holds before it runs over, seconds between strokes.</summary>
    public const float CrankLitres = 6f, CrankHold = 20f;
    public const double CrankEvery = 0.6;
    /// <summary>Seconds a pipe stays wet after water last ran in it.</summary>
    public const double PipeDrain = 4;
    /// <summary>A spout: litres a second, the plots it reaches and the seconds of wet it gives them.</summary>
    public const float SpoutFlow = 2f, SpoutRadius = 3f, SpoutWet = 120f;
    /// <summary>A sprinkler: litres a second; it starts below SprinklerAsk, gains SprinklerGain a second and stops at SprinklerWet.</summary>
    public const float SprinklerFlow = 0.5f, SprinklerAsk = 60f, SprinklerGain = 20f, SprinklerWet = 240f;
    /// <summary>The most seconds of wet a plot holds, and how long a dry crop stands before it wilts.</summary>
    public const float WetMax = 600f, WiltAfter = 20 * 60f;
    /// <summary>Open water within ShoreReach wets a plot for ShoreWet seconds, looked at every ShoreEvery; rain gives RainWet.</summary>
    public const float ShoreReach = 4.5f, ShoreWet = 120f, RainWet = 90f;
    public const double ShoreEvery = 10;
    /// <summary>Watts a battery takes in and gives out.</summary>
    public const float BatteryIn = 20f, BatteryOut = 30f;

    public static bool IsPipe(Piece p) => p is Piece.Pipe or Piece.Pipe2;
    public static bool IsWire(Piece p) => p is Piece.Wire or Piece.Cable;
    /// <summary>Litres a second a pipe carries.</summary>
    public static float PipeFlow(Piece p) => p == Piece.Pipe2 ? 12f : 4f;
    /// <summary>Watts a wire carries.</summary>
    public static float WireCarries(Piece p) => p == Piece.Cable ? 500f : 100f;
    /// <summary>Watts a machine draws while it works.</summary>
    public static float Draws(Piece p) => p switch { Piece.ElectricFurnace => 30f, Piece.Pump => 20f, _ => 0f };
    /// <summary>The pieces a player switches on and off.</summary>
    public static bool Switches(Piece p) => p is Piece.Pump or Piece.Sprinkler or Piece.Spout;
    /// <summary>What a piece holds: litres, or for a battery watt-minutes.</summary>
    public static float Holds(Piece p) => p switch { Piece.WaterTank => 400f, Piece.Battery => 300f, Piece.Crank => CrankHold, _ => 0f };
    /// <summary>Where a grid piece's pipes join it: half a metre up from the middle of its cell.</summary>
    public static Vector3 Port(int gx, int y2, int gz) => new(gx * 2f + 1f, y2 * 0.5f + 0.5f, gz * 2f + 1f);
}

/// <summary>How loose water, lakes and the current behave, and what the current gives a wheel.</summary>
public static class FlowRules
{
    /// <summary>Litres in a cube of water: a bucket poured on one cell stands an eighth of a metre deep.</summary>
    public const float LitresPerCube = 20f;
    /// <summary>Metres a second still water soaks away: shallower than SoakBelow, and deeper.</summary>
    public const float SoakPerSecond = 0.002f, PoolSoakPerSecond = 0.00005f, SoakBelow = 0.05f;
    /// <summary>The fill a lake is never drawn below, and the fill a minute it rises by itself and more in the rain.</summary>
    public const float LakeMinFill = 0.2f, LakeSpring = 0.01f, LakeRain = 0.05f;
    /// <summary>How much of the current's speed a drifting thing takes.</summary>
    public const float CarryThing = 0.8f;
    /// <summary>A wheel: the least current that turns it, watts per metre a second, per litre a second of spout, and at most.</summary>
    public const float WheelMinFlow = 0.3f, WheelWatts = 8f, WheelSpoutWatts = 3f, WheelMax = 40f;
}

/// <summary>The loose-water simulation's settings.</summary>
public static class HydroRules
{
    /// <summary>Depth under which a cell counts as dry, and the change a step under which a square counts as calm.</summary>
    public const float WetDepth = 0.01f, CalmDepth = 0.001f;
    /// <summary>Manning's roughness of the ground, and the fastest water may run in metres a second.</summary>
    public const float Roughness = 0.035f, MaxSpeed = 4f;
    /// <summary>Chunks that may run water at once.</summary>
    public const int MaxSquares = 64;
    /// <summary>Ground piled this high over a spring chokes it.</summary>
    public const float SpringBury = 0.5f;
    /// <summary>Seconds between sends, and the least change of surface that is sent.</summary>
    public const float SendSeconds = 0.25f, SendDepth = 0.01f;
    /// <summary>The share of a river's water its spring lets out.</summary>
    public const float RiverShare = 0.25f;
}

/// <summary>Buried ore.</summary>
public static class OreRules
{
    /// <summary>The deepest a deposit lies, emberglass being the deepest.</summary>
    public const float EmberglassDepthMax = 30.5f;
    /// <summary>Experience for uncovering a deposit, times what its ore is worth.</summary>
    public const int UncoverXp = 2;
    /// <summary>Minutes a dug-out vein takes to grow back.</summary>
    public const float RegrowMinutes = 30f;
    /// <summary>How much harder digging gets for each metre below the made ground.</summary>
    public const float DigHarder = 0.05f;
}

/// <summary>The ground players shaped.</summary>
public static class LandEdits
{
    /// <summary>True when a chunk's shaped heights moved nothing.</summary>
    public static bool Flat<T>(IEnumerable<T>? tiles) where T : INumber<T>
        => tiles == null || tiles.All(t => T.Abs(t) <= T.CreateTruncating(0.001f));
}
