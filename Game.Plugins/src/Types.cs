namespace Game.Plugins;

/// <summary>A held-item type, and the recipe it is made by when it has one: a Shape with its Key, or a Recipe of parts.</summary>
public sealed class ItemDef
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>Rows of letters on the crafting grid, at most 3 of 3; a space or '.' is an empty cell.</summary>
    public string[]? Shape { get; set; }
    /// <summary>The item each letter of the Shape stands for.</summary>
    public Dictionary<char, string> Key { get; set; } = new();
    /// <summary>The parts it takes when it has no Shape, as counts by item.</summary>
    public Dictionary<string, int>? Recipe { get; set; }
    /// <summary>How many one craft makes.</summary>
    public int Makes { get; set; } = 1;
    /// <summary>Where it is made, or null for the hand.</summary>
    public string? Station { get; set; }
    /// <summary>How long it takes to make, or null for the usual time.</summary>
    public float? CraftSeconds { get; set; }
    public ItemDef(string id, string name) { Id = id; Name = name; }
}

/// <summary>A crafting recipe: a Shape with its Key, or a list of Parts.</summary>
public sealed class RecipeDef
{
    /// <summary>Its id; left empty, one is made from the item.</summary>
    public string Id { get; set; } = "";
    public string Item { get; set; } = "";
    public int Makes { get; set; } = 1;
    public string? Station { get; set; }
    /// <summary>How long it takes to make, or null for the usual time.</summary>
    public float? Seconds { get; set; }
    public Dictionary<string, int> Parts { get; set; } = new();
    /// <summary>Rows of letters, at most 3 of 3; a space or '.' is an empty cell.</summary>
    public string[]? Shape { get; set; }
    public Dictionary<char, string> Key { get; set; } = new();
    /// <summary>A shaped recipe's cells row by row, Width to a row.</summary>
    public List<string>? Cells { get; internal set; }
    public int Width { get; internal set; }
    public int Height { get; internal set; }
    /// <summary>Added by a plugin, not one of the game's own.</summary>
    public bool Custom { get; internal set; }
}

/// <summary>An effect that can be put on a player or a mob.</summary>
public sealed class EffectDef
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; } = "";
    /// <summary>A web #RRGGBB colour.</summary>
    public string Color { get; set; } = "#FFFFFF";
    /// <summary>Up to two letters shown for it; empty takes them from the name.</summary>
    public string Icon { get; set; } = "";
    public bool Harmful { get; set; }
    public bool Custom { get; internal set; }
    public EffectDef(string id, string name) { Id = id; Name = name; }
}

/// <summary>An effect on a player or a mob now.</summary>
public sealed class ActiveEffect
{
    public string Id { get; internal set; } = "";
    public int Level { get; internal set; }
    /// <summary>The seconds left.</summary>
    public float Seconds { get; internal set; }
    /// <summary>The seconds it was put on for.</summary>
    public float Total { get; internal set; }
}

/// <summary>A brew: a base item and its parts, made into an item over time.</summary>
public sealed class BrewDef
{
    /// <summary>Its id; left empty, it takes the item's.</summary>
    public string Id { get; set; } = "";
    public string Item { get; set; } = "";
    public int Amount { get; set; } = 1;
    /// <summary>The item it starts from, such as a flask.</summary>
    public string Base { get; set; } = "";
    /// <summary>One to four parts that go in with the base, as counts by item.</summary>
    public Dictionary<string, int> Parts { get; set; } = new();
    public float Seconds { get; set; } = 30f;
    public bool Custom { get; internal set; }
}

/// <summary>An ability a player can buy.</summary>
public sealed class AbilityInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Blurb { get; set; } = "";
    public int Price { get; set; }
    /// <summary>The level a player must reach to buy it.</summary>
    public int Level { get; set; }
    /// <summary>The key that uses it, or null.</summary>
    public string? Key { get; set; }
    public double Cooldown { get; set; }
    public bool BuiltIn { get; internal set; }
}

/// <summary>One slot of a menu.</summary>
public sealed class MenuItem
{
    public string Item { get; set; }
    public int Amount { get; set; }
    /// <summary>The name shown instead of the item's, or null.</summary>
    public string? Name { get; set; }
    public List<string> Lore { get; set; } = new();
    public MenuItem(string item, int amount = 1) { Item = item; Amount = amount; }
}

/// <summary>How a mob takes to players.</summary>
public enum MobTemper { Passive, Neutral, Hostile }

/// <summary>A cosmetic a player wears.</summary>
public sealed record Cosmetic(string Id, string Name, string? Slot);

/// <summary>A box of a model, centred at X, Y, Z, with a web #RRGGBB colour.</summary>
public sealed record ItemShape(float X, float Y, float Z, float Width, float Height, float Depth, string Color)
{
    public string? Material { get; set; }
    /// <summary>How rounded its corners are, -1 to 1.</summary>
    public float Round { get; set; }
}

/// <summary>A burst of particles.</summary>
public sealed class Particles
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public int Count { get; set; } = 10;
    /// <summary>A web #RRGGBB colour.</summary>
    public string Color { get; set; } = "#FFFFFF";
    /// <summary>A colour they fade to, or null.</summary>
    public string? Color2 { get; set; }
    public float Size { get; set; } = 0.1f;
    /// <summary>Seconds each lasts.</summary>
    public float Life { get; set; } = 1f;
    public float Speed { get; set; } = 1f;
    public float Gravity { get; set; }
    /// <summary>How far from the centre they start, each way.</summary>
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float OffsetZ { get; set; }
    public float VelocityX { get; set; }
    public float VelocityY { get; set; }
    public float VelocityZ { get; set; }
    public bool Glow { get; set; }
    /// <summary>One of the client's named bursts, or null.</summary>
    public string? Kind { get; set; }
    /// <summary>The client's shape number, 0 the plain one.</summary>
    public int Shape { get; set; }
    public float Grow { get; set; }
    public float Drag { get; set; }
    public float Spin { get; set; }
    public float Bounce { get; set; }
    public float Wind { get; set; }
    public float Fade { get; set; }
}

/// <summary>A lake as it stands.</summary>
public sealed class LakeInfo
{
    public long Id { get; internal set; }
    public float X { get; internal set; }
    public float Z { get; internal set; }
    public float Radius { get; internal set; }
    public float Depth { get; internal set; }
    /// <summary>The water's height when full.</summary>
    public float FullLevel { get; internal set; }
    public float Level { get; internal set; }
    /// <summary>0 to 1.</summary>
    public float Fill { get; internal set; }
    public float Litres { get; internal set; }
    public float Capacity { get; internal set; }
}

/// <summary>A river as it stands.</summary>
public sealed class RiverInfo
{
    public long Id { get; internal set; }
    public float SpringX { get; internal set; }
    public float SpringZ { get; internal set; }
    public float MouthX { get; internal set; }
    public float MouthZ { get; internal set; }
    /// <summary>"small", "medium" or "large".</summary>
    public string Size { get; internal set; } = "";
    public bool RunsByItself { get; internal set; }
    /// <summary>The share of its water it lets through, 0 to 1.</summary>
    public float Share { get; internal set; }
    public bool Choked { get; internal set; }
    public float Flow { get; internal set; }
}

/// <summary>Something that may bite on a line: its weight among the others, and the least depth it bites at.</summary>
public sealed record CatchDef(string Item, int Weight, float MinDepth = 0);
