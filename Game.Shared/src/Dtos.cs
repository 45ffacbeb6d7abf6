namespace Game.Shared;

/// <summary>An item lying on the ground; Lie and Tip turn a single one where it fell.</summary>
public sealed class DropInfo
{
    public int Id { get; set; }
    public string Item { get; set; } = "";
    public int N { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Lie { get; set; }
    public float Tip { get; set; }
}

/// <summary>A creature as a player first sees it: H is its health in percent, A its animation, O its
/// owner and R the pids of who rides it.</summary>
public sealed class MobInfo
{
    public int I { get; set; }
    public string Type { get; set; } = "";
    public string? Name { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public int H { get; set; }
    public int A { get; set; }
    public string? O { get; set; }
    public List<int>? R { get; set; }
}

/// <summary>Where a creature already seen is now.</summary>
public sealed class MobSnap
{
    public int I { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public int H { get; set; }
    public int A { get; set; }
}

/// <summary>A bed a player may wake in: On when it wakes them, Wait the seconds until it does, Why
/// when it cannot.</summary>
public sealed class BedInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public bool On { get; set; }
    public float Wait { get; set; }
    public string? Why { get; set; }
}

/// <summary>A filled slot of a plugin's menu.</summary>
public sealed class SlotInfo
{
    public int I { get; set; }
    public string Item { get; set; } = "";
    public int N { get; set; }
    public string? Name { get; set; }
    public List<string>? Lore { get; set; }
}

/// <summary>A command as the help shows it.</summary>
public sealed class CmdInfo
{
    public string Name { get; set; } = "";
    public string? Usage { get; set; }
    public string? Blurb { get; set; }
}

/// <summary>The water of one square: Full packs every cell ("" when the water is gone), Cells only
/// the ones that changed, above Floor.</summary>
public sealed class HydroInfo
{
    public int Cx { get; set; }
    public int Cz { get; set; }
    public string? Full { get; set; }
    public string? Cells { get; set; }
    public float Floor { get; set; }
}

/// <summary>What a chunk holds as it goes to a player.</summary>
public sealed class ChunkInfo
{
    public int Cx { get; set; }
    public int Cz { get; set; }
    public string? Hydro { get; set; }
    /// <summary>Shaped ground: the chunk's 32×32 heights as base64 of their floats.</summary>
    public string? Land { get; set; }
    /// <summary>Flora: each entry is cell | kind &lt;&lt; 12, the cell in the chunk's 64×64 one-metre grid.</summary>
    public List<int>? Flora { get; set; }
    /// <summary>Cleared ground: a 512-byte bitmask, as base64.</summary>
    public string? Bare { get; set; }
    /// <summary>As the chunk comes into view: what is built on it (each as a "struct" message shows it), what lies
    /// on it, and the indexes of the nodes taken from it.</summary>
    public List<object>? Structs { get; set; }
    public List<DropInfo>? Drops { get; set; }
    public List<int>? Taken { get; set; }
}

/// <summary>The live part of an open container or machine: what it makes and how far along, its fuel
/// and power, and for a claim marker its tier and what the next one costs.</summary>
public sealed class BoxInfo
{
    public string? Making { get; set; }
    public float Prog { get; set; }
    public float ProgMax { get; set; }
    public float Burn { get; set; }
    public float BurnMax { get; set; }
    public int Power { get; set; }
    public bool On { get; set; }
    public int Tier { get; set; }
    public int TierTo { get; set; }
    public double TierLeft { get; set; }
    public double TierSecs { get; set; }
    public bool TierOn { get; set; }
    public Dictionary<string, int>? UpCost { get; set; }
    public double UpSecs { get; set; }
    public int UpLevel { get; set; }
    public string? UpWhy { get; set; }
}

/// <summary>Another player as everyone sees them.</summary>
public sealed class PlayerInfo
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public Avatar? Avatar { get; set; }
    public string? Tag { get; set; }
    public uint Color { get; set; }
    public string? Held { get; set; }
    public List<string>? Worn { get; set; }
    public string? Display { get; set; }
    public List<CosmeticInfo>? Cosmetics { get; set; }
}

/// <summary>A named area: a circle (X1, Z1 and R) or, with R 0, a box from X1, Z1 to X2, Z2. Flags
/// say what is on or off inside it.</summary>
public sealed class RegionInfo
{
    public string Name { get; set; } = "";
    public float X1 { get; set; }
    public float Z1 { get; set; }
    public float X2 { get; set; }
    public float Z2 { get; set; }
    public float R { get; set; }
    public Dictionary<string, bool> Flags { get; set; } = new();

    public float Area => R > 0 ? MathF.PI * R * R : (X2 - X1) * (Z2 - Z1);

    public bool Contains(float x, float z) => R > 0
        ? (x - X1) * (x - X1) + (z - Z1) * (z - Z1) <= R * R
        : x >= X1 && x <= X2 && z >= Z1 && z <= Z2;
}

/// <summary>A burst of particles: where, how many, their colours (Color2 with bit 24 set fades to it),
/// and how they fly, grow and fade.</summary>
public sealed class FxInfo
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public int Count { get; set; }
    public string? Kind { get; set; }
    public int Shape { get; set; }
    public uint Color { get; set; }
    public uint Color2 { get; set; }
    public bool Glow { get; set; }
    public float Size { get; set; }
    public float Life { get; set; }
    public float Speed { get; set; }
    public float Gravity { get; set; }
    public float Ox { get; set; }
    public float Oy { get; set; }
    public float Oz { get; set; }
    public float Vx { get; set; }
    public float Vy { get; set; }
    public float Vz { get; set; }
    public float Grow { get; set; }
    public float Drag { get; set; }
    public float Spin { get; set; }
    public float Bounce { get; set; }
    public float Wind { get; set; }
    public float Fade { get; set; }
}

/// <summary>A cosmetic a player bought, and the slot it is worn in.</summary>
public sealed class CosmeticInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Slot { get; set; }
}

/// <summary>What /api/info tells anyone who asks about this server.</summary>
public sealed class ServerInfo
{
    public string Title { get; set; } = "";
    public string Version { get; set; } = "";
    public int Online { get; set; }
    public int Structures { get; set; }
    public int Max { get; set; }
    public string? Motd { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
}
