/*
 * Lets players pick up portable pieces, generates abandoned "wild" sites as chunks come into
 * range, plays sounds and keeps per-player activity tallies. Site generation runs from SitesAround
 * to TrySite to PlaceSite. PlaceSite checks the terrain and surroundings, builds a layout with
 * Blueprint and loot with LootFor, and places each part through WildPiece, which indexes, stores
 * and broadcasts it. The tally methods share _tally and _hereSince under _tallyGate. TakeTally
 * drains the rows, and ReturnTally merges a drained batch back.
 */
using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
  private void OnLift(Player p, NetMsg m)
  {
    if (m.Id == null || !_structById.TryGetValue(m.Id, out var s)) return;
    var now = Now;
    // LastUse is updated before the range, permission and damage checks, so a rejected attempt
    // still starts a new 0.2 cooldown.
    if (now - p.LastUse < 0.2) return;
    p.LastUse = now;
    var def = Defs.Pieces[(int)s.Piece];
    var label = def.Name.ToLowerInvariant();
    var at = CenterOf(s);
    // Reach is measured from a point one unit above the player's position. Anything farther than
    // 6.5 is ignored without a message.
    if (Vector3.Distance(at, p.Pos + new Vector3(0f, 1.0f, 0f)) > 6.5f) return;
    // Non-portable pieces, and materials rated above 1, have to be broken instead of lifted.
    if (!Defs.Portable(s.Piece) || Materials.Of(s.Piece, s.Mat) > 1)
    {
      Hint(p, "A " + Materials.Name(s.Piece, s.Mat).ToLowerInvariant() + " is taken down, not picked up: click it.");
      return;
    }
    var blocked = _regions.Off(at.X, at.Z, "build");
    if (blocked != null && !Can(p, "build.regions"))
    {
      Toast(p, "Building is off in " + blocked.Name + ".");
      return;
    }
    // Holders of build.remove.any skip the claim, ownership and build.remove checks entirely.
    if (!Can(p, "build.remove.any"))
    {
      var on = BlockedBy(p, at);
      if (on != null) { Toast(p, "This area is claimed by " + on.OwnerName + "."); return; }
      // Wild pieces pass the ownership test for anyone. Owned pieces pass only for their owner or
      // when the spot lies on some claim.
      if (!s.Wild && s.OwnerId != p.Conn.UserId && !OnAnyClaim(p, at))
      { Toast(p, $"That {label} belongs to {s.OwnerName}."); return; }
      if (!Can(p, "build.remove")) { Toast(p, "You don't have permission to take things down."); return; }
    }
    var st = s.Store;
    // A store whose entries all total zero counts as empty.
    if (st != null && st.Count > 0 && st.Values.Sum() > 0)
    { Toast(p, "Empty the " + label + " before you pick it up."); return; }
    if (s.Hit > 0) { Toast(p, "The " + label + " is damaged. Mend it before you pick it up."); return; }
    // An item is handed back only for non-Free pieces outside creative mode, so the bag-room check
    // applies only then.
    var wanted = !s.Free && p.Mode != GameMode.Creative;
    if (wanted && p.Get(def.Id) >= p.Room(def.Id))
    { Hint(p, "Your bag is full: no slot has room for it."); return; }
    // Both gates must pass before Destroy runs. If either returns false, the piece stays and
    // nothing is given.
    if (!HeldLong(p, s, true, at)) return;
    if (!Breaking(s, p, "pickup")) return;
    Destroy(s);
    if (wanted) { p.Add(def.Id, 1); OweBuild(p); }
    p.Dirty = true;
    SendInv(p);
  }

  /// <summary>
  /// Builds a site layout on a small cell grid W by D. It draws from rng in a fixed order, so the
  /// same seed always gives the same layout and leaves rng at the same point for LootFor.
  /// </summary>
  private static Plan Blueprint(string kind, bool stone, ref Rng rng)
  {
    var plan = new Plan { Kind = kind };
    var floor = stone ? Piece.StoneFloor : Piece.Floor;
    var wall = stone ? Piece.StoneWall : Piece.Wall;
    var lowWall = stone ? Piece.LowStoneWall : Piece.LowWall;
    var kit = new RuinKit { wall = wall, low = lowWall };
    var beam = stone ? Piece.StoneBeam : Piece.Beam;
    var roof = stone ? Piece.StoneRoof : Piece.Roof;
    var brace = stone ? Piece.StoneBrace : Piece.Brace;
    if (kind == "cabin")
    {
      plan.W = 2; plan.D = 3;
      for (var row = 1; row <= 2; row++)
        for (var c = 0; c < 2; c++)
          plan.Add(floor, c, row, 0, 0, false);
      plan.Add(stone ? Piece.StoneEdge : Piece.Edge, 0, 1, 0, 0, false);
      plan.Add(stone ? Piece.StoneCorner : Piece.Corner, 1, 1, 0, 0, false);
      var perim = (new (int x, int z, int rot)[]
      { (0, 2, 2), (1, 2, 2), (0, 1, 3), (0, 2, 3), (1, 1, 1), (1, 2, 1) });
      foreach (var (x, z, rot) in perim)
        if (rng.Next() > 0.10) plan.Add(wall, x, z, 0, rot, false);
      for (var x = 0; x < 2; x++)
      {
        if (rng.Next() > 0.12) plan.Add(roof, x, 1, 5, 2, false);
        if (rng.Next() > 0.12) plan.Add(roof, x, 2, 5, 0, false);
      }
      plan.Add(Piece.Chest, 1, 2, 0, 0, true);
      plan.Ground(Piece.Campfire, 0, 0, 0, false);
      plan.Ground(Piece.BiscuitSmall, 1, 0, 0, false);
    }
    else if (kind == "tower")
    {
      plan.W = 1; plan.D = 2;
      for (var z = 0; z <= 1; z++)
        for (var x = 0; x <= 1; x++)
        {
          plan.Corner(beam, x, z, 0, false);
          plan.Corner(beam, x, z, 5, false);
        }
      plan.Add(floor, 0, 0, 5, 0, false);
      plan.Add(floor, 0, 0, 10, 0, false);
      plan.Add(stone ? Piece.StoneLantern : Piece.Lantern, 0, 1, 0, 0, false);
      plan.Add(brace, 0, 0, 5, 0, false);
      plan.Add(brace, 0, 0, 5, 1, false);
      plan.Add(brace, 0, 0, 5, 3, false);
      plan.Add(Piece.Chest, 0, 0, 5, 0, true);
    }
    else if (kind == "outpost")
    {
      plan.W = 3; plan.D = 3;
      for (var row = 0; row < 3; row++)
        for (var c = 0; c < 3; c++)
          if (rng.Next() > 0.15 || (c == 1 && row == 1)) plan.Add(floor, c, row, 0, 0, false);
      for (var c = 0; c < 3; c++)
      {
        // The front-middle edge is always a solid block, and the other edges come from RuinPiece.
        var a = c == 1 ? (stone ? Piece.StoneBlock : Piece.Block) : RuinPiece(ref rng, ref kit);
        var b = RuinPiece(ref rng, ref kit);
        var d = RuinPiece(ref rng, ref kit);
        var e = RuinPiece(ref rng, ref kit);
        // A negative RuinPiece result means no piece in that spot.
        if (a >= 0) plan.Add(a, c, 0, 0, 0, false);
        if (b >= 0) plan.Add(b, c, 2, 0, 2, false);
        if (d >= 0) plan.Add(d, 0, c, 0, 3, false);
        if (e >= 0) plan.Add(e, 2, c, 0, 1, false);
      }
      plan.Corner(beam, 0, 0, 0, false);
      plan.Corner(beam, 3, 0, 0, false);
      plan.Corner(beam, 0, 3, 0, false);
      plan.Corner(beam, 3, 3, 0, false);
      plan.Add(Piece.Chest, 1, 1, 0, 0, true);
      plan.Add(Piece.BiscuitSmall, 2, 0, 0, 0, false);
      plan.Add(Piece.Campfire, 0, 2, 0, 0, false);
      plan.Add(Piece.CampTicket, 2, 2, 0, 0, false);
    }
    else if (kind == "circle")
    {
      plan.W = 3; plan.D = 3;
      plan.Flat = 2.2f;
      var stones = (new (int x, int z)[]
      { (1, 0), (2, 0), (0, 1), (0, 2), (3, 1), (3, 2), (1, 3), (2, 3) });
      foreach (var (x, z) in stones)
        if (rng.Next() > 0.08) plan.Corner(Piece.StoneBeam, x, z, 0, true);
      plan.Ground(Piece.Campfire, 1, 1, 0, false);
      plan.Ground(Piece.Chest, 1, 2, 0, true);
    }
    else
    {
      plan.Kind = "camp";
      plan.W = 3; plan.D = 2;
      plan.Flat = 0.9f;
      plan.Add(Piece.Roof, 0, 0, 0, 1, false);
      plan.Add(Piece.Roof, 1, 0, 0, 3, false);
      plan.Ground(Piece.Campfire, 2, 1, 0, false);
      plan.Ground(Piece.Chest, 0, 1, 0, true);
      plan.Ground(Piece.BiscuitSmall, 2, 0, 0, false);
      plan.Ground(Piece.Sign, 1, 1, 2, false,
        CampNotes[(int)(rng.Next() * CampNotes.Length) % CampNotes.Length]);
    }
    return plan;
  }

  /// <summary>
  /// Rolls a loot table for a site kind. Each roll adds to any amount the id already has.
  /// </summary>
  private static Dictionary<string, int> LootFor(string kind, string biome, ref Rng rng)
  {
    var loot = new Dictionary<string, int>();
    void T(ref Rng r, string id, double chance, int lo, int hi)
    {
      // The amount is uniform over lo..hi inclusive. For lo 2 and hi 6, the draw times 5 truncates
      // to 0..4, giving 2..6.
      var amt = lo + (int)(r.Next() * (hi - lo + 1));
      // The chance draw happens only when amt is positive. Every table here has lo of at least 1,
      // so both draws are always consumed.
      if (amt > 0 && r.Next() < chance) loot[id] = (loot.GetValueOrDefault(id)) + amt;
    }
    T(ref rng, "torch", 0.9, 1, 3);
    T(ref rng, "cinder", 0.8, 2, 6);
    if (kind == "cabin")
    {
      T(ref rng, "wood", 1, 10, 24); T(ref rng, "roast_meat", 0.7, 1, 3); T(ref rng, "hide", 0.6, 2, 5);
      T(ref rng, "axe", 0.35, 1, 1); T(ref rng, "pickaxe", 0.35, 1, 1); T(ref rng, "tawnite_ore", 0.4, 2, 5);
      T(ref rng, biome == "tundra" ? "hide_coat" : "bark_vest", 0.3, 1, 1);
    }
    else if (kind == "tower")
    {
      T(ref rng, "spear", 0.6, 1, 1); T(ref rng, "berries", 0.8, 4, 9); T(ref rng, "tawnite_ore", 0.6, 2, 6);
      T(ref rng, "tawnite", 0.3, 1, 2); T(ref rng, "stone", 0.8, 6, 16);
    }
    else if (kind == "outpost")
    {
      T(ref rng, "stone", 1, 12, 30); T(ref rng, "tawnite", 0.6, 1, 3);
      T(ref rng, "sword", 0.3, 1, 1); T(ref rng, "veldrite_ore", 0.3, 1, 3);
      T(ref rng, "emberglass", 0.07, 1, 1);
      T(ref rng, "stone_helmet", 0.2, 1, 1);
    }
    else if (kind == "circle")
    {
      T(ref rng, "veldrite_ore", 0.6, 2, 4); T(ref rng, "emberglass", 0.3, 1, 2);
      T(ref rng, "tawnite", 0.5, 1, 3); T(ref rng, "woodcap", 0.5, 2, 6);
    }
    else
    {
      T(ref rng, "wood", 1, 6, 14); T(ref rng, "berries", 0.8, 3, 8);
      T(ref rng, "club", 0.25, 1, 1); T(ref rng, "meat", 0.4, 1, 3);
    }
    return loot;
  }

  /// <summary>
  /// Rounds toward negative infinity, where integer division would round toward zero. So
  /// FloorDiv(-1, 4) is -1, not 0.
  /// </summary>
  private static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

  /// <summary>
  /// Visits every site square that overlaps the chunks within 4 of (cx, cz).
  /// </summary>
  private void SitesAround(int cx, int cz)
  {
    if (!GenerateSites) return;
    var any = false;
    for (var sz = FloorDiv(cz - 4, SiteChunks); sz <= FloorDiv(cz + 4, SiteChunks); sz++)
      for (var sx = FloorDiv(cx - 4, SiteChunks); sx <= FloorDiv(cx + 4, SiteChunks); sx++)
      {
        // A square is marked as visited before it is tried, so a square that fails or throws is
        // never tried again.
        if (!_sites.Add(WorldGen.Key(sx, sz))) continue;
        any = true;
        try { TrySite(sx, sz); }
        catch (Exception e) { _log.LogError(e, "Could not build a place at square {X}, {Z}", sx, sz); }
      }
    // Metadata is rewritten only when a new square was marked, and it gets a snapshot list rather
    // than the live set.
    if (!any) return;
    var all = _sites.ToList();
    _store.ChangeMeta(m => m.Sites = all);
  }

  private void TrySite(int sx, int sz)
  {
    // The seed depends only on the square and the world seed, so a square gives the same result
    // whatever order it is reached in.
    var rng = new Rng(Hash.H2(sx, sz, Gen.Seed ^ 0x51735));
    if (rng.Next() > SiteChance) return;
    // Up to four candidate points are tried. The first one PlaceSite accepts ends the search.
    for (var attempt = 0; attempt < 4; attempt++)
    {
      // Keeps the point 0.25 chunks inside each side of its square, then scales chunks to
      // world units.
      var x = (sx * SiteChunks + 0.25f + rng.NextF() * (SiteChunks - 0.25f * 2)) * 64f;
      var z = (sz * SiteChunks + 0.25f + rng.NextF() * (SiteChunks - 0.25f * 2)) * 64f;
      // The mask keeps the quarter-turn in 0..3 even if the draw times 4 reaches 4.
      var turn = (int)(rng.Next() * 4) & 3;
      var pick = rng.Next();
      var sub = (uint)(rng.Next() * 4294967295.0);
      if (PlaceSite(x, z, turn, pick, sub)) return;
    }
  }

  /// <summary>
  /// Returns false to let TrySite try another point. Returns true once the spot is used up,
  /// including when a plugin cancels.
  /// </summary>
  private bool PlaceSite(float x, float z, int turn, double pick, uint sub)
  {
    // Sites stay more than 75 units from the origin and from spawn.
    if (x * x + z * z < 75 * 75) return false;
    if (Vector2.DistanceSquared(new Vector2(x, z), _spawn) < 75 * 75) return false;
    var biome = Gen.BiomeName(x, z);
    var y = Gen.HeightAt(x, z);
    if (y < 1f) return false;
    if (Gen.Caves && Gen.CaveOpenAt(x, z, 18f)) return false;
    // High ground (above 24) picks only circle or camp. Otherwise the biome shifts the odds. For
    // example, in the desert a pick of 0.5 lies in [0.45, 0.7), which gives a tower.
    var kind = y > 24f ? (pick < 0.6 ? "circle" : "camp")
      : biome == "desert" ? (pick < 0.45 ? "outpost" : pick < 0.7 ? "tower" : "camp")
      : biome == "tundra" ? (pick < 0.35 ? "cabin" : pick < 0.7 ? "circle" : "camp")
      : pick < 0.35 ? "cabin" : pick < 0.62 ? "tower" : pick < 0.72 ? "outpost" : "camp";
    var rng = new Rng(sub);
    var plan = Blueprint(kind, biome == "desert" || kind == "outpost", ref rng);
    // Odd turns rotate the plan by 90 degrees, so its width and depth swap on the ground.
    var reachX = (turn & 1) == 0 ? plan.W : plan.D;
    var reachZ = (turn & 1) == 0 ? plan.D : plan.W;
    var pt = new PlotTurn { plan = plan, turn = turn };
    // Cells are 2 world units wide, so x = 13 falls in cell 6.
    var hx = (int)MathF.Floor(x / 2f);
    var hz = (int)MathF.Floor(z / 2f);
    var lo = float.MaxValue; var hi = float.MinValue;
    // Samples terrain height at every cell corner under the footprint, (reachX+1)*(reachZ+1)
    // points. The spread must stay within plan.Flat.
    for (var oz = 0; oz <= reachZ; oz++)
      for (var ox = 0; ox <= reachX; ox++)
      { var h = Gen.HeightAt((hx + ox) * 2f, (hz + oz) * 2f); lo = MathF.Min(lo, h); hi = MathF.Max(hi, h); }
    if (lo < 0.8f || hi - lo > plan.Flat) return false;
    // The site centre sits at the middle of the footprint and at the highest sampled height.
    var at = new Vector3((hx + reachX / 2f) * 2f, hi, (hz + reachZ / 2f) * 2f);
    if (_regions.Off(at.X, at.Z, "build") != null) return false;
    if (NearAnyClaim(new Vector2(at.X, at.Z), 14f)) return false;
    // Rejects the spot if any existing structure centre lies within 26 units. Only chunks
    // overlapping that radius are searched.
    for (var cz = WorldGen.ChunkOf(at.Z - 26); cz <= WorldGen.ChunkOf(at.Z + 26); cz++)
      for (var cx = WorldGen.ChunkOf(at.X - 26); cx <= WorldGen.ChunkOf(at.X + 26); cx++)
        if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var lst))
          foreach (var t in lst)
            if (Vector3.DistanceSquared(CenterOf(t), at) < 26 * 26) return false;
    // Uses the same rng that Blueprint advanced, so the loot also follows from sub.
    var loot = LootFor(kind, biome, ref rng);
    if (_plugins.Listens<SiteGenerateEvent>())
    {
      var veto = Fire(new SiteGenerateEvent { Kind = kind, Biome = biome, X = at.X, Y = hi, Z = at.Z, Loot = loot });
      if (veto.Cancelled) return true;   // this spot's gone, but the world does go on
      // A plugin may replace the loot. A null replacement means no loot.
      loot = veto.Loot ?? new Dictionary<string, int>();
    }
    // Converts height to half-unit levels. For hi = 10, Ceiling(20 - 0.2) gives 20.
    var ty = (int)MathF.Ceiling(hi / 0.5f - 0.2f);
    var built = new List<Structure>();
    foreach (var (piece, ax, az, offY, rot, how, lootSpot, lines) in plan.Parts)
    {
      bool atCorner = how == 1 || how == 3, onGround = how >= 2;
      int lx, lz;
      // Corner-placed parts and cell-placed parts are rotated by different helpers, because
      // corners run 0..W rather than 0..W-1.
      if (!atCorner) (lx, lz) = TurnCell(ax, az, ref pt);
      else (lx, lz) = TurnCorner(ax, az, ref pt);
      var gx = hx + lx; var gz = hz + lz;
      var r = (rot + turn) & 3;
      var def = Defs.Pieces[(int)piece];
      // Pieces with no facing are stored with rotation 0.
      if (!def.Edge && !def.Turns && !def.Faces && def.Shape != PieceShape.Slope) r = 0;
      Defs.Normalize(piece, ref gx, ref gz, ref r);
      var gy = ty + offY;
      if (onGround)
      {
        var mid = Defs.Center(piece, gx, 0, gz, r);
        // Ground parts follow the terrain under their own centre instead of the site's top height.
        gy = (int)MathF.Ceiling(Gen.HeightAt(mid.X, mid.Z) / 0.5f - 0.35f);
      }
      var s = WildPiece(piece, gx, gy, gz, r, lootSpot ? loot : null, lines);
      if (s != null) built.Add(s);
    }
    // The scree does not hold everything up: carry the cabin on short
    // balks so a steep spot cannot topple what the plan put there.
    if (kind == "cabin" || kind == "outpost")
    {
      var reinforcement = plan.Parts.Any(p => p.Item1 == Piece.StoneFloor) ? Piece.StoneBeam : Piece.Beam;
      // The cabin starts at row 1 because row 0 holds only ground pieces and no floor.
      for (int row = kind == "cabin" ? 1 : 0; row <= plan.D; row++)
        for (int col = 0; col <= plan.W; col++)
        {
          var (lx, lz) = TurnCorner(col, row, ref pt);
          // A beam is added only where the terrain falls below the floor. For ty = 20 that means
          // below 10 - 0.7 = 9.3. Each beam starts five levels down.
          if (Gen.HeightAt((hx + lx) * 2f, (hz + lz) * 2f) >= ty * 0.5f - 0.7f) continue;
          var s = WildPiece(reinforcement, hx + lx, ty - 5, hz + lz, 0, null, null);
          if (s != null) built.Add(s);
        }
    }
    // The count is of pieces actually placed, since WildPiece can refuse parts.
    _log.LogInformation("The world built a {Kind} at {X:0}, {Z:0} ({Biome}, {Count} pieces)",
      plan.Kind, at.X, at.Z, biome, built.Count);
    if (_plugins.Listens<SiteGeneratedEvent>())
      Fire(new SiteGeneratedEvent
      {
        Kind = plan.Kind, Biome = biome, X = at.X, Y = hi, Z = at.Z,
        Pieces = built.Select(Handle).ToList(),
      });
    return true;
  }

  /// <summary>
  /// Places one unowned piece, or returns null when its slot is taken or its chunk already holds
  /// 600 structures.
  /// </summary>
  private Structure? WildPiece(Piece piece, int gx, int y2, int gz, int rot, Dictionary<string, int>? loot, string[]? lines)
  {
    if (_slots.Contains(Defs.Slot(piece, gx, y2, gz, rot))) return null;
    // Chunks are 64 world units, or 32 cells. For example, gx = 40 lands in chunk 1.
    var cx = (int)MathF.Floor(gx * 2f / 64f);
    var cz = (int)MathF.Floor(gz * 2f / 64f);
    if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var here) && here.Count >= 600) return null;
    // Non-portable pieces are marked Free, which makes OnLift give nothing back for them.
    var free = !Defs.Portable(piece);
    var s = new Structure
    {
      Id = Store.NewId(), Piece = piece, Gx = gx, Y2 = y2, Gz = gz,
      Rot = rot, Cx = cx, Cz = cz, OwnerId = "", OwnerName = "the wild",
      Free = free, Wild = true,
      Lines = lines?.ToList(),
    };
    if (Defs.IsContainer(piece))
      s.Store = loot != null ? new Dictionary<string, int>(loot.Where(l => l.Value > 0 && Item(l.Key) != null))
                             : new Dictionary<string, int>();
    Index(s);
    // The stored document takes a further copy of the store, so later changes to s.Store do not
    // alter it.
    _store.Put(new StructureDoc
    {
      Id = s.Id, Piece = (int)piece, Gx = gx, Y2 = y2, Gz = gz, Rot = rot,
      Cx = cx, Cz = cz, Owner = "", OwnerName = s.OwnerName,
      At = DateTime.UtcNow, Free = free, Wild = true, Store = s.Store == null ? null : new Dictionary<string, int>(s.Store),
      Lines = lines?.ToList(),
    });
    SendNear(cx, cz, new NetMsg { T = "struct", Struct = s.Info(Now), A = 1 });
    return s;
  }

  /// <summary>
  /// Returns false for unknown names or non-finite input. Returns true when the sound was handled,
  /// even if too quiet to send.
  /// </summary>
  private bool Sound(string name, Vector3? at, float volume, float pitch = 1f, float range = 45f, Player? only = null)
  {
    if (!SoundNames.Known(name)) return false;
    if (!float.IsFinite(volume) || !float.IsFinite(pitch) || !float.IsFinite(range)) return false;
    if (at is { } here && !float.IsFinite(here.X + here.Y + here.Z)) return false;
    volume = Math.Clamp(volume, 0f, 1f);
    if (volume < 0.01f) return true;
    range = Math.Clamp(range, 5f, 120f);
    var msg = new NetMsg
    {
      T = "sound", Id = name,
      A = (int)MathF.Round(volume * 100f),
      I = (int)MathF.Round(Math.Clamp(pitch, 0.5f, 2f) * 100f),
    };
    if (at is { } e)
    {
      msg.X = e.X; msg.Y = e.Y; msg.Z = e.Z;
      // For positional sounds, the Piece and Cx fields carry the positional flag and the rounded
      // range.
      msg.Piece = 1;                                                    // positional
      msg.Cx = (int)MathF.Round(range);
    }
    // A single recipient gets the sound whatever their distance.
    if (only != null) { only.Conn.Send(msg); return true; }
    foreach (var p in _players.Values)
    {
      if (at is { } from && Vector3.DistanceSquared(p.Pos, from) >= range * range) continue;
      p.Conn.Send(msg);
    }
    return true;
  }

  /// <summary>
  /// Creates rows lazily. Callers hold _tallyGate, as every caller here does.
  /// </summary>
  private BeatPlayer TallyOf(string id)
  {
    if (!_tally.TryGetValue(id, out var c)) _tally[id] = c = new BeatPlayer { Id = id };
    return c;
  }

  private void TallyJoin(string id)
  {
    lock (_tallyGate) { _hereSince[id] = Environment.TickCount64; TallyOf(id).Gone = false; }
  }

  private void TallyLeave(string id)
  {
    lock (_tallyGate)
    {
      var c = TallyOf(id);
      // Adds whole seconds since joining. The fractional second is dropped.
      if (_hereSince.Remove(id, out var since)) c.Secs += (int)((Environment.TickCount64 - since) / 1000);
      c.Gone = true;
    }
  }

  private void Tally(Player p, Action<BeatPlayer> count) { lock (_tallyGate) count(TallyOf(p.Conn.UserId)); }

  public List<BeatPlayer> TakeTally()
  {
    lock (_tallyGate)
    {
      var now = Environment.TickCount64;
      // Credits each present player up to now and restarts their clock, so the same time is never
      // counted in two batches.
      foreach (var id in _hereSince.Keys.ToList()) { TallyOf(id).Secs += (int)((now - _hereSince[id]) / 1000); _hereSince[id] = now; }
      var rows = _tally.Values.ToList();
      _tally.Clear();
      return rows;
    }
  }

  /// <summary>
  /// Merges a previously taken batch back into the current rows, adding every counter. Gone is
  /// recomputed from whether the player is present now.
  /// </summary>
  public void ReturnTally(List<BeatPlayer> taken)
  {
    lock (_tallyGate)
      foreach (var t in taken)
      {
        var still = _hereSince.ContainsKey(t.Id);
        var row = TallyOf(t.Id);
        row.Secs += t.Secs; row.Gathered += t.Gathered; row.Built += t.Built;
        row.Walked += t.Walked; row.Kills += t.Kills; row.Deaths += t.Deaths;
        row.Gone = !still;
      }
  }

  /// <summary>
  /// The throw starts 1.5 units above the body and 0.45 units ahead along the horizontal part of
  /// dir.
  /// </summary>
  private static Vector3 ThrowFrom(Player p, Vector3 dir) =>
    Body(p) + new Vector3(0f, 1.5f, 0f) + new Vector3(dir.X, 0f, dir.Z) * 0.45f;

  /// <summary>
  /// Returns a unit vector. Yaw 0 with pitch 0 gives (0, 0, 1), and positive pitch tilts it upward.
  /// </summary>
  private static Vector3 AimDir(float yaw, float pitch)
  {
    var flat = MathF.Cos(pitch);
    return new Vector3(MathF.Sin(yaw) * flat, MathF.Sin(pitch), MathF.Cos(yaw) * flat);
  }
}
