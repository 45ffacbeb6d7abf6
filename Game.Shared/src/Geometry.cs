using System.Numerics;

namespace Game.Shared;

/// <summary>A box in the world, lined up with its axes: from Min to Max.</summary>
public struct Box
{
    public Vector3 Min;
    public Vector3 Max;
}

/// <summary>
/// A small random stream that gives the same draws for the same seed, so what the world decides by place
/// comes out the same every time.
/// </summary>
public struct Rng(uint seed)
{
    uint _s = seed * 0x9E3779B9u ^ 0x6D2B79F5u;

    /// <summary>The next draw, from 0 up to but not including 1.</summary>
    public double Next() => Step() / 4294967296.0;

    /// <summary>The next draw as a float, from 0 up to but not including 1.</summary>
    public float NextF() => (Step() >> 8) / 16777216f;

    uint Step()
    {
        uint z = _s += 0x6D2B79F5u;
        z = (z ^ z >> 15) * (z | 1u);
        z ^= z + (z ^ z >> 7) * (z | 61u);
        return z ^ z >> 14;
    }
}

/// <summary>The sky a weather brings, each part 0..1: cloud, rain, darkness, wind and sunshine.</summary>
public struct Sky
{
    public float Cloud;
    public float Rain;
    public float Dark;
    public float Wind;
    public float Sun;

    /// <summary>The sky of one weather at its full.</summary>
    public static Sky Of(WeatherDef w) => new() { Cloud = w.Cloud, Rain = w.Rain, Dark = w.Dark, Wind = w.Wind, Sun = w.Sun };

    /// <summary>Moves each part toward the target by at most <paramref name="t"/>, so a whole turn takes 1 / t steps.</summary>
    public void Towards(Sky to, float t)
    {
        t = MathF.Max(0, t);
        Cloud += Math.Clamp(to.Cloud - Cloud, -t, t);
        Rain += Math.Clamp(to.Rain - Rain, -t, t);
        Dark += Math.Clamp(to.Dark - Dark, -t, t);
        Wind += Math.Clamp(to.Wind - Wind, -t, t);
        Sun += Math.Clamp(to.Sun - Sun, -t, t);
    }
}
