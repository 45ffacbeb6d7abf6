using System.Text.Json;
using System.Text.RegularExpressions;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

/// <summary>
/// Persistent world.
///
/// The map lives in <c>regions/r.X.Z.json</c>: every structure ever built, in one file per
/// 128×128-block region, so moving one means rewriting a small file rather than the whole world.
/// The seed and clock live in <c>level.json</c>, resource nodes in <c>nodes.json</c>, the animals in
/// <c>herd.json</c> and changed ground in <c>land/l.X.Z.json</c>.
///
/// A player lives in <c>playerdata/&lt;id&gt;.json</c>. Records are marked due when they change and
/// written by the next save.
/// </summary>
public sealed partial class Store : IDisposable
{
    /// <summary>Side of a region, in 16×16 chunks.</summary>
    public const int RegionChunks = 8;

    public readonly string Folder;
    private readonly ILogger? _log;
    private FileStream? _lock;
    public bool IsNew { get; private set; }

    // A player id is ours to generate (NewId) or to have validated (IsId). Nothing else reaches
    // here as a path component: the client sends a name, and that is looked up, not joined.
    [GeneratedRegex("^[0-9a-f]{24}$")]
    private static partial Regex IdRule();
    /// <summary>
    /// Ids are exactly 24 lowercase hex digits; null, uppercase or any other length fails, so
    /// nothing else can become a file name under playerdata.
    /// </summary>
    public static bool IsId(string? id) => id is not null && IdRule().IsMatch(id);

    /// <summary>
    /// 12 random bytes give 24 hex digits. ToHexString writes uppercase, so lowering is what lets
    /// IsId accept its own ids.
    /// </summary>
    public static string NewId() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    private string PlayerDir => Path.Combine(Folder, "playerdata");
    private string RegionDir => Path.Combine(Folder, "regions");
    private string LevelFile => Path.Combine(Folder, "level.json");
    private string NodesFile => Path.Combine(Folder, "nodes.json");
    private static string LockIn(string folder) => Path.Combine(folder, "session.lock");

    public MetaDoc Meta { get; private set; } = new();

    private readonly object _gate = new();
    // Held while writing, so when two saves coincide only one of them writes at a time and the
    // older never lands on top of the newer.
    private readonly object _disk = new();

    private readonly Dictionary<string, PlayerFile> _players = [];
    private readonly Dictionary<string, string> _byName = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, StructureDoc> _structs = [];
    // Which structures are in which region; so moving or emptying one does not mean asking
    // every region file where it came from
    private readonly Dictionary<(int, int), HashSet<string>> _regions = [];
    private readonly Dictionary<string, NodeDoc> _nodes = [];

    // Players whose files are due to be written, and those whose files are due to go
    private readonly HashSet<string> _duePlayers = [], _gonePlayers = [];
    private readonly HashSet<(int, int)> _dueRegions = [];
    // The other documents due to be written, and the herd as last written or read, so the same
    // animals are not written out again when nothing about them has changed
    private bool _dueMeta, _dueNodes, _dueHerd;
    private string _herdJson = "";

    // What is on each changed chunk, and nothing at all where there is nothing. A chunk that is
    // still undisturbed has no entry, so the files record only the changes made.

    private readonly Dictionary<long, LandDoc> _land = [];
    private readonly HashSet<(int X, int Z)> _dueLand = [];

    public Store(string folder, ILogger? log)
    {
        Folder = folder;
        _log = log;
    }

    /// <summary>True while a running server holds the lock file of the world in this folder.</summary>
    public static bool InUse(string folder)
    {
        // No lock file at all means no server has this world open.
        if (!File.Exists(LockIn(folder))) return false;
        // the operating system has the say, not us: a file left behind by a server that is gone
        // can be opened, and is not in use
        try
        {
            // Opening with FileShare.None succeeds only while no other handle holds the file. The
            // handle is closed at once, so checking does not take the world.
            using (new FileStream(LockIn(folder), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                return false;
        }
        catch (IOException) { return true; }
    }

    /// <summary>Takes the folder and reads what is in it. A folder already owned by another server
    /// is refused before anything in it is read.</summary>
    public void Open()
    {
        // Creating playerdata also creates the world folder itself, which the lock file below
        // needs to exist.
        Directory.CreateDirectory(PlayerDir);
        Directory.CreateDirectory(RegionDir);
        // A lock file that cannot be taken is one another server holds on the same world
        try { _lock = new FileStream(LockIn(Folder), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("Another server is already running on the world in " + Folder + "."); }

        // The seed is what the world is; without one, this is a new world.
        var meta = Read<MetaDoc>(LevelFile);
        // Only a positive seed counts as an existing world; a missing, unreadable, zero or
        // negative one starts a new world.
        if (meta is not null && meta.Seed > 0) Meta = meta;
        else
        {
            // A level file that is there but unusable is set aside, so the new seed does not overwrite it.
            SetAside(LevelFile);
            // Next(1, int.MaxValue) never returns 0, so a new seed always passes the check above
            // on the next start.
            Meta = new MetaDoc { Seed = Random.Shared.Next(1, int.MaxValue), Time = 0.30 };
            IsNew = true;
            _dueMeta = true;                   // so that this one is kept
        }

        foreach (var file in Directory.EnumerateFiles(PlayerDir, "*.json"))
        {
            var p = Read<PlayerFile>(file);
            // A record that cannot be read is not ours to keep writing back: it is set aside, so that
            // the next save does not overwrite it.
            if (p is null || !IsId(p.Id) || p.Id != Path.GetFileNameWithoutExtension(file)) { SetAside(file); continue; }
            _players[p.Id] = p;
            // A record with an empty name is kept but cannot be found by name. If two records
            // share a name, whichever is read last owns it.
            if (p.Name.Length > 0) _byName[p.Name] = p.Id;
        }

        foreach (var file in Directory.EnumerateFiles(RegionDir, "r.*.json"))
        {
            var all = Read<List<StructureDoc>>(file);
            if (all is null) { SetAside(file); continue; }
            // An empty id is skipped, and an id seen again in a later file is dropped, so the
            // first one read wins. Each structure is indexed under the region its own chunk gives,
            // not under the file it came from.
            foreach (var s in all)
                if (s.Id.Length > 0 && _structs.TryAdd(s.Id, s))
                    Ids(Region(s)).Add(s.Id);
        }

        if (File.Exists(NodesFile))
        {
            var nodes = Read<List<NodeDoc>>(NodesFile);
            // If two nodes share an id, the last one read wins.
            if (nodes is not null) { foreach (var node in nodes) _nodes[node.Id] = node; }
            // taken away rather than left: the next save would otherwise overwrite it before anyone
            // has seen what it was.
            else SetAside(NodesFile);
        }

        OpenLand();
        // Land just read is not marked due: it is already on disk as it stands.

        Flush();
    }

    /// <summary>
    /// A missing file is null without a warning. Exceptions other than these three kinds reach the
    /// caller.
    /// </summary>
    private T? Read<T>(string file) where T : class
    {
        // A file that is there and cannot be read back is logged and treated as absent; the callers
        // set it aside so that it is not overwritten.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Dense) : null; }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning("Could not read {File}: {Message}", file, ex.Message);
            return null;
        }
    }

    /// <summary>Keeps a file that would not be used rather than letting it be written over - a record
    /// that does not read back is somebody's, and the next save must not erase it.</summary>
    private void SetAside(string file)
    {
        try
        {
            if (!File.Exists(file)) return;
            // The suffix is the UTC time to the second, and overwrite is on, so a second set-aside
            // of the same file within that second replaces the first.
            var aside = file + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            File.Move(file, aside, overwrite: true);
            _log?.LogWarning("{File} could not be used and was set aside as {Aside}", Path.GetFileName(file), Path.GetFileName(aside));
        }
        catch (Exception) { }  // if it cannot even be moved, what follows is unchanged from before
    }

    /// <summary>Which of the square 128-block regions a structure's chunk lies in.</summary>
    private static (int X, int Z) Region(StructureDoc s) =>
        // floor division of a chunk coordinate by the region size
        (Math.DivRem(s.Cx - (s.Cx < 0 ? RegionChunks - 1 : 0), RegionChunks).Quotient,
         Math.DivRem(s.Cz - (s.Cz < 0 ? RegionChunks - 1 : 0), RegionChunks).Quotient);
    /// <summary>
    /// Creates the set on first use. An emptied set stays in the map.
    /// </summary>
    private HashSet<string> Ids((int X, int Z) region)
    {
        if (!_regions.TryGetValue(region, out var ids)) _regions[region] = ids = [];
        return ids;
    }

    /// <summary>Changes the session metadata and marks it due to be written.</summary>
    public void ChangeMeta(Action<MetaDoc> change)
    {
        // The change runs while _gate is held, so it cannot interleave with any other change or
        // with a copy being taken.
        lock (_gate) { change(Meta); _dueMeta = true; }
    }

    public int PlayerCount { get { lock (_gate) return _players.Count; } }

    /// <summary>
    /// Returns the live record, not a copy. Changes made to it should go through Change, or nothing
    /// marks them due.
    /// </summary>
    public PlayerFile? Player(string id) { lock (_gate) return _players.GetValueOrDefault(id); }
    /// <summary>Everyone, online or not.</summary>
    public List<PlayerFile> Players() { lock (_gate) return [.. _players.Values]; }
    public PlayerFile? PlayerByName(string name)
    {
        // Name lookup ignores case, so "Ann" and "ann" are one name.
        lock (_gate) return _byName.TryGetValue(name, out var id) ? _players.GetValueOrDefault(id) : null;
    }

    /// <summary>Records a login, creating the player's record on their first.</summary>
    public PlayerFile Seen(string id, string name)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            if (!_players.TryGetValue(id, out var p)) _players[id] = p = new PlayerFile { Id = id, FirstSeen = now };
            // A rename releases the old one; two names cannot otherwise mean the same person.
            if (p.Name.Length > 0 && _byName.GetValueOrDefault(p.Name) == id) _byName.Remove(p.Name);
            p.Name = name;
            p.LastSeen = now;
            // A name held by someone else moves to this id. That player's record keeps its Name
            // but is no longer found by it.
            _byName[name] = id;
            _duePlayers.Add(id);
            return p;
        }
    }

    public void Change(PlayerFile p, Action<PlayerFile> change) { lock (_gate) { change(p); _duePlayers.Add(p.Id); } }

    /// <summary>Applies a change to every player, returning how many it touched. <c>change</c>
    /// returns whether it changed anything, so that only those are written.</summary>
    public int ChangeAll(Func<PlayerFile, bool> change)
    {
        lock (_gate)
        {
            var n = 0;
            // Only records for which change returned true are marked due. A change that alters a
            // record but returns false is not written on its account.
            foreach (var p in _players.Values) if (change(p)) { _duePlayers.Add(p.Id); n++; }
            return n;
        }
    }

    /// <summary>Drops a player entirely; their file is left to the next save to remove.</summary>
    public void RemovePlayer(string id)
    {
        lock (_gate)
        {
            // An unknown id does nothing.
            if (!_players.Remove(id, out var p)) return;
            if (_byName.GetValueOrDefault(p.Name) == id) _byName.Remove(p.Name);
            // A pending write is cancelled, so the file removed for this player is not written
            // again by the same save.
            _duePlayers.Remove(id);
            _gonePlayers.Add(id);
        }
    }

    public List<StructureDoc> Structures() { lock (_gate) return [.. _structs.Values]; }
    public void Put(StructureDoc s)
    {
        // The region of the structure as given is marked due, so its file is rewritten with the
        // structure in it; one it replaces leaves its own region, which is rewritten without it.
        lock (_gate)
        {
            if (_structs.TryGetValue(s.Id, out var old)) { Ids(Region(old)).Remove(s.Id); _dueRegions.Add(Region(old)); }
            _structs[s.Id] = s; Ids(Region(s)).Add(s.Id); _dueRegions.Add(Region(s));
        }
    }

    public void Change(string structureId, Action<StructureDoc> change)
    {
        lock (_gate)
        {
            if (!_structs.TryGetValue(structureId, out var s)) return;
            // An unknown id does nothing. A change that moves it to another region takes it out of
            // the old one, and both are marked due.
            var was = Region(s);
            change(s); _dueRegions.Add(Region(s));
            if (Region(s) != was) { Ids(was).Remove(structureId); Ids(Region(s)).Add(structureId); _dueRegions.Add(was); }
        }
    }

    public void RemoveStructure(string id)
    {
        lock (_gate)
        {
            if (!_structs.Remove(id, out var s)) return;
            // Taken out of the index too, so the region's rewrite leaves it out.
            Ids(Region(s)).Remove(id);
            _dueRegions.Add(Region(s));
        }
    }

    /// <summary>Removes every structure one player owns. Returns how many it removed, so the reply
    /// can say one number.</summary>
    public int RemoveStructuresOf(string ownerId)
    {
        lock (_gate)
        {
            // Collected into a list first, because removing from _structs while enumerating its
            // values would throw.
            var gone = _structs.Values.Where(s => s.Owner == ownerId).ToList();
            foreach (var s in gone)
            {
                _structs.Remove(s.Id);
                Ids(Region(s)).Remove(s.Id);
                _dueRegions.Add(Region(s));
            }
            return gone.Count;
        }
    }

    public List<NodeDoc> Nodes() { lock (_gate) return [.. _nodes.Values]; }
    public void Put(NodeDoc n) { lock (_gate) { _nodes[n.Id] = n; _dueNodes = true; } }
    /// <summary>
    /// Removing a node that is not there marks nothing due.
    /// </summary>
    public void RemoveNode(string id) { lock (_gate) { if (_nodes.Remove(id)) _dueNodes = true; } }

    /// <summary>Saves every four seconds until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Task.Delay throws OperationCanceledException on cancel, and that ends the loop
            // quietly between saves.
            while (true) { await Task.Delay(TimeSpan.FromSeconds(4), ct); Flush(); }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // Saved while the lock file is still held, so no other server can open the world before
        // the last writes land.
        Flush();
        _lock?.Dispose();
        _lock = null;
    }

    private string HerdFile => Path.Combine(Folder, "herd.json");

    // --- herd: the animals, as they were --------------------------------------

    /// <summary>The animals as last saved, or none.</summary>
    public List<HerdDoc> Herd()
    {
        if (!File.Exists(HerdFile)) return [];
        var d = Read<List<HerdDoc>>(HerdFile);
        if (d is null) { SetAside(HerdFile); return []; }
        // Stores the form as read, so that handing back the same herd writes nothing.
        lock (_gate) _herdJson = JsonSerializer.Serialize(d, Dense);   // what the next PutHerd compares to
        return d;
    }

    /// <summary>Replaces the set outright; it is the whole herd, not an addition, so an animal
    /// that has starved or been killed is simply not written. An identical set writes nothing.</summary>
    public void PutHerd(List<HerdDoc> docs)
    {
        // An empty herd is "", the same as a store that never had one. Flushed, it becomes null
        // content, as an empty land region does.
        var json = docs.Count == 0 ? "" : JsonSerializer.Serialize(docs, Dense);
        lock (_gate)
        {
            if (json == _herdJson) return;
            _herdJson = json;
            _dueHerd = true;
        }
    }

    private void FlushHerd(List<(string File, string? Json)> files)
    {
        if (!_dueHerd) return;
        _dueHerd = false;
        files.Add((HerdFile, _herdJson.Length == 0 ? null : _herdJson));
    }

    // --- land: turned, sown and stripped ground -------------------------------

    private string LandDir => Path.Combine(Folder, "land");

    /// <summary>
    /// The same floor division as Region: cx -1 gives floor(-0.125) = -1, and cx 8 gives 1.
    /// </summary>
    private static (int X, int Z) LandRegion(int cx, int cz) =>
        ((int)Math.Floor(cx / (double)RegionChunks), (int)Math.Floor(cz / (double)RegionChunks));

    private void OpenLand()
    {
        if (!Directory.Exists(LandDir)) return;
        foreach (var file in Directory.EnumerateFiles(LandDir, "l.*.json"))
        {
            var all = Read<List<LandDoc>>(file);
            if (all is null) { SetAside(file); continue; }
            // Empty chunks are skipped on reading, so "no entry" stays the only form of an
            // undisturbed chunk.
            foreach (var c in all) if (!c.Empty) _land[WorldGen.Key(c.Cx, c.Cz)] = c;
        }
    }

    /// <summary>Every disturbed chunk.</summary>
    public List<LandDoc> Lands() { lock (_gate) return [.. _land.Values]; }

    /// <summary>Records one chunk as it now stands; an empty one is no longer disturbed, back to
    /// whatever the seed decides.</summary>
    public void PutLand(LandDoc d)
    {
        lock (_gate)
        {
            var key = WorldGen.Key(d.Cx, d.Cz);
            if (d.Empty)
            {
                // Clearing a chunk that was never disturbed marks nothing due.
                if (!_land.Remove(key)) return;
            }
            else _land[key] = d;
            // The region is due whether a chunk was set or cleared, because either way its file
            // changes.
            _dueLand.Add(LandRegion(d.Cx, d.Cz));
        }
    }

    private void FlushLand(List<(string File, string? Json)> files)
    {
        if (_dueLand.Count == 0) return;
        Directory.CreateDirectory(LandDir);
        // The whole of each region that has anything due is gathered and written, never only what
        // changed; a region left with nothing has no content to write.
        foreach (var region in _dueLand)
        {
            // Every disturbed chunk is scanned once for each due region.
            var here = _land.Values
                .Where(d => LandRegion(d.Cx, d.Cz) == region).ToList();
            files.Add((Path.Combine(LandDir, $"l.{region.X}.{region.Z}.json"),
                here.Count == 0 ? null : JsonSerializer.Serialize(here, Dense)));
        }
        _dueLand.Clear();
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id.
    /// </summary>
    private StructureDoc Structure(string id) => _structs[id];

    private static readonly JsonSerializerOptions Pretty = new(JsonSerializerDefaults.Web)
        { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    // Dense for files that are rewritten often and not meant to be read by hand.
    private static readonly JsonSerializerOptions Dense = new(JsonSerializerDefaults.Web)
        { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
}

/// <summary>One animal as it was at the last save: where it stood, how it stood, and what was
/// on it.</summary>
public sealed class HerdDoc
{
    public string Type { get; set; } = null!;
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Health { get; set; }
    /// <summary>The account that kept it; null while it is no-one's.</summary>
    public string? Owner { get; set; }
    public bool Saddled { get; set; }
    /// <summary>The item that was over the back, so taking the saddle off gives back what was
    /// put on.</summary>
    public string? SaddleItem { get; set; }
    /// <summary>What the keeper called it; null for one nobody named.</summary>
    public string? Name { get; set; }
    /// <summary>Days since it was last sheared.</summary>
    public double Shorn { get; set; }
}

/// <summary>One chunk that has been changed: what is on it.</summary>
public sealed class LandDoc
{
    public int Cx { get; set; }
    public int Cz { get; set; }
    /// <summary>What is growing on it.</summary>
    public string? H { get; set; }
    /// <summary>What things are growing on it, in place of the generator's placement at these spots.</summary>
    public List<int>? Flora { get; set; }
    /// <summary>What ground has been left bare.</summary>
    public string? Bare { get; set; }

    /// <summary>
    /// A null Flora and an empty one count the same. A chunk is empty only when all three parts are
    /// absent.
    /// </summary>
    public bool Empty => H is null && (Flora?.Count ?? 0) == 0 && Bare is null;
}
