/*
 * Keeps the server's settings as name=value lines in server.properties, in a case-insensitive
 * table guarded by one lock. Load reads the file, checks every known value with Clean, falls back
 * to defaults (or, for a brand-new file, to seed values) for anything missing or wrong, and
 * rewrites the file when anything had to be filled in or fixed. Get and its typed helpers read the
 * table. Set and SetMany check every value first, then store the whole batch and save, and put the
 * old values back if the file cannot be written. Lines with names not in All are carried through
 * each save unchanged.
 */
using System.Globalization;
using System.Text;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

/// <summary>
/// server.properties: the switches and numbers a server is run by, as name=value lines with a note
/// above each. The console and the web admin panel change it, and a change written to the file
/// comes into use with `reload`. A bad value in the file is replaced by what the server uses, and an
/// unknown name is kept as it stands for the plugin that owns it.
/// </summary>
public sealed class ServerProperties
{
    /// <summary>
    /// Written at the top of every saved file; each of its lines starts with #, so Read skips them
    /// on the next load.
    /// </summary>
    private const string Header = "# Untitled Survival - server settings. One setting a line: name=value. Lines that start with # are notes.\n"
        + "# Change them here, in the web admin panel (Settings) or with the console:  set <name> <value>\n"
        + "# A change made in this file comes into use with:  reload   (or a restart).\n"
        + "# The game rules (pvp, death drops...) are in game.yml; roles and permissions in roles.yml.\n";

    /// <summary>
    /// Full path of server.properties inside the home folder given to the constructor.
    /// </summary>
    private readonly string _file;
    private readonly ILogger _log;
    /// <summary>
    /// Current value of each known setting, always keyed by the Entry's own spelling of the name,
    /// already normalised by Clean.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raw name=value lines whose name is not in All, in the order they were read, duplicates
    /// included; Save appends them after the known settings.
    /// </summary>
    private readonly List<string> _unknown = [];
    /// <summary>
    /// Guards _values, _unknown and the writing of the file, so a Set never interleaves with a Load
    /// or another Set.
    /// </summary>
    private readonly object _gate = new();

    public ServerProperties(string home, ILogger log)
    {
        _file = Path.Combine(home, "server.properties");
        _log = log;
    }

    /// <summary>A setting the server knows: its kind, default, label, note and the values it may take.</summary>
    public sealed record Entry(string Key, string Kind, string Default, string Label, string Help,
        double Min = 0, double Max = 0, string[]? Choices = null);

    /// <summary>
    /// The order here is the order the settings appear in the saved file. Min and Max are read only
    /// for "whole" and "number" kinds, and Choices only for "choice"; "bool" and "text" ignore
    /// them.
    /// </summary>
    public static readonly Entry[] All =
    [
        new("motd", "text", "", "Message of the day",
            "The line under the server's name on the server list. Colour and animation tags work: <gold>, <rainbow>, <wave>..."),
        new("max-players", "whole", "40", "Player limit", "How many players may be on at once. Roles with the permission server.joinfull get in anyway.", 1, 500),
        new("difficulty", "choice", "normal", "Difficulty",
            "peaceful: nothing bites and nothing hostile appears. easy / normal / hard: how hard creatures bite.", 0, 0, ["peaceful", "easy", "normal", "hard"]),
        new("max-mobs", "whole", "60", "Mob cap", "How many wild creatures the world keeps at once, spread over the players. 0 = no wildlife at all.", 0, 400),
        new("spawn-animals", "bool", "true", "Passive animals", "Rabbits and deer: they run from players."),
        new("spawn-neutral", "bool", "true", "Neutral animals", "Boars and bears: they fight back when hurt."),
        new("spawn-monsters", "bool", "true", "Hostile creatures", "Wolves, and the night stalkers of the caves (with caves off: on the surface after dark): they attack on sight."),
        new("raiding", "bool", "true", "Raiding",
            "May players break into each other's buildings. Off: only the owner (and who they trust) can take a piece down."),
        new("raid-damage", "number", "1", "Raid damage",
            "How hard every swing at somebody else's building lands. 2 = twice as fast, 0.5 = half.", 0, 100),
        new("upgrading", "bool", "true", "Upgrading",
            "May players upgrade what they built with a hammer: wood to stone, stone to tawnite, veldrite and emberglass. Off: a piece stays what it was built as (mending with the hammer still works; creative mode always can)."),
        new("upgrade-cost", "number", "100", "Upgrade cost",
            "What upgrading a piece costs, in percent of the usual (a wall: 6 of the next material). 50 = half, 200 = double, 0 = free.", 0, 10000),
        new("claim-upgrades", "bool", "true", "Claim upgrades",
            "May owners take their claim up a tier from the marker's window: a wider reach, more room for upkeep, more builders, cheaper upkeep. Off: every claim stays the tier it is (creative mode always can)."),
        new("claim-upgrade-cost", "number", "100", "Claim upgrade cost",
            "What a step up of a claim costs, in percent of the usual. 50 = half, 200 = double, 0 = free.", 0, 10000),
        new("claim-upgrade-time", "number", "100", "Claim upgrade time",
            "How long a step up of a claim is in the building, in percent of the usual (1, 3, 8 and 20 minutes). 0 = at once.", 0, 10000),
        new("repair-cost", "number", "100", "Repair cost",
            "What mending a damaged piece with a hammer costs, in percent of the usual (from nothing to whole: half of what the piece is made of). 0 = free.", 0, 10000),
        new("leveling", "bool", "true", "Levels",
            "Players earn experience for their work and every item opens at a level: basic tools and armour first, farms, machines and pumps much later. Off: everybody can make everything from the start."),
        new("xp-rate", "number", "100", "Experience rate", "How fast experience comes in, in percent of the usual. 200 = levels take half as long, 50 = twice as long. 0 = nobody earns any.", 0, 10000),
        new("ability-prices", "number", "100", "Ability prices", "What the game's own abilities cost, in percent of their list price (1,500 to 45,000 coins: weeks of play). 10 = a tenth, 0 = free. Abilities that plugins add keep the price the plugin gave them.", 0, 10000),
        new("task-rewards", "number", "100", "Task rewards",
            "What tasks pay, in percent of the usual. 200 = coins come in twice as fast.", 0, 10000),
        new("weather", "bool", "true", "Weather",
            "The sky changes by itself: clear, cloudy, rain and now and then a thunderstorm, the same for everybody. Off: it is always clear."),
        new("weather-rain-chance", "number", "100", "How often it rains",
            "How often clouds turn to rain or a storm, in percent of the usual (about one minute in four is rain, and a storm comes by every forty minutes or so). 200 = twice as often, 0 = it never rains.", 0, 1000),
        new("weather-lightning", "bool", "true", "Lightning",
            "A thunderstorm throws lightning: mostly far off, now and then close. Off: storms are heavy rain and nothing else."),
        new("weather-lightning-damage", "bool", "true", "Lightning hurts",
            "A strike hurts players and creatures within 3 metres of it under the open sky (40 at the spot, armour counts). Off: light and noise only."),
        new("weather-douse-fires", "bool", "true", "Rain puts out campfires",
            "A campfire with nothing built over it goes out after about a minute of rain and burns again a little after the rain is over. A roof keeps it alight."),
        new("farm-water", "bool", "true", "Crops need water",
            "What is planted in a crop plot grows only while its soil is wet: from a bucket, a sprinkler, a spout, open water within 4.5 metres or rain. Left dry for a day it goes back a step. Off: soil counts as wet all the time."),
        new("crop-growth", "number", "1", "Crop growth",
            "How fast crops grow. 1 = as the crop table says (berries ripen in 10 minutes of wet soil), 2 = twice as fast, 0.5 = half. 0 = they do not grow.", 0, 100),
        new("crop-wilt-minutes", "number", "20", "Crops wilt after",
            "A crop that has stood in dry soil for this many minutes goes back one step (20 = one day of the game). 0 = dry crops stand still and never wilt.", 0, 100000),
        new("pump-rate", "number", "1", "Pump rate",
            "How much water pumps raise. 1 = a hand pump 6 litres a stroke, an electric pump 5 litres a second. 2 = twice that. 0 = pumps raise nothing.", 0, 100),
        new("power-rate", "number", "1", "Power rate",
            "How much power everything that makes it gives. 1 = a solar panel 10 watts in full sun. 2 = twice that. 0 = no power is made.", 0, 100),
        new("weather-fishing", "bool", "true", "Fish bite sooner in the rain",
            "In rain and storm a bite comes in three quarters of the usual wait."),
        new("generate-structures", "bool", "true", "World structures",
            "Camps, cabins, towers and ruins the world builds by itself where players first explore, with a chest of loot. Off: no new ones appear (those already standing stay)."),
        new("breath-seconds", "number", "30", "Breath under water",
            "How long a player can stay under water before they start to drown, in seconds. 0 = nobody runs out of breath.", 0, 3600),
        new("crafting-stations", "bool", "true", "Workbenches",
            "Better gear is made beside a workbench, then a metal workbench, then a master workbench, and the crafting grid in the bag is two cells by two. Off: the grid is three by three everywhere and nothing asks for a workbench."),
        new("crafting-time", "number", "1", "Crafting time",
            "How long crafting takes. 1 = as the recipes say (a second for sticks, up to a minute for the best gear), 0.5 = half as long, 2 = twice. 0 = everything is made at once.", 0, 100),
        new("caves", "bool", "true", "Caves",
            "Does the world have caves: ways into the hills, with ore, sharp rocks and night stalkers at the bottom. Read when the server starts. Off: no caves, the better ore lies on the surface again and night stalkers come out there after dark."),
        new("throwing", "bool", "true", "Throwing",
            "May players throw what they hold (C): spears, stones, anything. Off: nothing leaves the hand that way. Creative mode always can."),
        new("beds", "bool", "true", "Beds",
            "Somebody who dies may wake at a bed of theirs instead of at the spawn point. Off: beds are furniture and everybody wakes at the spawn point."),
        new("bed-cooldown", "number", "300", "Bed cooldown",
            "Seconds a bed cannot be woken at again after somebody woke there. Asked for sooner, it is the spawn point they wake at. 0 = no wait.", 0, 86400),
        new("max-beds", "number", "3", "Beds per player", "How many beds one player may have standing. 0 = as many as they like.", 0, 100),
        new("respawn-timeout", "number", "60", "Respawn timeout",
            "Seconds somebody who died may take to choose where to wake before the server wakes them at the spawn point. 0 = as long as they like.", 0, 3600),
        new("respawn-screen", "bool", "true", "Respawn screen",
            "Somebody who dies is asked where to wake. Off: everybody wakes at the spawn point at once, as before beds."),
        new("potions", "bool", "true", "Potions",
            "Tonics and their effects. Off: none is drunk, thrown or brewed, and creatures leave nothing to brew with. The /effect command and plugins still work."),
        new("explosives", "bool", "true", "Explosives",
            "May players light TNT (thrown with C, with a Fuse Lighter in the bag). Off: it cannot be lit by anybody, and TNT lying about is not set off by a blast a plugin makes."),
        new("explosion-damage", "number", "1", "Explosion damage to buildings",
            "How hard a blast lands on what is built, on top of raid-damage. 0 = blasts hurt players and creatures only. With raiding off they never touch a building.", 0, 100),
        new("terraforming", "bool", "true", "Shaping the ground",
            "May players in survival move the ground with a spade and set out plants with a trowel. Creative mode always can."),
        new("build-height-limit", "number", "96", "Build height limit",
            "Nothing is built, and no ground piled, higher than this many metres above the sea. Roles with build.limits.bypass are not held to it.", 0, 2000),
        new("build-depth-limit", "number", "48", "Build depth limit",
            "Nothing is built, and no ground dug, deeper than this many metres under the sea. Roles with build.limits.bypass are not held to it.", 0, 2000),
        new("terraform-depth", "number", "32", "How far the ground moves",
            "The most a spade may raise or dig the ground from where the world made it, in metres, in survival. Buried ore never lies deeper than a spade goes, so less than 31 brings the deep deposits up (that part is read when the server starts).", 0, 64),
        new("rivers", "bool", "true", "Rivers and lakes",
            "Does the world have rivers running from the hills to the sea, and lakes above the sea that can be pumped down and fill again. Read when the server starts. A world that was built in before it had them keeps the ground under its buildings, its shaped ground and its spawn: the rivers and lakes that would have cut it are left out for good. Off: the only water is the sea."),
        new("loose-water", "bool", "true", "Loose water",
            "Does water poured on the ground or let into dug ground run downhill, pool and soak away. Off (and rivers off): poured water is simply gone, as it used to be."),
        new("buried-ore", "bool", "true", "Buried ore",
            "Do veldrite, emberglass and half the tawnite lie buried, to be dug out with a spade, deeper the better they are. Read when the server starts. Off: none is buried; they are found as before (in the caves, or on the surface of a world without caves)."),
        new("minimap", "bool", "true", "Minimap",
            "May players use the minimap in the corner of the screen. Off makes finding the way back a skill: a harder, old-school server."),
        new("minimap-players", "bool", "true", "Players on the minimap",
            "Does the minimap show the other players who are in sight. Off: it shows the land, buildings and the spawn only."),
        new("show-coordinates", "bool", "true", "Coordinates",
            "The X and Z numbers and the distance to the spawn under the compass. Off: players find their way by landmarks."),
        new("compass", "bool", "true", "Compass", "The compass strip along the top of the screen."),
        new("name-tags", "bool", "true", "Name tags",
            "Names over the heads of other players. Off: nobody can be told apart from far away, or spotted behind a bush by their name."),
        new("third-person", "bool", "true", "Third-person view",
            "May players look at themselves from behind (F5). Off: everyone plays from their own eyes and cannot peek round corners."),
        new("cosmetics", "bool", "true", "Shop cosmetics",
            "Do the hats, capes and trails players bought in the shop show on this server. Off: everybody wears what they made here and nothing else."),
        new("picture-frames", "bool", "true", "Pictures in frames",
            "May picture frames show a picture from a web link. Off: frames can still be built but stay blank."),
        new("picture-hosts", "text",
            "i.imgur.com, i.ibb.co, i.postimg.cc, upload.wikimedia.org, images.unsplash.com, raw.githubusercontent.com",
            "Where pictures may come from",
            "The websites a picture frame may load its picture from, with commas between them. * = anywhere (every player who walks past then asks that website for the picture, which shows it their internet address)."),
        new("decay-scale", "number", "1", "Decay speed",
            "How fast unprotected buildings rot and claim markers use their upkeep. 0 switches both off.", 0, 1000),
    ];

    /// <summary>
    /// The name is trimmed and compared ignoring case, so " Max-Players " finds the max-players
    /// entry; returns null for a name not in All.
    /// </summary>
    public static Entry? Find(string key) => Array.Find(All, e => e.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Read server.properties (an absent or half-written file falls back per setting), fill in
    /// anything missing, fix what is wrong, and write the file with its notes in place.</summary>
    public void Load(IReadOnlyDictionary<string, string>? seed = null)
    {
        // Read clears and refills the shared table, so the lock keeps Get and Set from seeing it
        // half built.
        lock (_gate) Read(seed);
    }

    // seed: the values a server created before this file is written leaves in force instead of the
    // usual ones - nobody switches on what the last server kept switched off
    private void Read(IReadOnlyDictionary<string, string>? seed)
    {
        // Both collections are emptied first, so a reload drops values and unknown lines that are
        // no longer in the file.
        _values.Clear();
        _unknown.Clear();
        var existed = File.Exists(_file);
        // A file that is not there yet counts as changed, so it is written even if every value
        // comes from the defaults or the seed.
        var changed = !existed;
        // A file that is there but could not be read is not written over with the defaults.
        var unread = false;
        if (existed)
        {
            string[] lines;
            try { lines = File.ReadAllLines(_file); }
            catch (Exception ex)
            {
                _log.LogError("server.properties could not be read ({Reason}); the usual settings are in force and the file is left as it is.", ex.Message);
                // With no lines, every setting falls to the fill loop below, but the unread flag
                // keeps Save from writing over the file.
                lines = [];
                unread = true;
            }
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Lines starting with '!' are treated as notes as well as those starting with '#'.
                if (line.Length == 0 || line[0] is '#' or '!') continue;
                var cut = line.IndexOf('=');
                // A cut of -1 means no '=' at all and 0 means an empty name; both are skipped, and
                // the line is cut to 60 characters in the log.
                if (cut <= 0) { _log.LogWarning("server.properties: \"{Line}\" is not name=value - ignored", line.Length > 60 ? line[..60] : line); continue; }
                var name = line[..cut].Trim();
                // Only the first '=' separates, so a value may itself contain '='.
                var text = line[(cut + 1)..].Trim();
                var entry = Find(name);
                if (entry is null) { _unknown.Add(name + "=" + text); continue; }   // a plugin's own - kept as it stands
                // Example: "max-players=900" fails the 1 to 500 range, nothing is stored, and the
                // fill loop below puts in the default 40 and marks the file for rewriting.
                var bad = Clean(entry, text, out var clean);
                if (bad is not null)
                {
                    _log.LogWarning("server.properties: {Key}={Value} - {Wrong} Using {Default}.", entry.Key, text, bad, entry.Default.Length == 0 ? "nothing" : entry.Default);
                    changed = true;                         // fixed in memory and put back in the file
                    continue;
                }
                _values[entry.Key] = clean;
            }
        }
        // Fills every known setting that the file lacked or held wrongly, so after this loop every
        // key in All has a value.
        foreach (var entry in All)
            if (!_values.ContainsKey(entry.Key))
            {
                changed = true;
                string? was = null;
                // The seed is consulted only when no file existed; once a file is there, missing
                // or bad entries always take the default.
                var seeded = !existed && seed != null && seed.TryGetValue(entry.Key, out was);
                // A seed value goes through Clean like a file value; one that fails falls back to
                // the entry's default.
                _values[entry.Key] = seeded && was != null && Clean(entry, was, out var clean) is null ? clean : entry.Default;
            }
        // The return value of Save is ignored here; a failed write is logged by Save and the
        // values in memory stay in force.
        if (changed && !unread) Save();   // the file carries every setting and its note from now on
    }

    /// <summary>Checks a value against a setting, and returns what it is to be stored as (or why it
    /// cannot). The message of the day may carry colour and animation tags, so only its shown text is
    /// held to 120 characters.</summary>
    public static string? Clean(Entry e, string value, out string clean)
    {
        // A null value is treated as an empty string, and clean starts as the trimmed text, which
        // is what is left in it when a check fails.
        clean = value = (value ?? "").Trim();
        switch (e.Kind)
        {
            case "bool":
                // Case is ignored, so "YES", "On" and "1" all store "true"; only the two words
                // "true" and "false" are ever stored.
                switch (value.ToLowerInvariant())
                {
                    case "true" or "on" or "yes" or "1": clean = "true"; return null;
                    case "false" or "off" or "no" or "0": clean = "false"; return null;
                    default: return "that is true or false.";
                }
            case "whole":
                // NumberStyles.Integer allows surrounding spaces and a leading sign, so "+5"
                // passes and is stored as "5"; a decimal such as "5.0" fails.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) || whole < e.Min || whole > e.Max)
                    return $"that is a whole number from {e.Min:0} to {e.Max:0}.";
                clean = whole.ToString(CultureInfo.InvariantCulture);
                return null;
            case "number":
                // The IsFinite check turns away infinities and NaN that TryParse can produce.
                // Exponents are allowed, so "1e2" for upgrade-cost passes as 100.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)
                    || number < e.Min || number > e.Max)
                    return $"that is a number from {e.Min:0.##} to {e.Max:0.##}.";
                // Rounded to at most three decimals with no trailing zeros: "1.23456" is stored as
                // "1.235" and "2.50" as "2.5".
                clean = number.ToString("0.###", CultureInfo.InvariantCulture);
                return null;
            case "choice":
                // The lowercased text is put in clean before the check, so "Hard" is stored as
                // "hard"; clean holds it even when the check fails.
                clean = value.ToLowerInvariant();
                return Array.IndexOf(e.Choices!, clean) >= 0 ? null : $"that is one of: {string.Join(", ", e.Choices!)}.";
        }
        // Reached by "text" settings and by any kind not handled above; a control character such
        // as a line break would split the saved line.
        if (value.Any(char.IsControl)) return "that is one line of text.";
        // For the message of the day, Styled.Length of the value is held to 120 and the raw text
        // to 900, so tags cannot make it unbounded.
        if (e.Key == "motd" && (Styled.Length(value) > 120 || value.Length > 900)) return "the message of the day shows 120 characters at most.";
        if (value.Length > 900) return "that is too long.";
        return null;
    }

    /// <summary>
    /// A key with no stored value gives the entry's default, and a key not in All gives an empty
    /// string.
    /// </summary>
    public string Get(string key) { lock (_gate) return _values.TryGetValue(key, out var v) ? v : Find(key)?.Default ?? ""; }
    /// <summary>
    /// Compares against the exact word "true", which is the only form Clean stores for a bool.
    /// </summary>
    public bool Bool(string key) => Get(key) == "true";
    /// <summary>
    /// Gives 0 when the stored text is not a whole number, so Int on a "number" setting holding
    /// "0.5" returns 0, not a rounded value.
    /// </summary>
    public int Int(string key) => int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    /// <summary>
    /// Gives 0 when the stored text does not parse, the same as an empty or unknown key.
    /// </summary>
    public double Number(string key) => double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Changes a setting, checks the value, and writes the file. Returns null or why it did
    /// not change (the console's reply, the panel's alert).</summary>
    public string? Set(string key, string value) => SetMany(new Dictionary<string, string> { [key] = value });

    /// <summary>
    /// Every entry is checked before anything is stored, so one bad name or value returns its
    /// message and leaves all settings as they were. Two spellings of the same name are merged
    /// under the entry's key, and the last one wins.
    /// </summary>
    public string? SetMany(IReadOnlyDictionary<string, string> changes)
    {
        var cleaned = new Dictionary<string, string>();
        foreach (var (key, value) in changes)
        {
            var e = Find(key); if (e is null) return "There is no setting called " + key + ".";
            var bad = Clean(e, value, out var clean);
            if (bad is not null) return e.Label + ": " + bad;
            cleaned[e.Key] = clean;
        }
        lock (_gate)
        {
            // A batch that can't be written is taken back, so what is in force is what the file says.
            var before = cleaned.Keys.ToDictionary(k => k, k => _values[k]);
            foreach (var (k, v) in cleaned) _values[k] = v;
            // Puts every changed key back to its old value before returning Save's message, so
            // memory and file agree.
            if (Save() is string failed) { foreach (var (k, v) in before) _values[k] = v; return failed; }
        }
        return null;
    }

    // Always the whole file: every setting and its note, then the settings this version does not know
    // (a plugin's). Written beside and switched in at once, so a crash never leaves it half one. Returns null, or why it
    // could not be written.
    private string? Save()
    {
        // Save is always called with _gate held, from Read or SetMany; the Get calls below take
        // the same lock again, which the same thread may do.
        var sb = new StringBuilder(Header);
        foreach (var e in All)
        {
            sb.Append('\n');
            // Each note is wrapped to 96 characters, with every line prefixed by "# " so Read
            // skips it.
            foreach (var n in Wrap(e.Help, 96)) sb.Append("# ").Append(n).Append('\n');
            sb.Append(e.Key).Append('=').Append(Get(e.Key)).Append('\n');
        }
        if (_unknown.Count > 0)
        {
            sb.Append("\n# Settings this version of the server does not know (kept as they were):\n");
            foreach (var line in _unknown) sb.Append(line).Append('\n');
        }
        try
        {
            var tmp = _file + ".tmp";
            // UTF-8 without a byte-order mark, so no hidden bytes end up in front of the first
            // header line.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            File.Move(tmp, _file, overwrite: true);
            return null;
        }
        catch (Exception ex) { _log.LogError("Could not write server.properties: {Reason}", ex.Message); return "server.properties could not be written, so nothing changed: " + ex.Message; }
    }

    // word-wrap the notes so a setting does not need sideways scrolling to be read
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' '))
        {
            // A word starts a new line when adding a space and the word would pass the width: at
            // 90 characters, a 6-letter word makes 97, so the 90 are emitted first. A single word
            // longer than the width still goes on a line by itself.
            if (line.Length > 0 && line.Length + 1 + word.Length > width) { yield return line.ToString(); line.Clear(); }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        // The last partly filled line is emitted too; an empty note yields no lines.
        if (line.Length > 0) yield return line.ToString();
    }

    // difficulty as a level from 0 to 3
    public int DifficultyLevel => Get("difficulty") switch { "peaceful" => 0, "easy" => 1, "hard" => 3, _ => 2 };
}
