using System.Text.Json.Serialization;

namespace Game.Shared;

/// <summary>One kind of item: what it is, how it is used, and what it is made of.</summary>
public sealed class ItemInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ItemType Type { get; set; }
    /// <summary>How many fit in one bag or chest slot.</summary>
    public int Stack { get; set; } = 64;
    /// <summary>The level that opens it; 0 is open from the start.</summary>
    public int Level { get; set; }
    public bool Holdable { get; set; } = true;
    public bool Custom { get; set; }
    /// <summary>What it costs, from the first recipe that makes it; null for a raw item.</summary>
    public Dictionary<string, int>? Recipe { get; set; }
    /// <summary>The station its recipe is made beside, or null.</summary>
    public string? Station { get; set; }
    /// <summary>What it does in the hand: "fish", "hammer", "saddle", "shear", "fill", or null.</summary>
    public string? Acts { get; set; }
    public float Damage { get; set; }
    public float Reach { get; set; }
    public float Cooldown { get; set; }
    /// <summary>What it wears away in; 0 never wears out.</summary>
    public float Durability { get; set; }
    /// <summary>The resource it gathers better ("wood", "stone"), with how many more a swing gives.</summary>
    public string? Gathers { get; set; }
    public int Bonus { get; set; }
    /// <summary>Pickaxe tier: the hardest rock it breaks.</summary>
    public int Tier { get; set; }
    public float Armor { get; set; }
    public WearSlot Wear { get; set; }
    /// <summary>Keeps its wearer warm at night.</summary>
    public bool Warm { get; set; }
    /// <summary>The armour slot, as the plugins number it.</summary>
    [JsonIgnore] public int Slot => (int)Wear;
    public int Food { get; set; }
    public int Heal { get; set; }
    /// <summary>What a furnace turns it into, how many go in for one, and how long it takes.</summary>
    public string? Smelts { get; set; }
    public int SmeltNeed { get; set; }
    public float SmeltTime { get; set; }
    /// <summary>Seconds it keeps a furnace burning.</summary>
    public float Burns { get; set; }
    /// <summary>The effect a tonic gives, for how long and how strong, and what is left after drinking it.</summary>
    public string? Effect { get; set; }
    public float EffectSecs { get; set; }
    public int EffectLevel { get; set; }
    public string? Leaves { get; set; }
    public uint Color { get; set; }
    /// <summary>Thrown: it breaks and splashes its effect, stays where it lands, or takes the thrower there.</summary>
    public bool Bursts { get; set; }
    public bool Sticks { get; set; }
    public bool Teleports { get; set; }
    /// <summary>An explosive: its fuse, what lights it, and its blast radius, harm to bodies and to pieces.</summary>
    public float Fuse { get; set; }
    public string? Lighter { get; set; }
    public float Blast { get; set; }
    public float BlastDamage { get; set; }
    public float BlastPieces { get; set; }
    /// <summary>The creature this item sets down (a boat, a raft).</summary>
    public string? Sets { get; set; }

    public ItemInfo Copy()
    {
        var c = (ItemInfo)MemberwiseClone();
        if (Recipe != null) c.Recipe = new(Recipe);
        return c;
    }
}

/// <summary>A way to make an item: a layout on the grid (Shaped) or a handful of parts in any cells.</summary>
public sealed class RecipeInfo
{
    public string Id { get; set; } = "";
    public string Item { get; set; } = "";
    public int N { get; set; } = 1;
    public string? Station { get; set; }
    public Dictionary<string, int>? Parts { get; set; }
    /// <summary>A shaped layout, row-major, W by H, "" for an empty cell.</summary>
    public string[]? Cells { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public float Secs { get; set; }
    public bool Custom { get; set; }
    [JsonIgnore] public bool Shaped => Cells is { Length: > 0 };

    /// <summary>What one making takes out of the bag.</summary>
    public Dictionary<string, int> Cost()
    {
        if (!Shaped) return new(Parts ?? new());
        var cost = new Dictionary<string, int>();
        foreach (var c in Cells!) if (c.Length > 0) cost[c] = cost.GetValueOrDefault(c) + 1;
        return cost;
    }

    public RecipeInfo Copy() => (RecipeInfo)MemberwiseClone();
}

/// <summary>A kind of creature. <c>Kind</c> is 0 passive, 1 neutral, 2 hostile.</summary>
public sealed class MobType
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Kind { get; set; }
    [JsonIgnore] public Temper Temper => Kind switch { 2 => Temper.Hostile, 1 => Temper.Neutral, _ => Temper.Passive };
    public string Body { get; set; } = "wolf";
    public float Scale { get; set; } = 1f;
    public bool Custom { get; set; }
    public uint Color { get; set; } = 0x808080;
    public uint Color2 { get; set; } = 0xD0D0D0;
    /// <summary>Its own shape, or null to be drawn as its body.</summary>
    public List<ItemBox>? Boxes { get; set; }
    public float Health { get; set; } = 20f;
    public float Walk { get; set; } = 1.6f;
    public float Run { get; set; } = 6f;
    public float Damage { get; set; }
    public float Reach { get; set; } = 1.7f;
    public float Cooldown { get; set; } = 1f;
    public float Sight { get; set; } = 12f;
    public bool Night { get; set; }
    public bool Cave { get; set; }
    public int Group { get; set; } = 1;
    public int Weight { get; set; } = 10;
    public int Coins { get; set; }
    public List<MobDrop> Drops { get; set; } = new();
    /// <summary>Riding: places to sit, whether a saddle is needed, and the ride speed.</summary>
    public int Seats { get; set; }
    public bool Saddle { get; set; }
    public float Speed { get; set; }
    public bool Floats { get; set; }
    public string? Fleece { get; set; }
    public string? Packs { get; set; }
    public bool Swims { get; set; }
    public float Depth { get; set; } = 1f;
    public bool Lands { get; set; }
    public bool Shore { get; set; }
    /// <summary>Whether it keeps to the water, swimming or afloat.</summary>
    [JsonIgnore] public bool Sea => Swims || Floats;
}

/// <summary>What a creature drops: from Min to Max of an item, with this chance.</summary>
public sealed record MobDrop(string Item, int Min, int Max, float Chance = 1f);

/// <summary>A still's brew: a base and parts, simmered for Seconds, make N of Item.</summary>
public sealed class BrewInfo
{
    public string Id { get; set; } = "";
    public string Item { get; set; } = "";
    public int N { get; set; } = 1;
    public string Base { get; set; } = "";
    public Dictionary<string, int> Parts { get; set; } = new();
    public float Seconds { get; set; } = 30f;
    public bool Custom { get; set; }

    public BrewInfo Copy() { var c = (BrewInfo)MemberwiseClone(); c.Parts = new(Parts); return c; }
}

/// <summary>An effect a tonic or a creature can put on a body.</summary>
public sealed class EffectInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Blurb { get; set; }
    public string Icon { get; set; } = "";
    public uint Color { get; set; }
    /// <summary>Harmful: it counts against whoever wears it.</summary>
    public bool Bad { get; set; }
    public bool Custom { get; set; }
}

/// <summary>An effect running on a player: its level, seconds left and seconds in all (saved and sent).</summary>
public sealed class EffectState
{
    public string Id { get; set; } = "";
    public int L { get; set; } = 1;
    public float S { get; set; }
    public float M { get; set; }
}

/// <summary>An ability bought with coins; Key is the key that uses it, for the ones that are used.</summary>
public sealed record AbilityDef(string Id, string Name, string Blurb, int Price, string? Key, int Level, bool Custom, double Cooldown);

/// <summary>A task in tiers: each tier asks for more and pays more.</summary>
public sealed record TaskDef(string Id, string Name, int Target, int Reward)
{
    public int TargetAt(int tier) => Target * (tier + 1);
    public int RewardAt(int tier) => Reward * (tier + 1);
}

/// <summary>A built-in chat or console command.</summary>
public sealed record CommandDef(string Name, string Usage, string Blurb, bool Admin);

/// <summary>How a kind of piece is built: its item, its name, how it sits on the grid, and what it is.</summary>
public sealed class PieceDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public PieceShape Shape { get; init; }
    /// <summary>Runs between two points (belt, wire, pipe).</summary>
    public bool Span { get; init; }
    /// <summary>Sits on a cell edge; turns in quarter turns; has a front.</summary>
    public bool Edge { get; init; }
    public bool Turns { get; init; }
    public bool Faces { get; init; }
    public bool Opens { get; init; }
    public bool Swings { get; init; }
    /// <summary>What building it costs, for the ones with no material tiers.</summary>
    public int Wood { get; init; }
    public int Stone { get; init; }
    /// <summary>The base material tier (1 wood, 2 stone, 0 none) and whether it can be upgraded.</summary>
    public int Mat { get; init; }
    public bool Structural { get; init; }
    public int Bench { get; init; }
    public bool Container { get; init; }
    public bool Machine { get; init; }
    public bool Electric { get; init; }
    public bool Portable { get; init; }
    /// <summary>How tall it stands, in metres.</summary>
    public float Tall { get; init; } = 2f;
    /// <summary>The plain kind a styled one is built from; itself for most.</summary>
    public Piece Plain { get; init; }
}

/// <summary>One tunable number of the game (balance.yml).</summary>
public sealed class BalanceEntry
{
    public string Key { get; init; } = "";
    public double Usual { get; init; }
    /// <summary>"number", "whole" or "switch".</summary>
    public string Kind { get; init; } = "number";
    public string Group { get; init; } = "";
    public string Title { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>It changes an item, recipe, creature or brew row, so those tables are sent again.</summary>
    public bool Row { get; init; }
    /// <summary>Lowest and highest value it may take.</summary>
    public double Min { get; init; } = double.MinValue;
    public double Max { get; init; } = double.MaxValue;
    internal Action<double>? Apply { get; init; }
}

/// <summary>One box of a model: position, size, colour, material and roundness.</summary>
public sealed record ItemBox(float X, float Y, float Z, float W, float H, float D, uint C, int M, float R)
{
    public ItemBox() : this(0, 0, 0, 1, 1, 1, 0xFFFFFF, 0, 0) { }

    /// <summary>The materials a box can be drawn in, by number.</summary>
    static readonly string[] Materials = { "plain", "wood", "stone", "metal", "glass", "cloth", "glow" };

    public static string MaterialName(int m) => m >= 0 && m < Materials.Length ? Materials[m] : Materials[0];

    /// <summary>A material's number; an unknown or missing name is plain.</summary>
    public static int MaterialId(string? name) => Math.Max(0, Array.IndexOf(Materials, (name ?? "").Trim().ToLowerInvariant()));
}

/// <summary>Something riding a belt: how many of an item, and how far along (saved and sent).</summary>
public sealed class BeltLoad
{
    public string Item { get; set; } = "";
    public int N { get; set; }
    public float At { get; set; }
}

/// <summary>A hit box in a shape's own space, from its low corner to its high one (Y1 is its top), before it is turned and scaled.</summary>
public readonly record struct HitBox(float X0, float Y0, float Z0, float X1, float Y1, float Z1);
