/*
 * Runs the per-tick survival loop and the progression economy for connected players. Each tick
 * fires day and night changes, then charges hunger by distance walked, applies cold and starvation
 * damage or healing, and counts night time as progress. Player and world state are written to the
 * store, and door styles can be changed for a cost. Tasks, levels, coins and abilities share the
 * player's Tasks, Tiers and Coins and the ability catalogue; any change to the catalogue must go
 * through EconChanged so the cached client copy is rebuilt. Most steps fire plugin events that may
 * cancel or alter values, and the results are re-checked and clamped afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

/// <summary>The server's living state and the loops that move it.</summary>
public sealed partial class GameWorld {
    /// <summary>
    /// Day and night events fire only on a change, tracked in _wasNight. The player loop then runs
    /// over a copy of _players.Values, so the dictionary can change during the loop without
    /// breaking the enumeration.
    /// </summary>
    void SurvivalTick() {
        var night = Defs.IsNight(_time);
        if (night != _wasNight) {
            _wasNight = night;
            if (night) Fire(new NightStartEvent()); else Fire(new DayStartEvent());
        }
        Fire(new ServerTickEvent { Uptime = Now });
        foreach (var p in _players.Values.ToList()) {
            if (p.Mode == GameMode.Creative) {
                p.Health = 100; p.Hunger = 100; p.Air = 100;
                SendStats(p, false); continue;  // spared hunger, the cold and the wounds
            }
            // True only when the region flag at the player's X/Z is false. That region also turns
            // off cold exposure further down.
            var notHungry = _regions.Flag(p.Pos.X, p.Pos.Z, "hunger") == false;
            float stepped = 0;
            // Distance is measured in the X/Z plane only, against the position stored last tick. A
            // move of 3 along X and 4 along Z gives 5.
            if (p.TickPos is { } was) {
                float dx = p.Pos.X - was.X, dz = p.Pos.Z - was.Z;
                stepped = MathF.Sqrt(dx * dx + dz * dz);
            }
            p.TickPos = p.Pos;
            // Riding, or a jump of more than 16.4 in one tick, costs no food, so a long move in
            // one tick is not charged as walking.
            if (p.Riding != null || stepped > 16.4f) stepped = 0;
            float rate = stepped > Living.RunAbove ? Living.RunFoodPerKm : Living.WalkFoodPerKm;
            // The rate is per 1000 units of distance. Walking 5 units at a rate of 20 spends 0.1
            // hunger.
            var spent = stepped * rate / 1000f;
            if (!notHungry && spent > 0) {
                // The stomach ability scales the loss by Economy.StomachFactor, and hunger never
                // drops below 0.
                var hunger = Math.Max(0, p.Hunger - spent * (p.Has("stomach") ? Economy.StomachFactor : 1f));
                if (_plugins.Listens<PlayerHungerEvent>()) {
                    var he = Fire(new PlayerHungerEvent { Player = Handle(p), From = p.Hunger, To = hunger });
                    // A cancelled event, or a non-finite value from a plugin, keeps the old
                    // hunger. Any other value is clamped to 0–100.
                    hunger = he.Cancelled || !float.IsFinite(he.To) ? p.Hunger : Math.Clamp(he.To, 0, 100);
                }
                p.Hunger = hunger;
            }
            var near = NearCampfire(p.Pos);
            // Exposure needs all of these at once: night, no campfire nearby, no warm ability, no
            // warm clothing, no hearth effect, and hunger not switched off in the region.
            var exposed = night && !near && !p.Has("warm") && !notHungry && !DressedWarm(p) && !FxHas(p, "hearth");
            // Every 60th night tick adds one night progress and resets the counter.
            if (night && ++p.NightSecs >= 60) { p.NightSecs = 0; Progress(p, "night", 1); }
            // Starving and exposure stack, so a starving, exposed player loses 1.65 in one tick.
            // Healing happens only when the player is not exposed and hunger is at least
            // Living.RegenAtFood, with a small float tolerance.
            if (p.Hunger <= 0) p.Health -= 1.2f;            // starving hurts
            if (exposed) p.Health -= 0.45f;
            else if (p.Hunger >= Living.RegenAtFood - 0.001f && p.Health < 100) {
                var rest = near ? 2.2f : 0.8f;
                if (_plugins.Listens<PlayerHealEvent>()) {
                    var h = Fire(new PlayerHealEvent { Player = Handle(p), Amount = rest, Cause = near ? "campfire" : "rest" });
                    // A cancelled event, or a non-finite amount, heals nothing. Otherwise the
                    // amount is clamped to 0–100.
                    rest = h.Cancelled || !float.IsFinite(h.Amount) ? 0 : Math.Clamp(h.Amount, 0, 100);
                }
                p.Health += rest;
            }
            // Health is capped at 100 but has no floor here. The death cause is hunger whenever
            // hunger is at 0, and cold otherwise.
            p.Health = MathF.Min(100, p.Health);
            p.Dirty = true;
            if (p.Health <= 0) Die(p, p.Hunger <= 0 ? "hunger" : "cold");
            else if (!BreathTick(p)) SendStats(p, exposed);
        }
    }

    /// <summary>
    /// Dirty is cleared first. The collections are copied into new ones, and empty Bag, Wear and
    /// Meta are stored as null. Nothing is written if the store has no record for the user id.
    /// </summary>
    void Save(Player p) {
        p.Dirty = false;
        var saved = new PlayerDoc {
            X = p.Pos.X, Y = p.Pos.Y, Z = p.Pos.Z, Yaw = p.Yaw,
            Health = p.Health, Hunger = p.Hunger,
            Inv = new(p.Inv), UpdatedAt = DateTime.UtcNow, Coins = p.Coins,
            Tasks = new(p.Tasks), Tiers = new(p.Tiers),
            Abilities = [.. p.Abilities], Xp = p.Xp, Hotbar = [.. p.Hotbar],
            Bag = p.Bag.Count > 0 ? [.. p.Bag] : null,
            Sel = p.Sel, Worn = [.. p.Worn], Wear = p.Wear.Count > 0 ? new(p.Wear) : null,
            Mode = p.Mode, Meta = p.Meta is { Count: > 0 } ? new(p.Meta) : null,
            Effects = EffectsToSave(p)
        };
        if (_store.Player(p.Conn.UserId) is { } rec) _store.Change(rec, f => f.State = saved);
    }

    /// <summary>
    /// Only dirty players are saved. The world clock and weather are read into locals first, so the
    /// store lambda writes the values as they are at this moment.
    /// </summary>
    void SaveAll() {
        foreach (var p in _players.Values) if (p.Dirty) Save(p);
        // The time left for the weather is stored as at least 1, even when it has already run out.
        var t = _time; var sky = (int)_weather; var left = Math.Max(1, _weatherUntil - Now);
        _store.ChangeMeta(m => { m.Time = t; m.Weather = sky; m.WeatherLeft = left; });
        if (_displaysDirty) SaveDisplays();
        SaveLoads();
        SaveWaterStates();
        if (_watersDirty) { _watersDirty = false; SaveWaters(); }
        SaveHerd();
        if (_plugins.Listens<WorldSaveEvent>()) Fire(new WorldSaveEvent());
    }

    /// <summary>
    /// Checks run cheapest first. LastUse is updated before the permission checks, so a refused
    /// attempt still counts towards the pacing.
    /// </summary>
    void OnStyle(Player p, NetMsg m) {
        if (m.Id == null || !_structById.TryGetValue(m.Id, out var s)) return;
        var now = Now;
        // Repeats are allowed at 80% of Doors.ChangePace.
        if (now - p.LastUse < Doors.ChangePace * 0.8) return;
        p.LastUse = now;
        var at = CenterOf(s);
        // Reach is measured from one unit above the player's position, up to 10.5 units.
        if (Vector3.Distance(at, p.Pos + new Vector3(0, 1f, 0)) > 10.5f) return;
        if (!HoldsHammer(p)) return;
        if (!Doors.Styled(s.Piece)) {
            Hint(p, "Only doors and double doors come in styles."); return;
        }
        var from = Doors.Of(s.Piece, s.Style);
        var style = m.A;
        // The requested style must be a valid index into Doors.All and must differ from the
        // current one.
        if (style < 0 || style >= Doors.All.Length || style == from) return;
        if (!Can(p, "build.place")) { Toast(p, "You don't have permission to build."); return; }
        if (BlockedBy(p, at) is { } cb) { Toast(p, "This area is claimed by " + cb.OwnerName + "."); return; }
        // The comparison is squared, so 64 is a squared distance in the XZ plane.
        if (!Can(p, "build.spawn") && Vector2.DistanceSquared(new Vector2(at.X, at.Z), _spawn) < 64f) {
            Toast(p, "You can't build on the spawn point."); return;
        }
        if (_regions.Off(at.X, at.Z, "build") is { } rg && !Can(p, "build.regions")) {
            Toast(p, "Building is off in " + rg.Name + "."); return;
        }
        if (!MayEdit(p, s)) {
            Toast(p, s.Wild ? "Claim the ground it stands on before you change it."
                            : "That belongs to " + s.OwnerName + ".");
            return;
        }
        var was = Doors.Name(s.Piece, s.Mat, from);
        // A structure hit less than Materials.MendAfterHit ago can't be restyled. With a 10 s
        // window and a hit 3.2 s ago, the message shows 7 s.
        if (p.Mode != GameMode.Creative && now - s.HitAt < Materials.MendAfterHit) {
            Hint(p, $"The {was.ToLowerInvariant()} was just hit: it can be changed in {Math.Ceiling(Materials.MendAfterHit - (now - s.HitAt)):0} s."); return;
        }
        var cost = new Dictionary<string, int>();   // what the styling takes off them
        var back = new Dictionary<string, int>();   // what comes back with the old style
        if (p.Mode != GameMode.Creative) {
            // Creative players pay nothing and get nothing back. A refund of the old style is only
            // given when the structure is not Free.
            if (Doors.Cost(s.Piece, style, Doors.ChangeCost) is (var item, var shards)) cost[item] = shards;
            if (!s.Free && Doors.Cost(s.Piece, from, Doors.ChangeBack) is (var giveBack, var returned))
                back[giveBack] = returned;
        }
        // A plugin can change the cost, the refund and the target style. Afterwards, entries with
        // a non-positive amount or an unknown item are dropped, amounts are capped at 100000, and
        // the target is looked up again by id. An unknown or unchanged target ends the request
        // without a message.
        if (_plugins.Listens<StructureStyleEvent>()) {
            var e = new StructureStyleEvent {
                Structure = Handle(s), From = Doors.All[from].Id, To = Doors.All[style].Id,
                Item = HeldId(p)
            };
            foreach (var (key, amount) in cost) e.Cost[key] = amount;
            foreach (var (key, amount) in back) e.Back[key] = amount;
            if (!Ask(p, e)) return;
            cost = e.Cost.Where(x => x.Value > 0 && Item(x.Key) != null).ToDictionary(x => x.Key, x => Math.Min(x.Value, 100000));
            back = e.Back.Where(x => x.Value > 0 && Item(x.Key) != null).ToDictionary(x => x.Key, x => Math.Min(x.Value, 100000));
            style = Doors.Index(e.To);
            if (style < 0 || style == from) return;
        }
        var toName = Doors.Name(s.Piece, s.Mat, style);
        // The level gate is checked after plugins, against whatever style they finally chose.
        if (p.Mode != GameMode.Creative && Leveling && Doors.Level(style) > p.Level) {
            Toast(p, $"A {toName.ToLowerInvariant()} opens at level {Doors.Level(style)}."); return;
        }
        // The player must afford every item before anything is taken, so a partial payment never
        // happens.
        if (cost.Any(x => p.Get(x.Key) < x.Value)) {
            Toast(p, $"A {toName.ToLowerInvariant()} takes {CostText(cost, ItemWord)}."); return;
        }
        foreach (var (key, amount) in cost) p.Add(key, -amount);
        foreach (var (key, amount) in back) p.Add(key, amount);
        if (cost.Count > 0 || back.Count > 0) SendInv(p);
        SetStyle(s, style);
        Toast(p, back.Count > 0 ? toName + ". You got " + CostText(back, ItemWord) + " back." : toName + ".");
    }

    /// <summary>A structure's look, set and sent to everyone.</summary>
    void SetStyle(Structure s, int style) {
        // The style is saved and then sent, so every client sees the same look that is stored.
        s.Style = Doors.Of(s.Piece, style);
        SaveStruct(s);
        SendStruct(s);
    }

    /// <summary>A plugin's order to put a door into a look of its own.</summary>
    bool StyleByPlugin(Structure s, string style) {
        // Only the instance registered under its id is accepted, so a stale copy of a structure is
        // refused. An unknown style returns false; a style already in place returns true without
        // saving.
        if (!_structById.TryGetValue(s.Id, out var live) || !ReferenceEquals(live, s) || !Doors.Styled(s.Piece)) return false;
        var at = Doors.Index(style);
        if (at < 0) return false;
        if (at != s.Style) SetStyle(s, at);
        return true;
    }

    AbilityDef Ability(string id) => id == null ? null : _abilityDefs.Find(a => a.Id == id);
    TaskDef TaskOf(string id) => Array.Find(_taskDefs, t => t.Id == id);

    /// <summary>
    /// Custom abilities keep their own price, with negatives raised to 0. Built-in prices are
    /// scaled by AbilityScale, rounded and clamped to 0–1e8, so a price of 250 at scale 1.5 becomes
    /// 375.
    /// </summary>
    int PriceOf(AbilityDef a) => a.Custom
        ? Math.Max(0, a.Price)
        : (int)Math.Clamp(Math.Round(a.Price * (double)AbilityScale), 0, 1e8);

    /// <summary>The ability catalogue as it goes to the client - prices and gates sorted out.</summary>
    List<AbilityDef> AbilityWire() => _abilityWire ??= [.. _abilityDefs.Select(a => a with {
        Price = PriceOf(a),
        Level = Leveling ? a.Level : 0
    })];

    NetMsg EconMsg() => new() { T = "econ", AbilityDefs = AbilityWire(),
        TaskDefs = [.. _taskDefs], NoLevels = !Leveling };

    /// <summary>Whatever the economy looks like changed (an admin re-priced an ability, a plugin
    /// added or took one away): send it to everyone there is, and to everyone who joins next.</summary>
    void EconChanged() {
        // The cache is cleared so the next AbilityWire call rebuilds it. Task rewards are rescaled
        // from Economy.Tasks each time, so a reward of 40 at scale 0.5 becomes 20.
        _abilityWire = null;
        _taskDefs = [.. Economy.Tasks.Select(t => t with {
            Reward = (int)Math.Clamp(Math.Round(t.Reward * (double)RewardScale), 0, 1e6)
        })];
        if (_players.Count > 0) Broadcast(EconMsg());
    }

    static void SendProg(Player p) => p.Conn.Send(new NetMsg {
        T = "prog", Coins = p.Coins, Tasks = p.Tasks, Tiers = p.Tiers,
        Abilities = [.. p.Abilities], Xp = p.Xp, Lv = p.Level
    });

    /// <summary>Something a player did counts towards their tasks and their levels.</summary>
    void Progress(Player p, string id, int amount = 1) {
        // The tally counts gathering, building and walking for positive amounts even in creative
        // mode. XP, debt and tasks below skip creative players.
        if (amount > 0) Tally(p, t => {
            if (id is "wood" or "stone" or "berries") t.Gathered += amount;
            else if (id == "build") t.Built += amount;
            else if (id == "walk") t.Walked += amount;
        });
        if (amount <= 0 || p.Mode == GameMode.Creative) return;
        if (id == "build") {
            // Build debt is paid first. Owing 3 with 2 built leaves 1 owed and returns with no XP
            // and no task progress. Owing 1 with 3 built clears the debt and earns XP for 2.
            var owed = p.Tasks.GetValueOrDefault(BuildDebt);
            var repay = Math.Min(owed, amount);
            if (repay > 0) {                    // builds owed are paid back before any earn again
                if (owed - repay > 0) p.Tasks[BuildDebt] = owed - repay; else p.Tasks.Remove(BuildDebt);
                p.Dirty = true;
                amount -= repay;
                if (amount <= 0) return;
            }
            Earn(p, Levels.BuildXp * amount, "build");
        }
        else if (id == "night") Earn(p, Levels.NightXp * amount, "night");
        var td = TaskOf(id);
        if (td == null) return;
        var tier = p.Tiers.GetValueOrDefault(id);
        var n = p.Tasks.GetValueOrDefault(id) + amount;
        // One large amount can finish several tiers in a row. With a target of 10 at tier 0 and 15
        // at tier 1, a count of 27 completes both and leaves 2 towards tier 2.
        while (n >= td.TargetAt(tier)) {
            n -= td.TargetAt(tier);
            var deed = new TaskCompleteEvent { Player = Handle(p), Task = id, Tier = tier,
                Reward = td.RewardAt(tier) };
            // A TaskCompleteEvent handler may change the reward, which is then clamped to
            // 0–1000000.
            var reward = Math.Clamp(Fire(deed).Reward, 0, 1000000);
            AddCoins(p, reward, "task");
            Earn(p, Levels.TaskWorth(tier), "task");
            tier++;
            Toast(p, $"{td.Name} done  +{reward} coins");
        }
        p.Tasks[id] = n;
        p.Tiers[id] = tier;
        p.Dirty = true;
        SendProg(p);
    }

    /// <summary>One more build the player owes back before building earns again.</summary>
    void OweBuild(Player p) {
        // Creative players never take on debt. The debt is capped at 100000.
        if (p.Mode == GameMode.Creative) return;
        p.Tasks[BuildDebt] = Math.Min(p.Tasks.GetValueOrDefault(BuildDebt) + 1, 100000);
        p.Dirty = true;
    }

    /// <summary>
    /// The order is: the ability exists, the player doesn't own it yet, the level gate, plugin
    /// approval, then coins. A plugin may change the price; a negative price counts as free.
    /// </summary>
    void OnBuy(Player p, NetMsg m) {
        var a = Ability(m.Id);
        if (a == null) return;
        if (p.Has(a.Id)) { Toast(p, $"You already have {a.Name}."); return; }
        if (Leveling && a.Level > p.Level && p.Mode != GameMode.Creative) {
            Toast(p, $"{a.Name} opens at level {a.Level}."); return;
        }
        var deal = new AbilityBuyEvent { Ability = a.Id, Price = PriceOf(a) };
        if (!Ask(p, deal)) return;
        var cost = Math.Max(0, deal.Price);
        if (p.Coins < cost) { Toast(p, $"{a.Name} costs {cost} coins."); return; }
        AddCoins(p, -cost, "ability");
        p.Abilities.Add(a.Id);
        p.Dirty = true;
        // The purchase is saved at once instead of waiting for SaveAll.
        Save(p);
        SendProg(p);
        Toast(p, $"Unlocked {a.Name}.");
        if (_plugins.Listens<AbilityBoughtEvent>()) Fire(new AbilityBoughtEvent { Player = Handle(p), Ability = a.Id, Price = cost });
    }

    void OnAbility(Player p, NetMsg m) {
        var a = Ability(m.Id);
        // Only custom abilities with a key are handled here.
        if (a == null || !a.Custom || a.Key == null) return;   // the built-ins have their own code
        if (!p.Has(a.Id)) return;
        var now = Now;
        // The pitch is stored, clamped to ±1.6 or 0 if not finite, even when the cooldown then
        // rejects the use.
        p.Pitch = float.IsFinite(m.Y) ? Math.Clamp(m.Y, -1.6f, 1.6f) : 0f;
        // The cooldown has 0.2 of leeway.
        if (p.UsedAt.TryGetValue(a.Id, out var at) && now - at < a.Cooldown - 0.2) return;
        if (!Ask(p, new AbilityUseEvent { Ability = a.Id, Pitch = p.Pitch })) return;
        p.UsedAt[a.Id] = now;
        p.Conn.Send(new NetMsg { T = "abil", Id = a.Id });
    }

    void OnDash(Player p) {
        var now = Now;
        // The dash cooldown has 0.25 of leeway.
        if (!p.Has("dash") || now - p.LastDash < Economy.DashCooldown - 0.25) return;
        if (!Ask(p, new PlayerDashEvent())) return;
        p.LastDash = now;
        // The movement allowance grows by the dash distance plus 1, so the dash is not taken for
        // an illegal move.
        p.Allow += Economy.DashDistance + 1f;          // credit the dash's distance
    }

    /// <summary>The ability as a plugin sees it.</summary>
    static AbilityInfo InfoOf(AbilityDef a) => new() { Id = a.Id, Name = a.Name, Blurb = a.Blurb,
        Price = a.Price, Level = a.Level, Key = a.Key, Cooldown = a.Cooldown, BuiltIn = !a.Custom };

    /// <summary>Adds an ability to the catalogue, or replaces one of its own.</summary>
    void RegisterAbility(AbilityInfo a) {
        // The id is trimmed and lower-cased, so " Fire_Bolt " becomes "fire_bolt". An id that is
        // empty, longer than 32 or has any other character throws.
        var id = (a.Id ?? "").Trim().ToLowerInvariant();
        bool tidy = id.Length is > 0 and <= 32 && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
        if (!tidy) throw new ArgumentException("An ability id is lower-case letters, digits and underscores, at most 32 of them.");
        // Built-in ids can't be replaced. A custom id that is already in use is replaced, and it
        // may keep its key.
        if (Ability(id) is { Custom: false }) throw new ArgumentException($"\"{id}\" is one of the game's own abilities.");
        var key = string.IsNullOrWhiteSpace(a.Key) ? null : a.Key.Trim().ToUpperInvariant();
        // The key must be one of Economy.FreeKeys and must not be used by another custom ability.
        if (key != null && Array.IndexOf(Economy.FreeKeys, key) < 0)
            throw new ArgumentException("An ability's key is one of " + string.Join(", ", Economy.FreeKeys) + ".");
        if (key != null && _abilityDefs.Find(o => o.Custom && o.Id != id && o.Key == key) is { } taken)
            throw new ArgumentException($"The {key} key already uses {taken.Name}.");
        // The name is cut to 28 characters and falls back to the id when empty. The blurb is cut
        // to 90 characters, and price, level and cooldown are clamped.
        var name = Clip(a.Name, 28);
        var fresh = new AbilityDef(id, name is { Length: > 0 } ? name : id, Clip(a.Blurb, 90),
            Math.Clamp(a.Price, 0, 100000000), key, Math.Clamp(a.Level, 0, Levels.Top), true,
            double.IsFinite(a.Cooldown) ? Math.Clamp(a.Cooldown, 0, 86400) : 0);
        // Replacing an ability keeps its place in the list, and a new one is appended.
        var at = _abilityDefs.FindIndex(o => o.Id == id);
        if (at >= 0) _abilityDefs[at] = fresh; else _abilityDefs.Add(fresh);
        EconChanged();
    }

    /// <summary>Takes an added ability off the menu. Returns whether there was one.</summary>
    bool UnregisterAbility(string id) {
        id = (id ?? "").Trim().ToLowerInvariant();
        // Only custom entries are removed, so a built-in id returns false.
        if (_abilityDefs.RemoveAll(a => a.Custom && a.Id == id) == 0) return false;
        EconChanged();
        return true;
    }

    /// <summary>Back to the game's own catalogue, every plugin's addition taken off it. For a
    /// plugin that is going away.</summary>
    void ResetAbilities() {
        // Restores Economy.Abilities and clears _abilityBook along with it.
        _abilityDefs.Clear();
        _abilityDefs.AddRange(Economy.Abilities);
        _abilityBook = null;
        EconChanged();
    }

    /// <summary>Puts a player somewhere else, and plugins get a look at it first.</summary>
    bool Teleport(Player p, Vector3 to, string cause = "command", string item = null) {
        // A plugin may cancel the teleport or move its target. Summing the coordinates catches any
        // NaN or infinity in one check.
        if (_plugins.Listens<PlayerTeleportEvent>()) {
            var e = new PlayerTeleportEvent { X = to.X, Y = to.Y, Z = to.Z, Cause = cause, Item = item };
            if (!Ask(p, e) || !float.IsFinite(e.X + e.Y + e.Z)) return false;
            to = new Vector3(e.X, e.Y, e.Z);
        }
        to.Y = MathF.Max(to.Y, Gen.FloorAt(to.X, to.Y, to.Z));   // a point inside the ground drops to the ground
        // The player leaves any seat before the position changes.
        Unseat(p, "teleport");
        p.Pos = to; p.Allow = 4;         // arriving somewhere new is not walking there
        p.AirSince = 0; p.GroundY = p.Peak = to.Y; p.Dirty = true;
        Fix(p);
        TellMove(p);
        UpdateChunks(p);
        SyncCave(p);
        return true;
    }

    static int FxLevel(Dictionary<string, Lasting> on, string id)
        => on is not null && on.TryGetValue(id, out var l) ? l.Level : 0;

    /// <summary>The player, if still connected as this very record; otherwise null.</summary>
    Player StillHere(Player p) => p is not null && _players.TryGetValue(p.Conn.UserId, out var c) && ReferenceEquals(c, p) ? p : null;

    /// <summary>How fast effects let you go. A slowdown takes hold only after a short delay.</summary>
    double FxPace(Player p, double now) {
        // Fast path: with no effects and the pace already at 1, the result is 1.
        if (p.Fx is null && p.Pace == 1) return 1;
        var f = Effects.At(Effects.FleetSpeed, FxLevel(p.Fx, "fleet"), 1)
            * Effects.At(Effects.MireSpeed, FxLevel(p.Fx, "mire"), 1);
        // A speed-up applies at once, but a slowdown waits 1.5. Going from a pace of 1 to 0.6 at
        // time 10 keeps 1 until 11.5. PaceHold resets to 0 once the new pace is applied.
        if (f < p.Pace) {
            if (p.PaceHold <= 0) p.PaceHold = now + 1.5;
            if (now < p.PaceHold) return p.Pace;
        }
        p.Pace = f;
        p.PaceHold = 0;
        return f;
    }

    /// <summary>What a spring effect adds to a jump; a level just lost still counts for a while.</summary>
    static float FxJumpRoom(Player p, double now) {
        var lvl = FxLevel(p.Fx, "spring");
        // Until SpringHold passes, the level the player had before still counts.
        if (now < p.SpringHold) lvl = Math.Max(lvl, p.SpringWas);
        var padded = Effects.At(Effects.SpringJump, lvl, 1);
        // No extra room unless the multiplier is above 1. A multiplier of 1.5 gives (2.25 − 1) ×
        // 1.18 = 1.475, doubled to 2.95 with doublejump.
        return padded <= 1 ? 0 : (padded * padded - 1) * 1.18f * (p.Has("doublejump") ? 2 : 1);
    }

    /// <summary>What you hit for, by the might and frailty effects on you.</summary>
    static float FxBlow(Player p) => p.Fx is null ? 1
        : Effects.At(Effects.MightBlow, FxLevel(p.Fx, "might"), 1)
          * Effects.At(Effects.FrailBlow, FxLevel(p.Fx, "frail"), 1);
}
