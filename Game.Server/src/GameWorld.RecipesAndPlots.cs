using System.Numerics;
using System.Linq;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    public WorldGen Gen { get; private set; } = new(1337);

    public int Online => _online;

    public int StructureCount => _structById.Count;

    /// <summary>Back to just the defaults, before scripts and plugins remake the list.</summary>
    private void ResetRecipes()
    {
        _recipes.Clear();
        _recipes.AddRange(Recipes.Builtin);
        _recipesWire = null;
        foreach (var d in Items.Builtin)
            if (_items.TryGetValue(d.Id, out var cur) && !cur.Custom && !ReferenceEquals(cur, d))
            { _items[d.Id] = d; _itemsWire = null; }   // an item that shadowed a default goes back to it
    }

    /// <summary>The server's record, as the plugin sees it, as a copy.</summary>
    private static Game.Plugins.RecipeDef ToDef(RecipeInfo r)
    {
        var def = new Game.Plugins.RecipeDef
        {
            Id = r.Id, Item = r.Item, Makes = r.N, Station = r.Station, Custom = r.Custom, Seconds = r.Secs,
        };
        if (!r.Shaped)
        {
            // A copy, so plugin edits do not reach the server's record. Missing parts become an
            // empty set.
            def.Parts = new Dictionary<string, int>(r.Parts ?? new Dictionary<string, int>());
            return def;
        }
        (def.Shape, def.Key) = Lettered(r);
        // Cells are row-major: with W 3, row 1, column 2 is index 5.
        def.Cells = r.Cells.ToList();
        def.Width = r.W;
        def.Height = r.H;
        return def;
    }

    /// <summary>A shaped record as rows of letters, and the key to them.</summary>
    private static (string[] s, Dictionary<char, string> k) Lettered(RecipeInfo r)
    {
        var letters = new Dictionary<string, char>();
        var key = new Dictionary<char, string>();

        foreach (var part in r.Cells.Where(c => c.Length > 0).Distinct())
        {
            // A built-in keeps its letter where it is free. Otherwise the first letter is taken that
            // is unused and that no other built-in claims.
            var c = Recipes.Letters.FirstOrDefault(l => l.Value == part).Key;
            // A '\0' key means no built-in letter claims this part. First throws when no letter is
            // free, such as with more than 26 distinct parts.
            if (c == 0 || key.ContainsKey(c)) c = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".First(c => !key.ContainsKey(c) && (!Recipes.Letters.TryGetValue(c, out var p) || p == part));
            letters[part] = c;
            key[c] = part;
        }

        var shape = new string[r.H];
        for (var y = 0; y < r.H; y++)
            shape[y] = new string(Enumerable.Range(0, r.W).Select(x => r.Cells[y * r.W + x] is { Length: > 0 } p ? letters[p] : ' ').ToArray());
        return (shape, key);
    }

    /// <summary>
    /// Registers a recipe from a plugin and reports the id used, which is made from the item when
    /// none was given. New ones go first and replace any recipe with the same id.
    /// </summary>
    private string AddRecipe(Game.Plugins.RecipeDef d)
    {
        var item = CleanId(d.Item);
        var id = CleanId(d.Id);
        // A bad id from a plugin is a fault in its code, so it is reported.
        if (id.Length > 0 && !ItemIdRule().IsMatch(id))
            throw new ArgumentException($"\"{d.Id}\" is not a recipe id: use 2 to 32 of a-z, 0-9 and _.");
        if (id.Length == 0)
        {
            // The bare item id is tried first, then suffixes from _2 upward.
            id = item;
            // Generated names are cut short before the number.
            for (var n = 2; _recipes.Any(r => r.Id == id); n++) id = $"{(item.Length > 28 ? item[..28] : item)}_{n}";
        }
        // Read before anything is removed.
        var rec = ReadRecipe(id, item, d.Makes, d.Station, d.Shape, d.Key, d.Parts, d.Seconds);
        rec.Custom = true;
        // Read before RemoveAll, because afterwards the replaced recipe and its item are gone. The
        // change is reported against the item it replaced.
        var beats = _recipes.FirstOrDefault(r => r.Id == id)?.Item;

        _recipes.RemoveAll(r => r.Id == id);
        _recipes.Insert(0, rec);
        RecipesChanged(beats ?? item, item);
        return id;
    }

    /// <summary>Drops a recipe by id; reports whether there was one.</summary>
    private bool RemoveRecipe(string id)
    {
        id = CleanId(id);
        var rec = _recipes.FirstOrDefault(r => r.Id == id);
        if (rec is null) return false;
        _recipes.Remove(rec);
        RecipesChanged(rec.Item);
        return true;
    }

    // ---- Irrigation ---------------------------------------------------------

    /// <summary>Water under the spot, or within reach of it in a ring of eight at about the same height.</summary>
    private bool ByWater(Vector3 foot)
    {
        if (WaterDepth(foot.X, foot.Z) > 0f) return true;
        // Samples at half and at full ShoreReach, 16 points in all. The 0.01 keeps float drift
        // from skipping the full-reach ring.
        for (var reach = Waterworks.ShoreReach * 0.5f; reach <= Waterworks.ShoreReach + 0.01f; reach += Waterworks.ShoreReach * 0.5f)
        {
            for (var i = 0; i < 8; i++)
            {
                var angle = i * MathF.Tau / 8f;
                var x = foot.X + MathF.Cos(angle) * reach;
                var z = foot.Z + MathF.Sin(angle) * reach;
                // Nearby water counts only within 3 units of height of the foot. Water straight
                // below counts at any height.
                if (WaterDepth(x, z) > 0f && MathF.Abs(WaterTop(x, z) - foot.Y) < 3f) return true;
            }
        }
        return false;
    }

    /// <summary>Sends a plot, noting the fill it was sent with and marking it unsaved.</summary>
    private void SendPlot(Structure s, double now)
    {
        var w = s.Water ??= new();
        w.SentFill = s.Wet;
        w.FillSent = now;
        w.Unsaved = true;
        SendStruct(s);
    }

    /// <summary>Adds or sets its moisture up to a cap, fires <c>SoilWetEvent</c> when it comes on, sends it,
    /// and marks it unsaved.</summary>
    private void WetPlot(Structure plot, float seconds, bool add, string cause, float cap = -1f)
    {
        if (cap < 0f) cap = Waterworks.WetMax;
        if (!float.IsFinite(seconds) || seconds <= 0f) return;
        // Adding sums the two; setting takes the larger, so it never lowers moisture. With Wet 40
        // and seconds 60, setting gives 60 and adding gives 100, both capped.
        var to = Math.Min(cap, add ? plot.Wet + seconds : Math.Max(plot.Wet, seconds));
        if (to <= plot.Wet) return;                         // no rise, nothing to do
        var was = plot.Wet > 0;
        plot.Wet = to;
        (plot.Water ??= new()).Unsaved = true;
        if (was) return;                                     // the fill already went: this is only topping it up

        plot.Dry = 0;
        SendPlot(plot, Now);
        if (_plugins.Listens<Game.Plugins.SoilWetEvent>())
            Fire(new Game.Plugins.SoilWetEvent { Structure = Handle(plot), Wet = true, Cause = cause });
    }

    /// <summary>Once a tick: a shore and the rain wet a plot, and dry ground grows nothing and then wilts a crop.</summary>
    private void PlotTick(float dt, double now)
    {
        var rain = Raining;
        foreach (var p in _plots)
        {
            var w = p.Water ??= new();

            // Only now and then, and spread across plots so they do not all do it at once.
            if (now >= w.IntakeAt)
            {
                // The first pass adds a spread taken from the plot's position.
                w.IntakeAt = now + Waterworks.ShoreEvery + (w.IntakeAt == 0 ? ((p.Gx * 7 + p.Gz * 13) & 15) * 0.5 : 0);
                var foot = FootOf(p);
                // Shore water wins; rain is checked only away from water, at a point raised 0.4
                // above the foot.
                if (ByWater(foot)) WetPlot(p, Waterworks.ShoreWet, false, "shore");
                else if (rain && RainingAt(foot.X, foot.Y + 0.4f, foot.Z)) WetPlot(p, Waterworks.RainWet, false, "rain");
            }
            // With farm water off, plots are kept wet.
            if (!FarmWater && p.Wet < 30) WetPlot(p, 60, false, "rule");

            var was = p.Wet > 0;
            if (was) p.Wet = MathF.Max(0, p.Wet - dt);
            var wet = p.Wet > 0;

            var kept = false;
            // Setting kept makes a stage change later in this same tick skip a second send.
            if (was && !wet) { SendPlot(p, now); kept = true; if (_plugins.Listens<Game.Plugins.SoilWetEvent>()) Fire(new Game.Plugins.SoilWetEvent { Structure = Handle(p), Wet = false, Cause = "dry" }); }

            if (p.Crop is not null && Crops.Find(p.Crop) is { } crop)
            {
                var wasStage = Crops.Stage(crop, p.Grow);
                var wilted = false;
                // With farm water off, crops grow whether wet or not.
                if (wet || !FarmWater)
                {
                    p.Dry = 0;
                    // Growth stops at Stages * StageSecs, which is fully ripe.
                    if (wasStage < crop.Stages) p.Grow = MathF.Min(crop.Stages * crop.StageSecs, p.Grow + dt * CropScale);
                }
                else if ((p.Dry += dt) >= WiltSeconds && WiltSeconds > 0)
                {
                    // Wilting sets the crop back to the start of the stage before.
                    p.Dry = 0;
                    // With StageSecs 60, a crop in stage 3 drops to Grow 120. A stage-0 crop only
                    // has its Dry count reset.
                    if (wasStage > 0) { p.Grow = (wasStage - 1) * crop.StageSecs; wilted = true; }
                }
                var nowStage = Crops.Stage(crop, p.Grow);
                if (nowStage != wasStage)
                {
                    if (!kept) SendPlot(p, now);
                    kept = true;
                    // A stage change saves at once, and that save covers any pending moisture
                    // change.
                    SaveStruct(p);
                    w.Unsaved = false;
                    if (_plugins.Listens<Game.Plugins.CropGrowEvent>())
                        Fire(new Game.Plugins.CropGrowEvent { Structure = Handle(p), Crop = crop.Seed, Stage = nowStage, Ripe = nowStage >= crop.Stages, Wilted = wilted });
                }
            }
        }
    }

    /// <summary>
    /// Picks a ripe crop or plants the held seed. A refused plugin event leaves the plot and
    /// inventory as they were.
    /// </summary>
    private void UsePlot(Player p, Structure s, string held)
    {
        if (!MayWork(p, s)) return;

        if (s.Crop is not null && Crops.Find(s.Crop) is { } crop)
        {
            if (Crops.Stage(crop, s.Grow) < crop.Stages) { Hint(p, FarmWater && s.Wet <= 0 ? "It is not ripe, and the soil is dry." : "It is not ripe yet."); return; }
            // The upper bound of Next is exclusive, hence +1, so Min to Max are both possible.
            var h = new Game.Plugins.CropHarvestEvent { Structure = Handle(s), Crop = crop.Seed, Item = crop.Yield, Amount = Random.Shared.Next(crop.Min, crop.Max + 1) };
            if (!Ask(p, h)) return;
            // A plugin may change the item and amount, so both are normalised here. An unknown
            // item yields nothing, yet the crop is still picked.
            var item = (h.Item ?? "").Trim().ToLowerInvariant();
            var k = Math.Clamp(h.Amount, 0, 10000);
            if (k > 0 && Item(item) is not null) { p.Add(item, k); p.Dirty = true; Progress(p, item, k); }
            // A regrowing crop goes back to the start of stage Back instead of being cleared.
            if (crop.Regrows) s.Grow = crop.Back * crop.StageSecs;
            else { s.Crop = null; s.Grow = 0; }
            s.Dry = 0;
            SendInv(p);
            SaveStruct(s);
            SendPlot(s, Now);
            Sound("pick", FootOf(s), 0.6f, 1f, 18f, null);
            return;
        }

        if (Crops.Find(held) is not { } pick) { Hint(p, "Hold berries or woodcap to plant it."); return; }
        // In creative mode planting costs nothing.
        var free = p.Mode == GameMode.Creative;
        // Checked before asking plugins; seeds are taken only once the plant is allowed.
        if (!free && p.Get(pick.Seed) < pick.SeedCount) { Hint(p, $"Planting takes {pick.SeedCount} {Item(pick.Seed)?.Name.ToLowerInvariant() ?? pick.Seed}."); return; }
        if (!Ask(p, new Game.Plugins.CropPlantEvent { Structure = Handle(s), Crop = pick.Seed })) return;
        if (!free) p.Add(pick.Seed, -pick.SeedCount);
        s.Crop = pick.Seed;
        s.Grow = 0;
        s.Dry = 0;
        SendInv(p);
        SaveStruct(s);
        SendPlot(s, Now);
        Sound("dig", FootOf(s), 0.6f, 1.2f, 18f, null);
        if (FarmWater && s.Wet <= 0) Hint(p, "The soil is dry. It grows once it is watered.");
    }

    /// <summary>A plot's body: what it is growing and how ripe, and its action.</summary>
    private void PlotLines(Structure s, string held, List<string> lines, out string? act, out float bar)
    {
        act = null;
        bar = -1f;
        var wet = !FarmWater ? "" : s.Wet > 0 ? "WATERED (" + Mins(s.Wet) + ")" : "DRY";
        if (s.Crop is null || Crops.Find(s.Crop) is not { } crop)
        {
            lines.Add("CROP PLOT  EMPTY");
            if (wet != "") lines.Add(wet);
            if (Crops.Find(held) is { } pick) act = $"PLANT {(Item(pick.Seed)?.Name ?? pick.Seed).ToUpperInvariant()} ({pick.SeedCount})";
        }
        else
        {
            var st = Crops.Stage(crop, s.Grow);
            var ripe = st >= crop.Stages;
            lines.Add(crop.Name.ToUpperInvariant() + (ripe ? "  RIPE" : $"  STEP {st + 1} OF {crop.Stages}"));
            // The floor on CropScale keeps a zero scale from dividing by zero.
            var left = (crop.Stages * crop.StageSecs - s.Grow) / MathF.Max(0.01f, CropScale);
            lines.Add(ripe ? wet : (!FarmWater || s.Wet > 0 ? wet + (wet == "" ? "" : "   ") + "RIPE IN " + Mins(left)
                                                            : "DRY: IT DOES NOT GROW"
                                   + (WiltSeconds > 0 && st > 0 ? "   WILTS IN " + Mins(WiltSeconds - s.Dry) : "")));
            bar = Math.Clamp(s.Grow / (crop.Stages * crop.StageSecs), 0, 1);
            if (ripe) act = "PICK";
        }
        // Holding a water bucket overrides planting or picking.
        if (held == "water_bucket") act = "POUR WATER";
        // Drops the blank moisture text left when farm water is off.
        lines.RemoveAll(l => l == "");
    }
}
