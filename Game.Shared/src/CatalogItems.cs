namespace Game.Shared;

/// <summary>The game's own items, and the rules for stacking, throwing and mining with them.</summary>
public static class Items
{
    const ItemType Mat = ItemType.Material, Meal = ItemType.Food, Tool = ItemType.Tool, Weapon = ItemType.Weapon, Worn = ItemType.Equip;

    /// <summary>Every built-in item: the ones below, then one for each piece that can be built, each with the cost and station of
    /// the first recipe that makes it.</summary>
    public static readonly ItemInfo[] Builtin = Costed(Own().Concat(Defs.Pieces.Where(d => d.Id.Length > 0).DistinctBy(d => d.Id)
        .Select(d => new ItemInfo { Id = d.Id, Name = d.Name, Type = ItemType.Build, Stack = 32 })).ToArray());

    static ItemInfo[] Costed(ItemInfo[] items)
    {
        foreach (var it in items)
            if (Array.Find(Recipes.Builtin, r => r.Item == it.Id) is { } r) { it.Recipe = r.Cost(); it.Station = StationFor(r); }
        return items;
    }

    static ItemInfo[] Own() => new ItemInfo[]
    {
        new() { Id = "wood", Name = "Wood", Type = Mat, Burns = 8 },
        new() { Id = "stone", Name = "Stone", Type = Mat },
        new() { Id = "hide", Name = "Hide", Type = Mat },
        new() { Id = "wool", Name = "Wool", Type = Mat },
        new() { Id = "cinder", Name = "Cinder", Type = Mat, Burns = 30 },
        new() { Id = "tawnite_ore", Name = "Tawnite Ore", Type = Mat, Smelts = "tawnite", SmeltNeed = 2, SmeltTime = 6 },
        new() { Id = "tawnite", Name = "Tawnite", Type = Mat, Level = 3 },
        new() { Id = "veldrite_ore", Name = "Veldrite Ore", Type = Mat, Smelts = "veldrite", SmeltNeed = 2, SmeltTime = 9 },
        new() { Id = "veldrite", Name = "Veldrite", Type = Mat, Level = 8 },
        new() { Id = "emberglass", Name = "Emberglass", Type = Mat, Level = 12 },
        new() { Id = "pearl", Name = "Pearl", Type = Mat },
        new() { Id = "water_flask", Name = "Flask of Water", Type = Mat, Stack = 16 },
        new() { Id = "berries", Name = "Berries", Type = Meal, Stack = 32, Food = 8 },
        new() { Id = "woodcap", Name = "Woodcap", Type = Meal, Stack = 32, Food = 6, Heal = 2 },
        new() { Id = "fish", Name = "Fish", Type = Meal, Stack = 16, Food = 10, Smelts = "roast_fish", SmeltNeed = 1, SmeltTime = 5 },
        new() { Id = "big_fish", Name = "Big Fish", Type = Meal, Stack = 8, Food = 25 },
        new() { Id = "roast_fish", Name = "Roast Fish", Type = Meal, Stack = 16, Food = 22, Heal = 4 },
        new() { Id = "meat", Name = "Meat", Type = Meal, Stack = 16, Food = 10, Smelts = "roast_meat", SmeltNeed = 1, SmeltTime = 5 },
        new() { Id = "roast_meat", Name = "Roast Meat", Type = Meal, Stack = 16, Food = 30, Heal = 5 },
        new() { Id = "axe", Name = "Axe", Type = Tool, Stack = 1, Damage = 7, Reach = 2.8f, Cooldown = 0.6f, Durability = 300, Gathers = "wood", Bonus = 1 },
        new() { Id = "pickaxe", Name = "Wooden Pickaxe", Type = Tool, Stack = 1, Damage = 6, Reach = 2.8f, Cooldown = 0.6f, Durability = 300, Gathers = "stone", Bonus = 1, Tier = 1 },
        new() { Id = "tawnite_pickaxe", Name = "Tawnite Pickaxe", Type = Tool, Stack = 1, Damage = 8, Reach = 2.8f, Cooldown = 0.55f, Durability = 600, Gathers = "stone", Bonus = 2, Tier = 2, Level = 4 },
        new() { Id = "veldrite_pickaxe", Name = "Veldrite Pickaxe", Type = Tool, Stack = 1, Damage = 10, Reach = 2.8f, Cooldown = 0.5f, Durability = 1200, Gathers = "stone", Bonus = 3, Tier = 3, Level = 9 },
        new() { Id = "hammer", Name = "Hammer", Type = Tool, Stack = 1, Damage = 4, Reach = 2.8f, Cooldown = 0.5f, Acts = "hammer" },
        new() { Id = "fishing_rod", Name = "Fishing Rod", Type = Tool, Stack = 1, Acts = "fish", Level = 2 },
        new() { Id = "shears", Name = "Shears", Type = Tool, Stack = 1, Acts = "shear", Level = 3 },
        new() { Id = "saddle", Name = "Saddle", Type = Tool, Stack = 1, Acts = "saddle", Level = 5 },
        new() { Id = "bucket", Name = "Bucket", Type = Tool, Stack = 1, Level = 3 },
        new() { Id = "water_bucket", Name = "Bucket of Water", Type = Tool, Stack = 1 },
        new() { Id = "flask", Name = "Flask", Type = Tool, Stack = 16, Acts = "fill", Level = 6 },
        new() { Id = "torch", Name = "Torch", Type = Tool, Stack = 32, Burns = 12 },
        new() { Id = "club", Name = "Club", Type = Weapon, Stack = 1, Damage = 9, Reach = 2.6f, Cooldown = 0.8f, Durability = 150 },
        new() { Id = "spear", Name = "Spear", Type = Weapon, Stack = 4, Damage = 12, Reach = 3.4f, Cooldown = 0.9f, Durability = 200, Sticks = true },
        new() { Id = "sword", Name = "Sword", Type = Weapon, Stack = 1, Damage = 16, Reach = 3f, Cooldown = 0.6f, Durability = 500, Level = 4 },
        new() { Id = "stone_helmet", Name = "Stone Helmet", Type = Worn, Stack = 1, Armor = 15, Wear = WearSlot.Head, Durability = 400, Level = 2 },
        new() { Id = "bark_vest", Name = "Bark Vest", Type = Worn, Stack = 1, Armor = 10, Wear = WearSlot.Body, Durability = 300 },
        new() { Id = "hide_coat", Name = "Hide Coat", Type = Worn, Stack = 1, Armor = 12, Wear = WearSlot.Body, Durability = 350, Warm = true, Level = 2 },
        new() { Id = "fleet_tonic", Name = "Fleet Tonic", Type = Tool, Stack = 8, Effect = "fleet", EffectSecs = 90, EffectLevel = 1, Leaves = "flask", Color = 0x4FC3F7, Level = 6 },
        new() { Id = "stoneskin_tonic", Name = "Stoneskin Tonic", Type = Tool, Stack = 8, Effect = "stoneskin", EffectSecs = 90, EffectLevel = 1, Leaves = "flask", Color = 0x9E9E9E, Level = 7 },
        new() { Id = "gills_tonic", Name = "Gills Tonic", Type = Tool, Stack = 8, Effect = "gills", EffectSecs = 120, EffectLevel = 1, Leaves = "flask", Color = 0x26A69A, Level = 7 },
        new() { Id = "renew_tonic", Name = "Renewing Tonic", Type = Tool, Stack = 8, Effect = "renew", EffectSecs = 20, EffectLevel = 1, Leaves = "flask", Color = 0xEF5350, Level = 6 },
        new() { Id = "might_tonic", Name = "Tonic of Might", Type = Tool, Stack = 8, Effect = "might", EffectSecs = 60, EffectLevel = 1, Leaves = "flask", Color = 0xFF7043, Level = 8 },
        new() { Id = "spring_tonic", Name = "Spring Tonic", Type = Tool, Stack = 8, Effect = "spring", EffectSecs = 60, EffectLevel = 1, Leaves = "flask", Color = 0x9CCC65, Level = 6 },
        new() { Id = "lightfoot_tonic", Name = "Lightfoot Tonic", Type = Tool, Stack = 8, Effect = "lightfoot", EffectSecs = 60, EffectLevel = 1, Leaves = "flask", Color = 0xE1BEE7, Level = 7 },
        new() { Id = "hearth_tonic", Name = "Hearth Tonic", Type = Tool, Stack = 8, Effect = "hearth", EffectSecs = 300, EffectLevel = 1, Leaves = "flask", Color = 0xFFB300, Level = 6 },
        new() { Id = "venom_splash", Name = "Venom Splash", Type = Weapon, Stack = 8, Effect = "venom", EffectSecs = 10, EffectLevel = 1, Bursts = true, Color = 0x7CB342, Level = 9 },
        new() { Id = "mire_splash", Name = "Mire Splash", Type = Weapon, Stack = 8, Effect = "mire", EffectSecs = 15, EffectLevel = 1, Bursts = true, Color = 0x6D4C41, Level = 8 },
        new() { Id = "frail_splash", Name = "Frailty Splash", Type = Weapon, Stack = 8, Effect = "frail", EffectSecs = 15, EffectLevel = 1, Bursts = true, Color = 0xB0BEC5, Level = 9 },
        new() { Id = "blast_charge", Name = "Blast Charge", Type = Weapon, Stack = 8, Fuse = 4, Lighter = "torch", Blast = 4, BlastDamage = 60, BlastPieces = 150, Level = 10 },
        new() { Id = "warp_pearl", Name = "Warp Pearl", Type = Tool, Stack = 8, Teleports = true, Level = 12 },
        new() { Id = "boat", Name = "Boat", Type = Tool, Stack = 1, Sets = "boat", Level = 4 },
    };

    /// <summary>The station a recipe is made beside, or null for anywhere.</summary>
    public static string? StationFor(RecipeInfo r) => r.Station is { Length: > 0 } s ? s : null;

    /// <summary>How fast it leaves the hand at a power of 0 to 1; what sticks flies a fifth faster.</summary>
    public static float ThrowSpeed(ItemInfo it, float power) => (9f + 15f * Math.Clamp(power, 0f, 1f)) * (it.Sticks ? 1.2f : 1f);

    /// <summary>What a full throw hits for: a weapon that sticks at half again its blow, anything else at half, and at least 2.</summary>
    public static float ThrownDamage(ItemInfo it) => it.Sticks ? it.Damage * 1.5f : MathF.Max(2f, it.Damage * 0.5f);

    static Dictionary<string, int> _stacks = Stacks();
    static Dictionary<string, int> Stacks() => Builtin.ToDictionary(i => i.Id, i => Math.Max(1, i.Stack));

    /// <summary>How many of an item fit in one slot; an unknown item stacks to 64.</summary>
    public static int StackOf(string id) => _stacks.GetValueOrDefault(id, 64);

    /// <summary>The stacks back to the built-in items'.</summary>
    public static void ResetStacks() => _stacks = Stacks();

    /// <summary>How many of <paramref name="item"/> a store of <paramref name="slots"/> slots can hold, with what else it holds.</summary>
    public static int RoomFor(Dictionary<string, int> store, string item, int slots)
    {
        int used = store.Where(s => s.Key != item && s.Value > 0).Sum(s => (s.Value + StackOf(s.Key) - 1) / StackOf(s.Key));
        return Math.Max(0, slots - used) * StackOf(item);
    }

    /// <summary>The pickaxe tier it takes to break a node: rock needs any pickaxe, ore its own tier, the rest none.</summary>
    public static int PickNeeded(NodeKind kind, int tier) => kind switch
    {
        NodeKind.Outcrop => 1,
        NodeKind.Ore => Math.Max(1, tier),
        _ => 0,
    };

    /// <summary>"a tawnite pickaxe": the weakest pickaxe of that tier.</summary>
    public static string PickName(int tier)
        => "a " + (Builtin.Where(i => i.Tier >= tier).OrderBy(i => i.Tier).FirstOrDefault()?.Name ?? "better pickaxe").ToLowerInvariant();
}

/// <summary>The game's own recipes, and how a grid of items is matched to one.</summary>
public static class Recipes
{
    /// <summary>The letters the built-in layouts are written in, kept when a layout is shown to a plugin.</summary>
    public static readonly Dictionary<char, string> Letters = new()
    {
        ['W'] = "wood", ['S'] = "stone", ['H'] = "hide", ['T'] = "tawnite", ['V'] = "veldrite", ['C'] = "cinder", ['E'] = "emberglass",
    };

    public static readonly RecipeInfo[] Builtin = Build();

    static RecipeInfo[] Build()
    {
        const string bench = "workbench", fire = "campfire";
        RecipeInfo L(string item, string? station, params string[] rows) => Timed(Shaped(item, item, 1, station, rows, Letters)!);
        RecipeInfo P(string item, int n, string? station, params (string, int)[] parts)
            => Timed(new() { Id = item, Item = item, N = n, Station = station, Parts = parts.ToDictionary(p => p.Item1, p => p.Item2) });
        var list = new List<RecipeInfo>
        {
            L("club", null, "W", "W"),
            L("axe", null, "WW", "W "),
            L("hammer", null, "SS", " W"),
            L("spear", null, " S", "W "),
            L("pickaxe", null, "WW", " W"),
            L("tawnite_pickaxe", bench, "TTT", " W ", " W "),
            L("veldrite_pickaxe", bench, "VVV", " W ", " W "),
            L("sword", bench, "T", "T", "W"),
            L("stone_helmet", bench, "SSS", "S S"),
            L("bark_vest", bench, "W W", "WWW", "WWW"),
            L("hide_coat", bench, "H H", "HHH", "HHH"),
            L("boat", bench, "W W", "WWW"),
            P("fishing_rod", 1, null, ("wood", 2), ("hide", 1)),
            P("shears", 1, bench, ("tawnite", 2)),
            P("saddle", 1, bench, ("hide", 4), ("tawnite", 1)),
            P("bucket", 1, bench, ("tawnite", 3)),
            P("flask", 2, fire, ("cinder", 2)),
            P("torch", 4, null, ("wood", 1), ("cinder", 1)),
            P("roast_meat", 1, fire, ("meat", 1)),
            P("roast_fish", 1, fire, ("fish", 1)),
            P("blast_charge", 1, bench, ("cinder", 3), ("emberglass", 1)),
            P("warp_pearl", 1, bench, ("pearl", 1), ("emberglass", 1)),
        };
        // A piece is made from what it costs, where no other recipe already takes the same.
        foreach (var d in Defs.Pieces.Where(d => d.Id.Length > 0 && d.Wood + d.Stone is > 0 and <= 9).DistinctBy(d => d.Id))
        {
            var parts = new List<(string, int)>();
            if (d.Wood > 0) parts.Add(("wood", d.Wood));
            if (d.Stone > 0) parts.Add(("stone", d.Stone));
            var r = P(d.Id, 1, d.Machine || d.Electric ? bench : null, parts.ToArray());
            if (!list.Any(o => !o.Shaped && o.Parts!.Count == r.Parts!.Count && o.Parts.All(p => r.Parts.GetValueOrDefault(p.Key) == p.Value))) list.Add(r);
        }
        return list.ToArray();
    }

    static RecipeInfo Timed(RecipeInfo r) { r.Secs = TimeFor(r, false); return r; }

    /// <summary>How long a recipe takes to make: a second, and more for each thing in it (a whole second at a station); none when instant.</summary>
    public static float TimeFor(RecipeInfo r, bool instant)
        => instant ? 0 : MathF.Min(600, 1f + r.Cost().Values.Sum() * (r.Station is null ? 0.75f : 1f));

    /// <summary>A recipe laid out in rows of letters, with empty rows and columns around it cut away; null when nothing is laid out.</summary>
    public static RecipeInfo? Shaped(string id, string item, int n, string? station, IReadOnlyList<string> shape, IReadOnlyDictionary<char, string> key)
    {
        string At(int x, int y) => y < shape.Count && x < shape[y].Length && key.TryGetValue(shape[y][x], out var p) ? p : "";
        int w = shape.Count == 0 ? 0 : shape.Max(r => r.Length);
        var xs = Enumerable.Range(0, w).Where(x => Enumerable.Range(0, shape.Count).Any(y => At(x, y).Length > 0)).ToList();
        var ys = Enumerable.Range(0, shape.Count).Where(y => xs.Any(x => At(x, y).Length > 0)).ToList();
        if (xs.Count == 0) return null;
        int x0 = xs[0], y0 = ys[0], cw = xs[^1] - x0 + 1, ch = ys[^1] - y0 + 1;
        var cells = new string[cw * ch];
        for (int y = 0; y < ch; y++) for (int x = 0; x < cw; x++) cells[y * cw + x] = At(x0 + x, y0 + y);
        return new() { Id = id, Item = item, N = n, Station = station, Cells = cells, W = cw, H = ch };
    }

    /// <summary>The first recipe a square grid of item ids makes: a layout anywhere on the grid, or the parts in any cells.</summary>
    public static RecipeInfo? Match(List<RecipeInfo> recipes, IReadOnlyList<string> cells, int size)
    {
        string At(int x, int y) => cells[y * size + x] ?? "";
        var full = Enumerable.Range(0, size * size).Where(i => At(i % size, i / size).Length > 0).ToList();
        if (full.Count == 0) return null;
        int x0 = full.Min(i => i % size), y0 = full.Min(i => i / size);
        int w = full.Max(i => i % size) - x0 + 1, h = full.Max(i => i / size) - y0 + 1;
        var have = new Dictionary<string, int>();
        foreach (var i in full) have[At(i % size, i / size)] = have.GetValueOrDefault(At(i % size, i / size)) + 1;
        foreach (var r in recipes)
        {
            if (r.Shaped)
            {
                if (r.W != w || r.H != h) continue;
                bool same = true;
                for (int y = 0; y < h && same; y++) for (int x = 0; x < w && same; x++) same = r.Cells![y * w + x] == At(x0 + x, y0 + y);
                if (same) return r;
            }
            else if (r.Parts is { Count: > 0 } parts && parts.Count == have.Count && parts.All(p => have.GetValueOrDefault(p.Key) == p.Value)) return r;
        }
        return null;
    }
}

/// <summary>The still's brews, and the trophies that count as tonic loot.</summary>
public static class Tonics
{
    public static readonly BrewInfo[] Brews =
    {
        B("fleet_tonic", ("berries", 2), ("wood", 1)),
        B("stoneskin_tonic", ("stone", 3), ("tawnite", 1)),
        B("gills_tonic", ("fish", 2), ("pearl", 1)),
        B("renew_tonic", ("berries", 3), ("woodcap", 1)),
        B("might_tonic", ("meat", 2), ("cinder", 1)),
        B("spring_tonic", ("woodcap", 2), ("hide", 1)),
        B("lightfoot_tonic", ("wool", 2), ("berries", 1)),
        B("hearth_tonic", ("cinder", 2), ("roast_meat", 1)),
        B("venom_splash", ("woodcap", 3), ("veldrite", 1)),
        B("mire_splash", ("stone", 2), ("woodcap", 2)),
        B("frail_splash", ("big_fish", 1), ("veldrite", 1)),
    };

    static BrewInfo B(string item, params (string, int)[] parts)
        => new() { Id = item, Item = item, N = 1, Base = "water_flask", Parts = parts.ToDictionary(p => p.Item1, p => p.Item2), Seconds = 30 };

    /// <summary>Loot that goes with tonics though it is none.</summary>
    public static readonly string[] Trophies = { "pearl", "emberglass" };

    /// <summary>Whether this item in a still is what a brew made, and no brew that could start now wants it.</summary>
    public static bool Finished(Dictionary<string, int> store, List<BrewInfo> brews, string item)
        => brews.Exists(b => b.Item == item)
           && !brews.Exists(b => (b.Base == item || b.Parts.ContainsKey(item))
                                 && store.GetValueOrDefault(b.Base) >= 1 + (b.Parts.ContainsKey(b.Base) ? b.Parts[b.Base] : 0)
                                 && b.Parts.All(p => store.GetValueOrDefault(p.Key) >= p.Value));
}

/// <summary>The game's own effects, and what each does at each level.</summary>
public static class Effects
{
    public static readonly EffectInfo[] Builtin =
    {
        new() { Id = "fleet", Name = "Fleet", Blurb = "Runs faster.", Icon = "FL", Color = 0x4FC3F7 },
        new() { Id = "mire", Name = "Mire", Blurb = "Walks as if through mud.", Icon = "MI", Color = 0x6D4C41, Bad = true },
        new() { Id = "might", Name = "Might", Blurb = "Hits harder.", Icon = "MG", Color = 0xFF7043 },
        new() { Id = "frail", Name = "Frailty", Blurb = "Hits softer.", Icon = "FR", Color = 0xB0BEC5, Bad = true },
        new() { Id = "stoneskin", Name = "Stoneskin", Blurb = "Takes less from every blow.", Icon = "SS", Color = 0x9E9E9E },
        new() { Id = "gills", Name = "Gills", Blurb = "Holds breath much longer.", Icon = "GI", Color = 0x26A69A },
        new() { Id = "venom", Name = "Venom", Blurb = "Loses health every second.", Icon = "VE", Color = 0x7CB342, Bad = true },
        new() { Id = "renew", Name = "Renewal", Blurb = "Heals every second.", Icon = "RE", Color = 0xEF5350 },
        new() { Id = "spring", Name = "Spring", Blurb = "Jumps higher.", Icon = "SP", Color = 0x9CCC65 },
        new() { Id = "lightfoot", Name = "Lightfoot", Blurb = "Takes no harm from falls.", Icon = "LF", Color = 0xE1BEE7 },
        new() { Id = "hearth", Name = "Hearth", Blurb = "Stays warm through the night.", Icon = "HE", Color = 0xFFB300 },
    };

    // What each effect does at levels 1, 2, 3 and up.
    public static readonly float[] FleetSpeed = { 1.2f, 1.35f, 1.5f };
    public static readonly float[] MireSpeed = { 0.7f, 0.55f, 0.4f };
    public static readonly float[] MightBlow = { 1.25f, 1.5f, 1.8f };
    public static readonly float[] FrailBlow = { 0.8f, 0.65f, 0.5f };
    public static readonly float[] StoneskinTakes = { 0.8f, 0.65f, 0.5f };
    public static readonly float[] GillsBreath = { 2f, 3f, 5f };
    public static readonly float[] VenomPerSecond = { 2f, 3.5f, 5f };
    public static readonly float[] RenewPerSecond = { 1f, 2f, 3.5f };
    public static readonly float[] SpringJump = { 1.2f, 1.35f, 1.5f };

    /// <summary>Splashes: how far one reaches, and how much of it is left at the edge.</summary>
    public const float SplashRadius = 3.5f, SplashEdge = 0.4f;
    /// <summary>Seconds a drink takes.</summary>
    public const float DrinkSeconds = 1.2f;

    /// <summary>A level's value from its table; level 0 (none) gives <paramref name="none"/>, levels past the table its last.</summary>
    public static float At(float[] table, int level, float none) => level <= 0 || table.Length == 0 ? none : table[Math.Min(level, table.Length) - 1];

    /// <summary>A colour halfway to white.</summary>
    public static uint Lighter(uint rgb)
    {
        uint Up(int shift) => ((rgb >> shift & 0xFF) + 0xFF) / 2 << shift;
        return Up(16) | Up(8) | Up(0);
    }

    public static string Roman(int n)
    {
        if (n <= 0) return n.ToString();
        var sb = new System.Text.StringBuilder();
        foreach (var (v, s) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
            while (n >= v) { sb.Append(s); n -= v; }
        return sb.ToString();
    }

    /// <summary>Seconds as "1:05", or "2:03:00" past an hour.</summary>
    public static string Clock(float seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}

/// <summary>What grows in a plot: berries and woodcap.</summary>
public static class Crops
{
    /// <summary>A crop: planted from Seed (SeedCount of them), grows through Stages of StageSecs, and gives Min to Max of Yield;
    /// one that regrows goes back to stage Back when picked.</summary>
    public sealed record Crop(string Seed, string Name, string Yield, int Min, int Max, int Stages, float StageSecs, bool Regrows, int Back, int SeedCount);

    public static readonly Crop[] All =
    {
        new("berries", "Berry bush", "berries", 3, 6, 4, 60, true, 2, 2),
        new("woodcap", "Woodcap", "woodcap", 2, 4, 3, 90, false, 0, 1),
    };

    public static Crop? Find(string? seed) => Array.Find(All, c => c.Seed == seed);

    /// <summary>The stage a crop is at after <paramref name="grow"/> seconds, Stages when ripe.</summary>
    public static int Stage(Crop c, float grow) => Math.Clamp((int)(grow / c.StageSecs), 0, c.Stages);
}
