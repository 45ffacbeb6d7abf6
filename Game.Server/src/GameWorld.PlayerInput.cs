using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    private void OnMove(Player p, NetMsg m)
    {
        if (!float.IsFinite(m.X) || !float.IsFinite(m.Y) || !float.IsFinite(m.Z) || !float.IsFinite(m.Yaw)) return; // no non-finite positions

        double now = Now;
        // The gap is clamped to 0..1 s, so a long pause refills at most one second's worth and a
        // clock step backwards adds nothing.
        double dt = Math.Clamp(now - p.LastMove, 0, 1);
        p.LastMove = now;
        double Fx = FxPace(p, now);
        double rate = (p.Has("swift") ? Economy.SwiftBonus : 1f) * Fx;
        // Limit caps the movement budget and vlimit refills it per second. When Fx is below 1 it
        // cancels out of limit, so slowing lowers the refill but not the cap. Example: Fx 0.5 with
        // no swift gives rate 0.5, limit 9 and vlimit 4.1. Fx 2 gives limit 18 and vlimit 16.4.
        double limit = 9 * rate / Math.Min(1, Fx);
        double vlimit = 8.2f * rate;
        if (Gen.Rivers || Gen.HydroAny)
        {
            var flow = Gen.FlowAt(p.Pos.X, p.Pos.Z);   // a current carries you faster than you walk
            double boost = flow.Length();
            vlimit += boost;
            limit  += boost;
        }
        if (p.Riding is { Gone: false } rd)
        {   // Riding, you move at your mount's best pace, plus any current.
            double pony = Math.Max(rd.Type.Speed, rd.Type.Run) * 1.12 + 0.8 + (Gen.Rivers || Gen.HydroAny ? Gen.FlowAt(p.Pos.X, p.Pos.Z).Length() : 0);
            if (pony > vlimit) { vlimit = pony; limit = Math.Max(limit, pony * 1.1); }
        }
        // Allow is a distance budget. It refills by dt times vlimit, never above limit, and each
        // accepted move spends its horizontal distance. Example: vlimit 8.2 and dt 0.5 add 4.1.
        if (p.Allow < limit) p.Allow = Math.Min(p.Allow + dt * vlimit, limit);
        Mob? boat = p.Riding is { Gone: false } bt && bt.Type is { Floats: true } ? bt : null;
        // The pilot's reported position has to stay with the boat.
        if (boat != null && boat.Riders is [var pilot, ..] && pilot == p
            && (Math.Abs(m.X - boat.Pos.X) + Math.Abs(m.Z - boat.Pos.Z)) > 4f) return;
        if (boat != null && !BoatMayGo(p, boat, m.X, m.Z, m.Yaw))
        {   // The boat can't go there: stay where you are.
            Fix(p); return;
        }
        float dx = m.X - p.Pos.X, dz = m.Z - p.Pos.Z;
        float dist = MathF.Sqrt(dx * dx + dz * dz);
        if (dist > p.Allow + 0.05) { Fix(p); return; }
        p.Allow -= dist;

        bool under = Gen.Caves && Gen.Under(m.X, m.Y, m.Z);
        // Switching between under and out while both columns are roofed is walking through a wall:
        // you stay where you were and get the walk back.
        if (under != p.Under && Gen.RoofAt(p.Pos.X, p.Pos.Z, out _, out _) && Gen.RoofAt(m.X, m.Z, out _, out _))
        {
            // The distance was already spent at the budget check, so every refusal after it has to
            // add it back or the player loses budget for a move that never happened.
            p.Allow += dist; Fix(p);
            return;
        }
        // And a gap too low to stand in can't be entered.
        if (under && Gen.HeadroomAt(m.X, m.Z) < 1.1f)
        {
            p.Allow += dist; Fix(p); return;
        }

        float before = Gen.FloorAt(m.X, m.Y, m.Z);              // what's under you: terrain, a floor, or a stair
        float deck = SupportTop(m.X, m.Z);                      // what built pieces let you stand on
        // Underground, a support at or above the ceiling isn't one you can stand on.
        if (under && deck >= Gen.CeilingAt(m.X, m.Y, m.Z)) deck = before;
        float floor = MathF.Max(before, deck);
        float y = m.Y;
        bool map = false;
        float bare = MathF.Min(before, Gen.HeightAt(m.X, m.Z));             // the lowest rock this column can hold
        // More than 1 below the lowest rock snaps you up to it, and map makes sure the client is
        // corrected.
        if (y < bare - 1f) { y = bare; map = true; }   // never inside the rock
        // A boat sets your height, not what you reported.
        if (boat != null) y = BoatPose(m.X, m.Z, m.Yaw).Y;
        // Anything up to DropStep above the floor counts as descending, so small step-ups take the
        // free path and rebase GroundY.
        bool descend = y <= floor + DropStep && boat == null;   // a boat takes you where it's going, up or down, and counts none of it as a fall
        bool hold = p.Mode == GameMode.Creative || boat != null;                // creative, and a boat, don't take falls
        float fell = 0f;
        float spear = 0f;
        if (descend)
        {   // ground or one of our floors/stairs: descending is free
            fell = p.Peak - y;
            spear = p.Peak - floor;
            p.GroundY = y;                      // rebase so upward clamps don't fight a real step-down
        }
        else if (!hold)
        {   // upward is allowed only up to your jump height
            // The jump ceiling is measured from GroundY, which only moves on descents and server
            // corrections, so chained jumps can't climb.
            float ceiling = p.GroundY + (p.Has("doublejump") ? 3.2f : 1.9f) + FxJumpRoom(p, now);
            if (y > ceiling) { y = MathF.Max(before, ceiling); map = true; }
        }

        bool glide = (m.A & 16) != 0 && p.Has("glider");
        if (hold) p.AirSince = 0;
        else if (y > floor + 2.4f)
        {
            // AirSince 0 means "not airborne". You get 2.2 s above floor + 2.4 before anything is
            // checked.
            if (p.AirSince == 0) { p.AirSince = now; p.AirCheckAt = 0; }
            else if (now - p.AirSince > 2.2)
            {
                if (!p.Has("glider"))
                {   // no glider: put you back on the floor and keep the fall height for damage
                    fell = p.Peak - before;
                    y = before; map = true;
                    p.AirSince = 0;
                }
                else
                {   // sanity-check: under a glider you may only be falling at/below the glide rate, else you've slipped off something
                    if (p.AirCheckAt == 0) { p.AirCheckAt = now; p.AirCheckY = y; }
                    else if (now - p.AirCheckAt >= 1.0)
                    {
                        // Under a glider you must sink at least 0.8 per second between checks.
                        // Example: checked at y 20, then 1.5 s later y must be 18.8 or lower,
                        // otherwise you are put on the floor.
                        if (y > p.AirCheckY - 0.8f * (float)(now - p.AirCheckAt)) { y = before; map = true; p.AirSince = 0; }
                        p.AirCheckAt = now; p.AirCheckY = y;
                    }
                }
            }
        }
        else p.AirSince = 0;

        // A server-set height becomes the new ground, so the next jump ceiling starts from the
        // corrected spot.
        if (map) p.GroundY = y;
        // Only whole units are reported, in batches of at least 5, and the fraction carries over.
        // Example: WalkAcc 5.7 reports 5 and keeps 0.7.
        if (descend && !map) { p.WalkAcc += dist; int st = (int)p.WalkAcc; if (st >= 5) { p.WalkAcc -= st; Progress(p, "walk", st); } }

        bool moved = m.X != p.Pos.X || m.Z != p.Pos.Z;
        if (moved || MathF.Abs(y - p.Pos.Y) > 0.01f)
        {
            if (_plugins.Listens<PlayerMoveEvent>() &&
                !Ask(p, new PlayerMoveEvent { FromX = p.Pos.X, FromY = p.Pos.Y, FromZ = p.Pos.Z, ToX = m.X, ToY = y, ToZ = m.Z }))
            {   // refused: stand where you were, and give the walk back
                p.Allow += dist; p.Yaw = m.Yaw; Fix(p); return;
            }
        }
        // Stepping into or out of the underground has its own rules.
        if (under != p.Under && !CaveStep(p, under, new Vector3(m.X, y, m.Z), false))
        {   // refused: stand where you were, and give the walk back
            p.Allow += dist; p.Yaw = m.Yaw; Fix(p); return;
        }

        p.Pos = new Vector3(m.X, y, m.Z);
        p.Yaw = m.Yaw;
        int was = p.Anim;
        p.Anim = m.A & 0xFF;
        if (was != p.Anim && _plugins.Listens<PlayerStanceEvent>())
            Fire(new PlayerStanceEvent
            {
                Player = Handle(p),
                Moving = (p.Anim & 3) != 0,
                Running = (p.Anim & 3) == 2,
                Gliding = (p.Anim & 16) != 0,
                Swimming = (p.Anim & 32) != 0,
                Eating = (p.Anim & 64) != 0,
                Diving = (p.Anim & 128) != 0,
            });
        p.Dirty = true;
        TellMove(p);
        // Only correct the client when the server changed its height.
        if (map) Fix(p);        // server vertical authority: client gets nudged
        // The peak resets wherever you stand, glide or are held; otherwise it tracks your highest point.
        if (descend || map || glide || hold) p.Peak = y;
        else p.Peak = Math.Max(p.Peak, y);
        if (fell > Defs.SafeFall && !glide) Landed(p, fell);
        if (spear > SharpFall && !glide && !hold && Gen.Caves) Spiked(p, spear);
        UpdateChunks(p);
        if (moved) UpdateRegions(p);
    }

    private ResourceNode[] Nodes(int cx, int cz)
    {
        long k = WorldGen.Key(cx, cz);
        if (_nodeCache.TryGetValue(k, out var a)) return a;
        // The whole cache is dropped past 4000 chunks rather than trimmed, and later lookups
        // regenerate their arrays.
        if (_nodeCache.Count > 4000) _nodeCache.Clear();
        return _nodeCache[k] = Gen.NodesFor(cx, cz);
    }

    private void OnHit(Player p, NetMsg m)
    {
        double now = Now;
        if (now - p.LastHit < 0.3) return;
        // The cooldown restarts on every attempt, including ones refused further down.
        p.LastHit = now;
        if (Math.Abs(m.Cx - p.Ccx) > 1 || Math.Abs(m.Cz - p.Ccz) > 1) return;
        var nodes = Nodes(m.Cx, m.Cz);
        int at = Array.FindIndex(nodes, n => n.Index == m.I);
        if (at < 0) return;
        ref var node = ref nodes[at];
        long key = WorldGen.Key(m.Cx, m.Cz);
        if (_gone.TryGetValue(key, out var gone) && gone.ContainsKey(m.I)) return;
        // Reach is 5.1, measured from a point 1.2 above the feet to the node's hit shape.
        if (Hit.Distance(Hit.Node(node.Kind, node.Variant), new Vector3(node.X, node.Y, node.Z), 0, node.Scale, p.Pos + new Vector3(0, 1.2f, 0)) > 5.1f) return;
        string give = node.Gives;
        int crops;
        TimeSpan respawn;
        switch (node.Kind)
        {
            case NodeKind.Tree:
                crops = 1;
                respawn = TimeSpan.FromMinutes(node.Variant is 6 or 7 ? 9 : 6);
                break;
            case NodeKind.Outcrop:
                crops = 1;
                respawn = TimeSpan.FromMinutes(8);
                break;
            case NodeKind.Ore:
                crops = 1;
                // A buried vein regrows on the configured timer; surface ore by its grade.
                respawn = TimeSpan.FromMinutes(node.Buried
                    ? Math.Clamp(OreRules.RegrowMinutes, 0.1f, 100000f)
                    : node.Variant switch { 0 => 10, 1 => 14, 2 => 20, _ => 30 });
                break;
            default:
                // The base yield is fixed per chunk, index and seed. Variant 2 gives 2 or 3,
                // others give 2 to 4.
                crops = 2 + (int)(Hash.H2(m.Cx * GridN + m.I, m.Cz, Gen.Seed) % (node.Variant == 2 ? 2u : 3u));
                respawn = TimeSpan.FromMinutes(3);
                break;
        }
        int bonus = 0, have = 0;
        string needKind = node.Kind == NodeKind.Ore ? "stone" : give;   // an ore swings the gear you use on rock
        foreach (string id in p.Inv.Keys)
        {
            var c = Item(id);
            if (c == null) continue;
            // Bonus comes from the best gear for this resource, and have is the highest Tier of
            // any item carried.
            if (c.Bonus > bonus && c.Gathers == needKind) bonus = c.Bonus;
            if (c.Tier > have) have = c.Tier;
        }
        // Rock needs a good enough pickaxe, unless you're in creative.
        int need = Items.PickNeeded(node.Kind, node.Tier);
        if (need > have && p.Mode != GameMode.Creative)
        {
            Hint(p, need <= 1 ? "You need a pickaxe to break rock. A wooden one will do." : "You need " + Items.PickName(need) + " to break that.");
            return;
        }
        // The count includes this swing, so a node with MaxHp 3 falls on the third hit.
        int swings = (_damage.TryGetValue((key, m.I), out var dealt) ? dealt : 0) + 1;
        // Example: need 1 with have 4 adds 2, the most a better pick can add.
        crops += node.Kind == NodeKind.Ore
            ? Math.Clamp(have - need, 0, 2)                              // a better pick than needed yields a little more
            : bonus;
        if (p.Has("strong")) crops++;
        // Depletion is decided before the plugin runs, and only Amount is read back from the
        // event.
        var gather = new PlayerHarvestEvent { Item = give, Amount = crops, Depletes = swings >= node.MaxHp, X = node.X, Z = node.Z, Kind = node.KindName, Node = node.Name };
        if (!Ask(p, gather)) return;                    // refused: nothing is gathered
        // A plugin may set zero. The node still takes the swing and may deplete, but no drop or
        // experience follows.
        crops = Math.Clamp(gather.Amount, 0, 10000);    // plugins can't hand out unbounded amounts
        if (swings >= node.MaxHp)
        {
            _damage.Remove((key, m.I));
            if (gone == null) _gone[key] = gone = new();
            var respawnAt = DateTime.UtcNow + respawn;
            gone[m.I] = respawnAt;
            MobGroundChanged(m.Cx, m.Cz, false);
            // The id "cx:cz:i" is the same one RespawnNodes removes.
            var doc = new NodeDoc { Id = $"{m.Cx}:{m.Cz}:{m.I}", Cx = m.Cx, Cz = m.Cz, I = m.I, RespawnAt = respawnAt };
            _store.Put(doc);
            SendNear(m.Cx, m.Cz, new NetMsg { T = "node", Cx = m.Cx, Cz = m.Cz, I = m.I, A = 1 });
        }
        else _damage[(key, m.I)] = swings;
        if (crops > 0)
        {
            var away = new Vector3(p.Pos.X - node.X, 0, p.Pos.Z - node.Z);
            // When you stand on the node's centre, the drop goes toward +X.
            away = away.LengthSquared() > .01f ? Vector3.Normalize(away) : new Vector3(1, 0, 0);
            SpawnDrop(give, crops, new Vector3(node.X, p.Pos.Y + .3f, node.Z) + away * (node.Radius + .55f), null, "harvest");
        }
        Progress(p, give, crops);
        if (node.Kind == NodeKind.Ore) Progress(p, "ore", crops);
        if (crops > 0) Earn(p, node.Kind == NodeKind.Ore ? Levels.OreWorth(node.Variant) : Levels.GatherXp, "gather");
    }

    private void RespawnNodes()
    {
        var now = DateTime.UtcNow;
        // The list stays null when nothing is due, so the common case allocates nothing.
        List<(long, int)>? done = null;
        foreach (var (key, dict) in _gone)
            foreach (var (i, at) in dict)
                if (at <= now) (done ??= new()).Add((key, i));
        if (done == null) return;
        foreach (var (key, i) in done)
        {
            _gone[key].Remove(i);
            // The key splits back into cx from the high 32 bits and cz from the low 32 bits.
            int cx = (int)(key >> 32), cz = (int)key;
            MobGroundChanged(cx, cz, false);
            if (_plugins.Listens<NodeRespawnEvent>())
            {
                var node = Array.Find(Nodes(cx, cz), n => n.Index == i);
                if (node.MaxHp > 0) Fire(new NodeRespawnEvent { Kind = node.KindName, X = node.X, Z = node.Z });
            }
            _store.RemoveNode($"{cx}:{cz}:{i}");
            SendNear(cx, cz, new NetMsg { T = "node", Cx = cx, Cz = cz, I = i, A = 0 });
        }
    }

    private void OnPlace(Player p, NetMsg m)
    {
        // Range-checked before it indexes Defs.Pieces.
        if (m.Piece < 0 || m.Piece >= Defs.Pieces.Length) return;
        var kind = (Piece)m.Piece;
        var d = Defs.Pieces[m.Piece];
        if (d.Span) { OnPlaceSpan(p, m, kind); return; }
        int gx = m.Gx, gz = m.Gz, rot = m.Rot, y2 = m.Y2;
        if (Math.Abs(gx) > 2000000 || Math.Abs(gz) > 2000000 || Math.Abs(y2) > 2000) return;
        Defs.Normalize(kind, ref gx, ref gz, ref rot);
        List<float>? frame;                     // an off-grid piece's own lot; null on the grid
        int on;
        string? fail = PlaceFrame(m, kind, ref gx, ref y2, ref gz, ref rot, out frame, out on);
        if (fail != null) { Toast(p, fail); return; }
        var c = Placing.Center(kind, gx, y2, gz, rot, frame);
        if (Vector3.Distance(c, p.Pos + new Vector3(0, 1, 0)) > 10.5f) { Toast(p, "Too far away."); return; }
        if (!Can(p, "build.place")) { Toast(p, "You don't have permission to build."); return; }
        var blocked = BlockedBy(p, c);
        if (blocked != null && !Can(p, "build.claims")) { Toast(p, "This area is claimed by " + blocked.OwnerName + "."); return; }
        string refuse;
        // A claim has its own placement rules.
        if (kind == Piece.Claim && (refuse = ClaimPlaceRefused(p, c)) != null) { Toast(p, refuse); return; }
        if (!Can(p, "build.spawn") && Vector2.DistanceSquared(new Vector2(c.X, c.Z), _spawn) < 64f) { Toast(p, "You can't build on the spawn point."); return; }
        var off = _regions.Off(c.X, c.Z, "build");
        if (off != null && !Can(p, "build.regions")) { Toast(p, "Building is off in " + off.Name + "."); return; }
        bool creative = p.Mode == GameMode.Creative;
        float foot = y2 * 0.5f + (frame?[2] ?? 0f);     // the piece's own height
        float ground = Gen.GroundAt(c.X, foot + 0.2f, c.Z);
        // Not far below the ground or the sea, nor far above them.
        bool silly = foot < MathF.Min(ground, Gen.Sea(c.X, c.Z)) - 6f || foot > MathF.Max(ground, Gen.Sea(c.X, c.Z)) + 14f;
        if (silly) { Toast(p, "Can't build there."); return; }
        // The top is the centre mirrored above the foot. Example: foot 3 and centre Y 4 give a top
        // of 5.
        string outside = OutOfLimits(p, foot, MathF.Max(foot, c.Y * 2f - foot));
        if (outside != null) { Toast(p, outside); return; }
        if (SlotTaken(kind, gx, y2, gz, rot, on))
        {   // server authority: one piece per slot, whatever the client previewed
            Toast(p, "Something is already built there."); return;
        }
        // The client previews the same rules, but only the server's word counts.
        string blocks;
        if (Placing.Enforced && (blocks = PlaceRefused(p, kind, gx, y2, gz, rot, frame, on, c)) != null)
        {
            Toast(p, blocks);
            return;
        }
        string item = d.Id;
        string plainId = Defs.Pieces[(int)Defs.PlainOf(kind)].Id;
        // The plain variant is spent instead when you carry it and either have it selected or have
        // none of the styled one left.
        if (plainId != item && p.Get(plainId) > 0 && (p.Hotbar[p.Sel] == plainId || p.Get(item) <= 0)) item = plainId;
        if (!creative && p.Get(item) <= 0) { Toast(p, "You have no " + d.Name.ToLowerInvariant() + " left. Craft more in the bag (E)."); return; }
        string refused;
        if (kind == Piece.Bed && (refused = BedRefused(p)) != null) { Toast(p, refused); return; }
        int nx = (int)MathF.Floor(gx * 2f / 64f), nz = (int)MathF.Floor(gz * 2f / 64f);
        // An off-grid piece is filed under the chunk of its centre, not the grid bucket.
        if (frame != null) { nx = WorldGen.ChunkOf(c.X); nz = WorldGen.ChunkOf(c.Z); }
        // At most 600 structures per bucket.
        if (_structs.TryGetValue(WorldGen.Key(nx, nz), out var here) && here.Count >= 600) { Toast(p, "This area is full."); return; }
        int sty = Doors.Of(kind, m.A);
        Structure? onStruct;
        onStruct = m.On != null && _structById.TryGetValue(m.On, out var tb) ? tb : null;
        var ev = new StructurePlaceEvent { Piece = kind.ToString(), X = c.X, Y = c.Y, Z = c.Z, Style = Doors.All[sty].Id,
            Yaw = (frame?[0] ?? 0) * 180 / MathF.PI,   // an off-grid piece's own bearing; 0 on the grid
            On = onStruct == null ? null : Handle(onStruct), Free = frame != null && on != (onStruct?.Fid ?? 0) };
        if (!Ask(p, ev)) return;    // refused: nothing spent
        // A style the plugin names is only taken if it is known, which means an index of 0 or
        // more.
        if (Doors.Styled(kind) && Doors.Index(ev.Style) is int asked && asked >= 0) sty = asked;   // a plugin may change the style
        (string, int)? price = creative ? null : Doors.Cost(kind, sty);   // the extra cost of a styled door
        if (sty != 0 && !creative)
        {   // a styled door needs the level and the extra materials
            string way = Doors.Name(kind, 0, sty).ToLowerInvariant();
            if (Leveling && Doors.Level(sty) > p.Level) { Toast(p, $"A {way} opens at level {Doors.Level(sty)}."); return; }
            if (price is (var piece, var over) && p.Get(piece) < over) { Toast(p, $"A {way} takes {over} {ItemWord(piece)} on top of the door."); return; }
        }
        // Nothing is spent until every check and the plugin have passed.
        if (!creative) p.Add(item, -1);
        if (price is (var pieceOf, var overOf)) p.Add(pieceOf, -overOf);
        string id = Store.NewId();
        var s = new Structure { Id = id, Piece = kind, Gx = gx, Y2 = y2, Gz = gz, Rot = rot, Cx = nx, Cz = nz, OwnerId = p.Conn.UserId, OwnerName = p.Conn.Name, Free = creative, Style = sty, Fr = frame };
        if (Defs.IsContainer(kind)) s.Store = new Dictionary<string, int>();
        Index(s);
        var doc = new StructureDoc { Id = id, Piece = m.Piece, Gx = gx, Y2 = y2, Gz = gz, Rot = rot, Cx = nx, Cz = nz, Owner = p.Conn.UserId, OwnerName = p.Conn.Name, At = DateTime.UtcNow, Free = creative, Style = sty, Fr = frame };
        _store.Put(doc);
        SendNear(nx, nz, new NetMsg { T = "struct", Struct = s.Info(Now) });
        SendInv(p);
        Progress(p, "build", 1);
        if (kind == Piece.Bed) BedPlaced(p, s);
        if (kind == Piece.Sign) p.Conn.Send(new NetMsg { T = "sign", Id = id });   // they may write on what they just placed
        if (kind == Piece.PictureFrame) p.Conn.Send(new NetMsg { T = "sign", Id = id, Text = PictureHosts });   // so may they give it a picture
        if (_plugins.Listens<StructurePlacedEvent>()) Fire(new StructurePlacedEvent { Player = Handle(p), Structure = Handle(s) });
    }

    private void OnChat(Player p, NetMsg m)
    {
        double now = Now;
        // The cooldown only restarts for non-blank messages.
        if (now - p.LastChat < 0.7 || string.IsNullOrWhiteSpace(m.Text)) return;
        p.LastChat = now;
        // Control characters are dropped before the 140 cut, then the result is trimmed, so the
        // final text can be shorter than 140.
        var text = new string(m.Text.Where(ch => !char.IsControl(ch)).Take(140).ToArray()).Trim();
        if (text.Length == 0) return;

        if (text[0] == '/')
        {
            var parts = text[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            var ev = new PlayerCommandEvent { Command = parts[0].ToLowerInvariant(), Args = parts[1..] };
            // Commands skip the chat.send check. The handler gets the raw text, not the lowercased
            // word.
            if (Ask(p, ev)) Command(p, text, null);     // a command, not chat
            return;
        }

        if (!Can(p, "chat.send")) { Reply(p, "You don't have permission to talk in chat."); return; }

        var chat = new PlayerChatEvent { Message = text };
        bool plugged = _plugins.Listens<PlayerChatEvent>();
        if (plugged)
        {   // plugged: listeners may change the message, its format and who gets it
            foreach (var other in _players.Values) chat.Recipients.Add(Handle(other));    // everyone, by default
            if (!Ask(p, chat)) return;
        }
        // This is cleaned again because listeners may rewrite it. It allows up to 200, and a null
        // message becomes empty and is dropped.
        text = new string(chat.Message?.Where(ch => !char.IsControl(ch)).Take(200).ToArray() ?? []).Trim();
        if (text.Length == 0) return;

        // Color and markup only where there's a role that says you may use them; escaped anywhere else.
        bool plain = !Can(p, "chat.style");
        string body = plain ? Styled.Escape(text) : Clip(text, 200);
        _log.LogInformation("<{Name}> {Text}", p.Conn.Name, plain ? text : Styled.Strip(text));

        NetMsg line;
        if (chat.Format is { Length: > 0 } fmt)
        {   // a plugin's template: fill in the name, the message, the role tag and the player
            string tag = _roles.Display(p.Conn.Roles).Tag ?? "";
            // All placeholders are filled in one pass over the template, so a "{name}" inside the
            // message is not expanded again. Unknown braces stay as they are.
            string filled = Regex.Replace(fmt, @"\{(name|message|tag|player)\}", match => match.Groups[1].Value switch
            {
                "name" => Shown(p), "message" => body, "tag" => tag, _ => p.Conn.Name,
            });
            line = new NetMsg { T = "chat", Text = Clip(filled, 400), A = 4 };
        }
        else line = new NetMsg { T = "chat", Name = p.Conn.Name, Text = body, Pid = p.Pid };

        if (!plugged) { Broadcast(line); return; }
        // Only the recipients the listeners left, if still online
        foreach (var who in chat.Recipients.Distinct())
            if (who is PlayerHandle h && h.Online) h.P.Conn.Send(line);
    }

    private void SendStats(Player p, bool cold = false)
    {
        p.Conn.Send(new NetMsg
        {
            T = "stats",
            Health = p.Health,
            Hunger = p.Hunger,
            Air = p.Air,
            Time = _time,         // one clock for the whole world, stamped on the stats you get anyway
            A = cold ? 1 : 0,
            I = _players.Count,
        });
    }

    private int BenchNear(Vector3 pos)
    {
        int level = 0;
        const float r = 6.5f;
        foreach (var s in _benches)
        {
            int l = Defs.BenchLevel(s.Piece);
            // distance to the bench's center
            if (l > level && Vector3.DistanceSquared(Placing.Center(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr), pos) < r * r) level = l;
        }
        return level;
    }
    private bool NearCampfire(Vector3 pos)
    {
        // A campfire that is off doesn't count.
        foreach (var s in _campfires) if (!s.Off && Vector3.DistanceSquared(Placing.Center(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr), pos) < 7f * 7f) return true;
        return false;
    }
}
