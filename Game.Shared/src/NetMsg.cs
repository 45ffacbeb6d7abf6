namespace Game.Shared;

/// <summary>
/// One message on the wire, either way. T says which message it is; the rest is what that message
/// carries, and a field a message does not use stays unset and is left out of the JSON. The slots A,
/// I, Id, X, Y, Z, Text, Name and Pid mean what each message makes them mean.
/// </summary>
public sealed class NetMsg
{
    public string T { get; set; } = "";
    public int A { get; set; }
    public int I { get; set; }
    public int Pid { get; set; }
    public string? Id { get; set; }
    public string? Text { get; set; }
    public string? Name { get; set; }
    public string? Tag { get; set; }
    public string? On { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Sx { get; set; }
    public float Sz { get; set; }
    public int Cx { get; set; }
    public int Cz { get; set; }
    public int Gx { get; set; }
    public int Gz { get; set; }
    public int Y2 { get; set; }
    public int Rot { get; set; }
    public int Piece { get; set; }
    public int Max { get; set; }
    public int Grid { get; set; }
    public int Mode { get; set; }
    public int Weather { get; set; }
    /// <summary>The world's seed, with "welcome": the ground, caves, water and nodes are worked out from it on both sides.</summary>
    public int Seed { get; set; }
    public double Time { get; set; }
    public uint Color { get; set; }
    public float Health { get; set; }
    public float Hunger { get; set; }
    public float Air { get; set; }
    public int Coins { get; set; }
    public long Xp { get; set; }
    public int Lv { get; set; }
    public bool NoLevels { get; set; }
    /// <summary>A line of six numbers (from x, y, z and to x, y, z): a wire, pipe or belt, or a warp.</summary>
    public List<float>? Span { get; set; }
    /// <summary>The frame a piece is built in when it is not on the ground grid.</summary>
    public List<float>? Fr { get; set; }
    public float[]? Sky { get; set; }
    /// <summary>A crafting grid, row by row: 4 or 9 item ids, "" for an empty cell.</summary>
    public List<string>? Cells { get; set; }
    public List<string>? Lines { get; set; }
    public List<string>? Cmds { get; set; }
    public List<string>? Hotbar { get; set; }
    public List<string>? Worn { get; set; }
    public List<int>? Wear { get; set; }
    public List<string>? Abilities { get; set; }
    public Dictionary<string, int>? Inv { get; set; }
    public Dictionary<string, int>? Tasks { get; set; }
    public Dictionary<string, int>? Tiers { get; set; }
    public DropInfo? Drop { get; set; }
    public MobInfo? Mob { get; set; }
    public List<MobSnap>? Mobs { get; set; }
    public List<MobType>? MobTypes { get; set; }
    /// <summary>One structure as the world shows it; the server's own type, written as it is.</summary>
    public object? Struct { get; set; }
    public ChunkInfo? Chunk { get; set; }
    public BoxInfo? Box { get; set; }
    public FxInfo? Fx { get; set; }
    public List<PlayerInfo>? Players { get; set; }
    public List<BedInfo>? Beds { get; set; }
    public List<SlotInfo>? Slots { get; set; }
    public List<CmdInfo>? More { get; set; }
    public List<RegionInfo>? Regions { get; set; }
    public List<HydroInfo>? Hydro { get; set; }
    public List<long>? LiveRivers { get; set; }
    public Dictionary<long, float>? Fills { get; set; }
    public List<EffectState>? Effects { get; set; }
    public List<EffectInfo>? EffectDefs { get; set; }
    public List<BrewInfo>? Brews { get; set; }
    public List<ItemInfo>? Items { get; set; }
    public List<RecipeInfo>? Recipes { get; set; }
    public List<AbilityDef>? AbilityDefs { get; set; }
    public List<TaskDef>? TaskDefs { get; set; }
    public List<BeltLoad>? Loads { get; set; }
    public List<CosmeticInfo>? Cosmetics { get; set; }
    public Dictionary<string, double>? Balance { get; set; }
}
