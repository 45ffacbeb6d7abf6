/*
 * Plain data shapes for saved game state, with public get/set properties that System.Text.Json can
 * read and write. A PlayerFile holds a player's identity, roles, ban and an optional PlayerDoc
 * with their in-game state. StructureDoc describes one built piece, NodeDoc one tree or bush with
 * its respawn time, and MetaDoc the world-wide clock, weather and lists. BanText is the only
 * member with logic, and JsonIgnore keeps it out of the saved form.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Game.Server;

// A player's saved state: where they are, what they carry and how they are doing.
public sealed class PlayerDoc
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    /// <summary>
    /// Deserializing runs these initializers, so a document without Health or Hunger loads at 100.
    /// </summary>
    public float Health { get; set; } = 100f;
    public float Hunger { get; set; } = 100f;
    public int Coins { get; set; }
    public long Xp { get; set; }
    /// <summary>
    /// Inv, Tasks, Tiers and Abilities start empty. Hotbar, Bag, Worn, Meta, Wear and Effects stay
    /// null when absent, so readers must check for null.
    /// </summary>
    public Dictionary<string, int> Inv { get; set; } = new();
    public List<string>? Hotbar { get; set; }
    public List<string>? Bag { get; set; }
    public int Sel { get; set; }
    public List<string>? Worn { get; set; }
    public int Mode { get; set; }
    public Dictionary<string, int> Tasks { get; set; } = new();
    public Dictionary<string, int> Tiers { get; set; } = new();
    public List<string> Abilities { get; set; } = new();
    public Dictionary<string, string>? Meta { get; set; }
    public Dictionary<string, float>? Wear { get; set; }
    public List<Game.Shared.EffectState>? Effects { get; set; }
    /// <summary>
    /// Absent from a document, it loads as DateTime.MinValue.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}

public sealed class PlayerFile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts empty, so a new player has no roles.
    /// </summary>
    public List<string> Roles { get; set; } = new();
    public bool Banned { get; set; }
    public string? BanReason { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    /// <summary>
    /// Null until a state is assigned; nothing here creates one.
    /// </summary>
    public PlayerDoc? State { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string BanText => string.IsNullOrWhiteSpace(BanReason) ? "You are banned from this server." : $"You are banned from this server: {BanReason}";
}

// One row of the structures table: a thing someone has built, at its place in the world.
public sealed class StructureDoc
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public int Piece { get; set; }
    public int Gx { get; set; }
    public int Y2 { get; set; }
    public int Gz { get; set; }
    public int Rot { get; set; }
    public int Cx { get; set; }
    public int Cz { get; set; }
    public DateTime At { get; set; }
    public double Dmg { get; set; }
    /// <summary>
    /// With RemoveAt null no removal is queued, so RemoveBy is only meaningful alongside it.
    /// </summary>
    public DateTime? RemoveAt { get; set; }   // when a removal queued, or null
    public string? RemoveBy { get; set; }
    public Dictionary<string, int>? Store { get; set; }   // contents, for a storage box
    public List<string>? AuthIds { get; set; }            // who may open it, besides the owner
    public List<string>? AuthNames { get; set; }
    public bool Free { get; set; }
    public bool Wild { get; set; }
    public bool Open { get; set; }    // a door someone has opened
    public bool Flip { get; set; }
    /// <summary>
    /// The nullable lists and dictionaries here load as null when absent and stay null unless set.
    /// </summary>
    public List<Game.Shared.ItemBox>? Boxes { get; set; }
    public string? Label { get; set; }
    public List<string>? Lines { get; set; }
    public double Hit { get; set; }
    public int Mat { get; set; }
    public int Style { get; set; }
    public int Tier { get; set; }
    public int TierTo { get; set; }
    /// <summary>
    /// Null when no tier change has a finish time.
    /// </summary>
    public DateTime? TierDone { get; set; }
    public double TierSecs { get; set; }
    public Dictionary<string, int>? TierPaid { get; set; }
    public string? TierNote { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public List<float>? Span { get; set; }
    public List<float>? Fr { get; set; }
    public List<Game.Shared.BeltLoad>? Loads { get; set; }
    public double Fill { get; set; }
    public double Cap { get; set; }
    public double Rate { get; set; }
    public bool Off { get; set; }        // switched off
    public string? Crop { get; set; }
    public double Grow { get; set; }
    public double Wet { get; set; }
    public double Dry { get; set; }
}

// One growing thing somewhere: a tree or a bush.
public sealed class NodeDoc
{
    public string Id { get; set; } = "";     // cluster.index
    public int Cx { get; set; }
    public int Cz { get; set; }
    public int I { get; set; }
    /// <summary>
    /// Not nullable, so a missing value loads as DateTime.MinValue.
    /// </summary>
    public DateTime RespawnAt { get; set; }
}

// The weather and the clock, which outlive every player and every server process.
public sealed class MetaDoc
{
    /// <summary>
    /// Seed and the lists below load as 0 and null when absent from the saved document.
    /// </summary>
    public int Seed { get; set; }
    public double Time { get; set; }
    public int Weather { get; set; }
    public double WeatherLeft { get; set; }
    public float SpawnX { get; set; }
    public float SpawnZ { get; set; }
    public List<long>? Sites { get; set; }
    public List<long>? CavesShut { get; set; }
    public List<long>? WatersShut { get; set; }
    public Dictionary<string, float>? Lakes { get; set; }
    public List<long>? LooseKeys { get; set; }
    public List<float>? LooseDepths { get; set; }
    public int WaterStyle { get; set; }
    /// <summary>
    /// Each key maps to its own list of strings; null when nothing was saved.
    /// </summary>
    public Dictionary<string, List<string>>? BedNotes { get; set; }
}
