/*
 * Wraps the world's internal mobs, players and water in the objects that plugins are handed, and
 * wraps command callers in a sender object. Each member reads fields directly or forwards to a
 * GameWorld method. Before any change it checks that the target still exists, or that the player
 * handle is still the online one. Inputs are normalized first: ids are trimmed and lowercased, and
 * numbers are checked for being finite and clamped to a range. Mob and player handles are created
 * through the world's Handle method, so a plugin holding one keeps the same underlying object
 * until it goes away.
 */
using System.Buffers;
using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

/// <summary>The authoritative world: players, the code that runs them,
/// the terrain they see, and the rules that keep the honest ones honest.</summary>
public sealed partial class GameWorld
{
    private sealed partial class MobHandle : IMob
    {
        /// <summary>
        /// A missing rider list reads as an empty list, while null slots inside it stay null rather
        /// than being dropped.
        /// </summary>
        public IReadOnlyList<IPlayer> Riders => _m.Riders == null ? [] : _m.Riders.Select(r => r == null ? null : _w.Handle(r)).ToList();
        public bool Seat(IPlayer player)
        {
            // Only an online PlayerHandle can be seated; any other IPlayer, or an offline one,
            // gives false without calling SeatPlayer.
            return player is PlayerHandle h && h.Online && _w.SeatPlayer(h.P, _m, false);
        }
        public void Unseat()
        {
            if (_m.Riders == null) return;
            // The riders are copied first because Unseat can change the rider list while the loop
            // is still walking it.
            foreach (var rider in _m.Riders.ToArray()) if (rider != null) _w.Unseat(rider, "plugin");
        }
        public string Name
        {
            get => _m.Name;
            // A blank or whitespace name clears the name to null, and anything else is clipped to
            // 40 characters; Fresh is set in both cases.
            set { _m.Name = string.IsNullOrWhiteSpace(value) ? null : Clip(value, 40); _m.Fresh = true; }
        }

        public float Health
        {
            // Reads never go below zero, even if the stored health has.
            get => MathF.Max(0f, _m.Health);
            set
            {
                // NaN or infinite values and mobs that are already gone are ignored.
                if (_m.Gone || !float.IsFinite(value)) return;
                // Zero or less kills the mob instead of storing the number; a higher value is
                // capped at the type's maximum, so setting 500 on a type with Health 80 stores 80.
                if (value <= 0f) _w.KillMob(_m, null);
                else _m.Health = MathF.Min(value, _m.Type.Health);
            }
        }

        public IPlayer Target
        {
            get => _m.Target == null ? null : _w.Handle(_m.Target);
            set
            {
                if (_m.Gone) return;
                // An offline or foreign handle becomes null, which clears the target.
                var target = value is PlayerHandle h && h.Online ? h.P : null;
                // A hand on a mob's shoulder is a quarrel it answers.
                if (target != null) { _m.AngryUntil = _w.Now + 60; _m.CalmUntil = 0; }
                _w.SetTarget(_m, target, "plugin");
            }
        }

        public void Teleport(float x, float y, float z)
        {
            // The sum is non-finite if any coordinate is NaN or infinite, so one check rejects all
            // three.
            if (_m.Gone || !float.IsFinite(x + y + z)) return;
            // Into a cave means into the cave, and out of one sits on open ground.
            var layer = _w.MobLayer(_w.Gen.Caves && _w.Gen.Under(x, y, z) && y > _w.Gen.BaseAt(x, z) - 3);
            // The mob never lands below the floor of the chosen layer; a y under it is raised to
            // it.
            _m.Pos = new Vector3(x, MathF.Max(y, _w.MobFloor(x, z)), z);
            _w.MobLayer(layer);
            // Clearing Path makes the old route be dropped rather than followed from the new spot.
            _m.Path = null; _m.Moved = true; _m.Fresh = true;
        }

        public bool WalkTo(float x, float z, bool run = false)
        {
            if (_m.Gone || !float.IsFinite(x + z)) return false;
            // Only x and z matter to the goal; y is left at zero.
            var goal = new Vector3(x, 0, z);
            // The same bracketing as Teleport, here with the mob's own layer, so the standability
            // and route checks run against the layer the mob is in.
            var layer = _w.MobLayer(_w.LayerOf(_m));
            // A straight walk is tried first and pathfinding only when it fails. The found path is
            // thrown away and Path is reset below, so this only proves that a route exists.
            var ok = _w.Standable(x, z) && (_w.ClearWalk(_m.Pos, goal) || _w.FindPath(_m.Pos, goal) != null);
            _w.MobLayer(layer);
            if (!ok) return false;
            // Walking replaces any target, and running is kept as a flag for the Go state.
            _m.Target = null; _m.Goal = goal; _m.GoRun = run;
            // The walk gets a deadline of Now + 120, and the Stuck counter starts again from zero.
            _m.State = MobState.Go; _m.Until = _w.Now + 120; _m.Path = null; _m.Stuck = 0;
            return true;
        }

        public bool Damage(float amount, IPlayer by = null)
        {
            // The attacker counts only if it is an online PlayerHandle; otherwise the hurt is
            // passed on with no source.
            return _w.HurtMob(_m, amount, by is PlayerHandle h && h.Online ? h.P : null, null);
        }

        public bool AddEffect(string id, float seconds, int level = 1) => _w.AddEffect(_m, id, seconds, level, "plugin");
        public bool RemoveEffect(string id) => _w.RemoveEffect(_m, id, "removed");
        /// <summary>
        /// Ids are trimmed and lowercased before lookup, and a null id becomes the empty string, so
        /// " Fire" and "fire" match.
        /// </summary>
        public bool HasEffect(string id) => FxLevel(_m.Fx, (id ?? "").Trim().ToLowerInvariant()) > 0;
        public int EffectLevel(string id) => FxLevel(_m.Fx, (id ?? "").Trim().ToLowerInvariant());
        public IReadOnlyList<ActiveEffect> Effects => _w.ActiveOn(_m.Fx);

        public void Kill() => _w.KillMob(_m, null);
        /// <summary>
        /// Removal by a plugin is reported with the Far reason.
        /// </summary>
        public void Remove() => _w.RemoveMob(_m, RemoveReason.Far, "removed");

        public string Get(string key)
        {
            return _m.Data != null && _m.Data.TryGetValue(key, out var v) ? v : null;
        }

        public void Set(string key, string value)
        {
            // Empty keys and keys over 64 characters are dropped silently, unlike the player
            // store, which throws.
            if (string.IsNullOrEmpty(key) || key.Length > 64) return;
            // A null value deletes the key.
            if (value == null) { _m.Data?.Remove(key); return; }
            // A new key is refused once 64 keys exist, but an existing key can still be
            // overwritten.
            if ((_m.Data ??= []).Count >= 64 && !_m.Data.ContainsKey(key)) return;
            // Values longer than 2000 characters are cut to 2000 instead of refused.
            _m.Data[key] = value.Length > 2000 ? value[..2000] : value;
        }
    }

    /// <summary>
    /// A plain mutable holder with no behaviour of its own; NodeA, NodeB and SentFill start at -1
    /// rather than zero.
    /// </summary>
    private sealed class WaterState
    {
        public WaterNet Net;
        public bool Wet;
        public int Along;
        public float Ask, Can;
        public Vector3? Intake;
        public double IntakeAt;
        public double LastCrank;
        public bool Busy;
        public double FillSent;
        public bool Unsaved;
        public List<Structure> Plots;
        public List<WaterNet> Lines;
        public int NodeA = -1;
        public int NodeB = -1;
        public float SentFill = -1;
    }

    private sealed class WaterNet
    {
        public float Level;
        public int Nodes;
        public float Limit, Rate, Stored, Room, Holds;
        public double WetUntil;
        /// <summary>
        /// These lists are readonly fields, so each net keeps the same list objects for its whole
        /// life and they are only filled or emptied.
        /// </summary>
        public readonly List<Structure> Pipes = [], Pumps = [], Tanks = [], Users = [];
        public readonly List<int> TankNodes = [];
        public readonly List<Structure> TankEnds = [];
        public long Pattern = -1;
    }

    /// <summary>The face a plugin is dealt.</summary>
    private sealed class WaterFace(GameWorld w) : IWater
    {
        public float? Top(float x, float z)
        {
            var top = w.WaterTop(x, z);
            // A non-finite result from WaterTop comes back as null, never as NaN or infinity.
            return float.IsFinite(top) ? top : null;
        }

        public float Depth(float x, float z) => w.WaterDepth(x, z);
        public (float X, float Z) Flow(float x, float z)
        {
            var flow = w.WaterFlow(x, z);
            // The flow vector's Y component carries the z direction.
            return (flow.X, flow.Y);
        }
        public float Take(float x, float z, float litres)
        {
            // Non-finite coordinates give 0 without touching any water.
            return float.IsFinite(x + z) ? w.TakeWater(x, z, litres) : 0;
        }
        public void Put(float x, float z, float litres, float wets = 0)
        {
            // Zero, negative or non-finite amounts do nothing.
            if (!float.IsFinite(x + z + litres) || litres <= 0) return;
            w.PutWater(x, z, litres);
            // Soaking happens only when wets is positive. The radius is capped at 64, the height
            // is the higher of terrain and sea level, and the strength scales with buckets poured,
            // so twice BucketLitres gives twice PourWet.
            if (wets > 0)
                w.Soak(new Vector3(x, MathF.Max(w.Gen.HeightAt(x, z), w.Gen.Sea(x, z)), z),
                    MathF.Min(wets, 64f), Waterworks.PourWet * litres / Waterworks.BucketLitres,
                    "plugin", true);
        }
        /// <summary>
        /// Non-finite coordinates read as "none".
        /// </summary>
        public string Kind(float x, float z) => float.IsFinite(x + z) ? KindName(w.Gen.WaterOver(x, z).Kind) : "none";
        public bool HasRivers => w.Gen.Rivers;
        public LakeInfo LakeAt(float x, float z)
        {
            if (!float.IsFinite(x + z)) return null;
            var lake = w.Gen.LakeAt(x, z, 0.5f);
            return lake == null ? null : LakeFace(lake);
        }
        public IReadOnlyList<LakeInfo> Lakes(float x, float z, float radius)
        {
            // Non-finite input gives an empty list instead of a search.
            return !float.IsFinite(x + z + radius) ? [] : w.LakesNear(x, z, radius);
        }
        public bool SetLake(long id, float fill) => w.SetLake(id, fill);
        public IReadOnlyList<RiverInfo> Rivers(float x, float z, float radius)
        {
            return !float.IsFinite(x + z + radius) ? [] : w.RiversNear(x, z, radius);
        }
        public bool SetRiver(long id, float share) => w.SetRiver(id, share);
    }

    /// <summary>One player as a plugin sees them.</summary>
    private sealed class PlayerHandle(GameWorld w, Player p) : IPlayer
    {
        /// <summary>
        /// Other handles use P to reach the wrapped player, for example to pass an attacker on to
        /// the world.
        /// </summary>
        public Player P => p;
        public IReadOnlyList<IStructure> Beds => w.BedHandles(p);
        public bool IsDead => p.Dead;
        /// <summary>
        /// Offline players cannot be respawned through the handle.
        /// </summary>
        public bool Respawn(string bedId = null) => Online && w.PluginRespawn(p, bedId);

        public string Name => p.Conn.Name;
        public float Pitch => p.Pitch;
        public string DisplayName
        {
            get => Shown(p);
            set => w.SetDisplay(p, value);
        }

        public void Title(string title, string subtitle = null, double seconds = 3)
        {
            if (Online) p.Conn.Send(TitleMsg(title, subtitle, seconds));
        }
        public void ActionBar(string text, double seconds = 2.5)
        {
            if (Online) p.Conn.Send(BarMsg(text, seconds));
        }
        public void BossBar(string id, string text, double progress = 1, string color = "ember")
        {
            if (!Online || string.IsNullOrWhiteSpace(id)) return;
            // A player holds at most 8 bars; an id already shown can still be updated when the cap
            // is reached.
            if (p.Bars.Count >= 8 && !p.Bars.Contains(id)) return;
            p.Bars.Add(id);
            p.Conn.Send(BossMsg(id, text, progress, color));
        }
        public void RemoveBossBar(string id)
        {
            if (!Online || id == null || !p.Bars.Remove(id)) return;
            // If the world keeps a bar under the same id, that bar's own message is sent instead
            // of an unboss.
            p.Conn.Send(w._bars.TryGetValue(id, out var bar) ? bar.Msg() : new NetMsg { T = "unboss", Id = id });
        }
        public void Sidebar(string title, params string[] lines)
        {
            if (Online) p.Conn.Send(SideMsg(title, lines));
        }

        /// <summary>
        /// A null key or an empty store reads as null instead of throwing.
        /// </summary>
        public string Get(string key) => p.Meta != null && key != null && p.Meta.TryGetValue(key, out var v) ? v : null;

        public void Set(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key) || key.Length > 64)
                throw new ArgumentException("A key is 1 to 64 characters.");
            // Deleting a key that is absent returns early and leaves Dirty unset.
            if (value == null) { if (p.Meta?.Remove(key) != true) return; }
            else
            {
                if (value.Length > 4000)
                    throw new ArgumentException("A value kept with a player is 4000 characters at most. Keep bigger things in a file of your own.");
                p.Meta ??= [];
                // New keys are refused past 64 entries, but existing ones can still be
                // overwritten.
                if (p.Meta.Count >= 64 && !p.Meta.ContainsKey(key))
                    throw new InvalidOperationException("A player keeps 64 values at most.");
                p.Meta[key] = value;
            }
            p.Dirty = true;
        }
        public string Id => p.Conn.UserId;
        /// <summary>
        /// True only when the world's table maps this user id to this exact Player object, so a
        /// handle kept past a reconnect reports offline.
        /// </summary>
        public bool Online => w._players.TryGetValue(p.Conn.UserId, out var q) && q == p;
        public float X => p.Pos.X;
        public float Y => p.Pos.Y;
        public float Z => p.Pos.Z;
        public bool IsUnderground => p.Under;

        public float Health
        {
            get => p.Health;
            set
            {
                // The setter keeps health between 1 and 100, so it cannot kill; Kill does that.
                p.Health = Math.Clamp(value, 1, 100);
                p.Dirty = true;
                if (Online) w.SendStats(p);
            }
        }

        public float Breath
        {
            get => p.Air;
            set
            {
                // Non-finite values are ignored; others are clamped to 0 through 100.
                if (!float.IsFinite(value)) return;
                p.Air = Math.Clamp(value, 0f, 100f);
                if (Online) w.SendStats(p);
            }
        }

        public IMob Mount
        {
            // A mount that is gone reads as no mount.
            get => p.Riding == null || p.Riding.Gone ? null : w.Handle(p.Riding);
        }
        public void Dismount() => w.Unseat(p, "plugin");

        public float Food
        {
            get => p.Hunger;
            set
            {
                p.Hunger = Math.Clamp(value, 0f, 100f);
                p.Dirty = true;
                if (Online) w.SendStats(p);
            }
        }

        public int Coins
        {
            get => p.Coins;
            set
            {
                // AddCoins is given the difference from the current balance: with 150 coins,
                // setting 100 passes -50. The target is first clamped to between 0 and
                // 100,000,000.
                w.AddCoins(p, Math.Clamp(value, 0, 100_000_000) - p.Coins, "plugin");
                if (Online) SendProg(p);
            }
        }

        public IReadOnlyList<string> Roles => p.Conn.Roles ?? [];
        public string Tag => w._roles.Display(p.Conn.Roles).Item1;
        public bool Can(string permission) => w.Can(p, permission.ToLowerInvariant());
        /// <summary>
        /// The result callback is discarded, so the caller learns nothing of success or failure.
        /// </summary>
        public void GiveRole(string role) => w.GrantRole(null, int.MaxValue, Name, role, true, _ => { });
        public void TakeRole(string role) => w.GrantRole(null, int.MaxValue, Name, role, false, _ => { });

        public int Count(string item) => p.Get(item);
        /// <summary>
        /// A copy is returned, so the caller cannot change the real inventory through it.
        /// </summary>
        public IReadOnlyDictionary<string, int> Inventory => new Dictionary<string, int>(p.Inv);

        public void Give(string item, int amount)
        {
            // The item id is trimmed and lowercased before the lookup, and an unknown item throws.
            item = (item ?? "").Trim().ToLowerInvariant();
            if (w.Item(item) == null)
                throw new ArgumentException($"Unknown item \"{item}\". Register it with Server.Items first, or see the items command.");
            var was = p.Get(item);
            // The sum is done in long so it cannot overflow, then clamped: holding 5 and giving
            // -10 gives 0, which removes 5.
            var now = (int)Math.Clamp((long)was + amount, 0, 100_000_000);
            // A change that nets to nothing sends no inventory update.
            if (now == was) return;
            p.Add(item, now - was);
            if (Online) w.SendInv(p);
        }

        public void ClearInventory()
        {
            p.Inv.Clear();
            // Slots are emptied with "" rather than null, which is what Wearing tests for.
            Array.Fill(p.Worn, "");
            Array.Fill(p.Hotbar, "");
            p.Dirty = true;
            if (Online) w.SendInv(p);
        }

        public string Held => w.HeldId(p);
        public IReadOnlyList<Cosmetic> Cosmetics =>
            w.Wearing(p)?.Select(c => new Cosmetic(c.Id, c.Name, c.Slot)).ToList() ?? [];
        public void RefreshCosmetics()
        {
            if (Online) w.OnCosmetics(p);
        }

        /// <summary>
        /// Slots 1 to 3 map to Worn indexes 0 to 2; an empty string or any other slot reads as
        /// null.
        /// </summary>
        public string Wearing(ArmorSlot slot) => (int)slot is >= 1 and <= 3 && p.Worn[(int)slot - 1].Length > 0 ? p.Worn[(int)slot - 1] : null;
        public float Armor => w.ArmorOf(p);
        public float Yaw => p.Yaw;
        public bool InCombat => w.InCombat(p);
        /// <summary>
        /// Never negative once combat has ended.
        /// </summary>
        public double CombatSeconds => Math.Max(0, p.CombatUntil - w.Now);
        public void EndCombat() => w.EndCombat(p, Online);

        public void Damage(float amount, string cause = "plugin", IPlayer attacker = null, bool armor = false)
        {
            // Offline players take no damage. The cause is normalized, and the attacker's held
            // item is passed only when there is an online attacker.
            if (!Online) return;
            var by = attacker is PlayerHandle h && h.Online ? h.P : null;
            w.Hurt(p, amount, string.IsNullOrWhiteSpace(cause) ? "plugin" : cause.Trim().ToLowerInvariant(),
                by, by == null ? null : w.HeldId(by), armor);
        }

        public void Kill(string cause = "plugin")
        {
            // Creative players are not killed.
            if (Online && p.Mode != Game.Shared.GameMode.Creative)
                w.Die(p, string.IsNullOrWhiteSpace(cause) ? "plugin" : cause.Trim().ToLowerInvariant());
        }

        public void Drop(string item, int amount)
        {
            // Only a positive amount is dropped.
            if (Online && amount > 0) w.Toss(p, (item ?? "").Trim().ToLowerInvariant(), amount);
        }

        public string GameMode
        {
            get => ModeName(p.Mode);
            // Only these two names are accepted; anything else, null included, throws.
            set => w.SetMode(p, (value ?? "").Trim().ToLowerInvariant() switch
            {
                "creative" => Game.Shared.GameMode.Creative,
                "survival" => Game.Shared.GameMode.Survival,
                _ => throw new ArgumentException("Game modes are \"survival\" and \"creative\"."),
            });
        }
        public IReadOnlyList<string> Regions => [.. p.Regions];
        public bool HasAbility(string id) => p.Has(id);
        /// <summary>
        /// Adding needs the player online, but removing and clearing do not.
        /// </summary>
        public bool AddEffect(string id, float seconds, int level = 1) => Online && w.AddEffect(p, id, seconds, level, "plugin");
        public bool RemoveEffect(string id) => w.RemoveEffect(p, id, "removed");
        public void ClearEffects() => w.ClearEffects(p, "removed");
        public bool HasEffect(string id) => FxLevel(p.Fx, (id ?? "").Trim().ToLowerInvariant()) > 0;
        public int EffectLevel(string id) => FxLevel(p.Fx, (id ?? "").Trim().ToLowerInvariant());
        public IReadOnlyList<ActiveEffect> Effects => w.ActiveOn(p.Fx);

        public int Level
        {
            get => p.Level;
            set
            {
                // The level is clamped to the range 1 to Top and turned into xp. Online players go
                // through SetXp; offline ones get xp stored directly, with the level recomputed
                // from it.
                var xp = Levels.XpFor(Math.Clamp(value, 1, Levels.Top));
                if (Online) w.SetXp(p, xp, "plugin");
                else { p.Xp = xp; p.Level = Levels.LevelOf(p.Xp); p.Dirty = true; }
            }
        }

        public long Xp
        {
            get => p.Xp;
            set
            {
                // Offline, a negative value is floored at zero; online, it goes to SetXp
                // unchanged.
                if (Online) w.SetXp(p, value, "plugin");
                else { p.Xp = Math.Max(0, value); p.Level = Levels.LevelOf(p.Xp); p.Dirty = true; }
            }
        }

        public void GiveXp(int amount, string cause = "plugin")
        {
            // The cause is trimmed but not lowercased, unlike Damage and Kill.
            if (Online) w.Earn(p, amount, string.IsNullOrWhiteSpace(cause) ? "plugin" : cause.Trim());
        }

        public void GrantAbility(string id)
        {
            // Unknown abilities throw. Granting one already owned changes nothing and sends
            // nothing.
            if (w.Ability(id) == null) throw new ArgumentException($"Unknown ability \"{id}\".");
            if (p.Abilities.Add(id)) { p.Dirty = true; if (Online) SendProg(p); }
        }

        public void RevokeAbility(string id)
        {
            // The id is not checked against known abilities; removing one that is not held does
            // nothing.
            if (p.Abilities.Remove(id)) { p.Dirty = true; if (Online) SendProg(p); }
        }

        public void Message(string text) => Reply(p, text);
        public void Toast(string text) => GameWorld.Toast(p, text);
        public bool HudShown(string feature)
        {
            // An unrecognised feature reads as not shown.
            var name = HudName(feature);
            return name != null && w.HudShown(p, name);
        }
        public void SetHud(string feature, bool? shown)
        {
            if (Online) w.SetHud(p, feature, shown);
        }

        public void Teleport(float x, float y, float z)
        {
            // Offline players and non-finite targets are ignored.
            if (Online && float.IsFinite(x + y + z)) w.Teleport(p, new Vector3(x, y, z), "plugin", null);
        }

        /// <summary>
        /// The kick goes out whether or not the handle is online, and a blank reason gets a default
        /// text.
        /// </summary>
        public void Kick(string reason) => p.Conn.Kick(string.IsNullOrWhiteSpace(reason) ? "You were kicked from the server." : reason);

        public bool Throw(string item, float power = 1f) => Online && w.PluginThrow(p, item, power);
        /// <summary>
        /// Fishing lines are keyed by the player's Pid, not the user id.
        /// </summary>
        public bool IsFishing => w._lines.ContainsKey(p.Pid);
        public void StopFishing() => w.DropLine(p);

        public void Particles(Particles particles)
        {
            if (Online) w.Particles(Fx(particles), p);
        }

        public bool PlaySound(string name, float volume = 1, float pitch = 1)
        {
            // With no position given, the sound uses a range of 45.
            return Online && w.Sound(name, null, volume, pitch, 45, p);
        }

        public bool PlaySound(string name, float x, float y, float z,
            float volume = 1, float pitch = 1, float range = 45)
        {
            return Online && w.Sound(name, new Vector3(x, y, z), volume, pitch, range, p);
        }
    }

    /// <summary>Who a command was typed by. Null inside is the console.</summary>
    private sealed class Sender(GameWorld w, Player p, Action<string> say) : ICommandSender
    {
        /// <summary>
        /// A null player means the console, which is named "Console".
        /// </summary>
        public string Name => p?.Conn.Name ?? "Console";
        public IPlayer Player => p == null ? null : w.Handle(p);
        public bool IsConsole => p == null;
        public void Reply(string text) => say(text);
        /// <summary>
        /// The console passes every permission check.
        /// </summary>
        public bool Can(string permission) => p == null || w.Can(p, permission.ToLowerInvariant());
    }
}
