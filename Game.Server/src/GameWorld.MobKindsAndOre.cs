using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Buffers;
using System.IO.Pipelines;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using Game.Plugins;
using Game.Server;
using Game.Shared;

namespace Game.Server;

/// <summary>
/// The whole world, in the server: its creatures, the ore buried in its ground and the pieces built on it.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>
    /// Picks one of the things about a mob. The wolf is a shape at the back; this is the word on it (and on
    /// <c>mob</c> in the chat), and a plugin may ask it too.
    /// </summary>
    void MobCommand(Player p, string[] parts, Action<string> say)
    {
        // The console has no slash before commands, so the usage text shows one only in chat.
        string head = p == null ? "" : "/";
        string sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";

        switch (sub)
        {
            case "types":
            case "kinds":
                say("Creatures this server has:");
                foreach (MobType t in _mobTypes.Values.OrderBy(t => t.Kind).ThenBy(t => t.Id))
                    say($"  {t.Id} - {Styled.Strip(t.Name)}, {t.Temper.ToString().ToLowerInvariant()}, "
                      + $"{t.Health:0} health" + (t.Damage > 0 ? $", bites for {t.Damage:0}" : "")
                      + (CaveKind(t) ? ", lives in caves" : t.Night ? ", night only" : "")
                      + (t.Weight <= 0 ? ", never appears by itself" : ""));
                return;

            case "count":
            case "list":
            case "":
                // The usage line appears only when a player types a bare mob command; the console,
                // list and count go straight to the counts.
                if (sub == "" && parts.Length <= 1 && p != null)
                    say($"{head}mob spawn <kind> [how many]   {head}mob list   {head}mob clear [kind]   {head}mob types");
                // Only creatures that came naturally count toward MobCap.
                int wild = _mobs.Values.Count(m => m.Cause == "natural");
                say($"{_mobs.Count} creature{(_mobs.Count == 1 ? "" : "s")} alive, {wild} of them wild (the cap for wild ones is {MobCap}).");
                foreach (var g in _mobs.Values.GroupBy(m => m.Type.Id).OrderByDescending(g => g.Count()))
                    say($"  {g.Count()} x {g.Key}");
                return;

            case "spawn":
            case "add":
            case "summon":
                // The console has no position, so it must give X and Z.
                if (parts.Length < 3) { say(head + "mob spawn <kind> " + (p == null ? "<x> <z> [how many]" : "[how many]")
                    + "   (kinds: " + head + "mob types)"); return; }
                string kind = parts[2].ToLowerInvariant();
                if (!_mobTypes.ContainsKey(kind)) { say($"There is no creature called {kind}. See: {head}mob types"); return; }
                Vector3 foot;
                int argFrom = 3;
                if (p == null)
                {
                    if (parts.Length < 5
                        || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float ax)
                        || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float az)
                        || MathF.Abs(ax) > NoGround || MathF.Abs(az) > NoGround) { say("mob spawn <kind> <x> <z> [how many]"); return; }
                    // The count argument moves from the fourth word to the sixth when X and Z are
                    // given.
                    foot = new Vector3(ax, 0, az); argFrom = 5;
                }
                else foot = p.Pos + Forward(p.Yaw) * 3f;
                if (parts.Length > argFrom && (!int.TryParse(parts[argFrom], out int howMany) || howMany < 1 || howMany > 50))
                { say("How many: 1 to 50."); return; }
                // int.Parse here cannot throw: the check above has already returned for any count
                // that does not parse or lies outside 1 to 50, and both calls read the number the
                // same way.
                int count = argFrom < parts.Length ? int.Parse(parts[argFrom]) : 1;
                int spawned = 0;
                for (int i = 0; i < count; i++)
                {
                    // A spread, so a hundred of them do not share one cell and stand on each other.
                    Vector3 at = i == 0 ? foot : foot + new Vector3(Random.Shared.NextSingle() * 6 - 3, 0, Random.Shared.NextSingle() * 6 - 3);
                    bool under = p != null && p.Under, keep = MobLayer(under);
                    // The foot the voice stood on is where everyone gets the first one; ones after it are
                    // only here if there is room for them. Standable reads the part of the world on that floor.
                    if (!Standable(at.X, at.Z)) at = foot;
                    // This sets MobLayer back to the value it returned, so the floor switch lasts
                    // only for the Standable check. SpawnMob is told the floor through its own
                    // argument.
                    MobLayer(keep);
                    if (SpawnMob(kind, at, "command", under) != null) spawned++;
                }
                say(spawned == 0 ? "Nothing appeared (a plugin said no, or the world is full of creatures)."
                                 : $"Spawned {spawned} x {Styled.Strip(_mobTypes[kind].Name).ToLowerInvariant()} at X {foot.X:0} Z {foot.Z:0}.");
                return;

            case "clear":
            case "kill":
            case "remove":
            case "butcher":
            {
                // A missing kind and "all" both leave only as null, which matches every kind.
                string only = parts.Length > 2 && parts[2].ToLowerInvariant() != "all" ? parts[2].ToLowerInvariant() : null;
                if (only != null && !_mobTypes.ContainsKey(only)) { say($"There is no creature called {only}. See: {head}mob types"); return; }
                // The list is copied before removing, since RemoveMob changes _mobs.
                List<Mob> gone = _mobs.Values.Where(m => only == null || m.Type.Id == only).ToList();
                foreach (Mob m in gone) RemoveMob(m, RemoveReason.Day, "removed");
                // The line about wild ones returning is added only when a cap is set and every
                // kind was cleared.
                say($"Removed {gone.Count} creature{(gone.Count == 1 ? "" : "s")}." + (MobCap > 0 && only == null ? " Wild ones come back by themselves." : ""));
                return;
            }

            default:
                say($"{head}mob spawn <kind> [how many]   {head}mob list   {head}mob clear [kind]   {head}mob types");
                return;
        }
    }

    // ------------------------------------------------------------------ mobs: local servers add their own kinds

    /// <summary>
    /// A mob's handle, kept with it so it holds its data and any lead tied to it: the engine's object, not a
    /// copy. Made when someone reaches for it, so a world nobody scripts never allocates one.
    /// </summary>
    IMob Handle(Mob m) => m.Handle ??= new MobHandle(this, m);

    /// <summary>
    /// A kind with no body is drawn as a wolf, and a scale of 0 or below draws at 1.
    /// </summary>
    static MobDef ToDef(MobType t) => new(t.Id, t.Name)
    {
        Temper = (MobTemper)t.Kind, Body = t.Body ?? "wolf", Scale = t.Scale <= 0 ? 1f : t.Scale,
        Color = Hex(t.Color), Color2 = Hex(t.Color2),
        // A kind offers its own shape only if it has one; the old ones never did, and a wolf is one anyway.
        Model = (t.Boxes ?? new List<ItemBox>()).Select(b => new ItemShape(b.X, b.Y, b.Z, b.W, b.H, b.D, Hex(b.C))
        { Material = ItemBox.MaterialName(b.M), Round = b.R }).ToList(),
        Health = t.Health, WalkSpeed = t.Walk, RunSpeed = t.Run, Damage = t.Damage, Reach = t.Reach, Cooldown = t.Cooldown,
        Sight = t.Sight, NightOnly = t.Night, LivesInCaves = t.Cave, Group = t.Group, SpawnWeight = t.Weight, Coins = t.Coins,
        Drops = t.Drops.Select(d => (d.Item, d.Min, d.Max)).ToList(),
        // A drop that is certain is not in the map, so what is here is only what falls less often than that.
        DropChance = t.Drops.Where(d => d.Chance < 1f).GroupBy(d => d.Item).ToDictionary(g => g.Key, g => g.First().Chance),
        // Riding: a sitting place makes a mob mountable, and the rest ride with it.
        Seats = t.Seats, NeedsSaddle = t.Saddle, Floats = t.Floats, RideSpeed = t.Speed,
        Fleece = t.Fleece, PacksAs = t.Packs,
        Swims = t.Swims, MinDepth = t.Depth, Lands = t.Lands, Shore = t.Shore,
    };

    /// <summary>
    /// Takes in a mob of this server's own, from the console (<c>mob kind ...</c>) or from a plugin through
    /// <see cref="IMobs"/>. It is kept until it is unregistered, so a plugin's kind outlives the frame it was
    /// made in. A mob already alive of the same id is changed, and so are the ones still to come.
    /// </summary>
    void RegisterMob(MobDef d)
    {
        // Everything is checked, clamped or cut down here, once, so nothing downstream needs to. A plugin is
        // not to be trusted about a number that draws a world.
        float Num(float v, float lo, float hi) => !float.IsFinite(v) ? lo : Math.Clamp(v, lo, hi);
        // A null id becomes empty and fails the rule below.
        string id = (d.Id ?? "").Trim().ToLowerInvariant();
        if (!ItemIdRule().IsMatch(id))
            throw new ArgumentException($"\"{d.Id}\" is not a creature id: use 2 to 32 of a-z, 0-9 and _.");
        if (string.IsNullOrWhiteSpace(d.Name)) throw new ArgumentException($"Creature {id} needs a name.");
        string body = (d.Body ?? "").Trim().ToLowerInvariant();
        // The body is trimmed and lowered before it is looked up, so a null body fails here.
        if (Array.IndexOf(Mobs.Bodies, body) < 0)
            throw new ArgumentException($"Creature {id}: \"{d.Body}\" is not a body. Use one of: {string.Join(", ", Mobs.Bodies)}.");

        // Num turns NaN or infinity into the low bound and clamps the rest. For example, Num(NaN,
        // 0.3, 4) is 0.3 and Num(10, 0.3, 4) is 4.
        var t = new MobType
        {
            Id = id, Name = Clip(d.Name, 32), Kind = Math.Clamp((int)d.Temper, 0, 2),
            // The body it is drawn with, and however big it is made.
            Body = body, Scale = Num(d.Scale, 0.3f, 4f), Custom = true, Color = Rgb(d.Color),
            Color2 = Rgb(d.Color2),
            Health = Num(d.Health, 1, 100000), Walk = Num(d.WalkSpeed, 0, 12),
            Run = Num(d.RunSpeed, 0, 14), Damage = Num(d.Damage, 0, 10000), Reach = Num(d.Reach, 0.5f, 8),
            Cooldown = Num(d.Cooldown, 0.3f, 60), Sight = Num(d.Sight, 0, 60), Night = d.NightOnly, Cave = d.LivesInCaves,
            Group = Math.Clamp(d.Group, 1, 8), Weight = Math.Clamp(d.SpawnWeight, 0, 100),
            Coins = Math.Clamp(d.Coins, 0, 1000000),
            // Sitting places and the rest: a mob with none is not mountable, so it needs no saddle either.
            Seats = Math.Clamp(d.Seats, 0, 4), Saddle = d.NeedsSaddle && d.Seats > 0, Floats = d.Floats,
            Fleece = ItemIdOrNull(d.Fleece), Packs = ItemIdOrNull(d.PacksAs),
            // A swimmer does not float, and only a swimmer lands; one that keeps to the shore neither swims nor floats.
            Swims = d.Swims && !d.Floats, Depth = Num(d.MinDepth, 0.4f, 40f),
            Lands = d.Swims && !d.Floats && d.Lands, Shore = d.Shore && !d.Swims && !d.Floats,
        };
        // A seatless mob rides at 0. A given ride speed is clamped to 0.5 to 30. Otherwise it
        // rides at its run speed but never below 1, so Run 0.6 rides at 1. A NaN ride speed fails
        // the > 0 test and also falls back to the run speed.
        t.Speed = t.Seats <= 0 ? 0 : d.RideSpeed > 0 ? Num(d.RideSpeed, 0.5f, 30f) : MathF.Max(t.Run, 1f);
        // The creature's own shape, clamped piece by piece; a plugin that offers none leaves its body drawn as it is.
        foreach (ItemShape b in (d.Model ?? new List<ItemShape>()).Take(32))
            (t.Boxes ??= new List<ItemBox>()).Add(new ItemBox(
                Num(b.X, -6f, 6f), Num(b.Y, -1f, 8f), Num(b.Z, -6f, 6f), Num(b.Width, 0.01f, 6f), Num(b.Height, 0.01f, 6f),
                Num(b.Depth, 0.01f, 6f), Rgb(b.Color), ItemBox.MaterialId(b.Material), b.Round < 0 ? -1f : Num(b.Round, 0, 1)));
        // At most 16 drops are read. A chance that is missing or not finite means a certain drop,
        // and max is raised to min, so (bone, 3, 1) drops exactly 3. A drop whose id does not pass
        // the rule is left out without an error.
        foreach ((string item, int min, int max) in (d.Drops ?? new()).Take(16))
        {
            string what = (item ?? "").Trim().ToLowerInvariant();
            float fall = d.DropChance != null && item != null && d.DropChance.TryGetValue(item, out float f) && float.IsFinite(f)
                ? Math.Clamp(f, 0f, 1f) : 1f;
            if (ItemIdRule().IsMatch(what))
                t.Drops.Add(new MobDrop(what, Math.Clamp(min, 0, 10000), Math.Clamp(Math.Max(min, max), 0, 10000), fall));
        }
        // A mob currently alive that stays this kind by their id is the one that was registered at the time;
        // changing an entry would otherwise leave those still at the shape they came in by.
        foreach (Mob m in _mobs.Values)
            if (m.Type.Id == id) { m.Type = t; m.Health = MathF.Min(m.Health, t.Health); m.Fresh = true; }
        // The order matters. The new kind is in the table before MobTypesChanged and ReviveLost
        // run, so owned creatures remembered as lost come back as this kind and not as one that is
        // gone.
        _mobTypes[id] = t; MobTypesChanged(); ReviveLost(id);
    }

    /// <summary>An item id as a plugin gave it, or null if it is empty or not a valid id.</summary>
    static string ItemIdOrNull(string id)
    {
        id = id?.Trim().ToLowerInvariant();
        return !string.IsNullOrEmpty(id) && ItemIdRule().IsMatch(id) ? id : null;
    }

    /// <summary>Takes a local kind back out; the fixed ones are the game's and stay. Mobs of it already out are
    /// put back into what it was, or gone.</summary>
    bool UnregisterMob(string id)
    {
        id = (id ?? "").Trim().ToLowerInvariant();
        // Unknown ids and built-in kinds return false, so the game's own kinds can never be taken
        // out.
        if (!_mobTypes.TryGetValue(id, out MobType old) || !old.Custom) return false;
        // A custom kind may share its id with a built-in one. Its mobs then go back to the
        // built-in kind instead of being removed.
        MobType fixedOne = Array.Find(Mobs.Builtin, b => b.Id == id);
        // The mobs are copied to a list because RemoveMob changes _mobs during the loop.
        foreach (Mob m in _mobs.Values.Where(m => m.Type.Id == id).ToList())
            if (fixedOne != null) { m.Type = fixedOne; m.Health = MathF.Min(m.Health, fixedOne.Health); m.Fresh = true; }
            else
            {
                // An owned creature is remembered as lost, so it can come back when its kind does.
                if (m.Owner != null) _herdLost.Add(Doc(m, Now));
                RemoveMob(m, RemoveReason.Far, "removed");
            }
        // The built-in entry goes back into the table; a kind with no built-in of its id is
        // dropped.
        if (fixedOne != null) _mobTypes[id] = fixedOne;
        else _mobTypes.Remove(id);
        MobTypesChanged();
        return true;
    }

    /// <summary>
    /// The plugins stopped: the creatures they made and the kinds they registered go with them, and no
    /// handle or data of theirs is kept on the creatures that stay.
    /// </summary>
    void DropPluginMobs()
    {
        // Plugin-made creatures go first, then the kinds. Unregistering a kind may revert its mobs
        // to a built-in or remove them, and only what survives both has its handle and data
        // cleared.
        foreach (Mob m in _mobs.Values.Where(m => m.Cause == "plugin").ToList()) RemoveMob(m, RemoveReason.Far, "stopped");
        // The ids are copied out first because UnregisterMob changes _mobTypes while this loops.
        foreach (string id in _mobTypes.Values.Where(t => t.Custom).Select(t => t.Id).ToList()) UnregisterMob(id);
        foreach (Mob m in _mobs.Values) { m.Handle = null; m.Data = null; }
        ResetCatches();
    }

    // ------------------------------------------------------------------ buried ore

    /// <summary>
    /// Reads whether ore lies buried and how deep a spade reaches (server.properties), and says in the log
    /// when that cuts the deepest deposits short.
    /// </summary>
    void LoadOre()
    {
        bool on = Props?.Bool("buried-ore") ?? true;
        // The spade's reach is terraform-depth clamped to 0 to 64, less half a metre. For example,
        // 20 gives 19.5. With no properties file, LandLimit is used instead.
        float limit = (Props != null ? (float)Math.Clamp(Props.Number("terraform-depth"), 0d, 64d) : LandLimit) - 0.5f;
        Gen.SetBuried(on, limit);
        // LoadOre can run again, and this flag keeps the cache-clearing handler from being added
        // more than once.
        if (!_oreWatch)
        {
            _oreWatch = true;
            Balance.Changed += () => _nodeCache.Clear();
        }
        if (!on)
        {
            _log.LogInformation("Buried ore is switched off (server.properties: buried-ore=false): the better " +
                                "ore is where it used to be, in the caves, or on the surface of a world without them");
            return;
        }
        if (limit < OreRules.EmberglassDepthMax)
            _log.LogInformation("Buried ore: a spade digs {Reach:0.#} m here (terraform-depth), so no deposit lies deeper than that; set terraform-depth to {Full:0} or more for the full depths",
                limit, MathF.Ceiling(OreRules.EmberglassDepthMax + 0.5f));
    }

    /// <summary>
    /// The deposits one shift covers: lying over it, or too near to dig cleanly, and not one a guard keeps.
    /// Read before the shift, because going away is what puts a seam into the open.
    /// </summary>
    List<Deposit> OreCovered(float x, float z, float radius)
    {
        // The extra 4 m takes in deposits near the edge of the shift. Variant 0 asks for every
        // kind.
        var covered = Gen.DepositsNear(x, z, radius + 4, 0);
        covered.RemoveAll(d => Protected(d.X, d.Z));
        return covered;
    }

    /// <summary>
    /// Of what a shift covered, the ones it put in the open, which are taken through <see cref="Fire{T}()"/> and a plugin
    /// can refuse. False if one said no.
    /// </summary>
    bool OreAsk(Player p, List<Deposit> covered, out List<Deposit> struck)
    {
        struck = new List<Deposit>();
        foreach (Deposit d in covered)
        {
            // Uncovered takes its deposit by ref, so it is given a copy and the covered list is
            // left as read.
            Deposit now = d;
            if (!Gen.Uncovered(ref now)) continue;
            struck.Add(now);
            // With no listener no event is built, but the deposit still counts as struck.
            if (!_plugins.Listens<OreUncoverEvent>()) continue;
            var e = Fire(new OreUncoverEvent
            {
                Player = p == null ? null : Handle(p), Kind = now.Item, Name = now.Name,
                X = now.X, Y = now.Y, Z = now.Z, Depth = now.Depth, MinedOut = OreEmpty(now),
            });
            // One refusal stops the whole shift. At that point struck holds only the deposits
            // checked before it.
            if (e.Cancelled) { if (p != null && !string.IsNullOrWhiteSpace(e.Reason)) Hint(p, e.Reason); return false; }
        }
        return true;
    }

    /// <summary>True if this deposit's ore was already dug out: nothing is left to give.</summary>
    bool OreEmpty(in Deposit d) =>
        _gone.TryGetValue(WorldGen.Key(WorldGen.ChunkOf(d.X), WorldGen.ChunkOf(d.Z)), out Dictionary<int, DateTime> g)
        && g.ContainsKey(d.Index);

    /// <summary>
    /// What the shift brought to light: a sound where it was struck, the one who struck it told so, and the
    /// first to strike a deposit paid for it, once.
    /// </summary>
    void OreFound(Player p, List<Deposit> struck)
    {
        foreach (Deposit d in struck)
        {
            // A dug-out deposit only gets a hint: no sound, no toast and no reward.
            if (OreEmpty(d))
            {
                if (p != null) Hint(p, $"There was {d.Name} here. Somebody dug it out; it will be a while before the ground gives more.");
                continue;
            }
            var spot = new Vector3(d.X, Gen.HeightAt(d.X, d.Z), d.Z);
            Sound("hitore" + (d.Variant + 1), spot, 1f, 0.8f);
            // A shift with no player, from the console, still makes the sound but stops there.
            if (p == null) continue;
            Toast(p, $"You struck {d.Name}, {d.Depth:0.#} m down.");
            // Add returns false for a chunk key and deposit index already seen, so each deposit
            // pays only its first finder. The XP is round(OreWorth × UncoverXp), with UncoverXp
            // clamped to 0 to 100.
            if (_oreFound.Add((WorldGen.Key(WorldGen.ChunkOf(d.X), WorldGen.ChunkOf(d.Z)), d.Index)) && OreRules.UncoverXp > 0)
                Earn(p, (int)MathF.Round(Levels.OreWorth(d.Variant) * Math.Clamp(OreRules.UncoverXp, 0, 100)), "uncover");
            _log.LogInformation("{Player} dug out {Ore} at {X:0},{Z:0}, {Depth:0.#} m down", p.Conn.Name, d.Name, d.X, d.Z, d.Depth);
        }
    }

    /// <summary>
    /// How much a dig counts for: 1 is all of it. The deeper the ground is already dug below its natural
    /// height, the less each dig gives.
    /// </summary>
    float DigShare(float x, float z)
    {
        if (!Gen.Buried) return 1f;
        // How far the ground here lies below where it was made.
        float ground = Gen.HeightAt(x, z);
        // Ground above its natural height gives 0 here, so building up never makes digging harder.
        // For example, natural 10, ground 7 and DigHarder 0.5 gives 1 / (1 + 3 × 0.5) = 0.4.
        float below = MathF.Max(0f, Gen.NaturalAt(x, z) - ground);
        return 1f / (1f + below * Math.Clamp(OreRules.DigHarder, 0f, 10f));
    }

    /// <summary>Buried ore as a plugin may see it: what it is, where it lies, whether worked out.</summary>
    DepositInfo DepositFace(in Deposit d)
    {
        // A copy is needed because d is passed by in and Uncovered takes it by ref.
        Deposit seen = d;
        return new DepositInfo(
            d.Item, d.Name, d.X, d.Y, d.Z, d.Depth,
            MathF.Max(0f, Gen.HeightAt(d.X, d.Z) - d.Y), Gen.Uncovered(ref seen), OreEmpty(d));
    }

    /// <summary>
    /// The buried ore of one kind near a point, for the server's own plugins. Empty for a kind that is not
    /// one, and for a point or radius that is not a number.
    /// </summary>
    IReadOnlyList<DepositInfo> PluginDeposits(float x, float z, float radius, string kind)
    {
        // One test covers all three values, because NaN or infinity in any of them makes the sum
        // non-finite.
        if (!float.IsFinite(x + z + radius)) return Array.Empty<DepositInfo>();
        int wanted = OreVariant(kind);
        // An unknown kind gives -1 and an empty list. An empty kind gives 0 and asks for deposits
        // of every kind.
        if (wanted < 0) return Array.Empty<DepositInfo>();
        return Gen.DepositsNear(x, z, radius, wanted).Select(d => DepositFace(d)).ToList();
    }

    /// <summary>
    /// The ore kind an id means, 1 to 3; no id at all means every kind (0), and any other id is not a kind
    /// of ore (<c>-1</c>).
    /// </summary>
    static int OreVariant(string kind) => (kind?.Trim().ToLowerInvariant()) switch
    {
        null or "" => 0, "tawnite" or "tawnite_ore" => 1, "veldrite" or "veldrite_ore" => 2, "emberglass" => 3,
        _ => -1,
    };

    /// <summary>
    /// The deposits round the player who typed <c>/deposits</c>.
    /// </summary>
    void DepositsCommand(Player p, string[] parts, Action<string> say)
    {
        if (!Gen.Buried) { say("This world keeps no ore buried (server.properties: buried-ore=false)."); return; }
        if (p == null) { say("deposits is typed in the game: it lists what lies buried round where you stand."); return; }
        // A radius that does not parse falls back to 64. A given one is clamped to
        // 8 to 256.
        float r = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            ? Math.Clamp(v, 8, 256) : 64f;
        List<Deposit> found = Gen.DepositsNear(p.Pos.X, p.Pos.Z, r, 0);
        if (found.Count == 0) { say($"Nothing lies buried within {r:0} m of here."); return; }
        say($"{found.Count} deposit{(found.Count == 1 ? "" : "s")} within {r:0} m:");
        // The heading counts every deposit found, but only the first 12 are listed.
        foreach (Deposit d in found.Take(12))
        {
            DepositInfo info = DepositFace(d);
            say($"  {d.Name} at {d.X:0.0},{d.Z:0.0}: {d.Depth:0.0} m under the ground (lies at {d.Y:0.0})"
                + (info.MinedOut ? ", dug out" : info.Uncovered ? ", in the open" : $", {info.ToDig:0.0} m still over it"));
        }
    }

    // ------------------------------------------------------------------ picture frames

    /// <summary>
    /// A player typed a link into a frame: checked against who owns it, the hosts this server takes pictures
    /// from and the plugins, then hung. An empty link empties the frame.
    /// </summary>
    void OnPicture(Player p, Structure s, string typed)
    {
        if (!MayEdit(p, s)) { Toast(p, "That frame belongs to " + s.OwnerName + "."); return; }
        // Clean returns null with a reason for a link it refuses, and an empty string for an empty
        // frame.
        string url = PictureLinks.Clean(typed, out string why);
        if (url == null) { Toast(p, why); return; }
        // Emptying a frame skips the switch and host checks, so it works even with pictures
        // switched off.
        if (url.Length > 0)
        {
            if (_hudOff.Contains("pictures")) { Toast(p, "Pictures are switched off on this server."); return; }
            // A player with build.anypicture may hang a picture from any host.
            if (!PictureLinks.Allowed(url, PictureHosts) && !Can(p, "build.anypicture"))
            {
                Toast(p, PictureHosts.Length == 0 ? "This server takes no pictures from the web."
                                                  : "Not from there. This server takes pictures from: " + PictureHosts);
                return;
            }
        }
        if (_plugins.Listens<PictureChangeEvent>())
        {
            // Plugins see an empty frame as a null Url.
            var e = new PictureChangeEvent { Structure = Handle(s), Url = url.Length == 0 ? null : url };
            if (!Ask(p, e)) return;
            // Whatever a plugin put in Url goes through Clean again. If Clean refuses it, nothing
            // changes and the player gets no toast.
            string changed = PictureLinks.Clean(e.Url, out _);
            if (changed == null) return;
            url = changed;
        }
        SetPicture(s, url);
        Toast(p, url.Length == 0 ? "The frame is empty." : "Picture hung.");
    }

    void SetPicture(Structure s, string url)
    {
        // An empty link is stored as null Lines rather than as an empty line.
        s.Lines = url.Length == 0 ? null : new List<string> { url };
        // The frame is saved before it is sent.
        SaveStruct(s);
        SendStruct(s);
    }

    // ------------------------------------------------------------------ waterworks

    /// <summary>How much a piece holds: its own figure, or the one for its kind.</summary>
    static float Holds(Structure s) => s.Cap > 0 ? s.Cap : Waterworks.Holds(s.Piece);

    /// <summary>How fast a piece moves water: its own figure, or the one for its kind.</summary>
    static float RateOf(Structure s) => s.Rate > 0 ? s.Rate : s.Piece switch
    {
        Piece.Pump => 5f,
        Piece.Crank => Waterworks.CrankLitres,
        Piece.Sprinkler => Waterworks.SprinklerFlow,
        Piece.Spout => Waterworks.SpoutFlow,
        Piece.Battery => Waterworks.BatteryIn,
        _ => 0f,
    };

    static Vector3 PortOf(Structure s) => Placing.At(s.Fr, Waterworks.Port(s.Gx, s.Y2, s.Gz));

    /// <summary>
    /// Each grid cell is 2 units wide and Y2 counts half units. For example, Gx 3 gives X 7, and Y2
    /// 4 gives a height of 2.
    /// </summary>
    static Vector3 FootOf(Structure s) => Placing.At(s.Fr, new Vector3(s.Gx * 2f + 1f, s.Y2 * 0.5f, s.Gz * 2f + 1f));
}
