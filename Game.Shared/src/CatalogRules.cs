using System.Globalization;

namespace Game.Shared;

/// <summary>Coins and what they buy: abilities, tasks, the built-in commands, and the numbers of each.</summary>
public static class Economy
{
    /// <summary>Every built-in chat and console command. A command that is not Admin is in the players' own role.</summary>
    public static readonly CommandDef[] Commands =
    {
        new("help", "/help [page|command]", "List the commands you can use", false),
        new("plugins", "/plugins", "List the plugins running here", false),
        new("status", "/status", "Version, players, world, time and uptime", false),
        new("who", "/who [player]", "Who is online, or about one player", false),
        new("list", "/list", "The names of everyone online", false),
        new("coins", "/coins [player]", "Your coins, or another player's", false),
        new("spawn", "/spawn", "Go back to the world spawn", false),
        new("msg", "/msg <player> <text>", "Whisper to one player", false),
        new("pay", "/pay <player> <amount>", "Give another player some of your coins", false),
        new("roles", "/roles [player]", "The roles a player has", false),
        new("level", "/level [player]", "Your level, and what the next one opens", false),
        new("holo", "/holo list|create|addline|setline|removeline|move|tp|remove", "Floating text in the world", true),
        new("mob", "/mob types|list|count|spawn <kind> [n]|clear [kind]", "Creatures: list, spawn and clear them", true),
        new("effect", "/effect list | <player> give <effect> [seconds] [level] | <player> take [effect] | <player> list", "Put effects on players, or take them off", true),
        new("set", "/set [name [value]]", "Read or change a server setting", true),
        new("title", "/title <player|all> <title>[|subtitle]", "Show a title on someone's screen", true),
        new("actionbar", "/actionbar <player|all> <text>", "Show a line above someone's hotbar", true),
        new("bossbar", "/bossbar list|set|remove", "Bars across the top of the screen", true),
        new("save", "/save", "Save the world and everyone in it now", true),
        new("reload", "/reload", "Read the settings, rules, roles and plugins again", true),
        new("start", "/start", "Start the world", true),
        new("stop", "/stop", "Stop the server", true),
        new("restart", "/restart", "Restart the server", true),
        new("tpall", "/tpall", "Bring everyone to you", true),
        new("tp", "/tp <x> [y] <z> | <player> [y] <x> <z> | <player> [to player]", "Teleport yourself or a player", true),
        new("bring", "/bring <player>", "Bring a player to you", true),
        new("kick", "/kick <player> [reason]", "Send a player off the server", true),
        new("ban", "/ban <name> [reason]", "Keep a player off the server", true),
        new("unban", "/unban <name>", "Let a banned player back", true),
        new("op", "/op <name>", "Give a player the admin role", true),
        new("deop", "/deop <name>", "Take the admin role away", true),
        new("give", "/give <player> <item|coins> <amount>", "Give items or coins", true),
        new("items", "/items", "Every item id, by type", true),
        new("clear", "/clear [player]", "Empty a bag", true),
        new("kill", "/kill [player]", "Kill a player", true),
        new("gamemode", "/gamemode <survival|creative> [player]", "Switch between survival and creative", true),
        new("region", "/region list|info|flags|pos1|pos2|create|redefine|delete|flag", "Named regions and their flags", true),
        new("rule", "/rule [name [value]]", "Read or change a game rule", true),
        new("role", "/role list|info|create|delete|set|allow|deny|clear|give|take|default|permissions|reload", "Roles and what they may do", true),
        new("claims", "/claims [finish]", "List the claims, or finish their pending steps", true),
        new("deposits", "/deposits [radius]", "Buried ore around you", true),
        new("tune", "/tune [group|name [value|reset]]", "Read or change the game's numbers (balance.yml)", true),
        new("setlevel", "/setlevel <name> <level>", "Set a player's level", true),
        new("givexp", "/givexp <name> <amount>", "Give a player experience", true),
        new("setcoins", "/setcoins <name> <amount>", "Set a player's coins", true),
        new("setworldspawn", "/setworldspawn [x z | player]", "Move the world spawn", true),
        new("time", "/time <day|noon|dusk|night|dawn|0-24>", "Set the time of day", true),
        new("weather", "/weather [clear|cloudy|rain|storm] [minutes]", "Set the weather", true),
        new("lightning", "/lightning [player | x z]", "Strike lightning", true),
        new("terrain", "/terrain restore [radius] [x z]", "Undo shaping and replanting around a spot", true),
        new("heal", "/heal [player]", "Fill health and food", true),
        new("say", "/say <text>", "Speak to everyone as the server", true),
    };

    /// <summary>The keys an added ability may be used with; the built-in ones keep their own.</summary>
    public static readonly string[] FreeKeys = { "Z", "X", "V", "B", "N", "G", "H" };

    public static readonly AbilityDef[] Abilities =
    {
        new("swift", "Swift Hands", "Gather faster.", 250, null, 2, false, 0),
        new("strong", "Strong Back", "One more of everything you gather.", 400, null, 4, false, 0),
        new("stomach", "Iron Stomach", "Get hungry more slowly.", 300, null, 3, false, 0),
        new("warm", "Thick Skin", "Never cold at night.", 350, null, 5, false, 0),
        new("doublejump", "Double Jump", "Jump again in the air.", 600, null, 6, false, 0),
        new("dash", "Dash", "A quick burst forward.", 500, "Q", 7, false, 4),
        new("glider", "Glider", "Glide down from high places.", 800, null, 10, false, 0),
    };

    public static readonly TaskDef[] Tasks =
    {
        new("wood", "Gather wood", 50, 20), new("stone", "Gather stone", 50, 20), new("berries", "Pick berries", 30, 15),
        new("ore", "Mine ore", 20, 30), new("fish", "Catch fish", 10, 25), new("hunt", "Hunt", 5, 30),
        new("build", "Build", 25, 25), new("craft", "Craft", 15, 20), new("eat", "Eat", 20, 10),
        new("walk", "Walk", 2000, 20), new("night", "Live through the night", 10, 40),
    };

    public static double SpawnCooldown => Balance.Get("economy.spawn-cooldown");
    public static float SwiftBonus => (float)Balance.Get("economy.swift-bonus");
    public static float StomachFactor => (float)Balance.Get("economy.stomach-factor");
    public static double DashCooldown => Balance.Get("economy.dash-cooldown");
    public static float DashDistance => (float)Balance.Get("economy.dash-distance");
}

/// <summary>Levels: the experience each one takes, and what things are worth.</summary>
public static class Levels
{
    public const int Top = 40;

    /// <summary>The experience it takes to reach a level: none for 1, then growing with the square.</summary>
    public static long XpFor(int level) => (long)(Balance.Get("levels.curve") * Math.Pow(Math.Clamp(level, 1, Top) - 1, 2));

    public static int LevelOf(long xp)
    {
        int l = 1;
        while (l < Top && XpFor(l + 1) <= xp) l++;
        return l;
    }

    static int Xp(string key) => (int)Math.Round(Balance.Get("levels." + key));
    public static int GatherXp => Xp("gather-xp");
    public static int BuildXp => Xp("build-xp");
    public static int NightXp => Xp("night-xp");
    public static int CatchXp => Xp("catch-xp");
    /// <summary>Ore by grade: the better the ore, the more.</summary>
    public static int OreWorth(int grade) => Xp("ore-xp") * (Math.Max(0, grade) + 1);
    /// <summary>A kill: one for every 5 health, twice that for a creature that fights back.</summary>
    public static int KillWorth(float health, bool hostile) => Math.Max(1, (int)(health / 5 * Balance.Get("levels.kill-xp") * (hostile ? 2 : 1)));
    /// <summary>Crafting: one for every 2 seconds it took.</summary>
    public static int CraftWorth(float secs) => Math.Max(1, (int)Math.Round(secs / 2 * Balance.Get("levels.craft-xp")));
    public static int TaskWorth(int tier) => Xp("task-xp") * (tier + 1);
}

/// <summary>The game's tunable numbers, with the game's own values and this server's (balance.yml).</summary>
public static class Balance
{
    public static readonly List<BalanceEntry> All = Build();
    static readonly Dictionary<string, double> Now = new();

    /// <summary>Raised after numbers change.</summary>
    public static event Action? Changed;

    static List<BalanceEntry> Build()
    {
        var all = new List<BalanceEntry>();
        void Group(string group, string title, params (string Key, double Usual, string Note)[] rows)
        {
            foreach (var (key, usual, note) in rows)
                all.Add(new BalanceEntry { Key = group + "." + key, Usual = usual, Group = group, Title = title, Note = note, Min = 0, Kind = usual % 1 == 0 ? "whole" : "number" });
        }
        Group("levels", "Levels and experience",
            ("curve", 50, "experience for level 2; level n takes curve x (n-1)^2"), ("gather-xp", 1, "a tree, rock or bush gathered"),
            ("build-xp", 2, "a piece built"), ("night-xp", 5, "each minute lived through at night"), ("catch-xp", 6, "a fish caught"),
            ("ore-xp", 3, "ore, times its grade"), ("kill-xp", 1, "a kill, for each 5 health"), ("craft-xp", 1, "crafting, for each 2 seconds"),
            ("task-xp", 20, "a task tier done, times the tier"));
        Group("economy", "Coins and abilities",
            ("spawn-cooldown", 60, "seconds between /spawn"), ("swift-bonus", 1.3, "gathering pace with Swift Hands"),
            ("stomach-factor", 0.6, "hunger used with Iron Stomach"), ("dash-cooldown", 4, "seconds between dashes"), ("dash-distance", 5, "metres a dash goes"));
        // Rows: a built-in item, recipe, creature or brew by itself.
        void Row(string key, string title, double usual, string note, Action<double> apply)
            => all.Add(new BalanceEntry { Key = key, Usual = usual, Group = key[..key.IndexOf('.')], Title = title, Note = note, Row = true, Min = 0, Apply = apply });
        foreach (var it in Items.Builtin.Where(i => i.Damage > 0)) Row($"item.{it.Id}.damage", "Items", it.Damage, "how hard it hits", v => it.Damage = (float)v);
        foreach (var r in Recipes.Builtin.Where(r => Items.Builtin.Any(i => i.Id == r.Item && i.Type != ItemType.Build)))
            Row($"recipe.{r.Id}.seconds", "Recipes", r.Secs, "seconds to make", v => r.Secs = (float)v);
        foreach (var t in Mobs.Builtin.Where(t => t.Weight > 0)) Row($"creature.{t.Id}.health", "Creatures", t.Health, "", v => t.Health = (float)Math.Max(1, v));
        foreach (var b in Tonics.Brews) Row($"brew.{b.Id}.seconds", "Brews", b.Seconds, "seconds in the still", v => b.Seconds = (float)Math.Max(1, v));
        return all;
    }

    public static BalanceEntry? Find(string? key)
    {
        key = (key ?? "").Trim().ToLowerInvariant();
        return All.Find(e => e.Key == key);
    }

    /// <summary>A number as it is now; an unknown one is 0.</summary>
    public static double Get(string key) => Now.TryGetValue(key, out var v) ? v : Find(key)?.Usual ?? 0;

    /// <summary>Sets one number, held to its range; false for an unknown name or a value that is no number.</summary>
    public static bool Set(string key, double value)
    {
        if (!Put(key, value)) return false;
        Changed?.Invoke();
        return true;
    }

    static bool Put(string key, double value)
    {
        var e = Find(key);
        if (e == null || !double.IsFinite(value)) return false;
        value = Math.Clamp(e.Kind switch { "switch" => value != 0 ? 1 : 0, "whole" => Math.Round(value), _ => value }, e.Min, e.Max);
        if (Math.Abs(value - e.Usual) <= 1e-9 * Math.Max(1, Math.Abs(e.Usual))) Now.Remove(e.Key); else Now[e.Key] = value;
        e.Apply?.Invoke(value);
        return true;
    }

    /// <summary>These numbers as given, and every other one back to the game's own.</summary>
    public static void Apply(Dictionary<string, double> set)
    {
        foreach (var e in All) Put(e.Key, set.TryGetValue(e.Key, out var v) ? v : e.Usual);
        Changed?.Invoke();
    }

    /// <summary>The numbers this server has changed; without <paramref name="rows"/>, only the ones that are not item, recipe, creature or brew rows.</summary>
    public static Dictionary<string, double> Differing(bool rows = true)
        => All.Where(e => (rows || !e.Row) && Now.ContainsKey(e.Key)).ToDictionary(e => e.Key, e => Now[e.Key]);

    public static string Text(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}

/// <summary>Links to pictures hung in frames.</summary>
public static class PictureLinks
{
    /// <summary>A link made plain: "" for none, null (with why) for one that is not a picture link.</summary>
    public static string? Clean(string? typed, out string why)
    {
        why = "";
        var s = (typed ?? "").Trim();
        if (s.Length == 0) return "";
        if (!s.Contains("://")) s = "https://" + s;
        if (s.Length > 400) { why = "That link is too long."; return null; }
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http") || u.Host.Length == 0)
        { why = "That is not a link to a picture."; return null; }
        return u.AbsoluteUri;
    }

    /// <summary>Whether a link is on one of the hosts (a comma or space separated list; a host also allows its subdomains).</summary>
    public static bool Allowed(string url, string hosts)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        var host = u.Host.ToLowerInvariant();
        return hosts.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(h => h.Trim().ToLowerInvariant())
            .Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal));
    }
}

/// <summary>What may be worn at once.</summary>
public static class CosmeticRules
{
    /// <summary>One thing in each slot (the last given wins), nothing without an id, and 8 at most.</summary>
    public static List<CosmeticInfo> Clean(List<CosmeticInfo>? worn)
        => (worn ?? new()).Where(c => c is { Id.Length: > 0 }).GroupBy(c => c.Slot).Select(g => g.Last()).Take(8).ToList();
}

/// <summary>The sounds the game has.</summary>
public static class SoundNames
{
    public static readonly IReadOnlyList<string> All = new[]
    {
        "breakglass", "brew", "bubbles", "dig", "drink", "eat", "hitore", "pick", "potion_burst", "pour", "pump", "scoop", "splash", "switch", "upgrade",
    };

    public static bool Known(string? name) => name != null && All.Contains(name);
}

/// <summary>The small plants the world strews about.</summary>
public static class Flora
{
    public static readonly IReadOnlyList<string> Ids = new[] { "grass", "fern", "flower", "bush", "reed", "mushroom" };
}

/// <summary>Chat colours, as 0xRRGGBB.</summary>
public static class Color
{
    /// <summary>The server's answer to what someone typed.</summary>
    public const uint Say = 0xAAD4FF;
}
