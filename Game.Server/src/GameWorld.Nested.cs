using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>An effect running on a player or a mob: how strong, until when, and who gave it.</summary>
    private sealed class Lasting
    {
        public int Level;
        public double Until;
        public float Total;                     // seconds it ran for in all, for the count-down
        public double MotesAt;                  // when its particles are next shown
        public string? Item;                    // what gave it, if anything did
        public Player? By;
    }

    /// <summary>Floating text standing in the world. A player's has a name and is kept in
    /// displays.json; a plugin's has none.</summary>
    private sealed class Holo(GameWorld w, int id) : IHologram
    {
        List<string> _text = new();
        public int Id => id;
        public string? Name { get; init; }
        public Vector3 Pos;
        public float X => Pos.X;
        public float Y => Pos.Y;
        public float Z => Pos.Z;
        /// <summary>The lines as they stand.</summary>
        public IReadOnlyList<string> Text => _text;

        public IReadOnlyList<string> Lines
        {
            get => _text;
            set { _text = value?.ToList() ?? new(); Changed(); }
        }

        public void MoveTo(float x, float y, float z) { Pos = new Vector3(x, y, z); Changed(); }

        public void Remove()
        {
            if (!w._holos.Remove(Id)) return;
            if (Name != null) w._displaysDirty = true;
            w.Broadcast(new NetMsg { T = "unholo", I = Id });
        }

        /// <summary>What a client needs to show it.</summary>
        public NetMsg Msg() => new() { T = "holo", I = Id, X = Pos.X, Y = Pos.Y, Z = Pos.Z, Lines = new List<string>(_text) };

        void Changed()
        {
            if (!w._holos.ContainsKey(Id)) return;
            if (Name != null) w._displaysDirty = true;
            w.Broadcast(Msg());
        }
    }

    /// <summary>The effects as plugins see them.</summary>
    private sealed class EffectBook(GameWorld w) : IEffects
    {
        List<EffectDef>? _all;
        public IReadOnlyList<EffectDef> All => _all ??= w._effects.Values.Select(ToDef).ToList();
        public EffectDef? Get(string id) => w._effects.TryGetValue(id?.Trim().ToLowerInvariant() ?? "", out var e) ? ToDef(e) : null;
        public void Register(EffectDef effect) => w.RegisterEffect(effect ?? throw new ArgumentNullException(nameof(effect)));
        public bool Unregister(string id) => w.UnregisterEffect(id);
        /// <summary>The table changed: the list is made again when next asked for.</summary>
        public void Changed() => _all = null;
    }

    /// <summary>The brews as plugins see them.</summary>
    private sealed class BrewBook(GameWorld w) : IBrews
    {
        List<BrewDef>? _all;
        public IReadOnlyList<BrewDef> All => _all ??= w._brews.Select(ToDef).ToList();
        public BrewDef? Get(string id) => w.BrewOf(id?.Trim().ToLowerInvariant()) is { } b ? ToDef(b) : null;
        public void Add(BrewDef brew) => w.AddBrew(brew ?? throw new ArgumentNullException(nameof(brew)));
        public bool Remove(string id) => w.RemoveBrew(id);
        /// <summary>The list changed: it is made again when next asked for.</summary>
        public void Changed() => _all = null;
    }

    /// <summary>The abilities as plugins see them.</summary>
    private sealed class AbilityBook(GameWorld w) : IAbilities
    {
        public IReadOnlyList<AbilityInfo> All => w._abilityDefs.Select(InfoOf).ToList();
        public AbilityInfo? Get(string id) => w.Ability(id?.Trim().ToLowerInvariant()) is { } a ? InfoOf(a) : null;
        public void Register(AbilityInfo ability) => w.RegisterAbility(ability ?? throw new ArgumentNullException(nameof(ability)));
        public bool Unregister(string id) => w.UnregisterAbility(id);

        /// <summary>A level of -1 prices the ability whatever level it opens at; another level
        /// prices it only when that is its level.</summary>
        public void SetPrice(string id, int price, int level = -1)
        {
            id = id?.Trim().ToLowerInvariant();
            int at = w._abilityDefs.FindIndex(a => a.Id == id);
            if (at < 0) throw new ArgumentException($"There is no ability called \"{id}\".");
            var was = w._abilityDefs[at];
            if (level >= 0 && level != was.Level) return;
            w._abilityDefs[at] = was with { Price = Math.Clamp(price, 0, 100000000) };
            w.EconChanged();
        }
    }

    // What the helpers of one long method share with it, passed by reference.

    /// <summary>A command's words, where its answers go, and what goes before a command ("/" in the world).</summary>
    private struct CommandArgs { public string[] parts; public Action<string> say; public string sl; }
    /// <summary>The two union-find tables of a pipe network: ports joined at a place, and ports on one line.</summary>
    private struct PipeSets { public int[] parent, lineOf; }
    /// <summary>The walls a ruin is built of.</summary>
    private struct RuinKit { public Piece wall, low; }
    /// <summary>What a ruin's chest gets.</summary>
    private struct LootRoll { public Dictionary<string, int> loot; }
    /// <summary>A plan and how far it is turned, in quarter turns.</summary>
    private struct PlotTurn { public Plan plan; public int turn; }
    /// <summary>A thrown item, who threw it, and what it is.</summary>
    private struct ItemUse { public Shot s; public Player by; public ItemInfo item; }

    /// <summary>What a foundation held: the base pieces near it, by the cell each stands in.</summary>
    private sealed partial class SupportScan
    {
        internal Structure gone;
        internal List<Structure> parts;
        internal Dictionary<(int, int), List<int>> cells;
    }

    private sealed partial class StructureHandle
    {
        readonly GameWorld _w;
        readonly Structure _s;

        public StructureHandle(GameWorld w, Structure s) { _w = w; _s = s; }

        public string Id => _s.Id;
    }

    sealed partial class Structure
    {
        public string Id = "";
        public string OwnerId = "", OwnerName = "";
        public List<string> AuthIds = new(), AuthNames = new();   // who may open it, besides the owner
        public double HitAt = -1000;            // when a blow last landed, for the wait before mending
        public bool Scan;                       // a machine: look through its store again
        public bool Paid = true;                // a claim marker: its upkeep is stocked

        /// <summary>The piece as the clients are told of it in a <c>struct</c> message. Times are
        /// seconds from <paramref name="now"/>.</summary>
        public object Info(double now) => new
        {
            Id, Piece = (int)Piece, Gx, Y2, Gz, Rot, Cx, Cz, Owner = OwnerId, OwnerName, Dmg = SentDmg, Hit,
            Free, Wild, Open, Flip, Mat, Style, Tier, TierTo, TierLeft = TierTo > 0 ? Math.Max(0, TierAt - now) : 0,
            RemoveIn = RemoveAt > 0 ? Math.Max(0, RemoveAt - now) : 0, Label, Lines, Boxes, Span, Fr,
            Fill, Cap, Off, Crop, Grow, Wet,
        };
    }
}
