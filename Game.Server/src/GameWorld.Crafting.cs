using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;
using static Game.Shared.Recipes;

namespace Game.Server;

/// <summary>The whole simulation; the rest of the app talks to it through a queue.</summary>
public sealed partial class GameWorld
{
    // Accounts. ====================================================
    /// <summary>Why an account cannot be given to a name, or null.</summary>
    private static string NoSuchPlayer(string name) => $"Nobody called {name} has played on this server.";

    /// <summary>Change a stored account, found by name, and reply with <paramref name="done"/>, its {name} filled in.</summary>
    private void SetAccount(Action<string> reply, string name, Action<PlayerFile> change, string done)
    {
        var account = _store.PlayerByName(name);
        if (account is null) { reply(NoSuchPlayer(name)); return; }
        _store.Change(account, change);
        // Replies with the stored spelling of the name, not the one typed.
        reply(done.Replace("{name}", account.Name));
    }

    // ====================================================
    // Cosmetics
    // ====================================================
    /// <summary>What a person is wearing, if anything. Nothing while cosmetics are switched off on this server.</summary>
    private List<CosmeticInfo> Wearing(Player p) => !_hudOff.Contains("cosmetics") && p.Cosmetics is { Count: > 0 } worn ? worn : null;
    /// <summary>Put on, or take off, what a person is wearing. <see cref="PlayerCosmeticsEvent"/>.</summary>
    private void SetCosmetics(Player p, List<CosmeticInfo> worn, bool tell)
    {
        var set = CosmeticRules.Clean(worn);
        if (_plugins.Listens<PlayerCosmeticsEvent>())
        {
            var ev = Fire(new PlayerCosmeticsEvent { Player = Handle(p), Cosmetics = set.Select(c => new Cosmetic(c.Id, c.Name, c.Slot)).ToList() });
            // Cancelling takes everything off. Otherwise a plugin can only take items away: ids it
            // adds are not kept.
            if (ev.Cancelled) { set.Clear(); }
            else set.RemoveAll(c => !ev.Cosmetics.Any(k => k is not null && k.Id == c.Id));
        }
        // Nothing worn is stored as null, as Wearing expects.
        p.Cosmetics = set.Count == 0 ? null : set;
        if (tell)
        {
            TellCosmetics(p);
        }
    }

    /// <summary>Tell everyone what one person is wearing.</summary>
    private void TellCosmetics(Player p) => Broadcast(new()
    {
        T = "cosmetics", Pid = p.Pid, Cosmetics = Wearing(p) ?? new(),
    });

    /// <summary>What they are wearing, asked of the shop. This is a web request: it is not allowed to hold the simulation up, and it is asked at most once every three seconds.</summary>
    private void OnCosmetics(Player p)
    {
        // While a request is out, further asks are folded into one more that runs when this one
        // comes back.
        if (p.CosmeticsBusy) { p.CosmeticsAgain = true; return; }
        p.CosmeticsBusy = true;
        // Spaces asks three seconds apart. Last asked at 10 and now 11.5: wait 1.5, and the next
        // slot is 13. Last asked at 10 and now 20: no wait, and the slot is 20.
        var wait = Math.Clamp(p.CosmeticsAt + 3 - Now, 0, 3);
        p.CosmeticsAt = Now + wait;
        // Taken now, on the simulation thread, for the task to use.
        var conn = p.Conn;
        _ = Task.Run(async () =>
        {
            List<CosmeticInfo> worn = null;
            try
            {
                if (wait > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(wait));
                }
                worn = await Market.Wearing(conn.UserId);
            }
            catch (Exception)
            {
            }
            // The answer is applied on the simulation's own queue, never from the task. A failed
            // request leaves worn null, so nothing changes, but the busy flag is still cleared.
            _jobs.Enqueue(() =>
            {
                p.CosmeticsBusy = false;
                // Compared by reference, not only by id: someone who left and came back has a new
                // Player, and this late answer must not land on it.
                if (!_players.TryGetValue(conn.UserId, out var x) || !ReferenceEquals(x, p))
                {
                    return;  // They left while this was being asked.
                }
                if (worn is not null)
                {
                    conn.Cosmetics = worn;
                    SetCosmetics(p, worn, true);
                }
                if (p.CosmeticsAgain)
                {
                    p.CosmeticsAgain = false;
                    OnCosmetics(p);
                }
            });
        });
    }

    // ====================================================
    // Crafting
    // ====================================================
    /// <summary>How big a grid crafting in hand opens: two by two where crafting is staged, three by three otherwise.</summary>
    private int HandGrid => StagedCrafting ? 2 : 3;

    /// <summary>Every recipe as this server crafts it: the crafting time scaled, and stations set aside where crafting is not staged. Cached until the recipes change.</summary>
    private List<RecipeInfo> RecipesWire()
        => _recipesWire ??= _recipes.Select(r =>
        {
            var back = !StagedCrafting && Defs.StationLevel(r.Station) > 0;
            // The shared instance goes out unchanged when nothing differs. Otherwise a copy is
            // changed, so _recipes keeps its own values.
            if (!back && CraftScale == 1) { return r; }
            var w = r.Copy();
            if (back) { w.Station = null; }
            // With a recipe time of 4 and a CraftScale of 2, 8 seconds goes out, held to 600 at
            // most.
            w.Secs = Math.Clamp(r.Secs * CraftScale, 0, 600);
            return w;
        }).ToList();

    private NetMsg ItemsMsg() => new()
    {
        T = "items", Items = ItemsWire(), Recipes = RecipesWire(), Grid = HandGrid
    };

    /// <summary>The most items that can be waiting to be made at once, queue and all.</summary>
    private const int QueueMax = 12;

    private void OnCraft(Player p, NetMsg m)
    {
        var cs = m.Cells;
        // Only a full 2 by 2 (4 cells) or 3 by 3 (9 cells) grid is taken. Anything else is ignored
        // without a reply.
        if (cs is null || cs.Count is not (4 or 9))
        {
            return;
        }
        var size = cs.Count == 4 ? 2 : 3;
        var cells = new string[cs.Count];
        for (var i = 0; i < cells.Length; i++)
        {
            // An empty cell may come as null. One overlong id drops the whole request.
            var id = cs[i] ?? "";
            if (id.Length > 32)
            {
                return;
            }
            cells[i] = id;
        }

        var editing = p.Mode == GameMode.Creative;
        var bench = BenchNear(p.Pos);
        // The full grid comes with creative mode, with unstaged crafting, or with a workbench of
        // level 1 or more nearby.
        var grid = editing || !StagedCrafting || bench >= 1 ? 3 : 2;
        if (size > grid)
        {
            Toast(p, "Not here: a layout that big needs a workbench close by."); return;
        }
        var recipe = Recipes.Match(_recipes, cells, size);
        var made = recipe is not null ? Item(recipe.Item) : null;
        if (made is null)
        {
            Toast(p, "Nothing is made that way.");
            return;
        }
        var locked = CraftLocked(p, made);
        if (locked is not null)
        {
            Toast(p, locked);
            return;
        }
        var block = CraftBlock(p, recipe, made, bench);
        if (block is not null)
        {
            Toast(p, block);
            return;
        }
        // With a queue already running, what it costs is checked when its turn comes.
        _crafting.TryGetValue(p, out var jobs);
        // The cost is checked here only when nothing is queued. Otherwise CraftNext checks it when
        // the job's turn comes.
        var idle = jobs is null || jobs.Count == 0;
        if (idle)
        {
            var lack = CraftLack(p, recipe);
            if (lack is not null)
            {
                Toast(p, "Not enough " + ItemName(lack).Strip().ToLowerInvariant() + ".");
                return;
            }
        }
        // How many to make, held to 1..200.
        var more = Math.Clamp(m.A, 1, 200);
        // Repeating the last queued recipe adds to that job, up to 200, and does not use up a
        // place under QueueMax. The match is by reference to the instance in _recipes.
        if (!idle && ReferenceEquals(_crafting[p][^1].Recipe, recipe))
        {
            _crafting[p][^1].Left = Math.Min(200, _crafting[p][^1].Left + more);
        }
        else
        {
            // This counts jobs in the queue, not the items they make.
            if (!idle && jobs.Count >= QueueMax)
            {
                Toast(p, "That is enough waiting to be made. Let some of it finish first.");
                return;
            }
            jobs ??= _crafting[p] = new();
            jobs.Add(new() { Recipe = recipe, Cells = cells, Size = size, Left = more });
        }
        if (idle)
        {
            CraftNext(p);  // Nothing was waiting: start on it now.
        }
        else
        {
            CraftState(p);
        }
    }

    /// <summary>Why a recipe cannot be made here, for want of the station it needs, or null.</summary>
    private string CraftBlock(Player p, RecipeInfo recipe, ItemInfo item, int bench)
    {
        if (p.Mode == GameMode.Creative)
        {
            return null;  // Creative mode needs no station.
        }
        var station = Items.StationFor(recipe);
        // A campfire is a matter of distance whether staged or not. Any other station only asks
        // for a high enough bench level while crafting is staged.
        return station is null
            || (station == "campfire" ? NearCampfire(p.Pos) : !StagedCrafting || bench >= Defs.StationLevel(station))
                ? null
                : $"Not here: {item.Name.Strip().ToLowerInvariant()} is made beside {Defs.StationName(station)}.";
    }

    /// <summary>Why an item cannot be made yet at their level, or null.</summary>
    private string CraftLocked(Player p, ItemInfo item)
        => LevelOk(p, item.Id) ? null : $"{item.Name.Strip()} opens at level {LevelNeed(item.Id)}.";

    /// <summary>What in a recipe they do not have enough of, or null.</summary>
    private static string CraftLack(Player p, RecipeInfo recipe)
    {
        foreach (var (id, n) in recipe.Cost())
        {
            if (p.Get(id) < n)
            {
                return id;
            }
        }
        return null;
    }

    /// <summary>Start on the next queued item that can be made: what cannot be made any more is dropped from the queue. What it costs is taken here, as it starts.</summary>
    private void CraftNext(Player p)
    {
        if (!_crafting.TryGetValue(p, out var jobs))
        {
            return;
        }
        var got = new Dictionary<string, int>();
        var taken = false;
        while (jobs.Count > 0)
        {
            var job = jobs[0];
            var recipe = job.Recipe;
            ItemInfo made;
            // Contains is by reference, so a recipe replaced or removed since it was queued drops
            // its job.
            if (job.Left <= 0 || !_recipes.Contains(recipe) || (made = Item(recipe.Item)) is null)
            {
                jobs.RemoveAt(0);  // The recipe went while it waited, or it was all used up.
                continue;
            }
            var editing = p.Mode == GameMode.Creative;
            var bench = BenchNear(p.Pos);
            // A layout needing the biggest grid needs somewhere to set it out. In a creative world the whole grid is always at hand.
            if (!editing && StagedCrafting && bench < 1 && job.Size > 2)
            {
                Toast(p, "Not here: a layout that big needs a workbench close by."); jobs.RemoveAt(0); continue;
            }
            // Locked by level: this one goes, the rest keep their turn.
            var locked = CraftLocked(p, made);
            if (locked is not null)
            {
                Toast(p, locked);
                jobs.RemoveAt(0);
                continue;
            }
            // Away from the station it needs: this one goes, the rest still get their turn.
            var block = CraftBlock(p, recipe, made, bench);
            if (block is not null)
            {
                Toast(p, block);
                jobs.RemoveAt(0);
                continue;
            }
            var lack = CraftLack(p, recipe);
            if (lack is not null)
            {
                // Only a job that made nothing says why. A run that runs out of items partway ends
                // without a word.
                if (job.Made == 0)
                {
                    Toast(p, "Not enough " + ItemName(lack).Strip().ToLowerInvariant() + ".");
                }
                jobs.RemoveAt(0);
                continue;
            }
            var cost = recipe.Cost();
            // Queued is what stays waiting after this one. Creative mode reports zero seconds.
            var e = new PlayerCraftEvent { Item = made.Id, Station = Items.StationFor(recipe), Workbench = bench, Recipe = recipe.Id, Grid = job.Cells, GridSize = job.Size, Cost = cost, Result = made.Id, Amount = recipe.N, Seconds = editing ? 0 : recipe.Secs * CraftScale, Queued = job.Left - 1 };
            if (!Ask(p, e))
            {
                jobs.RemoveAt(0);  // Cancelled, like one that cannot be made: the queue carries on with the rest.
                continue;
            }
            // A plugin may change what comes out, how many and how long it takes; an unknown item keeps the recipe's.
            job.Result = e.Result == made.Id ? made.Id : Item(e.Result?.Trim().ToLowerInvariant())?.Id ?? made.Id;
            // Zero gives nothing but still counts as made, with its progress and events.
            job.Amount = Math.Clamp(e.Amount, 0, 10000);
            // A NaN or infinite time from a plugin means instant. Otherwise the time is held to
            // 0..600 seconds.
            job.Secs = float.IsFinite(e.Seconds) ? Math.Clamp(e.Seconds, 0, 600) : 0;
            // Kept so CraftStop can give back exactly what was taken.
            job.Took = cost;
            foreach (var (it, n) in cost)
            {
                p.Add(it, -n);  // What goes in is taken when making starts.
            }
            taken = true;
            // Zero-second jobs are given at once and the loop goes on. The first timed job stops
            // it and stays at the head, busy.
            if (job.Secs <= 0)
            {
                CraftGive(p, job, got);
            }
            else
            {
                job.Busy = true;
                job.Ends = Now + job.Secs;
                break;
            }
        }
        // An empty queue is removed so CraftTick skips it and OnCraft sees nothing queued.
        if (jobs.Count == 0)
        {
            _crafting.Remove(p);
        }
        if (taken)
        {
            SendInv(p);
        }
        if (got.Count > 0)
        {
            Toast(p, "Crafted: " + string.Join(", ", got.Select(g => g.Value > 1 ? $"{g.Value} x {ItemName(g.Key)}" : ItemName(g.Key))) + ".");
        }
        CraftState(p);
    }

    /// <summary>One item is done: it goes into the bag, and plugins hear of it.</summary>
    private void CraftGive(Player p, CraftJob job, Dictionary<string, int> got = null)
    {
        job.Busy = false;
        // The job stays at the head of the queue. CraftNext drops it once Left reaches 0.
        job.Left--;
        job.Made++;
        if (job.Amount > 0)  // A plugin may have made it nothing.
        {
            p.Add(job.Result, job.Amount);
            if (got is not null)
            {
                got[job.Result] = got.GetValueOrDefault(job.Result) + job.Amount;
            }
        }
        Progress(p, "craft", 1);
        // Worth follows the time after plugins changed it, not the recipe's own time.
        Earn(p, Levels.CraftWorth(job.Secs), "craft");
        Fire(new PlayerCraftedEvent { Player = Handle(p), Item = job.Recipe.Item, Recipe = job.Recipe.Id, Result = job.Result, Amount = job.Amount, Seconds = job.Secs });
    }

    /// <summary>Carry each in-progress craft on, and stop it if they have walked off.</summary>
    private void CraftTick()
    {
        if (_crafting.Count == 0)
        {
            return;
        }
        var t = Now;
        // A copy is walked because CraftStop and CraftNext both remove entries from _crafting
        // during the loop.
        foreach (var (p, jobs) in _crafting.ToList())
        {
            if (jobs.Count == 0 || !jobs[0].Busy)
            {
                continue;
            }
            var job = jobs[0];
            if (p.Mode != GameMode.Creative)
            {
                var station = Items.StationFor(job.Recipe);
                // The same station test as CraftBlock. Creative mode is never stopped for walking
                // away.
                if (station is not null && (station == "campfire" ? !NearCampfire(p.Pos) : StagedCrafting && BenchNear(p.Pos) < Defs.StationLevel(station)))
                {
                    CraftStop(p, "walked");
                    continue;
                }
            }
            if (t < job.Ends)
            {
                continue;
            }
            CraftGive(p, job);
            SendInv(p);
            if (job.Amount > 0)
            {
                Toast(p, "Crafted: " + (job.Amount > 1 ? $"{job.Amount} x {ItemName(job.Result)}" : ItemName(job.Result)) + ".");
            }
            // If the job still has some left, CraftNext starts it again and takes its cost again.
            CraftNext(p);  // And the next in the queue, while they are still there.
        }
    }

    /// <summary>Stop what they are making: what went in and was not finished is added back, and they are told why. The queue goes with it: everything else in it had not taken anything yet.</summary>
    private void CraftStop(Player p, string why)
    {
        if (!_crafting.Remove(p, out var jobs) || jobs.Count == 0)
        {
            return;
        }
        var job = jobs[0];
        // Only a busy head has taken anything. Queued jobs, and a head between runs, have taken
        // nothing.
        var busy = job.Busy;
        if (busy)
        {
            foreach (var (it, n) in job.Took)
            {
                p.Add(it, n);  // What went in comes back.
            }
        }
        // Waiting counts every item still owed except the one being made. A busy head with 3 left
        // and another job with 2 gives 4.
        Fire(new PlayerCraftStopEvent { Player = Handle(p), Item = job.Recipe.Item, Recipe = job.Recipe.Id, Reason = why, Returned = busy ? new Dictionary<string, int>(job.Took) : new(), Waiting = jobs.Sum(j => j.Left) - (busy ? 1 : 0) });
        // The event still fires for someone leaving, but nothing is sent to them.
        if (why == "left")
        {
            return;  // They have left: there is nobody to tell.
        }
        if (busy)
        {
            SendInv(p);
        }
        CraftState(p);
        // Named by its result once one is set, otherwise by the recipe's item.
        var name = (job.Result.Length > 0 ? ItemName(job.Result) : ItemName(job.Recipe.Item)).Strip().ToLowerInvariant();
        if (why == "walked")
        {
            Toast(p, $"Too far from {Defs.StationName(Items.StationFor(job.Recipe) ?? "workbench")}: the {name} was not finished. What went into it is back in the bag.");
        }
        else if (why == "stopped")
        {
            Toast(p, "Stopped. What went into the " + name + " is back in the bag.");
        }
    }

    private void OnCraftStop(Player p) => CraftStop(p, "stopped");

    /// <summary>Tell them what is being made, how long until it is, and how many more wait after it.</summary>
    private void CraftState(Player p)
    {
        if (_crafting.TryGetValue(p, out var jobs) && jobs.Count > 0 && jobs[0].Busy)
        {
            // X is the whole time, Y what remains, and A how many wait after this one.
            p.Conn.Send(new NetMsg
            {
                T = "crafting", Id = jobs[0].Result, X = jobs[0].Secs, Y = (float)Math.Max(0, jobs[0].Ends - Now),
                A = jobs.Sum(j => j.Left) - 1,
            });
        }
        else
        {
            p.Conn.Send(new NetMsg { T = "crafting" });
        }
    }

    /// <summary>An id as recipes name it: trimmed and in lower case.</summary>
    private static string CleanId(string id) => (id ?? "").Trim().ToLowerInvariant();

    /// <summary>An item's cost and station follow the first recipe that makes it; an item no recipe makes has none.</summary>
    private void CostChanged(string itemId)
    {
        if (!_items.TryGetValue(itemId, out var item))
        {
            return;
        }
        // Order in _recipes decides. SetItemRecipe puts a new recipe at the front, so it sets the
        // cost.
        var r = _recipes.FirstOrDefault(r => r.Item == itemId);
        var cost = r?.Cost();
        var station = r is null ? null : Items.StationFor(r);
        // Nothing is copied, and no cache dropped, when the cost and station already match.
        if (station == item.Station && (cost is null ? item.Recipe is null or { Count: 0 } : item.Recipe is not null && item.Recipe.Count == cost.Count && cost.All(c => item.Recipe.TryGetValue(c.Key, out var n) && n == c.Value)))
        {
            return;
        }
        var copy = item.Copy();
        copy.Recipe = cost;
        copy.Station = station;
        _items[itemId] = copy;
        _itemsWire = null;  // Changed on a copy, so the wire cache has to be dropped.
    }

    /// <summary>Tell everyone the recipes have changed, with the costs of the items named brought in line first.</summary>
    private void RecipesChanged(params string[] items)
    {
        _recipesWire = null;
        foreach (var id in items.Distinct())
        {
            CostChanged(id);
        }
        if (_players.Count > 0)
        {
            Broadcast(ItemsMsg());
        }
    }

    /// <summary>A recipe, built from what a file or a plugin named. A malformed one throws, with the reason.</summary>
    /// <param name="seconds">How long it takes to make, or null for the time the recipe itself gives.</param>
    private static RecipeInfo ReadRecipe(string id, string item, int makes, string station,
        IReadOnlyList<string> shape, IReadOnlyDictionary<char, string> key, IReadOnlyDictionary<string, int> parts, float? seconds)
    {
        var recipe = ReadLayout(id, item, makes, station, shape, key, parts);
        // A missing or non-finite time falls back to TimeFor. A given time is held to 0..600
        // seconds.
        recipe.Secs = seconds is { } s && float.IsFinite(s) ? Math.Clamp(s, 0, 600) : TimeFor(recipe, false);
        return recipe;
    }

    /// <summary>A recipe without a time to make it in.</summary>
    private static RecipeInfo ReadLayout(string id, string item, int makes, string station,
        IReadOnlyList<string> shape, IReadOnlyDictionary<char, string> key, IReadOnlyDictionary<string, int> parts)
    {
        if (!ItemIdRule().IsMatch(item))
        {
            throw new ArgumentException($"\"{item}\" is not an item id: use 2 to 32 of a-z, 0-9 and _.");
        }
        // How many a recipe makes is held to 1..1000. It never throws for this.
        var n = Math.Clamp(makes, 1, 1000);
        station = Defs.Station(station);
        if (shape is { Count: > 0 })
        {
            if (shape.Count > 3 || shape.Any(r => r.Length > 3))
            {
                throw new ArgumentException($"The layout for {item} is too big: the crafting grid is 3 rows of 3 at most.");
            }
            var k = new Dictionary<char, string>();
            foreach (var (ch, raw) in key ?? new Dictionary<char, string>())
            {
                var p = CleanId(raw);
                if (!ItemIdRule().IsMatch(p))
                {
                    throw new ArgumentException($"The layout for {item}: '{ch}' stands for \"{raw}\", which is not an item id.");
                }
                k[ch] = p;
            }
            foreach (var row in shape)
            {
                foreach (var ch in row)
                {
                    // A space or a '.' is an empty cell and needs no key.
                    if (ch is not (' ' or '.') && !k.ContainsKey(ch))
                    {
                        throw new ArgumentException($"The layout for {item} uses the letter '{ch}', which its Key does not explain.");
                    }
                }
            }
            return Shaped(id, item, n, station, shape, k)
                ?? throw new ArgumentException($"The layout for {item} is empty.");
        }
        var need = new Dictionary<string, int>();
        foreach (var (raw, k) in parts ?? new Dictionary<string, int>())
        {
            var p = CleanId(raw);
            // A part with a count of zero or less is skipped before its id is checked, so a bad id
            // there does not throw.
            if (k <= 0)
            {
                continue;
            }
            if (!ItemIdRule().IsMatch(p))
            {
                throw new ArgumentException($"The recipe for {item} lists \"{raw}\", which is not an item id.");
            }
            // Ids that are the same once cleaned are added together: "Wood" 2 and "wood " 3 make
            // wood 5.
            need[p] = need.GetValueOrDefault(p) + k;
        }
        if (need.Count == 0)
        {
            throw new ArgumentException($"The recipe for {item} is empty: give it a Shape, or Parts.");
        }
        // Summed as long so huge counts cannot overflow past the limit. Parts of 5 and 5 come to
        // 10 and are refused.
        var cells = need.Values.Sum(n => (long)n);
        if (cells > 9)
        {
            throw new ArgumentException($"The recipe for {item} takes {cells} items, and the crafting grid holds 9: one item lies in a cell. Give it fewer parts, or a Shape.");
        }
        return new() { Id = id, Item = item, N = n, Station = station, Parts = need };
    }

    /// <summary>A recipe authored on an item: a Shape with its Key, or a Recipe of item ids. Null when there is no recipe there, which is what makes an item raw.</summary>
    private RecipeInfo RecipeOf(string id, ItemDef d)
    {
        var shaped = d.Shape is { Length: > 0 };
        if (!shaped && (d.Recipe is null || d.Recipe.All(p => p.Value <= 0)))
        {
            return null;
        }
        // A bad shaped layout still throws to the caller. Only a list of parts is caught below.
        try
        {
            var r = ReadRecipe(id, id, d.Makes, d.Station, shaped ? d.Shape : null, shaped ? d.Key : null, shaped ? null : d.Recipe, d.CraftSeconds);
            r.Custom = true;
            return r;
        }
        catch (ArgumentException e) when (!shaped)
        {
            // A bad list of parts leaves the item raw rather than the whole file refused.
            _log.LogWarning("Item {Id} cannot be crafted: {Why}", id, e.Message);
            return null;
        }
    }

    /// <summary>What <paramref name="id"/> is made by from here on, with its built-in recipe set aside if it had one.</summary>
    private void SetItemRecipe(string id, RecipeInfo recipe)
    {
        // This removes the built-in recipe under that id as well.
        _recipes.RemoveAll(r => r.Id == id);
        if (recipe is not null)
        {
            _recipes.Insert(0, recipe);  // The layout to show for it is the first to hand.
        }
        _recipesWire = null;
    }

    /// <summary>Give <paramref name="id"/> back its built-in recipe, setting aside one given to it since.</summary>
    private void RestoreItemRecipe(string id)
    {
        _recipes.RemoveAll(r => r.Id == id && r.Custom);
        // The built-in one comes back only if no recipe with that id is left, and it goes at the
        // end.
        if (_recipes.All(r => r.Id != id) && Array.Find(Recipes.Builtin, r => r.Id == id) is { } builtin)
        {
            _recipes.Add(builtin);
        }
        _recipesWire = null;
    }
}
