namespace Game.Shared;

/// <summary>One weather: its names, the sky it brings (each 0..1) and the minutes it stays.</summary>
public sealed record WeatherDef(WeatherKind Kind, string Id, string Name, float Cloud, float Rain, float Dark, float Wind, float Sun,
    double MinMinutes, double MaxMinutes);

/// <summary>The weathers, how long each stays and what follows it, and the lightning of a storm.</summary>
public static class Weathers
{
    public static readonly WeatherDef[] All =
    [
        new(WeatherKind.Clear, "clear", "Clear", 0.1f, 0f, 0f, 0.2f, 1f, 6, 14),
        new(WeatherKind.Cloudy, "cloudy", "Cloudy", 0.7f, 0f, 0.15f, 0.4f, 0.5f, 3, 7),
        new(WeatherKind.Rain, "rain", "Rain", 0.9f, 0.6f, 0.3f, 0.5f, 0.3f, 2.5, 5.5),
        new(WeatherKind.Storm, "storm", "Storm", 1f, 1f, 0.55f, 1f, 0.1f, 2, 4),
    ];
    /// <summary>Seconds the sky takes to turn to a new weather.</summary>
    public const double BlendSeconds = 60;
    /// <summary>Seconds between strikes, the share that falls close, and how far from the player close and far strikes land.</summary>
    public const double StrikeGapMin = 8, StrikeGapMax = 30;
    public const float CloseShare = 0.2f, CloseMin = 6f, CloseMax = 20f, FarMin = 40f, FarMax = 120f;
    /// <summary>What a strike does at the spot, and how far it reaches.</summary>
    public const float StrikeDamage = 40f, StrikeRadius = 3f;
    /// <summary>The share of the usual wait for a bite in the rain.</summary>
    public const double BiteWet = 0.75;
    /// <summary>Seconds of rain that put a campfire out, and of dry weather that light it again.</summary>
    public const double DouseSeconds = 60, RelightSeconds = 30;

    public static WeatherDef Of(WeatherKind k) => All[Math.Clamp((int)k, 0, All.Length - 1)];
    public static WeatherDef? Find(string? id) => Array.Find(All, w => w.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>Seconds a weather stays, for a roll in 0..1.</summary>
    public static double Stay(WeatherKind k, double roll) => (Of(k).MinMinutes + roll * (Of(k).MaxMinutes - Of(k).MinMinutes)) * 60;
    /// <summary>
    /// The weather that follows, for a roll in 0..1; rain scales how often clouds turn to rain and rain to storm.
    /// At 1 about a quarter of the time is wet, with a storm every forty minutes or so.
    /// </summary>
    public static WeatherKind After(WeatherKind k, double roll, double rain) => k switch
    {
        WeatherKind.Clear => roll < 0.8 ? WeatherKind.Cloudy : WeatherKind.Clear,
        WeatherKind.Cloudy => roll < 0.55 * rain ? WeatherKind.Rain : WeatherKind.Clear,
        WeatherKind.Rain => roll < 0.5 * rain ? WeatherKind.Storm : roll < 0.6 ? WeatherKind.Cloudy : WeatherKind.Clear,
        _ => WeatherKind.Rain,
    };
}

/// <summary>A look a door may have: its name, the level it opens at and what it takes on top of the door.</summary>
public sealed record DoorStyle(string Id, string Name, int Level, string Item, int N);

/// <summary>The styles of doors and double doors.</summary>
public static class Doors
{
    public static readonly DoorStyle[] All =
    [
        new("plain", "", 0, "", 0),
        new("panelled", "Panelled", 3, "wood", 4),
        new("studded", "Studded", 8, "tawnite", 2),
        new("glazed", "Glazed", 14, "emberglass", 2),
    ];
    /// <summary>Seconds between two style changes.</summary>
    public const double ChangePace = 0.5;
    /// <summary>What a change of style takes of the new style's fittings, and gives back of the old one's.</summary>
    public const double ChangeCost = 1, ChangeBack = 0.5;

    public static bool Styled(Piece p) => p is Piece.Door or Piece.DoubleDoor;
    /// <summary>The style a piece has: the one asked for where it takes styles and there is one, else plain.</summary>
    public static int Of(Piece p, int style) => Styled(p) && style > 0 && style < All.Length ? style : 0;
    public static int Index(string? id) => Array.FindIndex(All, d => d.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase));
    public static int Level(int style) => All[Math.Clamp(style, 0, All.Length - 1)].Level;
    /// <summary>What the piece is called in its material and style, e.g. "Studded wood door".</summary>
    public static string Name(Piece p, int mat, int style) =>
        Of(p, style) is var s and > 0 ? All[s].Name + " " + Materials.Name(p, mat).ToLowerInvariant() : Materials.Name(p, mat);
    /// <summary>The fittings a style takes on top of the door, times a share; a double door takes twice. Null for none.</summary>
    public static (string Id, int N)? Cost(Piece p, int style, double share = 1)
    {
        var d = All[Of(p, style)];
        int n = (int)Math.Ceiling(d.N * (p == Piece.DoubleDoor ? 2 : 1) * share);
        return n > 0 ? (d.Item, n) : null;
    }
}

/// <summary>A claim's tier: its name, how far it reaches, its colour, and what stepping up to it takes.</summary>
public sealed record ClaimTier(string Id, string Title, float Radius, uint Color, double Seconds, Dictionary<string, int> Cost);

/// <summary>The tiers a claim goes up through, each wider than the last.</summary>
public static class Claims
{
    static readonly ClaimTier[] Tiers =
    [
        new("stake", "Claim stake", 10, 0xc8a165, 0, new()),
        new("fence", "Fenced claim", 16, 0x8fbf5a, 60, new() { ["wood"] = 40 }),
        new("wall", "Walled claim", 24, 0x9aa4ad, 180, new() { ["wood"] = 40, ["stone"] = 60 }),
        new("hold", "Stronghold", 32, 0xd08a4a, 480, new() { ["stone"] = 80, ["tawnite"] = 30 }),
        new("keep", "Keep", 48, 0xe0b84a, 1200, new() { ["veldrite"] = 30, ["emberglass"] = 10 }),
    ];
    /// <summary>The highest tier.</summary>
    public static int Top => Tiers.Length - 1;
    /// <summary>The share of a step's cost given back when it is stopped.</summary>
    public const float CancelBack = 0.5f;
    /// <summary>How far from any claim wild creatures keep.</summary>
    public const float WildKeep = 24f;

    public static int Of(int tier) => Math.Clamp(tier, 0, Top);
    public static ClaimTier Tier(int tier) => Tiers[Of(tier)];
    public static int Index(string? id) => Array.FindIndex(Tiers, t => t.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase));
    public static float Radius(int tier) => Tier(tier).Radius;
    public static string Title(int tier) => Tier(tier).Title;
    /// <summary>The tier with its article: "a claim stake", or "A claim stake" to start a sentence.</summary>
    public static string A(int tier, bool start)
    {
        var t = Title(tier).ToLowerInvariant();
        return (start ? "A" : "a") + ("aeiou".Contains(t[0]) ? "n " : " ") + t;
    }
    /// <summary>What stepping up to a tier takes, in percent of the usual.</summary>
    public static Dictionary<string, int> Cost(int tier, double percent) =>
        Tier(tier).Cost.Where(c => c.Value * percent > 0).ToDictionary(c => c.Key, c => (int)Math.Ceiling(c.Value * percent / 100));
    /// <summary>Seconds stepping up to a tier is in the building, in percent of the usual.</summary>
    public static double Seconds(int tier, double percent) => Tier(tier).Seconds * Math.Max(0, percent) / 100;
}
