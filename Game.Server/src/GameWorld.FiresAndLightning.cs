using System.Numerics;
using System.Text.Json;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

/// <summary>Plugins reach the world through this face: what happened and
/// why, what is where, who holds what, and the few things they may change.</summary>
public sealed partial class GameWorld
{
    private sealed class BalanceFace : IBalance
    {
        readonly GameWorld _w;
        public BalanceFace(GameWorld w) { _w = w; }
        /// <summary>
        /// A fresh list on each read.
        /// </summary>
        public IReadOnlyList<string> Keys { get => Balance.All.Select(e => e.Key).ToList(); }
        public bool Has(string key) => Balance.Find(key) != null;
        /// <summary>
        /// Reads by the entry's own key, so any form of the name that Find accepts gives the same
        /// value.
        /// </summary>
        public double Get(string key) { var e = Balance.Find(key) ?? throw new ArgumentException("There is no number called \"" + key + "\"."); return Balance.Get(e.Key); }
        public double Usual(string key) { var e = Balance.Find(key) ?? throw new ArgumentException("There is no number called \"" + key + "\"."); return e.Usual; }
        public string Note(string key) => Balance.Find(key)?.Note ?? "";
        /// <summary>
        /// One key in the map, and a refusal from SetBalance comes back as an ArgumentException
        /// carrying its message.
        /// </summary>
        public void Set(string key, double value) { var err = _w.SetBalance(new Dictionary<string, double?> { [key] = value }, "a plugin"); if (err != null) throw new ArgumentException(err); }
        /// <summary>
        /// A null value in the map is how a number is put back to the game's own.
        /// </summary>
        public void Reset(string key) { var err = _w.SetBalance(new Dictionary<string, double?> { [key] = null }, "a plugin"); if (err != null) throw new ArgumentException(err); }
    }
    private void FireTick(double now)
    {
        if (now < _nextFireCheck) return;
        float every = 5f; _nextFireCheck = now + every;
        // Weather only counts as wet when rain is allowed to douse fires, so with dousing off
        // nothing ever goes out from rain.
        bool raining = Raining && RainDouses;
        // Nothing wet, and nothing dried out a little: no fire to look after
        if (!raining && _soak.Count == 0 && !_campfires.Exists(f => f.Off)) return;
        // _soak holds one count per fire: seconds of soaking while the fire is lit, seconds of
        // drying while it is out.
        foreach (var f in _campfires.ToList())
        {
            var pos = CenterOf(f);
            bool wet = raining && OpenSky(pos.X, pos.Y, pos.Z);
            double left = _soak.GetValueOrDefault(f.Id);
            if (!f.Off)
            {
                // A lit fire that is no longer rained on dries off again by one check's worth, and
                // its entry goes once the count reaches zero.
                if (!wet) { if (left > 0) { left -= every; if (left > 0) _soak[f.Id] = left; else _soak.Remove(f.Id); } continue; }
                // Heavier rain soaks it quicker.
                left += every * Math.Clamp(_sky.Rain / 0.6f, 0.3f, 1.6f);
                // Each check adds 5 × clamp(Rain / 0.6, 0.3, 1.6) seconds. At Rain equal
                // to 0.6 that is 5 a check, so a DouseSeconds of 60 would take 12 checks.
                if (left < Weathers.DouseSeconds) _soak[f.Id] = left;
                else { _soak.Remove(f.Id); SetFire(f, false, "rain"); }
            }
            else if (!wet)
            {
                left += every;
                // When dousing is off, a fire that is out relights at the first dry check,
                // whatever RelightSeconds says.
                if (left < Weathers.RelightSeconds && RainDouses) _soak[f.Id] = left;
                else { _soak.Remove(f.Id); SetFire(f, true, "dry"); }
            }
            else _soak.Remove(f.Id);
        }
        // Drops counts whose structure id no longer exists, so _soak cannot grow with removed
        // fires.
        foreach (var id in _soak.Keys.Where(id => !_structById.ContainsKey(id)).ToList()) _soak.Remove(id);   // kindling taken
    }
    /// <summary>The one way a fire goes out or catches: through here, so a
    /// plugin is asked once and every player sees the same fire.</summary>
    void SetFire(Structure f, bool lit, string cause)
    {
        // Already in the asked state, so no event is raised and nothing is saved or sent.
        if (f.Off == !lit) return;
        if (_plugins.Listens<CampfireStateEvent>())
        {
            var ev = Fire(new CampfireStateEvent { Structure = Handle(f), Lit = lit, Cause = cause });
            if (ev.Cancelled) return;                              // the fire keeps what it was doing
        }
        f.Off = !lit;
        SaveStruct(f); SendStruct(f); // everyone watching sees it go out or catch
    }

    /// <summary>Where a strike lands: the highest thing in reach under open
    /// sky. A region may stop it, and a plugin may cancel it or change where
    /// it lands, how hard it hurts and how wide it reaches.</summary>
    private (Vector3 Pos, string Who)? Lightning(float x, float z, bool hurts, string cause)
    {
        float gy = Gen.HeightAt(x, z); // possibly revised below
        // The strike starts on the ground, or on the sea surface where the ground lies below it.
        Vector3 hit = new(x, Math.Max(gy, Gen.Sea(x, z)), z);
        string surface = gy < Gen.Sea(x, z) ? "water" : "ground";
        Player struckPlayer = null; Mob struckMob = null; Structure struckStructure = null;
        // A storm searches 16 around the point; any other cause searches 2.5.
        float range = cause == "storm" ? 16 : 2.5f;
        // Whatever stands or grows within reach takes the strike first: a tree
        // is the usual high point. A built structure counts by the roof over it.
        for (int cz = WorldGen.ChunkOf(z - range); cz <= WorldGen.ChunkOf(z + range); cz++)
        for (int cx = WorldGen.ChunkOf(x - range); cx <= WorldGen.ChunkOf(x + range); cx++)
        {
            long key = WorldGen.Key(cx, cz);
            _gone.TryGetValue(key, out var gone);
            foreach (var r in Nodes(cx, cz))
            {
                // Felled trees stay in the node list and are skipped through _gone.
                if (r.Kind != NodeKind.Tree || (gone?.ContainsKey(r.Index) ?? false)) continue;
                float dx = r.X - x, dz = r.Z - z, top = r.Y + r.Height;
                // A later candidate wins only when strictly higher, so on a tie trees beat
                // structures, which beat players, which beat creatures.
                if (dx * dx + dz * dz > range * range || top <= hit.Y || !OpenSky(r.X, r.Y + 0.2f, r.Z)) continue;
                hit = new(r.X, top, r.Z); surface = "tree"; struckPlayer = null; struckMob = null; struckStructure = null;
            }
            if (_structs.TryGetValue(key, out var built))
                foreach (var s in built)
                {
                    Vector3 c = CenterOf(s);
                    float dx = c.X - x, dz = c.Z - z;
                    if (dx * dx + dz * dz > range * range) continue;
                    // The strike takes the roof found over the structure's centre, and struckStructure
                    // becomes that roof, not necessarily s itself.
                    var under = RoofOver(c.X, -1e6f, c.Z);
                    if (under == null) continue;
                    var (roof, top) = under.Value;
                    if (top <= hit.Y) continue;
                    hit = new(c.X, top, c.Z); surface = "structure"; struckStructure = roof; struckPlayer = null; struckMob = null;
                }
        }
        foreach (var pl in _players.Values)
        {
            if (pl.Mode == GameMode.Creative) continue;       // in noclip nothing is under him
            Vector3 b = Body(pl); float dx = b.X - x, dz = b.Z - z, top = b.Y + 1.8f;
            // A body counts as 1.8 tall. Anyone more than 1 below the sea surface is passed over.
            if (dx * dx + dz * dz > range * range || top <= hit.Y || b.Y < Gen.Sea(b.X, b.Z) - 1 || !OpenSky(b.X, b.Y, b.Z)) continue;
            hit = new(b.X, top, b.Z); surface = "player"; struckPlayer = pl; struckMob = null; struckStructure = null;
        }
        foreach (var m in _mobs.Values)
        {
            if (m.Gone || m.Type.Swims) continue;          // swimmers are under the water
            // A creature counts as 1.1 tall.
            float dx = m.Pos.X - x, dz = m.Pos.Z - z, top = m.Pos.Y + 1.1f;
            if (dx * dx + dz * dz > range * range || top <= hit.Y || !OpenSky(m.Pos.X, m.Pos.Y, m.Pos.Z)) continue;
            hit = new(m.Pos.X, top, m.Pos.Z); surface = "creature"; struckMob = m; struckPlayer = null; struckStructure = null;
        }
        // Ground in reach that rises well above what was found takes the
        // strike instead.
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.PI * 2f / 8;
            // Eight points on a ring at 0.7 of the reach: 11.2 out for a storm, 1.75 otherwise.
            float nx = x + MathF.Cos(a) * range * 0.7f, nz = z + MathF.Sin(a) * range * 0.7f;
            float t = Gen.HeightAt(nx, nz);
            // Ground must stand more than 2.5 above the best find and not below zero, so a small
            // rise never steals a strike from a tree.
            if (t <= hit.Y + 2.5f || t < 0) continue;
            hit = new(nx, t, nz); surface = "ground"; struckPlayer = null; struckMob = null; struckStructure = null;
        }
        // How hard it hurts and how wide it reaches come from the weather,
        // not from the reach searched above.
        float hurt = hurts ? Weathers.StrikeDamage : 0, blast = Weathers.StrikeRadius;
        // A region may stop it, unless a plugin forced it. A plugin is asked
        // too, and may move the spot, the burn and how wide it reaches.
        if (cause != "plugin" && _regions.Off(hit.X, hit.Z, "lightning") != null) { _strikeStopped = "region"; return null; }
        if (_plugins.Listens<LightningStrikeEvent>())
        {
            var ev = Fire(new LightningStrikeEvent {
                X = hit.X, Y = hit.Y, Z = hit.Z, Damage = hurt, Radius = blast, Target = surface, Cause = cause,
                Player = struckPlayer == null ? null : Handle(struckPlayer), Mob = struckMob == null ? null : Handle(struckMob), Structure = struckStructure == null ? null : Handle(struckStructure) });
            if (ev.Cancelled) { _strikeStopped = "plugin"; return null; }
            // The sum is not finite if any coordinate is NaN or infinite, or if they overflow
            // together. The spot then stays where the search put it.
            if (float.IsFinite(ev.X + ev.Y + ev.Z)) hit = new(ev.X, ev.Y, ev.Z);
            // A non-finite damage or radius becomes 0, and either being 0 skips the blast below.
            hurt = float.IsFinite(ev.Damage) ? Math.Clamp(ev.Damage, 0, 10000) : 0;
            blast = float.IsFinite(ev.Radius) ? Math.Clamp(ev.Radius, 0, 40) : 0;
        }
        var flash = new NetMsg { T = "bolt", X = hit.X, Y = hit.Y, Z = hit.Z, A = Random.Shared.Next(1, 1000000), I = surface == "ground" || surface == "structure" || surface == "tree" ? 1 : 0 };
        foreach (var p in _players.Values)
        {
            float dx = p.Pos.X - hit.X, dz = p.Pos.Z - hit.Z;
            // The flash reaches everyone within 1400 across, measured from p.Pos, not from the
            // body used elsewhere.
            if (dx * dx + dz * dz < 1400 * 1400) p.Conn.Send(flash);
        }
        // Then the blast around where it struck.
        if (hurt > 0 && blast > 0)
        {
            // Walks copies, so the loops do not depend on the collections staying unchanged while
            // damage is dealt.
            foreach (var pl in _players.Values.ToList())
            {
                if (pl.Mode == GameMode.Creative) continue;
                var b = Body(pl); float d = MathF.Sqrt((b.X - hit.X) * (b.X - hit.X) + (b.Z - hit.Z) * (b.Z - hit.Z));
                // Only those no more than 0.5 above the strike point and no more than 14 below it,
                // under open sky, are hurt.
                if (d >= blast || b.Y > hit.Y + 0.5f || hit.Y - b.Y > 14 || !OpenSky(b.X, b.Y, b.Z)) continue;
                // The victim's own region shields him even from a strike a plugin forced.
                if (_regions.Off(b.X, b.Z, "lightning") != null) continue;
                // Damage falls from full at the centre to half at the edge. With hurt 20, blast 4
                // and d 2 that is 20 × (1 − 0.25) = 15.
                Hurt(pl, hurt * (1 - 0.5f * d / blast), "lightning", null, null, from: hit);
            }
            foreach (var m in _mobs.Values.ToList())
            {
                if (m.Gone) continue;
                float d = MathF.Sqrt((m.Pos.X - hit.X) * (m.Pos.X - hit.X) + (m.Pos.Z - hit.Z) * (m.Pos.Z - hit.Z));
                // Creatures have no region test; only players are shielded by regions.
                if (d >= blast || m.Pos.Y > hit.Y + 0.5f || hit.Y - m.Pos.Y > 14 || !OpenSky(m.Pos.X, m.Pos.Y, m.Pos.Z)) continue;
                HurtMob(m, hurt * (1 - 0.5f * d / blast));
            }
        }
        // A doused fire within reach catches.
        foreach (var f in _campfires.ToList())
        {
            if (!f.Off) continue;
            var p = CenterOf(f);
            // With blast at 0 no fire catches. The fire must lie within the radius, less than 1
            // above the strike point and less than 14 below it.
            if ((p.X - hit.X) * (p.X - hit.X) + (p.Z - hit.Z) * (p.Z - hit.Z) < blast * blast && hit.Y - p.Y > -1 && hit.Y - p.Y < 14 && OpenSky(p.X, p.Y, p.Z)) SetFire(f, true, "lightning");
        }
        return (hit, surface);
    }
        static readonly (float fx, float fz)[] BoatProbes = { (0, 1.6f), (-0.5f, 0.85f), (0.5f, 0.85f), (-0.6f, 0), (0.6f, 0), (-0.6f, -1.05f), (0.6f, -1.05f), (0, -1.1f) };
    static readonly JsonSerializerOptions PluginJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, IncludeFields = true };
    /// <summary>What a cast may bring up when nothing else says otherwise.</summary>
    static readonly CatchDef[] BuiltinCatches = { new("fish", 60), new("big_fish", 22, 3), new("wood", 6), new("hide", 3), new("cinder", 3, 1.5f), new("pearl", 2, 2), new("emberglass", 1, 4) };
    /// <summary>The HUD features a plugin may switch, each with the key
    /// the viewer knows it by.</summary>
    public static readonly (string Short, string Full)[] HudFeatures =
    {
        ("minimap", "minimap"), ("minimap-players", "minimap-players"),
        ("coordinates", "show-coordinates"), ("compass", "compass"), ("nametags", "name-tags"),
        ("thirdperson", "third-person"), ("cosmetics", "cosmetics"), ("pictures", "picture-frames"),
    };
    static readonly string[] ShapeWords = { "raise", "lower", "level", "smooth", "restore" };
    static readonly (string Command, string means)[] MarketHelp =
    {
        ("/market search <words>", "Look for plugins on the market"), ("/market info <id>", "What one plugin is, who made it and what it costs"),
        ("/market install <id> [--reload]", "Download a plugin into the plugins folder"), ("/market update [<id>|all] [--reload]", "Bring installed plugins up to the newest version"),
        ("/market remove <id|file> [--reload]", "Take a plugin out of the plugins folder"), ("/market list", "Every plugin file here, and where it came from"),
    };
    static readonly (int dx, int dz)[] PathDirs = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };
    /// <summary>
    /// The Work flag keeps a square from being queued more than once.
    /// </summary>
    void QueueWork(HSquare sq) { if (sq == null || sq.Work) return; sq.Work = true; _work.Add(sq); }
    static readonly string[] RoleForms =
    {
        "role list  -  Every role, highest first", "role info <role>  -  Its tag, colour, rank and permissions", "role create <role> [priority]  -  Make a new role", "role delete <role>  -  Remove a role",
        "role set <role> tag <text|none>  |  color <#RRGGBB|none>  |  priority <number>", "role allow <role> <permission>  -  Let the role do something", "role deny <role> <permission>  -  Forbid it, whatever the player's other roles say", "role clear <role> <permission>  -  Remove an allow or a deny",
        "role give <player> <role>  |  role take <player> <role>", "role default <role>  -  The role new players get",
        "role permissions  -  Every permission the server knows", "role reload  -  Read roles.yml again after editing it by hand",
    };
    static readonly DateTime Never = DateTime.MaxValue;
    /// <summary>What to leave at a camp.</summary>
    static readonly string[][] CampNotes =
    {
        new[] { "Gone north.", "Take what", "you need." },
        new[] { "Wolves at night.", "Keep the", "fire lit." },
        new[] { "Back by", "nightfall." },
        new[] { "The hills hide", "more than stone." },
        new[] { "Rest here.", "Leave it tidy." },
    };
    /// <summary>
    /// Read once when the type is first used, and only the exact value "1" turns it on.
    /// </summary>
    static readonly bool FlowLog = Environment.GetEnvironmentVariable("SURVIVAL_FLOWLOG") == "1";
    /// <summary>One balance number as a line: its value, the game's own
    /// where it differs, and its note.</summary>
    internal static string BalanceLine(BalanceEntry e)
    {
        double v = Balance.Get(e.Key);
        // Counts as unchanged within a relative 1e-9, or an absolute 1e-9 near zero. A usual value
        // of 1000 allows up to 1e-6 of difference.
        bool usual = Math.Abs(v - e.Usual) <= 1e-9 * Math.Max(1, Math.Abs(e.Usual));
        return $"{e.Key} = {Balance.Text(v)}{(usual ? "" : " (the game's own: " + Balance.Text(e.Usual) + ")")}{(e.Note.Length > 0 ? "  - " + e.Note : "")}";
    }
    /// <summary>Highest first, so the one that decides is the one named.</summary>
    internal static string RoleList(IReadOnlyCollection<string> roles) => roles == null || roles.Count <= 0 ? "no roles" : string.Join(", ", roles);
    /// <summary>A name trimmed and in lower case, for comparing.</summary>
    internal static string NormalizeKey(string s) => (s ?? "").Trim().ToLowerInvariant();
    /// <summary>The words of a command line from one on, joined again.</summary>
    private string JoinFrom(int from, ref CommandArgs a) => string.Join(' ', a.parts.Skip(from));
    /// <summary>A number the way the tools' other commands write one.</summary>
    internal static bool TryNumber(string s, out float v) => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && MathF.Abs(v) <= 3e6f;
    /// <summary>The named hologram a line has asked about, or nothing after
    /// saying what there is instead.</summary>
    private Holo PickHolo(ref CommandArgs a)
    {
        if (a.parts.Length < 3) { a.say("Name the hologram. " + a.sl + "holo list shows them."); return null; }
        var h = NamedHolo(a.parts[2]);
        if (h == null) a.say($"There is no hologram called {a.parts[2]}. {a.sl}holo list shows them.");
        return h;
    }
    /// <summary>May this item go on a belt? Only materials may.</summary>
    bool BeltTakes(string k) { var item = Item(k); return item != null && item.Type == ItemType.Material; }
    /// <summary>The structure with this id, if it still stands.</summary>
    Structure LiveStructure(string id) => id != null && _structById.TryGetValue(id, out var s) ? s : null;
    bool IsUncovered(Deposit d) => Gen.Uncovered(ref d);

    /// <summary>
    /// Path halving: each step points a node at its grandparent, so later finds are shorter. There
    /// is no rank, so union only links one root to the other.
    /// </summary>
    static int FindRoot(int i, ref PipeSets a) { int r; for (; a.parent[i] != i; i = r) a.parent[i] = r = a.parent[a.parent[i]]; return i; }
    static void Union(int i, int j, ref PipeSets a) { i = FindRoot(i, ref a); j = FindRoot(j, ref a); if (i != j) a.parent[i] = j; }
    /// <summary>
    /// The same halving over lineOf, which is kept apart from parent.
    /// </summary>
    static int FindLine(int i, ref PipeSets a) { int r; for (; a.lineOf[i] != i; i = r) a.lineOf[i] = r = a.lineOf[a.lineOf[i]]; return i; }

    /// <summary>What a tank can also be read as, while it has a pipe with it:
    /// one supply shared out. "No pipe joins it" when there is none attached.</summary>
    static string PipeLine(WaterNet net)
    {
        if (net?.Pipes is {Count: >0}) return $"LINE: {Litres(net.Rate)} OF {Litres(net.Limit)} L/S" + (net.Tanks.Count > 0 ? $"   TANKS {Litres(net.Stored)} / {Litres(net.Holds)} L" : "");
        return "NO PIPE JOINS IT";
    }
    /// <summary>A ruin's piece: mostly a wall, sometimes a low one, otherwise nothing.</summary>
    static Piece RuinPiece(ref Rng r, ref RuinKit a)
    {
        double x = r.Next();
        // A wall 62% of the time, a low wall 23% and nothing 15%.
        return x < 0.62 ? a.wall : x < 0.85 ? a.low : Piece.None;
    }
    /// <summary>One floor item or nothing: how often, and the range it comes from.</summary>
    static void RollLoot(ref Rng r, string item, double chance, int min, int max, ref LootRoll a)
    {
        if (r.Next() >= chance) { r.Next(); return; }   // the count is still drawn, so it lands where it did
        // Adds to any amount already rolled. If Next gives values in [0, 1), min 1 and max 3 give
        // 1, 2 or 3.
        a.loot[item] = a.loot.GetValueOrDefault(item) + min + (int)(r.Next() * (max - min + 1));
    }
    /// <summary>A plan's cell turned with the plot.</summary>
    static (int gx, int gz) TurnCell(int i, int j, ref PlotTurn a)
        => a.turn switch { 1 => (a.plan.D - 1 - j, i), 2 => (a.plan.W - 1 - i, a.plan.D - 1 - j), 3 => (j, a.plan.W - 1 - i), _ => (i, j) };
    /// <summary>
    /// Corners run 0..W rather than 0..W−1, hence no −1. With W 3, D 2 and turn 2, cell (0,0) goes
    /// to (2,1) and corner (0,0) goes to (3,2).
    /// </summary>
    static (int x, int z) TurnCorner(int i, int j, ref PlotTurn a)
        => a.turn switch { 1 => (a.plan.D - j, i), 2 => (a.plan.W - i, a.plan.D - j), 3 => (j, a.plan.W - i), _ => (i, j) };
    void FinishUse(string why, ref ItemUse a)
    {
        if (a.s.Spent) { a.by.Add(a.item.Id, 1); SendInv(a.by); }
        if (why != null) Hint(a.by, why);
    }

    private sealed class RecipeBook : IRecipes
    {
        readonly GameWorld _w;
        public RecipeBook(GameWorld w) { _w = w; }
        public IReadOnlyList<RecipeDef> All { get => _w._recipes.Select(ToDef).ToList(); }
        public IReadOnlyList<RecipeDef> For(string item) => _w._recipes.Where(r => r.Item == CleanId(item)).Select(ToDef).ToList();
        public RecipeDef Get(string id) { var r = _w._recipes.FirstOrDefault(x => x.Id == CleanId(id)); return r == null ? null : ToDef(r); }
        public string Add(RecipeDef recipe) => _w.AddRecipe(recipe ?? throw new ArgumentNullException(nameof(recipe)));
        public bool Remove(string id) => _w.RemoveRecipe(id);
        public RecipeDef Match(IReadOnlyList<string> cells)
        {
            // Only full 2×2 or 3×3 grids are matched; any other count finds nothing.
            if (cells == null || (cells.Count != 4 && cells.Count != 9)) return null;
            int size = cells.Count == 4 ? 2 : 3;
            var r = Recipes.Match(_w._recipes, cells, size);
            return r == null ? null : ToDef(r);
        }
    }

    sealed class Charge
    {
        public int Id;
        public Vector3 Pos;
        public string Item = "", Cause = "fuse";
        public Player By;
        public bool Thrown;
        public double At;
    }
    /// <summary>A craft that will take a while, while its materials are held.</summary>
    sealed class CraftJob
    {
        public RecipeInfo Recipe;
        public int Size, Left, Made;
        public string[] Cells = Array.Empty<string>();
        public Dictionary<string, int> Took = new();
        public bool Busy;
        public string Result = "";
        public int Amount;
        public float Secs;
        public double Ends;
    }
    /// <summary>Anything built or placed in the world.</summary>
    sealed partial class Structure
    {
        public Piece Piece;
        public int Gx, Y2, Gz, Rot;
        public int Cx, Cz;
        public float Dmg;                       // knocked off its hit points so far
        public int SentDmg;                     // whole hits the overlay has been told about
        public double RemoveAt;
        public string RemoveBy;
        public Dictionary<string, int> Store;
        public double DebtWood, DebtStone;
        public bool Free;
        public bool Wild;
        public bool Open;                        // a door: open
        public bool Flip;                        // a door: swung to the other side of its frame
        public List<ItemBox> Boxes;
        public string Label;                    // signs: the words shown
        public List<string> Lines;              // a sign's lines
        public double Hit;                      // when a blow last landed, so the next is one hit and not two
        public int Mat, Style, Tier;
        public int TierTo;                      // the tier an upgrade is working towards; 0 when it is not upgrading
        public double TierAt;                   // when it finishes, in server seconds
        public double TierSecs;                 // how long it takes, fixed when started
        public Dictionary<string, int> TierPaid; // what it cost, given back if it is taken down part-made
        public string TierNote;                 // what an upgrade was last refused for, said once in a while
        /// <summary>Small named facts a placeable keeps for the content that
        /// looks after it.</summary>
        public Dictionary<string, string> Data;
        /// <summary>The game content's own object for this placeable, kept
        /// and handed back unchanged until something says otherwise; nothing
        /// serializes it, because whatever it is, it is not this world's
        /// kind of data.</summary>
        public object Handle;
        public List<float> Span, Fr;
        public int Fid;
        /// <summary>What this belt carries.</summary>
        public List<BeltItem> Loads;
        public bool LoadsDirty, LoadsUnsaved;
        public double LoadsSent;                // last sent, rate limited
        public bool BoxDirty;
        public double HandAt;
        public Structure From;                  // what feeds this one, or nothing
        public Structure To;                    // the one whose boxes this one's output goes into
        /// <summary>The belt this one hands its output to.</summary>
        public Structure ToBelt;
        public float ToAt;                      // how far along that belt its output goes in
        public string Making;                   // what it is at, when it is of several
        public float Prog;                      // where the cycle is: 0 to 1
        public float Burn, BurnMax;
        public int Power;                       // the last answer from its circuit

        public int Skill;
        public PowerNet Net;                    // the circuit it feeds on while this stands
        public float Fill;                      // water in it
        public float Flow;                      // water its pipe is moving each second, network in minus out
        public bool Off;                        // switched off, or a fire gone out
        public float Cap, Rate;                 // litres held, litres drawn a second
        public string Crop;                     // what is growing here, or nothing
        public float Grow;                      // 0 bare to 1 ripe
        public float Wet, Dry;
        public WaterState Water;
    }

}
