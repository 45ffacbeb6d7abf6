using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Game.Shared;
using RegionInfo = Game.Shared.RegionInfo;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Game.Server;

/// <summary>
/// regions.yml: named areas with their own rules. Defining one draws its edge or radius around where you are
/// standing; flags say what is true there - pvp off is a sanctuary, build on is an open yard - and a flag that
/// is not set in a region means what the server already says everywhere. A region reaches from the ground to
/// the sky.
/// </summary>
public sealed partial class RegionBook
{
    /// <summary>The words people can turn on or off by name - nothing stops a flag a plugin reads that is not here.</summary>
    public static readonly (string Name, string Means)[] Known =
    [
        ("pvp", "players can hurt each other"),
        ("fall-damage", "long falls hurt"),
        ("build", "anyone may build and take down (off: only roles with build.regions)"),
        ("decay", "unprotected pieces rot (off: everything here lasts without a claim marker)"),
        ("hunger", "hunger and the night cold wear players down"),
        ("mobs", "wild creatures appear here and may bite (off: none walk in by themselves, none attack)"),
        ("lightning", "lightning comes down here in a storm (off: no bolt lands here and nobody standing here is hurt by one)"),
        ("explosions", "TNT can be lit here and blasts do harm here (off: nothing is lit, a charge that lands here fizzles out, and nobody and nothing standing here is touched by a blast from outside)")
    ];

    private const string Header =
        "# Regions: named areas with their own rules. A region is a circle (x1, z1 and a radius) or a box\n" +
        "# (two corners), and reaches from the ground to the sky.\n#\n" +
        "# flags (all are on everywhere unless a region turns them off):\n" +
        "#   pvp           players can hurt each other\n" +
        "#   fall-damage   long falls hurt\n" +
        "#   build         anyone may build here (off: only roles with the build.regions permission)\n" +
        "#   decay         unprotected pieces rot (off: a spawn lasts without a claim marker)\n" +
        "#   hunger        hunger and the night cold wear players down\n" +
        "#   mobs          wild creatures appear here and may bite (off: none walk in by themselves, none attack)\n" +
        "#   explosions    TNT can be lit and blasts do harm (off: none is lit here, none goes off here, nothing here is hurt by one)\n" +
        "# Plugins may read any other flag name you set.\n#\n" +
        "# In the game or the console:\n" +
        "#   region create spawn 40            a circle of 40 metres around you\n" +
        "#   region flag spawn pvp off\n#   region flag spawn fall-damage off\n\n";

    /// <summary>
    /// Unknown keys in the file are ignored rather than failing the load.
    /// </summary>
    private static readonly IDeserializer Reader = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
    private static readonly ISerializer Writer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

    private readonly string _file;
    private readonly ILogger _log;
    private readonly List<RegionInfo> _list = [];

    public RegionBook(string home, ILogger log)
    {
        _file = Path.Combine(home, "regions.yml");
        _log = log;
    }

    public IReadOnlyList<RegionInfo> All => _list;

    public static bool ValidName(string name) => NameRule().IsMatch(name);

    [GeneratedRegex("^[a-z0-9_-]{2,24}$")]
    private static partial Regex NameRule();

    public RegionInfo? Get(string name) => _list.Find(r => r.Name == name.ToLowerInvariant());

    public void Load()
    {
        // Cleared first, so a file that cannot be read leaves no regions rather than the previous
        // ones.
        _list.Clear();
        // A missing file is created with only the header.
        if (!File.Exists(_file)) { Save(); return; }
        try
        {
            // An empty file deserializes to null.
            var data = Reader.Deserialize<RegionFile>(File.ReadAllText(_file)) ?? new RegionFile();
            foreach (var (rawName, src) in data.Regions ?? [])
            {
                var name = rawName.Trim().ToLowerInvariant();
                if (!ValidName(name) || src == null)
                    _log.LogWarning("regions.yml: skipped region \"{Name}\" (names are 2-24 of a-z, 0-9, - and _)", rawName);
                else
                {
                    var r = new RegionInfo { Name = name };
                    if (!Shape(r, src.X1, src.Z1, src.X2, src.Z2, src.Radius)) { _log.LogWarning("regions.yml: region {Name} has no size; skipped", name); continue; }
                    foreach (var (f, v) in src.Flags ?? [])
                        r.Flags[f.Trim().ToLowerInvariant()] = v;
                    _list.Add(r);
                }
            }
            Sort();
            if (_list.Count > 0) _log.LogInformation("Regions: {Names}", string.Join(", ", _list.Select(r => r.Name)));
        }
        catch (Exception e) { _log.LogError("regions.yml could not be read ({Reason}); no regions are in force until it is fixed.", e.Message); }
    }

    // A circle when radius is given, otherwise a box from two corners (either order works).
    private static bool Shape(RegionInfo r, float x1, float z1, float x2, float z2, float radius)
    {
        // One sum catches NaN or infinity in any value; finite values that overflow the sum are
        // rejected too.
        if (!float.IsFinite(x1 + z1 + x2 + z2 + radius)) return false;
        if (radius > 0)
        {
            // Radius is capped at 100000. A radius of 0.5 fails here rather than becoming a box;
            // only zero or a negative radius means a box.
            r.X1 = x1; r.Z1 = z1; r.X2 = r.Z2 = 0; r.R = MathF.Min(radius, 100000);
            return r.R >= 1;
        }
        // R of 0 marks a box; Describe tells the shapes apart by R > 0.
        r.R = 0;
        // Corners are normalised, e.g. (10, 5) and (-3, 20) become X -3..10, Z 5..20.
        r.X1 = MathF.Min(x1, x2); r.X2 = MathF.Max(x1, x2);
        r.Z1 = MathF.Min(z1, z2); r.Z2 = MathF.Max(z1, z2);
        // A box must be at least 1 metre each way.
        return r.X2 - r.X1 >= 1 && r.Z2 - r.Z1 >= 1;
    }

    /// <summary>
    /// Sorted ascending by Area so Flag and Off meet smaller regions first; a region nested inside
    /// another overrides it for any flag both set.
    /// </summary>
    private void Sort() => _list.Sort((a, b) => a.Area.CompareTo(b.Area));

    public void Save()
    {
        var f = new RegionFile();
        // Written in name order so the file does not follow the area order.
        foreach (var r in _list.OrderBy(r => r.Name, StringComparer.Ordinal))
            f.Regions[r.Name] = new RegionDef
            {
                X1 = r.X1, Z1 = r.Z1, X2 = r.X2, Z2 = r.Z2, Radius = r.R,
                Flags = new Dictionary<string, bool>(r.Flags)
            };
        // The whole file is replaced by Header plus the data, so comments added to it by hand are
        // not kept.
        try { File.WriteAllText(_file, Header + Writer.Serialize(f), new UTF8Encoding(false)); }
        catch (Exception e) { _log.LogError("Could not write regions.yml: {Reason}", e.Message); }
    }

    /// <summary>Defines or reshapes a region. False when the shape has no size.</summary>
    public bool Define(string name, float x1, float z1, float x2, float z2, float radius)
    {
        name = name.ToLowerInvariant();
        var existing = Get(name);
        // Shaped into a fresh object so a failed shape leaves an existing region untouched;
        // reshaping keeps its flags.
        var r = new RegionInfo { Name = name };
        if (!Shape(r, x1, z1, x2, z2, radius)) return false;
        if (existing == null) _list.Add(r);
        else { existing.X1 = r.X1; existing.Z1 = r.Z1; existing.X2 = r.X2; existing.Z2 = r.Z2; existing.R = r.R; }
        // Area may have changed, so the lookup order is rebuilt.
        Sort();
        Save();
        return true;
    }

    public bool Delete(string name)
    {
        if (_list.RemoveAll(r => r.Name == name.ToLowerInvariant()) == 0) return false;
        Save();
        return true;
    }

    /// <summary>Sets or clears (null) one flag on one region. False when no such region.</summary>
    public bool SetFlag(string name, string flag, bool? value)
    {
        var r = Get(name);
        if (r == null) return false;
        flag = flag.ToLowerInvariant();
        // Null removes the flag so the server default holds again.
        if (value is { } v) r.Flags[flag] = v; else r.Flags.Remove(flag);
        Save();
        return true;
    }

    /// <summary>What a region says about a flag where the player is; null where no region says anything (the server default holds).</summary>
    public bool? Flag(float x, float z, string flag)
    { foreach (var r in _list) if (r.Flags.TryGetValue(flag, out var v) && r.Contains(x, z)) return v; return null; }

    /// <summary>The smallest region here that switches the flag off - what a refusal can name; null when none does.</summary>
    public RegionInfo? Off(float x, float z, string flag)
    {
        // Stops at the first containing region that sets the flag at all. An inner region with the
        // flag on inside an outer one with it off gives null, so nothing is refused there.
        foreach (var r in _list) if (r.Flags.TryGetValue(flag, out var v) && r.Contains(x, z)) return v ? null : r;
        return null;
    }

    /// <summary>One line for a player or the console.</summary>
    public static string Describe(RegionInfo r)
    {
        // Invariant culture keeps dots as decimal marks; :0 shows whole metres.
        var shape = r.R > 0
            ? string.Create(CultureInfo.InvariantCulture, $"circle at X {r.X1:0} Z {r.Z1:0}, radius {r.R:0}")
            : string.Create(CultureInfo.InvariantCulture, $"box X {r.X1:0}..{r.X2:0}, Z {r.Z1:0}..{r.Z2:0}");
        var flags = r.Flags.Count == 0 ? "no flags" : string.Join(", ", r.Flags.OrderBy(f => f.Key).Select(f => f.Key + " " + (f.Value ? "on" : "off")));
        return $"{r.Name}: {shape}; {flags}";
    }
}
