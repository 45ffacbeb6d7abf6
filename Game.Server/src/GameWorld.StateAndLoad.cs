using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Threading.Channels;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>The game's live options that were set to something this build doesn't know yet.
    /// Kept exactly as the game wrote it and put back on the game's file whenever a setting
    /// changes, so editing one option can never throw away an option a newer build left there.</summary>
    private readonly Dictionary<string, string> _balanceUnknown = new();
    /// <summary>Whether beds are on, how soon one may be set again, and how many a player may have.</summary>
    public bool BedsOn = true;
    public double BedCooldown = 300;
    public int MaxBeds = 3;
    public double RespawnTimeout = 60;
    public bool RespawnScreen = true;
    /// <summary>Every placed bed, for finding one near a respawn point.</summary>
    private readonly HashSet<Structure> _beds = new();
    private readonly List<(Player P, string Say)> _bedNews = new();
    /// <summary>Whether explosives work at all.</summary>
    public bool Explosives { get; set; } = true;
    /// <summary>How big a blast is, as a multiple of its size in the game.</summary>
    public double BlastScale { get; set; } = 1;
    private readonly List<Charge> _charges = new();
    private int _nextCharge = 1;
    /// <summary>Blasts this world is still allowed.</summary>
    private double _blastTokens = Blasts.Burst;
    /// <summary>When the allowance was last topped up; negative until the first blast, so an idle world banks none.</summary>
    private double _blastTickAt = -1;
    /// <summary>The claims standing right now.</summary>
    private readonly List<Structure> _claims = new();
    /// <summary>Structures with a removal time set.</summary>
    private readonly List<Structure> _removing = new();
    public double DecayScale = 1;
    private List<long> _caveShut = new();
    public bool ClaimUpgrades { get; set; } = true;
    /// <summary>Item counts asked of a player for a tier, times this. 2 doubles it.</summary>
    public double ClaimCostScale { get; set; } = 1;
    /// <summary>How long each tier takes, times this. 2 doubles it.</summary>
    public double ClaimTimeScale { get; set; } = 1;
    private readonly List<RecipeInfo> _recipes = Recipes.Builtin.ToList();
    private readonly Dictionary<Player, List<CraftJob>> _crafting = new();
    /// <summary>How fast everything on this shard is made. 2 makes everything twice as quick.</summary>
    public float CraftScale { get; set; } = 1;
    // Every change to world state is posted here and applied by the single world thread,
    // so the simulation needs no locks.
    private readonly Channel<Ev> _events = Channel.CreateUnbounded<Ev>(new() { SingleReader = true });
    private readonly Dictionary<string, Player> _players = new();
    /// <summary>
    /// Keyed by WorldGen.Key of the chunk coordinates, the same key Index and Unindex compute.
    /// </summary>
    private readonly Dictionary<long, List<Structure>> _structs = new();   // per chunk
    private readonly Dictionary<string, Structure> _structById = new();
    // Where each foundation, floor, frame and roof is. One honest spot per grid cell, so
    // the slot you asked for is the one it goes in: no snapping, no overlaps.
    private readonly HashSet<(int, int, int, int, int)> _slots = new();
    private readonly List<Structure> _campfires = new();
    private readonly List<Structure> _benches = new();
    /// <summary>Trees and nodes the server knows are gone, by chunk: each entry is when it respawns.</summary>
    private readonly Dictionary<long, Dictionary<int, DateTime>> _gone = new();
    /// <summary>Hits banked per rock.</summary>
    private readonly Dictionary<(long, int), int> _damage = new();
    private readonly Dictionary<long, ResourceNode[]> _nodeCache = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _nextPid = 1;
    /// <summary>
    /// Replaced by the saved time in Load.
    /// </summary>
    private double _time = 0.3;
    /// <summary>
    /// A concurrent queue, so work can be added from any thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _jobs = new();
    public float AbilityScale { get; set; } = 1;
    public float RewardScale { get; set; } = 1;
    private readonly List<AbilityDef> _abilityDefs = Economy.Abilities.ToList();
    private TaskDef[] _taskDefs = Economy.Tasks;
    /// <summary>Whether potions and poisons work at all.</summary>
    public bool Potions { get; set; } = true;
    private readonly Dictionary<string, EffectInfo> _effects = Effects.Builtin.ToDictionary(e => e.Id);
    private List<BrewInfo> _brews = Tonics.Brews.Select(b => b.Copy()).ToList();
    private readonly HashSet<Mob> _fxMobs = new();
    private readonly List<KeyValuePair<string, Lasting>> _fxRound = new();
    /// <summary>
    /// Volatile, so writes from one thread are seen by readers on others without a lock.
    /// </summary>
    public volatile string ServerName = "";
    private string _motdOwner = "";
    private volatile string _motdShown = "";
    private readonly Dictionary<int, Holo> _holos = new();
    private int _nextHolo = 1;
    private readonly Dictionary<string, BarDef> _bars = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Solar output follows the sun at the current world time and the Sunlight setting. Turbines
    /// ask WheelWatts for each structure.
    /// </summary>
    private readonly Dictionary<Piece, Func<GameWorld, Structure, float>> _powerSources = new()
    {
        [Piece.Solar] = (w, s) => Defs.SolarPower * Defs.Sun(w._time) * w.Sunlight,
        [Piece.Turbine] = (w, s) => w.WheelWatts(s),
    };
    private readonly List<Structure> _machines = new();
    private readonly List<Structure> _belts = new();
    private readonly List<Structure> _wires = new();
    private readonly List<Structure> _panels = new();
    private readonly List<PowerNet> _nets = new();
    // Power is recomputed only when the grid changes: the full reachability walk every half
    // second was the server's main cost at a few thousand eyes. The 0.5 s tick still
    // integrates storage and switches every frame.
    private bool _powerDirty = true;
    // What a switch reaches, and the ports cut for it, only when the world changes: the
    // examine every half second is otherwise the whole walk again, every time.
    private bool _portsDirty = true;
    private float _slowDt = 0.5f;
    private readonly Dictionary<int, Line> _lines = new();
    private readonly List<CatchDef> _catches = BuiltinCatches.ToList();

    public bool Upgrading { get; set; } = true;
    public double UpgradeScale { get; set; } = 1;
    /// <summary>How much repairing a built thing may cost or take, each as a multiple of the game's.</summary>
    public double RepairScale { get; set; } = 1;
    /// <summary>The hud components asked not to be shown, by the ids the game gives them.</summary>
    private readonly HashSet<string> _hudOff = new();
    private readonly Dictionary<long, HSquare> _hs = new();
    private readonly Dictionary<long, Spring> _springs = new();
    private readonly Dictionary<long, HashSet<HSquare>> _lakeSquares = new();
    private readonly Dictionary<long, float> _lakeWoke = new();
    private readonly Dictionary<Lake, float> _lakeNet = new();
    private readonly Dictionary<long, double> _lakeHeld = new();
    private readonly HashSet<long> _floodHeld = new();
    private readonly HashSet<long> _floodAsked = new();
    private readonly List<(HSquare G, int S, byte Pool, Lake Src)> _floods = new();
    private readonly List<HSquare> _work = new();
    private readonly List<HSquare> _touched = new();
    private readonly HashSet<long> _hWant = new();
    private readonly List<long> _hGone = new();
    private float _hDeep = 1;
    private readonly double[] _hSpent = new double[4];
    private readonly double[] _hMost = new double[4];

    private readonly Dictionary<string, ItemInfo> _items = Items.Builtin.ToDictionary(i => i.Id);
    public bool StagedCrafting { get; set; } = true;
    private readonly Dictionary<int, Drop> _drops = new();
    private readonly Dictionary<long, List<Drop>> _dropsAt = new();
    private int _nextDrop = 1;
    public bool Terraforming { get; set; } = true;
    public float LandLimit { get; set; } = 12f;
    private readonly Dictionary<long, FloraChunk> _flora = new();
    public bool Leveling { get; set; } = true;
    /// <summary>How much faster or slower a skill is reached, as a multiple of the game's. 2 is twice as quick.</summary>
    public float XpScale { get; set; } = 1;
    private readonly HashSet<string> _levelSet = new();
    /// <summary>How high and how deep a player may build, in metres.</summary>
    public float BuildTop { get; set; } = 96f;
    public float BuildBottom { get; set; } = -48f;
    private readonly Dictionary<string, Menu> _menus = new();
    private int _nextMenu = 1;
    /// <summary>How many mobs an area will have in it at once.</summary>
    public int MobCap { get; set; } = 60;
    /// <summary>Whether each kind of mob appears on its own.</summary>
    public bool SpawnPassive { get; set; } = true;
    public bool SpawnNeutral { get; set; } = true;
    public bool SpawnHostile { get; set; } = true;
    /// <summary>0 easy, 1 normal, 2 hard.</summary>
    public int Difficulty { get; set; } = 2;
    private readonly Dictionary<string, MobType> _mobTypes = Mobs.Builtin.ToDictionary(t => t.Id);
    private readonly Dictionary<int, Mob> _mobs = new();
    private int _nextMob = 1;
    private readonly List<Mob> _mobRound = new();   // the ones changed since the last round went out
    private readonly Dictionary<long, MobGrid> _mobGrids = new();
    private readonly Dictionary<long, MobGrid> _caveGrids = new();
    private long _gridKey = long.MinValue;
    private readonly PriorityQueue<int, float> _pathOpen = new();
    private readonly Dictionary<int, (int From, float G)> _pathSeen = new();
    private readonly HashSet<(long, int)> _oreFound = new();
    public string PictureHosts { get; private set; } = "";
    /// <summary>Every pipe and pump, so the water net can be walked without looking at every structure in the world.</summary>
    private readonly List<Structure> _pipes = new();
    private readonly List<Structure> _pumps = new();
    private readonly List<Structure> _tanks = new();
    private readonly List<Structure> _waterUsers = new();
    private readonly List<Structure> _batteries = new();
    private readonly List<Structure> _plots = new();
    private readonly List<WaterNet> _waterNets = new();
    /// <summary>Rebuild the networks when the world changes.</summary>
    private bool _waterDirty = true;
    private bool _reachDirty = true;
    public bool FarmWater { get; set; } = true;
    public float PumpScale { get; set; } = 1;
    public float PowerScale { get; set; } = 1;
    /// <summary>How fast crops grow against the length of the game's ripening.</summary>
    public float CropScale { get; set; } = 1;
    public float WiltSeconds { get; set; } = Waterworks.WiltAfter;
    private readonly Dictionary<(int, int, int, int), int> _frameIds = new();
    private readonly HashSet<(int, (int, int, int, int, int))> _fslots = new();
    /// <summary>Most players at once the server will take, before a hello is refused.</summary>
    public int MaxPlayers { get; set; } = 40;

    public bool Raiding { get; set; } = true;
    public double RaidScale { get; set; } = 1;
    private readonly Dictionary<string, double> _raidWarned = new();
    private string _home = "";
    private readonly List<HerdDoc> _herdLost = new();
    public float BreathSeconds { get; set; } = Defs.BreathSeconds;
    public bool GenerateSites { get; set; } = true;
    private readonly HashSet<long> _sites = new();
    private readonly object _tallyGate = new();
    private readonly Dictionary<string, BeatPlayer> _tally = new();
    private readonly Dictionary<string, long> _hereSince = new();
    public bool Throwing { get; set; } = true;
    private readonly List<Shot> _shots = new();
    /// <summary>When each player last threw.</summary>
    private readonly Dictionary<int, double> _lastThrow = new();
    private int _nextShot = 1;
    private readonly Dictionary<long, float> _lakeSent = new();
    private readonly List<Drop> _adrift = new();

    public bool WeatherOn { get; set; } = true;
    public bool LightningHurts { get; set; } = true;
    public bool LightningOn { get; set; } = true;
    public double RainChance { get; set; } = 1;
    /// <summary>Whether rain puts fires out.</summary>
    public bool RainDouses { get; set; } = true;
    /// <summary>Whether rain makes the fish bite.</summary>
    public bool RainFishing { get; set; } = true;
    
    private Sky _sky = Sky.Of(Weathers.Of(WeatherKind.Clear));
    private double _weatherUntil = -1, _weatherTickAt = -1;

    private double _nextStrike = -1;
    private readonly Dictionary<string, double> _soak = new();
    private List<long> _wetShut = new();
    private readonly Dictionary<(int, int), (bool Open, double At)> _skyCache = new();

    /// <summary>
    /// Nothing is read from the store here; Load fills the world.
    /// </summary>
    public GameWorld(Store store, ILogger log, RoleBook roles)
    {
        _store = store;
        _log = log;
        _roles = roles;
    }

    /// <summary>Queues an event for the world thread.</summary>
    public void Post(Ev ev)
    {
        // The channel is unbounded, so a post never waits. The write only fails once the writer
        // has been completed.
        _events.Writer.TryWrite(ev);
    }

    /// <summary>Reads the saved world: land, displays, herd, time, weather, structures, waters, caves,
    /// ore, loose items and the nodes still waiting to respawn.</summary>
    public void Load()
    {
        var meta = _store.Meta;
        if (_store.IsNew)
            _log.LogInformation("Created a new world with seed {Seed} in {Folder}", meta.Seed, _store.Folder);
        Gen = new WorldGen(meta.Seed);
        LoadLand();
        LoadDisplays();
        LoadHerd();
        _time = meta.Time;
        LoadWeather(meta);
        // Seeded from the loaded time, so the day/night state matches the world's clock from the
        // start.
        _wasNight = Defs.IsNight(_time);
        _spawn = new Vector2(meta.SpawnX, meta.SpawnZ);
        // Saves without a site list load as having none.
        foreach (var site in meta.Sites ?? new List<long>())
            _sites.Add(site);

        foreach (var doc in _store.Structures())
        {
            // Saved piece numbers this build has no definition for are skipped. This check also
            // keeps the Defs.Pieces lookups below inside the array.
            if (doc.Piece < 0 || doc.Piece >= Defs.Pieces.Length)
                continue;
            var piece = (Piece)doc.Piece;
            var s = new Structure
            {
                Id = doc.Id, Piece = piece, Gx = doc.Gx, Y2 = doc.Y2, Gz = doc.Gz, Rot = doc.Rot, Cx = doc.Cx, Cz = doc.Cz,
                OwnerId = doc.Owner, OwnerName = doc.OwnerName, Dmg = (float)doc.Dmg, SentDmg = (int)(doc.Dmg / 10), RemoveBy = doc.RemoveBy,
            };
            // The save holds wall-clock removal times, but the world runs on its own clock, so
            // only the remaining seconds are carried over. At least 1 second is kept, so a removal
            // that fell due while the server was down still gets a positive time and lands in
            // _removing. 0 means no removal.
            s.RemoveAt = doc.RemoveAt is DateTime removeAt ? Now + Math.Max(1, (removeAt - DateTime.UtcNow).TotalSeconds) : 0;
            // A container with no saved contents gets an empty store. Other pieces keep null.
            s.Store = doc.Store ?? (Defs.IsContainer(piece) ? new Dictionary<string, int>() : null);
            // Missing auth lists become empty, so these are never null after loading.
            s.AuthIds = doc.AuthIds ?? new List<string>();
            s.AuthNames = doc.AuthNames ?? new List<string>();
            s.Free = doc.Free;
            s.Wild = doc.Wild;
            // A saved open or flipped state survives only on pieces that can open or swing.
            s.Open = doc.Open && Defs.Pieces[doc.Piece].Opens;
            s.Flip = doc.Flip && Defs.Pieces[doc.Piece].Swings;
            s.Span = doc.Span is { Count: 6 } ? doc.Span : null;
            // Span and Fr are never both set: Fr is kept only when there is no Span, it has
            // exactly 4 values, and Placing accepts it.
            s.Fr = doc.Span == null && doc.Fr is { Count: 4 } && Placing.Valid(doc.Fr) ? doc.Fr : null;
            s.Fill = (float)doc.Fill;
            s.Cap = (float)doc.Cap;
            s.Rate = (float)doc.Rate;
            s.Off = doc.Off;
            // A crop this build no longer knows is dropped, leaving an empty plot.
            s.Crop = doc.Crop != null && Crops.Find(doc.Crop) != null ? doc.Crop : null;
            s.Grow = (float)doc.Grow;
            s.Wet = (float)doc.Wet;
            s.Dry = (float)doc.Dry;
            // Empty loads are dropped and the rest are ordered by At, highest first. An empty
            // result becomes null.
            s.Loads = doc.Loads is { Count: > 0 }
                ? doc.Loads.Where(l => l.N > 0).OrderByDescending(l => l.At)
                    .Select(l => new BeltItem { Item = l.Item, N = l.N, At = l.At }).ToList()
                : null;
            // Empty lists are stored as null here and below, so null is the one form of "none".
            s.Boxes = doc.Boxes is { Count: > 0 } ? doc.Boxes : null;
            s.Label = doc.Label;
            // A saved hit value outside 0 to 99.9 is pulled back into that range.
            s.Hit = Math.Clamp(doc.Hit, 0, 99.9);
            // The saved material is kept only when Materials.Of gives more than 1 for it.
            // Otherwise it is reset to 0.
            s.Mat = Materials.Of(piece, doc.Mat) > 1 ? doc.Mat : 0;
            s.Style = Doors.Of(piece, doc.Style);
            // Only claims carry a tier; every other piece is tier 0.
            s.Tier = piece == Piece.Claim ? Claims.Of(doc.Tier) : 0;
            // A pending upgrade is kept only for a claim moving upward, no higher than Claims.Top,
            // with a saved finish time. Anything else becomes 0, meaning no upgrade is pending.
            s.TierTo = piece == Piece.Claim && doc.TierTo > doc.Tier && doc.TierTo <= Claims.Top && doc.TierDone.HasValue
                ? doc.TierTo
                : 0;
            // A finish time that has already passed maps to the current clock rather than the
            // past, so the upgrade completes on the next check. 0 means no finish time was saved.
            s.TierAt = doc.TierDone is DateTime tierDone ? Now + Math.Max(0, (tierDone - DateTime.UtcNow).TotalSeconds) : 0;
            s.TierSecs = doc.TierSecs;
            s.TierPaid = doc.TierPaid is { Count: > 0 } ? doc.TierPaid : null;
            s.TierNote = doc.TierNote;
            s.Lines = doc.Lines is { Count: > 0 } ? doc.Lines : null;
            s.Data = doc.Data is { Count: > 0 } ? doc.Data : null;
            // Indexing must come after every field is filled, because it sorts the structure by
            // Span, Piece and RemoveAt.
            Index(s);
        }

        LoadWaters(meta);
        LoadCaves(meta);
        LoadOre();
        LoadLoose();
        LogClaimOverlaps();

        var now = DateTime.UtcNow;
        foreach (var node in _store.Nodes())
        {
            // Nodes already due to respawn are removed from the store instead of loaded, so they
            // come back as fresh nodes.
            if (node.RespawnAt <= now)
            {
                _store.RemoveNode(node.Id);
                continue;
            }
            long key = WorldGen.Key(node.Cx, node.Cz);
            if (!_gone.TryGetValue(key, out var gone))
                _gone[key] = gone = new Dictionary<int, DateTime>();
            // An entry already marked Never by an earlier load step keeps that mark, even if a
            // saved respawn time exists for the same node. Otherwise the saved time wins,
            // including over a duplicate saved entry.
            if (!gone.TryGetValue(node.I, out var at) || at != Never)
                gone[node.I] = node.RespawnAt;
        }

        _log.LogInformation("World loaded from {Folder}: seed {Seed}, {Structs} structures, {Nodes} harvested nodes, {Players} players seen",
            _store.Folder, meta.Seed, _structById.Count, _gone.Sum(g => g.Value.Count), _store.PlayerCount);
    }

    /// <summary>
    /// Adds a structure to the chunk list, the id map and every role list its piece belongs to.
    /// Unindex undoes each of these steps. Indexing the same structure twice puts it in the chunk
    /// list twice, while the id map keeps a single entry.
    /// </summary>
    private void Index(Structure s)
    {
        long key = WorldGen.Key(s.Cx, s.Cz);
        if (!_structs.TryGetValue(key, out var list))
            _structs[key] = list = new List<Structure>();
        list.Add(s);
        MobGroundChanged(s.Cx, s.Cz, true);
        _structById[s.Id] = s;
        // Structures with a Span take no grid slot, so they never block or free one.
        if (s.Span == null)
            SlotSet(s, true);
        if (s.Piece == Piece.Campfire)
            _campfires.Add(s);
        if (Defs.BenchLevel(s.Piece) > 0)
            _benches.Add(s);
        if (s.Piece == Piece.Claim)
            _claims.Add(s);
        BedIndex(s, true);
        if (s.RemoveAt > 0)
            _removing.Add(s);
        FactoryIndex(s, true);
        if (s.Span == null)
            ClearNodes(s, true);
    }

    private void Unindex(Structure s)
    {
        // A structure whose chunk has no list is simply skipped here; the remaining steps still
        // run.
        if (_structs.TryGetValue(WorldGen.Key(s.Cx, s.Cz), out var list))
            list.Remove(s);
        MobGroundChanged(s.Cx, s.Cz, true);
        _structById.Remove(s.Id);
        FactoryIndex(s, false);
        if (s.Span == null)
            SlotSet(s, false);
        if (s.Piece == Piece.Campfire)
            _campfires.Remove(s);
        if (Defs.BenchLevel(s.Piece) > 0)
            _benches.Remove(s);
        if (s.Piece == Piece.Claim)
            _claims.Remove(s);
        BedIndex(s, false);
        // List.Remove does nothing when the structure was never scheduled for removal.
        _removing.Remove(s);
        ReleaseNodes(s);
    }
}
