using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Game.Shared;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Game.Server;

/// <summary>The roles behind who may do what, kept in <c>roles.yml</c>.
///
/// A player can hold several roles. What they may do is everything their roles allow — the node
/// <c>command.tp</c> covers one command, <c>command.*</c> every command, <c>*</c> everything — and may be
/// taken away again with a leading minus (<c>-command.pay</c>: nobody with this role pays one another).
/// Several roles means their allow lists are joined; a forbid outranks any allow.
///
/// Priority works like Discord's: a higher priority outranks a lower one — an admin's <c>command.*</c> still
/// does not reach <c>command.role</c>. The highest role a player holds that has a tag or a name colour
/// decides the tag and name colour everybody else sees.
///
/// The file is written when it is missing, and the default role is given player commands it has not been
/// offered before. Commands already offered are never offered again, so taking <c>command.pay</c> off
/// <c>member</c> stays taken off.</summary>
public sealed partial class RoleBook
{
    private readonly string _file;
    private readonly ILogger _log;
    // volatile: readers take the whole book at once, and a change swaps in a new one, so it is never half seen.
    private volatile RoleFile _data = new();

    public RoleBook(string home, ILogger log) { _file = Path.Combine(home, "roles.yml"); _log = log; }

    /// <summary>The role everybody starts with, until an admin says otherwise.</summary>
    public string Default => _data.Default;

    /// <summary>Every role, for the <c>role list</c> command. Snapshot this before one thread walks it while
    /// another's reload replaces it.</summary>
    public IReadOnlyDictionary<string, RoleDef> All => _data.Roles;

    /// <summary>
    /// A role name is 2 to 24 characters of a-z, digits, hyphen and underscore. Load lowercases
    /// names before this check, so "VIP" in the file passes as "vip".
    /// </summary>
    public static bool ValidName(string name) => RuleName().IsMatch(name);
    /// <summary>
    /// Six hex digits with an optional leading #, so "F2B632" and "#f2b632" both pass and
    /// three-digit shorthand does not.
    /// </summary>
    public static bool ValidColor(string color) => RuleColor().IsMatch(color);

    [GeneratedRegex("^[a-z0-9_-]{2,24}$")] private static partial Regex RuleName();
    [GeneratedRegex(@"^#?[0-9A-Fa-f]{6}$")] private static partial Regex RuleColor();

    /// <summary>What a player brand new to the server is given: the default role, plus the admin role when
    /// they were an admin already.</summary>
    public List<string> Initial(bool wasAdmin)
    {
        var roles = new List<string> { Default };
        // The admin role is added only if the book has one, and not a second time when the default
        // role is itself admin.
        if (wasAdmin && _data.Roles.ContainsKey("admin") && !roles.Contains("admin")) roles.Add("admin");
        return roles;
    }

    /// <summary>The roles a brand-new install is given; what owner/admin/moderator say is the server's to decide.</summary>
    private static RoleFile Starter() => new()
    {
        Default = "member",
        Offered = PlayerCommands(),
        Roles = new Dictionary<string, RoleDef>
        {
            ["owner"] = new() { Tag = "OWNER", Color = "#F2B632", Priority = 100, Permissions = { "*" } },
            ["admin"] = new()
            {
                Tag = "ADMIN", Color = "#E8562A", Priority = 80,
                Permissions = { "command.*", "-command.role", "build.*", "claim.*", "chat.*", "chest.*", "spawn.nocooldown" },
            },
            ["moderator"] = new()
            {
                Tag = "MOD", Color = "#6FB7E9", Priority = 50,
                Permissions =
                {
                    "command.kick", "command.ban", "command.unban", "command.tp", "command.bring",
                    "command.heal", "command.say", "command.coins.others",
                    "build.remove.any", "chest.open.any",
                },
            },
            // member gets every command that is not an admin's, plus chatting and building.
            ["member"] = new()
            {
                Priority = 0,
                Permissions =
                [
                    .. Economy.Commands.Where(c => !c.Admin).Select(c => "command." + c.Name),
                    "chat.send", "build.place", "build.remove",
                ],
            },
        },
    };

    /// <summary>Reads the file, writing the starter roles first when it is missing; false when it could not be
    /// read, in which case the roles already loaded (or the starter roles) stay in use.</summary>
    public bool Load()
    {
        if (!File.Exists(_file))
        {
            // The starter book goes into use before it is written, so the server still has roles
            // if the write fails.
            _data = Starter();
            Save();
            _log.LogInformation("Created roles.yml with the starter roles: {Roles}", string.Join(", ", _data.Roles.Keys));
            return true;
        }
        try
        {
            // An empty document deserializes to null and is read as a file holding nothing.
            var read = Reader.Deserialize<RoleFile>(File.ReadAllText(_file)) ?? new RoleFile();
            // Validated wholesale into a fresh file, so one bad entry — a colour typo, an absurd amount — keeps
            // the rest of the book working rather than losing everyone their roles.
            var fresh = new RoleFile { Default = (read.Default ?? "").Trim().ToLowerInvariant() };
            foreach (var (name, rd) in read.Roles ?? [])
            {
                // Names are trimmed and lowercased before the check, so two entries that differ
                // only in case or spacing end up as one role, the later replacing the earlier.
                var role = name.Trim().ToLowerInvariant();
                if (!ValidName(role)) { _log.LogWarning("roles.yml: skipped role \"{Name}\" (names are 2-24 of a-z, 0-9, - and _)", name); continue; }
                var def = rd ?? new RoleDef();
                // A bad colour costs the role only its colour. Display then takes the colour from
                // the next role down that has one.
                if (def.Color != null && !ValidColor(def.Color))
                {
                    _log.LogWarning("roles.yml: role {Name} has a colour that is not #RRGGBB; ignored", role);
                    def.Color = null;
                }
                // Blank entries are dropped and the rest trimmed, lowercased and de-duplicated,
                // because Matches compares ordinally and would otherwise miss "Command.TP".
                def.Permissions = (def.Permissions ?? new List<string>())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(p => p.Trim().ToLowerInvariant())
                    .Distinct().ToList();
                // A blank tag becomes null so that Display falls through to a lower role's tag. At
                // most 160 characters of the trimmed tag go on to Styled.Limit.
                def.Tag = string.IsNullOrWhiteSpace(def.Tag) ? null : Styled.Limit(def.Tag.Trim().Length > 160 ? def.Tag.Trim()[..160] : def.Tag.Trim(), 16);
                fresh.Roles[role] = def;
            }
            // This goes to the catch below, so a file whose every role was rejected leaves the
            // earlier book in use instead of an empty one.
            if (fresh.Roles.Count == 0) throw new InvalidDataException("it has no roles");
            if (!fresh.Roles.ContainsKey(fresh.Default))
            {
                // Ties in priority go to the role met first, since OrderBy keeps the order it is
                // given.
                var lowest = fresh.Roles.OrderBy(r => r.Value.Priority).First();
                _log.LogWarning("roles.yml: the default role \"{Default}\" does not exist; using \"{Fallback}\"", fresh.Default, lowest.Key);
                fresh.Default = lowest.Key;
            }
            // Swapped in before Offer, which reads the default role through _data and may write
            // the file.
            _data = fresh;
            Offer(read.Offered);
            return true;
        }
        catch (Exception ex)
        {
            // The starter roles are not saved here, so the unreadable file stays on disk as it
            // was, to be fixed.
            _log.LogError("roles.yml could not be read ({Reason}). {Kept}", ex.Message,
                _data.Roles.Count == 0 ? "Using the starter roles until it is fixed." : "The roles already loaded stay in use.");
            if (_data.Roles.Count == 0) _data = Starter();
            return false;
        }
    }

    /// <summary>The name of every command that is not an admin's.</summary>
    private static List<string> PlayerCommands() => [.. Economy.Commands.Where(c => !c.Admin).Select(c => c.Name)];

    /// <summary>Gives the default role every player command it has not been offered before. Anything offered
    /// already is never offered again — what an admin took off member stays off — and a command the role
    /// already allows or forbids is left alone. Written back when the offered list is new or something was
    /// offered.</summary>
    private void Offer(List<string>? offered)
    {
        List<string> now = PlayerCommands();
        // Offered names are trimmed and lowercased before comparing. With no list in the file,
        // every current player command except those in CameLater counts as decided, so an older
        // file is offered only those.
        var had = offered != null
            ? offered.Select(c => c.Trim().ToLowerInvariant()).ToHashSet()
            : now.Except(CameLater).ToHashSet(); // file predates the offered tracking: every player command but the later ones counts as decided already
        var fresh = now.Where(c => !had.Contains(c)).ToList();
        // Replaced by the current command list, so a command that no longer exists drops out of
        // the record.
        _data.Offered = now;
        if (fresh.Count == 0)
        {
            if (offered == null) Save(); // first run after the upgrade: record what has been offered, or the next lot would be given out again
            return;
        }

        // The default role always exists here, because Load has just replaced an unknown default
        // with an existing role.
        var member = _data.Roles[_data.Default];
        var given = new List<string>();
        foreach (var command in fresh)
        {
            var node = "command." + command;
            // A command is skipped when the role already allows or forbids it, or holds command.*
            // or *. It still counts as offered and is not tried again. Only these exact strings
            // are checked, not other prefix patterns.
            if (member.Permissions.Contains(node) || member.Permissions.Contains("-" + node)
                || member.Permissions.Contains("command.*") || member.Permissions.Contains("*")) continue;
            member.Permissions.Add(node);
            given.Add("/" + command);
        }
        // Written even when nothing was given, to record the new offered list.
        Save();
        if (given.Count > 0)
            _log.LogInformation("roles.yml: new in this version, given to the {Role} role: {Commands}", _data.Default, string.Join(", ", given));
    }

    private void Save()
    {
        // The header is prepended by hand and the whole file is replaced, so comments added to
        // roles.yml by hand do not survive a save. A failed write is only logged, and the book in
        // memory keeps the change.
        try { File.WriteAllText(_file, Header + Writer.Serialize(_data), new UTF8Encoding(false)); }
        catch (Exception ex) { _log.LogError("Could not write roles.yml: {Reason}", ex.Message); }
    }

    /// <summary>Edits a copy of the book, swaps it in whole and writes it out.</summary>
    public void Change(Action<RoleFile> edit)
    {
        // Roles and their permission lists are copied, so readers holding the current book never
        // see an edit half done. The offered list is shared, not copied.
        var copy = new RoleFile { Default = _data.Default, Offered = _data.Offered };
        foreach (var (name, def) in _data.Roles)
            copy.Roles[name] = new RoleDef { Tag = def.Tag, Color = def.Color, Priority = def.Priority, Permissions = new List<string>(def.Permissions) };
        edit(copy);
        _data = copy;
        Save();
    }

    /// <summary>Whether a permission pattern covers a node: <c>*</c>, the node itself, or a <c>prefix.*</c>.</summary>
    private static bool Matches(string pattern, string node) =>
        pattern == "*" || pattern == node
        || pattern.EndsWith(".*", StringComparison.Ordinal) && node.AsSpan().StartsWith(pattern.AsSpan(0, pattern.Length - 1), StringComparison.Ordinal);

    /// <summary>Whether any of the roles allows the node and none forbids it.</summary>
    public bool Can(IEnumerable<string>? roles, string node)
    {
        // No roles means no permissions.
        if (roles == null) return false;
        // One snapshot for the whole check, so a reload in the middle cannot mix two books.
        var data = _data;
        var allowed = false;
        foreach (var role in roles)
        {
            // Role names the book does not know are skipped. Lookups are exact, and Load stores
            // names in lower case.
            if (!data.Roles.TryGetValue(role, out var def)) continue;
            foreach (var permission in def.Permissions)
            {
                // A lone "-" is not a forbid; it falls through as an allow pattern. Priority plays
                // no part: a forbid on any held role beats an allow on a higher one.
                if (permission.Length > 1 && permission[0] == '-')
                {
                    // Prefix patterns work here too, so "-build.*" forbids "build.remove.any",
                    // since "build." begins that node.
                    if (Matches(permission[1..], node)) return false;
                    continue;
                }
                // An allow does not end the loop, because a later role or entry may still forbid
                // the node.
                if (!allowed && Matches(permission, node)) allowed = true;
            }
        }
        return allowed;
    }

    /// <summary>The highest priority among the roles; -1 when none of them exists.</summary>
    public int Rank(IEnumerable<string>? roles)
    {
        var data = _data;
        // Starting at -1 means roles whose priority is below -1 still give -1, the same as holding
        // none.
        var rank = -1;
        foreach (var role in roles ?? [])
            if (data.Roles.TryGetValue(role, out var def) && def.Priority > rank) rank = def.Priority;
        return rank;
    }

    /// <summary>The tag and name colour of the highest roles that have one; the colour is 0 when none does.</summary>
    public (string? Tag, uint Color) Display(IEnumerable<string>? roles)
    {
        var data = _data;
        // Unknown role names are dropped. OrderByDescending is stable, so roles of equal priority
        // keep the order of the player's list.
        var held = (roles ?? []).Where(data.Roles.ContainsKey).Select(r => data.Roles[r]).OrderByDescending(d => d.Priority).ToList();
        // Tag and colour are chosen separately and may come from different roles.
        var tag = held.FirstOrDefault(d => d.Tag != null)?.Tag;
        var color = held.FirstOrDefault(d => d.Color != null)?.Color;
        // The hex is read after any leading #, so "#F2B632" gives 0xF2B632 = 15906354. "#000000"
        // also gives 0, the same as no colour, as does a colour that fails to parse.
        var rgb = color != null && uint.TryParse(color.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0u;
        return (tag, rgb);
    }

    /// <summary>
    /// Keys are camel case, and unknown keys are ignored, so an extra key in the file does not fail
    /// the load.
    /// </summary>
    private static readonly IDeserializer Reader = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
    /// <summary>
    /// Default values are left out, so a null tag or colour and a priority of 0 are not written.
    /// </summary>
    private static readonly ISerializer Writer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitDefaults).Build();

    /// <summary>Player commands added after the offered list was first kept, so a file without that list
    /// still has them offered.</summary>
    private static readonly string[] CameLater = ["level"];

    private const string Header =
        "# Roles work like Discord's. A player can hold several roles; what they may do is everything\n" +
        "# their roles allow, and their highest role (by priority) gives them a tag and a name colour.\n" +
        "#\n" +
        "#   default      the role every new player gets when they first join\n" +
        "#   tag          shown beside the name (leave out for none)\n" +
        "#   color        name colour, \"#RRGGBB\"\n" +
        "#   priority     higher outranks lower; players can only manage roles below their own\n" +
        "#   permissions  what the role allows:\n" +
        "#                  command.<name>   one command, e.g. command.tp\n" +
        "#                  command.*        every command          *   everything\n" +
        "#                  -command.pay     a leading minus forbids it, whatever other roles say\n" +
        "#                  chat.send  chat.style  build.place  build.remove  build.remove.any\n" +
        "#                  build.spawn  build.claims.bypass  build.regions  chest.open.any  command.coins.others\n" +
        "#                  spawn.nocooldown  server.joinfull  and anything a plugin checks (see: role permissions)\n" +
        "#\n" +
        "# Edit this file and type \"role reload\" in the console, or use the role command:\n" +
        "#   role create vip 20 / role set vip tag VIP / role allow vip command.heal / role give Sam vip\n" +
        "\n";

    /// <summary>Every node the server knows of: each command's, then the extra ones below.</summary>
    public static IEnumerable<(string Node, string Blurb)> Known() =>
        Economy.Commands.Select(c => ("command." + c.Name, c.Blurb)).Concat(Extra);

    /// <summary>What the server checks beyond commands.</summary>
    public static readonly (string Node, string Blurb)[] Extra =
    [
        ("chat.send", "Talk in chat"),
        ("chat.style", "Use colour and animation tags in what they say (<red>, <rainbow>, <wave>...)"),
        ("build.place", "Place building pieces"),
        ("build.remove", "Take down your own pieces"),
        ("build.remove.any", "Take down anyone's pieces"),
        ("build.spawn", "Build inside the protected spawn area"),
        ("build.claims.bypass", "Build, open and manage inside anyone's claim"),
        ("build.limits.bypass", "Build and dig above the build height limit and below the build depth limit"),
        ("claim.overlap.bypass", "Place a claim marker, or upgrade a claim, where it shares ground with somebody else's claim"),
        ("build.regions", "Build inside regions where building is off"),
        ("chest.open.any", "Open anyone's chest"),
        ("command.coins.others", "See another player's coins with /coins <player>"),
        ("command.level.others", "See another player's level with /level <player>"),
        ("spawn.nocooldown", "Use /spawn without waiting"),
        ("server.joinfull", "Join even when the server is full"),
        ("server.market", "Find, install, update and remove plugins from the plugin market with /market"),
    ];
}
