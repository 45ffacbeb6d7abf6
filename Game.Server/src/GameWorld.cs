/*
 * Reads, rewrites and applies the server's tunable game numbers kept in balance.yml, and manages
 * owned beds as wake points. LoadBalance parses the file into known values and keeps unrecognised
 * lines aside in _balanceUnknown. It hands the known values to Balance, then regenerates the file
 * through WriteBalance and pushes the result to clients through BalanceChanged. SetBalance is the
 * path the tune command takes for live changes, and it follows the same write-then-notify order.
 * Bed state lives in a bed structure's Lines, and _beds indexes the bed structures; destruction
 * notices for absent owners are parked in the store's meta until BedsJoin shows them.
 */
using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    private GameWorld.BalanceFace _balanceFace;
    /// <summary>
    /// The file sits in the server's _home folder and is read and written at this same path.
    /// </summary>
    private string BalancePath { get => Path.Combine(_home, "balance.yml"); }
    private const float CaveKeep = 4.5f;
    public void LoadBalance()
{
    var set = new Dictionary<string, double>();
    // Emptied first so that names removed from the file are no longer written back by
    // WriteBalance.
    _balanceUnknown.Clear();
    try
    {
        if (File.Exists(BalancePath))
        {
            foreach (string raw in File.ReadAllLines(BalancePath))
            {
                string text = raw.Trim();
                // Commented-out lines are skipped, and WriteBalance writes every unchanged number
                // with a leading "# ", so those lines leave the game's own value in force.
                if (text.Length == 0 || text[0] == '#') continue;
                int hash = text.IndexOf('#');
                // A trailing comment is cut off: "levels.gather-xp: 4  # faster" keeps only
                // "levels.gather-xp: 4".
                if (hash >= 0) text = text.Substring(0, hash).Trim();
                int colon = text.IndexOf(':');
                // A colon at index 0 means an empty name, so both a missing colon and a leading
                // colon land here.
                if (colon <= 0) { _log.LogWarning("balance.yml: skipped the line \"{Line}\" (a line is  name: number)", raw.Trim()); continue; }
                // Names are lowercased, so "Levels.Gather-XP" and "levels.gather-xp" address the
                // same entry.
                string name = text.Substring(0, colon).Trim().ToLowerInvariant();
                string word = text.Substring(colon + 1).Trim();
                BalanceEntry entry = Balance.Find(name);
                // An unknown name is kept with its raw text, not parsed, so the line survives the
                // rewrite unchanged.
                if (entry == null) { _balanceUnknown[name] = word; continue; }
                double val;
                // Only switch entries accept the words; for a switch, "on" becomes 1.0 and "off"
                // becomes 0.0, while "2" still parses as a number.
                if (entry.Kind == "switch" && (word == "true" || word == "on" || word == "yes")) val = 1.0;
                else if (entry.Kind == "switch" && (word == "false" || word == "off" || word == "no")) val = 0.0;
                else if (!double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val) || !double.IsFinite(val))
                { _log.LogWarning("balance.yml: {Key} is not a number (\"{Text}\"); the game's own {Usual} counts", name, word, Balance.Text(entry.Usual)); continue; }
                // If a name appears twice, the later line wins.
                set[name] = val;
            }
        }
    }
    catch (Exception ex) { _log.LogError("balance.yml could not be read ({Reason}). The game's own numbers count until it is fixed.", ex.Message); return; }
    Balance.Apply(set);
    var changed = Balance.Differing();
    if (changed.Count > 0) _log.LogInformation("balance.yml: {Count} number{S} of the game changed by the owner", changed.Count, changed.Count == 1 ? "" : "s");
    // At most 12 unknown names are listed in the log, but all of them are written back.
    if (_balanceUnknown.Count > 0) _log.LogWarning("balance.yml: this version has no number called {Keys}; the line{S} left as written", string.Join(", ", _balanceUnknown.Keys.Take(12)), _balanceUnknown.Count == 1 ? " is" : "s are");
    // Rewriting after every load normalises the file: values are reformatted, notes are realigned
    // and unchanged entries are commented out again.
    WriteBalance();
    BalanceChanged();
}
    /// <summary>
    /// Rebuilds the whole file from Balance.All. Only values that differ from the game's own are
    /// left active, so reloading the written file reproduces the current state.
    /// </summary>
    private void WriteBalance()
{
    var sb = new System.Text.StringBuilder();
    sb.Append("# Untitled Survival - the game's numbers, for this server.\n");
    sb.Append("#\n");
    sb.Append("# Every line is one number of the game: how long a thing takes, what it costs, how hard it hits, how often\n");
    sb.Append("# it happens. A line behind a # is switched off and shows the game's own number. To change one, take the #\n");
    sb.Append("# away and write your number; put the # back (or delete the line) and the game's own counts again.\n");
    sb.Append("# Read when the world starts and when you type reload. The tune command and the panel's Balance page write\n");
    sb.Append("# this file for you: tune levels.gather-xp 4, tune levels.gather-xp reset, tune weather (lists a group).\n");
    sb.Append("# What an item, a recipe or a creature is by itself (damage, stack, craft time, drops) is in the same list,\n");
    sb.Append("# under item.<id>, recipe.<id> and creature.<id>.\n");
    string lastGroup = "";
    var changed = Balance.Differing();
    // The note column is the longest "key" plus "usual value" plus 4, capped at 46; with a
    // 20-character key and a 3-character value the result is 27.
    int commentCol = Math.Min(46, Balance.All.Count == 0 ? 0 : Balance.All.Max(e => e.Key.Length + Balance.Text(e.Usual).Length) + 4);
    // Switches are written as true/false rather than 1/0; any non-zero value counts as true.
    string Show(BalanceEntry e, double v) => e.Kind == "switch" ? (v == 0 ? "false" : "true") : Balance.Text(v);
    foreach (BalanceEntry e in Balance.All)
    {
        // A group header is written whenever the group differs from the previous entry's group.
        if (e.Group != lastGroup)
        {
            lastGroup = e.Group;
            sb.Append("\n# ---------------------------------------------------------------- ").Append(e.Title).Append('\n');
        }
        // A differing entry is written active with its current value; every other entry is written
        // commented out with its usual value.
        bool on = changed.TryGetValue(e.Key, out double v);
        string line = (on ? "" : "# ") + e.Key + ": " + Show(e, on ? v : e.Usual);
        sb.Append(line);
        // Changed entries also get the game's own value appended to their note, so the owner can
        // see what a reset would restore.
        string note = e.Note + (on ? (e.Note.Length > 0 ? " " : "") + "(the game's own: " + Show(e, e.Usual) + ")" : "");
        // The padding aligns notes at column commentCol+2, with at least two spaces: a
        // 20-character line and commentCol 27 get 9 spaces.
        if (note.Length > 0) sb.Append(' ', Math.Max(2, commentCol + 2 - line.Length)).Append("# ").Append(note);
        sb.Append('\n');
    }
    if (_balanceUnknown.Count > 0)
    {
        sb.Append("\n# ---------------------------------------------------------------- Not known to this version of the game\n");
        // Unknown lines are written active and verbatim, so the next LoadBalance collects them
        // into _balanceUnknown again.
        foreach (var (k, word) in _balanceUnknown) sb.Append(k).Append(": ").Append(word).Append('\n');
    }
    try
    {
        string text = sb.ToString();
        // When the text is identical, nothing is written, which leaves the file untouched when
        // nothing changed.
        if (File.Exists(BalancePath) && File.ReadAllText(BalancePath) == text) return;
        // The text is written to a .tmp file first and then moved over the real file, so a failed
        // write does not leave a half-written balance.yml; UTF-8 is written without a byte-order
        // mark.
        File.WriteAllText(BalancePath + ".tmp", text, new System.Text.UTF8Encoding(false));
        File.Move(BalancePath + ".tmp", BalancePath, true);
    }
    catch (Exception ex) { _log.LogError("Could not write balance.yml: {Reason}", ex.Message); }
}
    private NetMsg BalanceMsg() => new NetMsg { T = "balance", Balance = Balance.Differing(false) };
    /// <summary>
    /// With rows false only the balance numbers are broadcast. Otherwise the cached item and recipe
    /// lists are dropped so they are rebuilt, and dependent item, creature, economy and brew data
    /// are resent.
    /// </summary>
    private void BalanceChanged(bool rows = true)
{
    // Broadcasts are skipped while nobody is connected; joining players pick up the current data
    // separately.
    if (_players.Count > 0) Broadcast(BalanceMsg());
    if (!rows) return;
    _itemsWire = null;
    _recipesWire = null;
    if (_players.Count > 0) Broadcast(ItemsMsg());
    MobTypesChanged();
    EconChanged();
    // Non-custom brews are replaced by fresh copies of the matching built-in definitions so they
    // pick up the new numbers; custom brews, and brews with no built-in match, are left as they
    // are.
    for (int i = 0; i < _brews.Count; i++)
        if (!_brews[i].Custom)
        {
            BrewInfo usual = Tonics.Brews.FirstOrDefault(b => b.Id == _brews[i].Id);
            if (usual != null) _brews[i] = usual.Copy();
        }
    BrewsChanged();
}
    private GameWorld.RecipeBook _recipeBook;
    private List<RecipeInfo> _recipesWire;
    private const int ViewR = 4;
    private readonly Store _store;
    private readonly ILogger _log;
    private volatile int _online;
    private bool _wasNight;
    private readonly RoleBook _roles;
    private Vector2 _spawn;
    private List<AbilityDef> _abilityWire;
    private const string BuildDebt = "~build";
    private GameWorld.AbilityBook _abilityBook;
    private NetMsg _brewsMsg;
    private GameWorld.EffectBook _effectBook;
    private GameWorld.BrewBook _brewBook;
    private Vector2 _nearWater;
    public volatile bool Restarting;
    private string _motdPlugin;
    private int _infoBeat;
    private bool _displaysDirty;
    private double _lastFactory;
    private double _nextPower;
    private double _nextCatch;
    private double _lastSlow;
    private double _lineTickAt;
    private const int HN = 32;
    private const int HNN = 1024;
    private const int CalmSteps = 30;
    private const byte FxNone = 0;
    private const byte FxSea = 1;
    private const byte FxLake = 2;
    private const byte FxRiver = 3;
    private const byte FxWall = 4;
    private const float Grav = 9.81f;
    private const float HStep = 0.1f;
    private int _hStamp;
    private double _hSendAt;
    private double _hSlowAt;
    private double _hSoakAt;
    private bool _hFullWarned;
    private bool _liveDirty;
    private long _hBytes;
    private double _hToSea;
    private double _hToRiver;
    private Task _hSave;
    private List<ItemInfo> _itemsWire;
    private const float DropStep = 0.6f;
    private const float DropEdge = 0.25f;
    private const float DropLift = 1.6f;
    public const float LandLimitCreative = 64f;
    public const float BrushMin = 1.5f;
    public const float BrushMax = 4f;
    public const float BrushMaxCreative = 12f;
    public const float LandReach = 10f;
    public const float LandReachCreative = 48f;
    private GameWorld.LevelsFace _levelsFace;
    public const string MarketPermission = "server.market";
    private const int MobLimit = 600;
    private const float MobView = 120f;
    private const int PathWindow = 28;
    private List<MobType> _mobTypesWire;
    private int _mobTick;
    private double _mobSpawnAt;
    private const int GridN = 64;
    private GameWorld.MobGrid _grid;
    private bool _under;
    private const float NoGround = 1e+06f;
    private const float HavenRadius = 70f;
    private bool _oreWatch;
    private double _nextWater;
    private GameWorld.WaterFace _waterFace;
    private int _frameSeq;
    private bool _collapsing;
    private GameWorld.PluginHost _plugins;
    private GameWorld.ItemBook _itemBook;
    private GameWorld.RulesFace _rulesFace;
    private GameWorld.RegionsFace _regionsFace;
    private RuleBook _rules;
    private RegionBook _regions;
    private double _seaSpawnAt;
    private const int SiteChunks = 3;
    private const double SiteChance = 0.55;
    private const int MaxShots = 400;
    private const double ShotLife = 9d;
    private const float ShotView = 170f;
    private const float WetReach = 7f;
    private double _shotTickAt;
    private bool _watersDirty;
    private double _watersSaveAt;
    private double _flowMs;
    private double _flowMsMost;
    private double _flowLogAt;
    private double _nextFlow;
    private double _lastFlow;
    private int _flowSteps;
    private List<(long, float)> _looseLoad;
    private WeatherKind _weather;
    private bool _weatherLocked;
    private double _nextFireCheck;
    private GameWorld.WeatherFace _weatherFace;
    private string _strikeStopped;
    /// <summary>
    /// Returns null on success or when nothing moved, and otherwise an error text. A null value in
    /// changes means reset to the entry's usual value.
    /// </summary>
    public string SetBalance(IReadOnlyDictionary<string, double?> changes, string by)
{
    // A first pass checks every key and value before anything is set, so an unknown key or a
    // non-finite value rejects the whole request untouched.
    foreach (var (k, v) in changes)
    {
        if (Balance.Find(k) == null) return $"There is no number called {k}.";
        if (v is double d && !double.IsFinite(d)) return $"{k}: that is not a number.";
    }
    var moved = new List<string>();
    bool rows = false;
    foreach (var (k, v) in changes)
    {
        BalanceEntry e = Balance.Find(k);
        // rows is set if any requested entry has Row, even one whose value ends up unchanged.
        rows |= e.Row;
        double was = Balance.Get(e.Key), to = v ?? e.Usual;
        if (!Balance.Set(e.Key, to)) return $"{k}: that is not a number.";
        // Only real changes are recorded: setting 4 on a number already at 4 adds nothing.
        if (Math.Abs(Balance.Get(e.Key) - was) > 1e-12) moved.Add($"{e.Key} {Balance.Text(was)} -> {Balance.Text(Balance.Get(e.Key))}");
    }
    // When nothing moved, the file is not rewritten, nothing is broadcast and no event fires.
    if (moved.Count == 0) return null;
    WriteBalance();
    BalanceChanged(rows);
    // At most 8 changes are named in the log; with 11 moved it ends "and 3 more".
    _log.LogInformation("Balance changed by {By}: {What}", by, string.Join(", ", moved.Take(8)) + (moved.Count > 8 ? $" and {moved.Count - 8} more" : ""));
    if (_plugins.Listens<BalanceChangeEvent>())
        Fire(new BalanceChangeEvent { Keys = changes.Keys.Select(k => k.Trim().ToLowerInvariant()).ToList() });
    return null;
}
    /// <summary>
    /// parts[0] is the command word itself. One part lists the groups, two parts look something up,
    /// and three or more set a value; words after the third are ignored.
    /// </summary>
    private void TuneCommand(string[] parts, Action<string> say, string by)
{
    if (parts.Length == 1)
    {
        var groups = Balance.All.GroupBy(e => e.Group).Select(g => $"{g.Key} ({g.Count()})");
        say("The game's numbers, by group: " + string.Join(", ", groups) + ". tune <group> lists one; tune <name> <number> changes one; tune <name> reset puts the game's own back. All of them are in balance.yml.");
        var moved = Balance.Differing();
        // At most 20 changed numbers are shown, followed by a count of the rest.
        if (moved.Count > 0) say("Changed on this server: " + string.Join(", ", moved.Take(20).Select(d => $"{d.Key} = {Balance.Text(d.Value)}")) + (moved.Count > 20 ? $" and {moved.Count - 20} more" : "") + ".");
        return;
    }
    string key = parts[1].Trim().ToLowerInvariant();
    if (parts.Length == 2)
    {
        // Lookup order is an exact name, then an exact group, then any key containing the text, so
        // "tune weather" lists a group while "tune gath" matches by substring.
        BalanceEntry one = Balance.Find(key);
        if (one != null) { say(BalanceLine(one)); return; }
        var rows = Balance.All.Where(e => e.Group == key).ToList();
        if (rows.Count == 0) rows = Balance.All.Where(e => e.Key.Contains(key, StringComparison.Ordinal)).ToList();
        if (rows.Count == 0) { say($"There is no number or group called {key}. tune alone lists the groups."); return; }
        // Output is capped at 40 lines per request.
        foreach (BalanceEntry e in rows.Take(40)) say(BalanceLine(e));
        if (rows.Count > 40) say($"... and {rows.Count - 40} more: narrow it down, or read balance.yml.");
        return;
    }
    BalanceEntry entry = Balance.Find(key);
    if (entry == null) { say($"There is no number called {key}."); return; }
    string word = parts[2].Trim().ToLowerInvariant();
    double? value;
    // The reset words map to null, which SetBalance turns into the entry's usual value.
    if (word == "reset" || word == "default" || word == "usual") value = null;
    else if (entry.Kind == "switch" && (word == "true" || word == "on" || word == "yes")) value = 1;
    else if (entry.Kind == "switch" && (word == "false" || word == "off" || word == "no")) value = 0;
    else if (double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n) && double.IsFinite(n)) value = n;
    else { say($"{parts[2]} is not a number. Write a number, or reset."); return; }
    // entry.Key is passed rather than the typed text so the canonical name reaches SetBalance and
    // the event.
    string error = SetBalance(new Dictionary<string, double?> { [entry.Key] = value }, by);
    if (error != null) say(error);
    else say(BalanceLine(entry));
}
    /// <summary>
    /// Keeps _beds in step with placed and removed structures; non-bed pieces are ignored.
    /// </summary>
    private void BedIndex(Structure s, bool add)
    {
        if (s.Piece != Piece.Bed) return;
        if (add) _beds.Add(s);
        else _beds.Remove(s);
    }
    /// <summary>
    /// Bed Lines hold [0] the name, [1] "0" or "1" for waking, and [2] the ready time in Unix
    /// seconds. The name falls back to "Bed" when missing or empty.
    /// </summary>
    private static string BedName(Structure s) => s.Lines is { Count: > 0 } l && l[0].Length > 0 ? l[0] : "Bed";
    /// <summary>
    /// A bed wakes unless its second line is exactly "0", so a bed with no second line wakes.
    /// </summary>
    private static bool BedWakes(Structure s) => s.Lines is not { Count: > 1 } l || l[1] != "0";
    /// <summary>
    /// A missing or unparsable ready time reads as 0, meaning already ready.
    /// </summary>
    private static double BedReadyAt(Structure s) => s.Lines is { Count: > 2 } l && double.TryParse(l[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static double UnixNow => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    /// <summary>
    /// Remaining wait in seconds, clamped to the range 0 to BedCooldown: a ready time 90 s ahead
    /// with a 60 s cooldown gives 60.
    /// </summary>
    private double BedWait(Structure s) => BedCooldown <= 0 ? 0 : Math.Clamp(BedReadyAt(s) - UnixNow, 0, BedCooldown);
    /// <summary>
    /// Wild beds are excluded. The list is ordered by Id so that listings and limit messages come
    /// out in a stable order.
    /// </summary>
    private List<Structure> BedsOf(string userId) =>
    _beds.Where(b => b.OwnerId == userId && !b.Wild).OrderBy(b => b.Id, StringComparer.Ordinal).ToList();
    private void SetBed(Structure s, string name, bool wakes, double readyAt)
{
    // The ready time is stored rounded to whole seconds.
    s.Lines = new List<string> { name, wakes ? "1" : "0", readyAt.ToString("0", System.Globalization.CultureInfo.InvariantCulture) };
    SaveStruct(s);
    SendStruct(s);
}
    private string BedRefused(Player p)
{
    // There is no limit while beds are off, in creative mode, or when MaxBeds is zero or below.
    if (!BedsOn || p.Mode == GameMode.Creative || MaxBeds <= 0) return null;
    var have = BedsOf(p.Conn.UserId);
    if (MaxBeds > 0 && have.Count >= MaxBeds)
        return $"You already have {have.Count} bed{(have.Count == 1 ? "" : "s")} ({string.Join(", ", have.Select(BedName))}): that is as many as anyone may have here. Take one down first.";
    return null;
}
    private void BedPlaced(Player p, Structure s)
{
    // Names are compared case-insensitively and the new bed is excluded, so it does not collide
    // with itself.
    var taken = BedsOf(p.Conn.UserId).Where(b => b != s).Select(BedName).ToHashSet(StringComparer.OrdinalIgnoreCase);
    string name = "Bed";
    // Tries "Bed", then "Bed 2", up to "Bed 99".
    for (int i = 2; taken.Contains(name) && i < 100; i++) name = $"Bed {i}";
    bool on = BedsOn;
    if (_plugins.Listens<BedSetEvent>())
    {
        var e = new BedSetEvent { Player = Handle(p), Structure = Handle(s), Name = name, Wake = on, Placed = true };
        _plugins.Fire(e);
        // A cancelled event leaves the bed placed but not offered for waking.
        if (e.Cancelled) { on = false; if (!string.IsNullOrWhiteSpace(e.Reason)) Toast(p, e.Reason); }
        else { name = Beds.CleanName(e.Name); on = e.Wake && BedsOn; }
    }
    // A ready time of 0 lets a fresh bed be used immediately.
    SetBed(s, name, on, 0);
    SendBeds(p);
    // The naming card is opened right away so the owner can rename the bed.
    if (BedsOn) p.Conn.Send(new NetMsg { T = "sign", Id = s.Id, Text = "bed" });
}
    private void BedTouched(Player p, Structure s)
{
    if (s.Wild) { Toast(p, "An old bed. Nobody wakes here."); return; }
    if (s.OwnerId != p.Conn.UserId) { Toast(p, $"That is {s.OwnerName}'s bed."); return; }
    if (!BedsOn) { Toast(p, "Beds are only furniture on this server."); return; }
    p.Conn.Send(new NetMsg { T = "sign", Id = s.Id, Text = "bed" });
}
    private void OnBedCard(Player p, Structure s, NetMsg m)
{
    if (s.OwnerId != p.Conn.UserId || s.Wild) { Toast(p, $"That is {s.OwnerName}'s bed."); return; }
    if (!BedsOn) return;
    // Requests made from beyond SetReach+2 of a point one unit above the player are dropped
    // silently.
    if (Vector3.Distance(CenterOf(s), p.Pos + new Vector3(0, 1, 0)) > Beds.SetReach + 2) return;
    string name = Beds.CleanName(m.Lines is { Count: > 0 } lines ? lines[0] : null);
    bool wakes = m.Lines is not { Count: > 1 } l || l[1] != "0";
    // Resubmitting the same name and wake flag changes nothing and fires no event.
    if (name == BedName(s) && wakes == BedWakes(s)) return;
    if (_plugins.Listens<BedSetEvent>())
    {
        var e = new BedSetEvent { Structure = Handle(s), Name = name, Wake = wakes };
        // The change is abandoned when Ask returns false.
        if (!Ask(p, e)) return;
        name = Beds.CleanName(e.Name);
        wakes = e.Wake;
    }
    // The existing ready time is kept, so renaming does not reset the cooldown.
    SetBed(s, name, wakes, BedReadyAt(s));
    SendBeds(p);
    Toast(p, wakes ? $"\"{name}\": you can wake here when you die." : $"\"{name}\": you will not be offered this bed.");
}
    /// <summary>
    /// Wild beds and beds without an owner id are ignored.
    /// </summary>
    private void BedGone(Structure s)
{
    if (s.Piece != Piece.Bed || s.Wild || s.OwnerId.Length == 0) return;
    string name = BedName(s);
    var at = CenterOf(s);
    _players.TryGetValue(s.OwnerId, out var owner);
    if (owner != null)
    {
        // An online owner gets a queued news line when beds are on, and always gets a refreshed
        // bed list.
        if (BedsOn) _bedNews.Add((owner, $"Your bed \"{name}\" was destroyed."));
        SendBeds(owner, s);
    }
    else if (BedsOn)
    {
        string id = s.OwnerId;
        // An offline owner's lost bed names are kept in meta, at most 8 per owner, and only while
        // beds are on.
        _store.ChangeMeta(meta =>
        {
            meta.BedNotes ??= new();
            if (!meta.BedNotes.TryGetValue(id, out var notes)) meta.BedNotes[id] = notes = new();
            if (notes.Count < 8) notes.Add(name);
        });
    }
    if (_plugins.Listens<BedLostEvent>())
        Fire(new BedLostEvent { Owner = owner == null ? null : Handle(owner), OwnerName = s.OwnerName, Name = name, X = at.X, Y = at.Y, Z = at.Z });
}
    private void BedsJoin(Player p)
{
    SendBeds(p);
    // Notes are shown once and then removed from meta, so they do not repeat on the next join.
    if (_store.Meta.BedNotes is { } notes && notes.TryGetValue(p.Conn.UserId, out var lost) && lost.Count > 0)
    {
        Toast(p, lost.Count == 1 ? $"While you were away your bed \"{lost[0]}\" was destroyed." : $"While you were away your beds {string.Join(", ", lost.Select(n => $"\"{n}\""))} were destroyed.");
        string id = p.Conn.UserId;
        _store.ChangeMeta(meta => meta.BedNotes?.Remove(id));
    }
}
}
