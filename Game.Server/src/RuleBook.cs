using System.Text;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Game.Server;

/// <summary>The server-wide rules admins choose between: whether players may hurt each other at all, how long
/// being attacked puts them in combat, and what dying costs.</summary>
public sealed class RuleFile
{
    public bool Pvp { get; set; } = true;
    /// <summary>Seconds a player is in combat after a hit. 0 switches combat off.</summary>
    public int CombatSeconds { get; set; } = 15;
    /// <summary>What a dying player leaves on the ground: all, half or none.</summary>
    public string DeathDrop { get; set; } = "all";
    /// <summary>Seconds a dropped item lies on the ground before it disappears.</summary>
    public int ItemDespawnSeconds { get; set; } = 300;
    /// <summary>Long falls hurt.</summary>
    public bool FallDamage { get; set; } = true;
}

/// <summary>Reads and writes <c>game.yml</c> — rules the admin edits and the server obeys, the way
/// <c>roles.yml</c> works. Written when missing and after every change; when it cannot be read the usual rules
/// stay in force. <c>rule</c> in the console changes the same object, so a hand edit and a command agree on
/// what the rules are.</summary>
public sealed class RuleBook
{
    private readonly string _file;
    private readonly ILogger _log;
    /// <summary>
    /// Replaced whole by Load; Set and Clean change it in place.
    /// </summary>
    public RuleFile Data { get; private set; } = new();

    public RuleBook(string home, ILogger log) { _file = Path.Combine(home, "game.yml"); _log = log; }

    /// <summary>
    /// A missing file is written out with the default rules. A file that cannot be read is left
    /// untouched on disk, and the rules in memory stay as they were: the defaults on a first load,
    /// the earlier values on a later one.
    /// </summary>
    public void Load()
    {
        if (File.Exists(_file))
        {
            // An empty document deserializes to null and gives the default rules.
            try { Data = Reader.Deserialize<RuleFile>(File.ReadAllText(_file)) ?? new RuleFile(); }
            catch (Exception ex)
            {
                _log.LogError("game.yml could not be read ({Reason}); the usual rules are in force until it is fixed.", ex.Message);
                return;
            }
        }
        // Every successful load rewrites the file with values clamped, so comments added by hand
        // and unknown keys are lost.
        Clean();
        Save();
    }

    private void Clean()
    {
        // Out-of-range numbers are pulled to the nearest limit rather than rejected: 5000 becomes
        // 3600 and -1 becomes 0.
        Data.CombatSeconds = Math.Clamp(Data.CombatSeconds, 0, 3600);
        // For example, 5 becomes 10 and 100000 becomes 86400.
        Data.ItemDespawnSeconds = Math.Clamp(Data.ItemDespawnSeconds, 10, 86_400);
        // Anything but half or none becomes all, including null, and " Half " becomes "half". The
        // Trim on the right runs only when DeathDrop was not null, because null gives "all" on the
        // left.
        Data.DeathDrop = (Data.DeathDrop ?? "all").Trim().ToLowerInvariant() is "half" or "none" ? Data.DeathDrop.Trim().ToLowerInvariant() : "all";
    }

    public void Save()
    {
        // Cleaned before writing, so values set straight on Data are brought into range too.
        Clean();
        try { File.WriteAllText(_file, Header + Writer.Serialize(Data), new UTF8Encoding(false)); }
        catch (Exception ex) { _log.LogError("Could not write game.yml: {Reason}", ex.Message); }
    }

    /// <summary>What <c>rule</c> with no value says about each rule — also its tab-completion.</summary>
    public static readonly (string Name, string Blurb)[] Names =
    [
        ("pvp", "on/off - may players hurt each other"),
        ("combat-timer", "seconds in combat after a hit; leaving while it runs kills. 0 = off"),
        ("death-drop", "all/half/none - what a dying player leaves on the ground"),
        ("item-despawn", "seconds before items on the ground disappear"),
        ("fall-damage", "on/off - do long falls hurt"),
    ];

    /// <summary>The rule's current value as written by <c>rule</c> with no value.</summary>
    public string Show(string name) => name switch
    {
        "pvp" => Data.Pvp ? "on" : "off",
        "combat-timer" => Data.CombatSeconds == 0 ? "off" : Data.CombatSeconds + " seconds",
        "death-drop" => Data.DeathDrop,
        "item-despawn" => Data.ItemDespawnSeconds + " seconds",
        "fall-damage" => Data.FallDamage ? "on" : "off",
        _ => "?",
    };

    /// <summary>on/yes/true/allow/1 and their opposites; null for anything else.</summary>
    public static bool? OnOff(string text) => text.ToLowerInvariant() switch
    {
        "on" or "true" or "yes" or "allow" or "1" => true,
        "off" or "false" or "no" or "deny" or "0" => false,
        _ => null,
    };

    /// <summary>Sets one rule from words the console was given, reporting the first problem with them — or
    /// null on success, after saving so the change survives a restart.</summary>
    public string? Set(string name, string value)
    {
        switch (name)
        {
            case "pvp":
                if (OnOff(value) is not { } pvp) return "Use on or off.";
                Data.Pvp = pvp;
                break;
            case "fall-damage":
                if (OnOff(value) is not { } fall) return "Use on or off.";
                Data.FallDamage = fall;
                break;
            case "combat-timer":
                // "off" in any case stands for 0.
                if (value.Equals("off", StringComparison.OrdinalIgnoreCase)) value = "0";
                // These are the same limits as Clean, so a value accepted here is never changed by
                // the Save below.
                if (!int.TryParse(value, out var seconds) || seconds < 0 || seconds > 3600) return "Use a number of seconds from 0 (off) to 3600.";
                Data.CombatSeconds = seconds;
                break;
            case "item-despawn":
                if (!int.TryParse(value, out var despawn) || despawn < 10 || despawn > 86_400) return "Use a number of seconds from 10 to 86400.";
                Data.ItemDespawnSeconds = despawn;
                break;
            case "death-drop":
                // Case is ignored, and the lower-case word is stored.
                if (value.ToLowerInvariant() is not ("all" or "half" or "none")) return "Use all, half or none.";
                Data.DeathDrop = value.ToLowerInvariant();
                break;
            default:
                // Rule names here are the dashed command names, not the camelCase keys of
                // game.yml.
                return "There is no rule called " + name + ". Rules: " + string.Join(", ", Names.Select(n => n.Name)) + ".";
        }
        Save();
        return null;
    }

    private static readonly IDeserializer Reader = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
    /// <summary>
    /// Unlike roles.yml, defaults are not omitted, so every rule appears in the file even when
    /// unchanged.
    /// </summary>
    private static readonly ISerializer Writer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

    private const string Header =
        "# Game rules. Edit this file and restart, or use the rule command while the server runs:\n" +
        "#   rule pvp off / rule combat-timer 30 / rule death-drop half\n" +
        "#\n" +
        "#   pvp                 may players hurt each other at all (regions can switch it off in one place)\n" +
        "#   combatSeconds       the combat timer: after a hit, both players are \"in combat\" this long.\n" +
        "#                       Leaving the server while it runs kills them and drops everything. 0 = off\n" +
        "#   deathDrop           what a dying player leaves on the ground: all, half or none\n" +
        "#   itemDespawnSeconds  how long items lie on the ground before they disappear\n" +
        "#   fallDamage          do long falls hurt\n" +
        "\n";
}

/// <summary>An area where some rules are switched, given by two corners and a radius.</summary>
public sealed class RegionDef
{
    public float X1 { get; set; }
    public float Z1 { get; set; }
    public float X2 { get; set; }
    public float Z2 { get; set; }
    public float Radius { get; set; }
    /// <summary>Rule switches by name, such as pvp or build.</summary>
    public Dictionary<string, bool> Flags { get; set; } = [];
}

public sealed class RegionFile
{
    public Dictionary<string, RegionDef> Regions { get; set; } = [];
}
