namespace Game.Plugins;

/// <summary>The server's rules. Each change is saved at once.</summary>
public interface IRules
{
    bool Pvp { get; set; }
    int CombatSeconds { get; set; }
    /// <summary>What a death drops: "all", "half" or "none".</summary>
    string DeathDrop { get; set; }
    int ItemDespawnSeconds { get; set; }
    bool FallDamage { get; set; }
}

/// <summary>The named regions and their flags.</summary>
public interface IRegions
{
    IReadOnlyList<string> Names { get; }
    /// <summary>The regions a spot lies in.</summary>
    IReadOnlyList<string> At(float x, float z);
    /// <summary>A flag at a spot, or the fallback where no region sets it.</summary>
    bool Flag(float x, float z, string flag, bool fallback = true);
    void Circle(string name, float x, float z, float radius);
    void Box(string name, float x1, float z1, float x2, float z2);
    bool Delete(string name);
    /// <summary>Sets a region's flag; null takes it off.</summary>
    void SetFlag(string name, string flag, bool? value);
    bool? GetFlag(string name, string flag);
}

/// <summary>The weather.</summary>
public interface IWeather
{
    bool Enabled { get; }
    string Kind { get; }
    IReadOnlyList<string> Kinds { get; }
    float Cloud { get; }
    float Rain { get; }
    float Wind { get; }
    float Sunlight { get; }
    double MinutesLeft { get; }
    /// <summary>Locked weather does not change by itself.</summary>
    bool Locked { get; set; }
    bool RainingAt(float x, float z);
    bool RainingAt(float x, float y, float z);
    /// <summary>Sets the weather for so many minutes, or for its usual time with 0.</summary>
    bool Set(string kind, double minutes = 0d);
    bool Strike(float x, float z, bool damage = true);
}

/// <summary>The water: the sea, the lakes and the rivers.</summary>
public interface IWater
{
    /// <summary>The water's surface at a spot, or null where there is none.</summary>
    float? Top(float x, float z);
    float Depth(float x, float z);
    (float X, float Z) Flow(float x, float z);
    /// <summary>Takes up to so many litres away and says how many were taken.</summary>
    float Take(float x, float z, float litres);
    void Put(float x, float z, float litres, float wets = 0);
    string Kind(float x, float z);
    bool HasRivers { get; }
    LakeInfo? LakeAt(float x, float z);
    IReadOnlyList<LakeInfo> Lakes(float x, float z, float radius);
    bool SetLake(long id, float fill);
    IReadOnlyList<RiverInfo> Rivers(float x, float z, float radius);
    bool SetRiver(long id, float share);
}

/// <summary>The crafting recipes. Each is a copy; a change goes through Add.</summary>
public interface IRecipes
{
    IReadOnlyList<RecipeDef> All { get; }
    IReadOnlyList<RecipeDef> For(string item);
    RecipeDef? Get(string id);
    /// <summary>Adds a recipe, or replaces the one with its id, and gives back the id used.</summary>
    string Add(RecipeDef recipe);
    bool Remove(string id);
    /// <summary>The recipe a full 2×2 or 3×3 grid makes, cells row by row, or null.</summary>
    RecipeDef? Match(IReadOnlyList<string> cells);
}

/// <summary>A piece built in the world.</summary>
public interface IStructure
{
    string Id { get; }
    bool Exists { get; }
    string Name { get; }
    string Owner { get; }
    string OwnerId { get; }
    /// <summary>Built by the world, not by a player.</summary>
    bool Wild { get; }
    string Style { get; set; }
    string Material { get; }
    bool Upgrade(string? material = null);
    int HitPoints { get; }
    /// <summary>0 to 100.</summary>
    float Health { get; set; }
    float Decay { get; set; }
    string ClaimTier { get; set; }
    float ClaimRadius { get; }
    int CropStage { get; set; }
    bool CropRipe { get; }
    float Wet { get; set; }
    bool Open { get; set; }
    /// <summary>1 or -1, the way a door swings.</summary>
    int Swing { get; set; }
    IReadOnlyList<ItemShape>? Model { get; set; }
    /// <summary>A sign's lines.</summary>
    IReadOnlyList<string> Lines { get; set; }
    /// <summary>A picture's link.</summary>
    string? Picture { get; set; }
    string? Label { get; set; }
    /// <summary>What a container holds, or null for a piece that holds nothing.</summary>
    IReadOnlyDictionary<string, int>? Contents { get; }
    /// <summary>Puts so many of an item in a container, or takes them out with a negative amount.</summary>
    bool Store(string item, int amount);
    string? Get(string key);
    void Set(string key, string? value);
    void Remove(bool giveBack = false);
}
