using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>Lay a wire, a pipe or a belt along a straight line, between land that's actually there.</summary>
    private void OnPlaceSpan(Player p, NetMsg m, Piece piece)
    {
        var def = Defs.Pieces[(int)piece];
        var span = m.Span;
        if (span == null || span.Count != 6) return;
        var a = new Vector3(span[0], span[1], span[2]);
        var b = new Vector3(span[3], span[4], span[5]);
        var fault = Defs.SpanFault(piece, a, b);
        if (fault != null)
        {
            Toast(p, fault);
            return;
        }

        // Only a is bounded here. b must lie within 28 of the eye, and so within 56 of a.
        if (MathF.Abs(a.X) > 3_000_000f || MathF.Abs(a.Z) > 3_000_000f) return;
        var eye = p.Pos + new Vector3(0, 1f, 0);
        // The nearer end has to be within 10.5 of the eye and the farther within 28.
        if (MathF.Min(Vector3.Distance(a, eye), Vector3.Distance(b, eye)) > 10.5f ||
            MathF.Max(Vector3.Distance(a, eye), Vector3.Distance(b, eye)) > 28f)
        {
            Toast(p, "Too far away.");
            return;
        }

        if (!Can(p, "build.place"))
        {
            Toast(p, "You don't have permission to build.");
            return;
        }

        var mid = (a + b) / 2f;
        if (OutOfLimits(p, MathF.Min(a.Y, b.Y), MathF.Max(a.Y, b.Y)) is { } broke)
        {
            Toast(p, broke);
            return;
        }

        foreach (var x in new[] { a, mid, b })
        {
            if (BlockedBy(p, x) is { } claim)
            {
                Toast(p, "This area is claimed by " + claim.OwnerName + ".");
                return;
            }

            if (!Can(p, "build.spawn") && Vector2.DistanceSquared(new Vector2(x.X, x.Z), _spawn) < 64f)
            {
                Toast(p, "You can't build on the spawn point.");
                return;
            }

            if (_regions.Off(x.X, x.Z, "build") is { } noBuild && !Can(p, "build.regions"))
            {
                Toast(p, "Building is off in " + noBuild.Name + ".");
                return;
            }

            var ground = Gen.HeightAt(x.X, x.Z);
            // Both ends and the midpoint must lie between 6 below the lower of ground and sea and
            // 16 above the higher.
            if (x.Y < MathF.Min(ground, Gen.Sea(x.X, x.Z)) - 6 ||
                x.Y > MathF.Max(ground, Gen.Sea(x.X, x.Z)) + 16)
            {
                Toast(p, "Can't build there.");
                return;
            }
        }

        foreach (var wire in piece == Piece.Belt ? _belts
                     : Waterworks.IsPipe(piece) ? _pipes : _wires)
        {
            var wa = SpanA(wire);
            var wb = SpanB(wire);
            // A match within 0.2 units at both ends counts as a duplicate, whichever way round the
            // existing link was laid.
            if ((Vector3.DistanceSquared(wa, a) < 0.04f && Vector3.DistanceSquared(wb, b) < 0.04f) ||
                (Vector3.DistanceSquared(wa, b) < 0.04f && Vector3.DistanceSquared(wb, a) < 0.04f))
            {
                Toast(p, "A " + def.Name.ToLowerInvariant() + " already runs there.");
                return;
            }
        }

        var creative = p.Mode == GameMode.Creative;
        var count = creative ? int.MaxValue : p.Get(def.Id);
        if (!creative && count <= 0)
        {
            Toast(p, "You have no " + def.Name.ToLowerInvariant() + " left. Craft more in the bag (E).");
            return;
        }

        // The item is only taken once the link exists, so a refused placement costs nothing.
        if (LinkUp(piece, a, b, p, creative) == null) return;
        if (!creative) p.Add(def.Id, -1);
        SendInv(p);
        Progress(p, "build", 1);
    }

    /// <summary>Runs the place-a-belt / place-a-wire path to completion, returning the link - or null if a plugin stopped it, or the limits said no.</summary>
    private Structure? LinkUp(Piece piece, Vector3 a, Vector3 b, Player? owner, bool free, bool ask = true)
    {
        // Cells are 2 units across and heights snap to half units. chunkX and chunkZ scale the cell back
        // to world units, so with a.X = 5, cx is 2 and chunkX is floor(4 / 64).
        var cx = (int)MathF.Floor(a.X / 2f);
        var cz = (int)MathF.Floor(a.Z / 2f);
        var snap = (int)MathF.Round(a.Y / 0.5f);
        var chunkX = (int)MathF.Floor(cx * 2f / 64f);
        var chunkZ = (int)MathF.Floor(cz * 2f / 64f);
        // An area holds at most 600 structures. Any more and the link is refused.
        if (_structs.TryGetValue(WorldGen.Key(chunkX, chunkZ), out var nearby) && nearby.Count >= 600)
        {
            if (owner != null) Toast(owner, "This area is full.");
            return null;
        }

        var mid = (a + b) / 2f;
        // Plugin placements pass ask = false and raise no StructurePlaceEvent.
        if (ask && owner != null &&
            !Ask(owner, new StructurePlaceEvent { Piece = piece.ToString(), X = mid.X, Y = mid.Y, Z = mid.Z }))
            return null;
        var span = new List<float> { a.X, a.Y, a.Z, b.X, b.Y, b.Z };
        var s = new Structure
        {
            Id = Store.NewId(), Piece = piece, Gx = cx, Y2 = snap, Gz = cz, Cx = chunkX, Cz = chunkZ,
            Span = span, OwnerId = owner?.Conn.UserId ?? "", OwnerName = owner?.Conn.Name ?? "Server",
            Free = free
        };
        Index(s);
        _store.Put(new StructureDoc
        {
            Id = s.Id, Piece = (int)piece, Gx = cx, Y2 = snap, Gz = cz, Cx = chunkX, Cz = chunkZ,
            Span = new List<float>(span), Owner = s.OwnerId, OwnerName = s.OwnerName,
            At = DateTime.UtcNow, Free = free
        });
        SendNear(chunkX, chunkZ, new NetMsg { T = "struct", Struct = s.Info(Now) });
        if (owner != null && _plugins.Listens<StructurePlacedEvent>())
            Fire(new StructurePlacedEvent { Player = Handle(owner), Structure = Handle(s) });
        return s;
    }

    /// <summary>A plugin laying a belt, wire or pipe between two points - the piece named by its kind or its item id.</summary>
    private IStructure? LinkFor(string piece, float ax, float ay, float az, float bx, float by, float bz, Player? owner)
    {
        // Enum.TryParse also accepts numbers, so IsDefined rejects values outside the enum. When
        // the name doesn't match, the item id of a span piece is tried, and its index in
        // Defs.Pieces is taken as the Piece.
        if (!Enum.TryParse<Piece>((piece ?? "").Trim(), true, out var kind) || !Enum.IsDefined(kind) ||
            !Defs.IsSpan(kind))
        {
            var index = Array.FindIndex(Defs.Pieces,
                d => d.Span && d.Id.Equals((piece ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new ArgumentException("\"" + piece +
                                            "\" does not run between two points. Use Belt, Wire, HeavyWire, Pipe or GlassPipe.");
            kind = (Piece)index;
        }

        var a = new Vector3(ax, ay, az);
        var b = new Vector3(bx, by, bz);
        // A bad span returns null here rather than throwing.
        if (Defs.SpanFault(kind, a, b) != null) return null;
        var s = LinkUp(kind, a, b, owner, true, false);
        return s == null ? null : Handle(s);
    }

    /// <summary>Steps every building's work: power and water twice a second, machines and belts every step.</summary>
    private void FactoryTick()
    {
        var now = Now;
        // A stall counts as at most half a second of work: after a 3 s pause, machines and belts
        // advance by 0.5 s.
        var dt = (float)Math.Clamp(now - _lastFactory, 0.01, 0.5);
        // The time is taken before the empty check, so the first step after buildings appear
        // doesn't see a long dt.
        _lastFactory = now;
        if (_machines.Count + _belts.Count + _wires.Count + _panels.Count + _pumps.Count
            + _batteries.Count + _pipes.Count + _tanks.Count + _waterUsers.Count + _plots.Count == 0) return;
        // Networks and ports are rebuilt before anything steps, so this step already works on the
        // changed layout.
        if (_powerDirty) RebuildPower();
        if (_portsDirty) ResolvePorts();

        // Power and water re-total twice a second rather than every step.
        var sim = now >= _nextPower;
        if (sim)
        {
            _slowDt = (float)Math.Clamp(now - _lastSlow, 0.05, 1.5);
            _lastSlow = now;
            _nextPower = now + 0.5;
            PowerTick(now);
            WaterTick(now);
        }
        foreach (var m in _machines) MachineTick(m, dt);
        BeltTick(dt);   // smooth carry, except the pickups, which only matter a few times a second
        if (!sim) return;
        foreach (var p in _players.Values)
            if (p.OpenBox != null && _structById.TryGetValue(p.OpenBox, out var open) && Defs.IsMachine(open.Piece)
                && (open.Open || open.BoxDirty))
                SendBox(p, open);
        // Box flags are only cleared on the slow steps, so a change made in a fast step is still
        // sent at the next one.
        foreach (var m in _machines) m.BoxDirty = false;
    }

    /// <summary>Flip a thing between running and off, telling everyone and anything that listens.</summary>
    private void SetRunning(Structure s, bool on)
    {
        // Returning early here means an unchanged state sends nothing and fires no event.
        if (s.Open == on) return;
        s.Open = on;
        s.BoxDirty = true;
        SendStruct(s);
        if (_plugins.Listens<MachineStateEvent>())
            Fire(new MachineStateEvent { Structure = Handle(s), Running = on });
    }

    /// <summary>Groups panels, powered machines and pumps, and batteries with the wires whose ends touch them into
    ///     networks, and works out what each network's weakest wire can carry.</summary>
    private void RebuildPower()
    {
        _powerDirty = false;
        _nets.Clear();
        var ends = new List<(Vector3 At, Structure S)>();
        foreach (var s in _panels) ends.Add((PlugOf(s), s));
        foreach (var s in _machines)
            if (s.Piece == Piece.ElectricFurnace) ends.Add((PlugOf(s), s));
        foreach (var s in _pumps)
            if (s.Piece == Piece.Pump) ends.Add((PlugOf(s), s));
        foreach (var s in _batteries) ends.Add((PlugOf(s), s));
        var firstWire = ends.Count;
        foreach (var w in _wires)
        {
            ends.Add((SpanA(w), w));
            ends.Add((SpanB(w), w));
        }

        var count = ends.Count;
        var parent = new int[count];

        int Find(int x)
        {
            // Path halving: each step points x at its grandparent, which keeps the trees shallow.
            while (parent[x] != x)
                x = parent[x] = parent[parent[x]];
            return x;
        }

        void Join(int x, int y)
        {
            x = Find(x);
            y = Find(y);
            if (x != y) parent[x] = y;
        }

        for (var i = 0; i < count; i++) parent[i] = i;
        // Wire ends are added in pairs from firstWire on, so i and i + 1 are the two ends of one
        // wire.
        for (var i = firstWire; i + 1 < count; i += 2) Join(i, i + 1);   // a wire's two ends

        // Ends closer than a cell apart touch; the grid keeps the search to the neighbouring cells.
        var cell = 0.45f;
        var touch = cell * cell;
        var grid = new Dictionary<(int, int, int), List<int>>();
        for (var i = 0; i < count; i++)
        {
            var at = ends[i].At;
            var gx = (int)MathF.Floor(at.X / cell);
            var gy = (int)MathF.Floor(at.Y / cell);
            var gz = (int)MathF.Floor(at.Z / cell);
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                    for (var dz = -1; dz <= 1; dz++)
                        if (grid.TryGetValue((gx + dx, gy + dy, gz + dz), out var near))
                            foreach (var j in near)
                                if (Vector3.DistanceSquared(ends[j].At, at) <= touch)
                                    Join(i, j);
            if (!grid.TryGetValue((gx, gy, gz), out var here)) grid[(gx, gy, gz)] = here = new List<int>();
            here.Add(i);
        }

        var byRoot = new Dictionary<int, PowerNet>();
        for (var i = 0; i < count; i++)
        {
            var root = Find(i);
            if (!byRoot.TryGetValue(root, out var net))
            {
                byRoot[root] = net = new PowerNet();
                _nets.Add(net);
            }

            var s = ends[i].S;
            // A wire adds two ends but must be listed once. Its ends are joined, so both land in
            // the same net and the second is skipped.
            if (ReferenceEquals(s.Net, net)) continue;
            s.Net = net;
            (_powerSources.ContainsKey(s.Piece) ? net.Panels
                : Waterworks.IsWire(s.Piece) ? net.Wires
                : s.Piece == Piece.Battery ? net.Batteries : net.Smelters).Add(s);
        }

        foreach (var n in _nets)
        {
            // A network without wires keeps float.MaxValue as its limit, so its supply is just
            // what it makes. The plugin sees that case as a Limit of 0.
            n.Limit = float.MaxValue;
            foreach (var w in n.Wires) n.Limit = MathF.Min(n.Limit, Waterworks.WireCarries(w.Piece));
        }
    }

    /// <summary>Re-totals every running machine's draw and splits each wire's feed between them - smelts take theirs first.</summary>
    private void PowerTick(double now)
    {
        var dt = _slowDt;   // the time since the last re-total
        var listening = _plugins.Listens<PowerEvent>();
        foreach (var n in _nets)
        {
            // What the network makes, what its machines need, and what its batteries hold.
            float made = 0, due = 0, stored = 0, holds = 0;
            foreach (var s in n.Panels)
            {
                var per = _powerSources.TryGetValue(s.Piece, out var make) ? MathF.Max(0, make(this, s)) * PowerScale : 0;
                // A source that returns NaN or infinity adds nothing.
                per = float.IsFinite(per) ? per : 0;
                made += per;
                SetRunning(s, per > 0.01f);
            }
            foreach (var s in n.Smelters)
                if (Draws(s)) due += Waterworks.Draws(s.Piece);
            foreach (var s in n.Batteries) { stored += s.Fill; holds += Holds(s); }

            // A plugin can change what the network makes; the lists it gets are copies.
            if (listening)
            {
                var ev = Fire(new PowerEvent
                {
                    Supply = made, Demand = due, Stored = stored, Capacity = holds,
                    Limit = n.Limit < 1e9f ? n.Limit : 0,
                    Panels = n.Panels.Select(Handle).ToList(),
                    Machines = n.Smelters.Select(Handle).ToList(),
                    Wires = n.Wires.Select(Handle).ToList(), Batteries = n.Batteries.Select(Handle).ToList()
                });
                // A non-finite plugin supply counts as 0, and a finite one is clamped to
                // 0..1,000,000.
                made = float.IsFinite(ev.Supply) ? Math.Clamp(ev.Supply, 0, 1_000_000f) : 0;
            }

            // The wires' Limit is what they can carry between them, so it caps what gets here in the first
            // place too - you can't smelt twice as fast by putting the plant beside the lathe.
            var supply = MathF.Min(made, n.Limit);
            var used = MathF.Min(supply, due);

            // What's left over charges the batteries; what's short is drawn from them once the machines
            // have had their share of the supply.
            var spare = supply - used;
            var short_ = due - used;
            var room = 0f;
            var give = 0f;
            foreach (var s in n.Batteries)
            {
                // Each battery takes or gives no faster than its rate, nor more than it has room for or holds.
                room += MathF.Min(RateOf(s), MathF.Max(0, Holds(s) - s.Fill) * 60 / dt);
                give += MathF.Min(BatteryGives(s), MathF.Max(0, s.Fill) * 60 / dt);
            }
            var charge = MathF.Min(spare, room);
            // Discharge is also held to what the wires have left after the machines' share, since
            // Limit caps everything the network moves.
            var discharge = MathF.Min(MathF.Min(short_, give),
                MathF.Max(0, n.Limit - used));

            // The most the network can put out: what gets through the wires plus what the batteries could give.
            var ceiling = MathF.Min(n.Limit, supply + give);
            stored = 0;
            foreach (var s in n.Batteries)
            {
                // Each battery gets a share of the charge or discharge in proportion to its own
                // cap within the total, so the shares add up to the total. Dividing by room or
                // give is only reached when charge or discharge is above 0.0001, and each is the
                // minimum of room or give and something else, so that divisor is not zero.
                var flow = charge > 0.0001f
                    ? charge * MathF.Min(RateOf(s), MathF.Max(0, Holds(s) - s.Fill) * 60 / dt) / room
                    : discharge > 0.0001f
                        ? -(discharge * MathF.Min(BatteryGives(s), MathF.Max(0, s.Fill) * 60 / dt) / give)
                        : 0;
                s.Fill = Math.Clamp(s.Fill + flow * dt / 60, 0, Holds(s));
                // Signs are taken after rounding to one decimal, so jitter around zero doesn't
                // count as a change of direction. A real reversal sets SentFill to -1.
                var signIn = MathF.Sign(MathF.Round(flow, 1));
                var signOut = MathF.Sign(MathF.Round(s.Flow, 1));
                var reversed = signIn != signOut;
                s.Flow = flow;
                stored += s.Fill;
                if (reversed) { s.Water ??= new WaterState(); s.Water.SentFill = -1; }
                LevelNews(s, now, "power");
            }
            n.Supply = made;
            n.Demand = due;
            // Used counts what the batteries gave as well as what the supply covered.
            n.Used = used + discharge;
            n.Stored = stored;
            n.Capacity = holds;
            n.Charge = charge > 0.0001f ? charge : -discharge;

            // The share of the demand the network could meet, in percent.
            var pct = ceiling <= 0.01f ? 0
                : due <= ceiling ? 100 : (int)MathF.Round(ceiling / due * 100f);
            foreach (var s in n.Smelters)
                if (s.Power != pct) { s.Power = pct; s.BoxDirty = true; }
            foreach (var s in n.Wires)
                SetRunning(s, made > 0.01f || discharge > 0.01f);
        }
    }

    /// <summary>Whether a machine's chamber takes this item - something it can smelt, or fuel for a furnace that burns it.</summary>
    private bool MachineTakes(Structure m, ItemInfo? item)
    {
        if (m.Piece == Piece.Still) return StillTakes(item);
        return item != null &&
               (item.Smelts != null && Item(item.Smelts) != null || m.Piece == Piece.Furnace && item.Burns > 0);
    }

    /// <summary>The item a machine has to give out: the first one in its store that it doesn't take in.</summary>
    private string? MachineOutput(Structure m)
    {
        if (m.Piece == Piece.Still) return StillOutput(m);
        // Order follows the store's enumeration, so with several products the first one found goes
        // out first.
        foreach (var (id, n) in m.Store)
            if (n > 0 && !MachineTakes(m, Item(id)))
                return id;
        return null;
    }

    /// <summary>Steps one machine: picks what to smelt, burns fuel if it's a furnace, and turns a finished batch into its product.</summary>
    private void MachineTick(Structure m, float dt)
    {
        if (m.Piece == Piece.Still)
        {
            StillTick(m, dt);
            return;
        }

        var store = m.Store ??= new Dictionary<string, int>();
        var burns = m.Piece == Piece.Furnace;
        if (m.Scan)
        {
            m.Scan = false;
            string? making = null;
            foreach (var (id, n) in store)
            {
                if (n <= 0) continue;
                var info = Item(id);
                // The first stored item with a full batch is chosen, in the store's enumeration
                // order. SmeltNeed counts as at least 1.
                if (info?.Smelts != null && n >= Math.Max(1, info.SmeltNeed) && Item(info.Smelts) != null)
                {
                    making = id;
                    break;
                }
            }

            // Progress restarts only when the item being made changes.
            if (making != m.Making)
            {
                m.Making = making;
                m.Prog = 0;
                m.BoxDirty = true;
            }
        }

        float speed;
        if (burns)
        {
            if (m.Burn > 0) m.Burn = MathF.Max(0, m.Burn - dt);
            // Fuel is only burned while something is being made, so an idle furnace keeps its
            // fuel.
            if (m.Burn <= 0 && m.Making != null)
            {
                // The fuel that burns longest, leaving what's being smelted alone.
                string? fuel = null;
                var longest = 0f;
                foreach (var (id, n) in store)
                {
                    if (n <= 0 || id == m.Making) continue;
                    var info = Item(id);
                    // Items that can be smelted, and the one being made, are never burned.
                    if (info != null && info.Burns > 0 && info.Smelts == null && info.Burns > longest)
                    {
                        longest = info.Burns;
                        fuel = id;
                    }
                }

                if (fuel != null)
                {
                    var seconds = longest;
                    if (_plugins.Listens<FurnaceFuelEvent>())
                    {
                        var ev = Fire(new FurnaceFuelEvent { Structure = Handle(m), Item = fuel, Seconds = seconds });
                        // A cancelled event or a time of 0 leaves the fuel in the store. Other
                        // times are capped at 10 hours.
                        seconds = ev.Cancelled || !float.IsFinite(ev.Seconds) ? 0 : Math.Clamp(ev.Seconds, 0, 36000f);
                    }

                    if (seconds > 0)
                    {
                        if (store[fuel] <= 1) store.Remove(fuel);
                        else store[fuel]--;
                        m.Burn = m.BurnMax = seconds;
                        m.BoxDirty = true;
                        SaveStruct(m);
                    }
                }
            }

            // A burning furnace runs at full speed whatever its power share.
            speed = m.Burn > 0 ? 1 : 0;
            SetRunning(m, m.Burn > 0);
        }
        else
        {
            // An electric furnace slows with its power: at 75 percent it runs at three quarters of
            // SmelterSpeed.
            speed = m.Making == null ? 0 : Defs.SmelterSpeed * m.Power / 100f;
            SetRunning(m, speed > 0);
        }

        if (m.Making == null || speed <= 0) return;
        var input = Item(m.Making);
        if (input?.Smelts == null)
        {
            m.Scan = true;
            return;
        }

        m.Prog += dt * speed;
        if (m.Prog < (input.SmeltTime > 0 ? input.SmeltTime : 6f)) return;
        var need = Math.Max(1, input.SmeltNeed);
        var amount = 1;
        var output = input.Smelts;
        // Progress resets and a rescan is asked for even when the store no longer holds a full
        // batch.
        m.Prog = 0;
        m.Scan = true;
        m.BoxDirty = true;
        if (store.GetValueOrDefault(m.Making) < need) return;
        if (_plugins.Listens<SmeltEvent>())
        {
            var ev = Fire(new SmeltEvent
            {
                Structure = Handle(m), Input = m.Making, InputAmount = need, Output = output, Amount = 1
            });
            if (ev.Cancelled) return;
            output = (ev.Output ?? "").Trim().ToLowerInvariant();
            amount = Math.Clamp(ev.Amount, 0, 1000);
            // An output that isn't a known item produces nothing, though the input is still used
            // up.
            if (Item(output) == null) amount = 0;
        }

        var left = store[m.Making] - need;
        if (left <= 0) store.Remove(m.Making);
        else store[m.Making] = left;
        if (amount > 0)
            store[output] = (int)Math.Min(1_000_000L, (long)store.GetValueOrDefault(output) + amount);
        SaveStruct(m);
    }

    /// <summary>Fills in a machine's window: what it's making, how far along it is, its fuel and its power.</summary>
    private void FillMachineBox(BoxInfo info, Structure m)
    {
        if (m.Piece == Piece.Still)
        {
            FillStillBox(info, m);
            return;
        }

        info.Making = m.Making == null ? null : Item(m.Making)?.Smelts;
        info.Prog = m.Prog;
        var making = m.Making == null ? null : Item(m.Making);
        info.ProgMax = making == null ? 0 : making.SmeltTime > 0 ? making.SmeltTime : 6f;
        info.Burn = m.Burn;
        info.BurnMax = m.BurnMax;
        info.Power = m.Piece == Piece.ElectricFurnace ? m.Power : -1;
        info.On = m.Open;
    }

    /// <summary>Whether a belt end sits at a building: close to its centre across, and not far below or above it.</summary>
    private bool Feeds(Vector3 end, Structure s)
    {
        var c = CenterOf(s);
        var dx = end.X - c.X;
        var dz = end.Z - c.Z;
        var dy = end.Y - c.Y;
        // Within 1.7 across, and from 0.8 below to 2.8 above the centre.
        return dx * dx + dz * dz <= 1.7f * 1.7f && dy > -0.8f && dy < 2.8f;
    }

    /// <summary>Which machine each belt's ends point at, and which belt is pointing at which - worked out once when
    ///     the belts change, not a thousand items a second while the line runs.</summary>
    private void ResolvePorts()
    {
        _portsDirty = false;
        foreach (var b in _belts)
        {
            var start = SpanA(b);
            var end = SpanB(b);
            b.From = b.To = b.ToBelt = null;

            // The machine at the start feeds the belt; the nearest one at the end takes from it.
            var best = float.MaxValue;
            foreach (var m in _machines)
            {
                // The feeding machine is the last match in the list, while the taking machine is
                // the nearest.
                if (Feeds(start, m)) b.From = m;
                if (!Feeds(end, m)) continue;
                var dd = Vector3.DistanceSquared(CenterOf(m), end);
                if (dd < best) { best = dd; b.To = m; }
            }

            // Or a chest in the chunks around the end.
            if (b.To == null)
            {
                var hcx = WorldGen.ChunkOf(end.X);
                var hcz = WorldGen.ChunkOf(end.Z);
                // The first chest found in the nine chunks around the end is taken, not the
                // nearest.
                for (var dz = -1; dz <= 1 && b.To == null; dz++)
                    for (var dx = -1; dx <= 1 && b.To == null; dx++)
                        if (_structs.TryGetValue(WorldGen.Key(hcx + dx, hcz + dz), out var held))
                            foreach (var h in held)
                                if (h.Piece == Piece.Chest && Feeds(end, h)) { b.To = h; break; }
            }

            // Or the nearest belt the end reaches, if it isn't at a machine.
            if (b.To == null)
            {
                // Only belts within 0.65 of this end count, and the closest wins.
                best = 0.65f;
                foreach (var next in _belts)
                {
                    if (ReferenceEquals(next, b)) continue;
                    var nextA = SpanA(next);
                    var dir = SpanB(next) - nextA;
                    var len0 = dir.Length();
                    // at0 is how far along the next belt, as a fraction, the end lands when
                    // projected onto it.
                    var at0 = Math.Clamp(Vector3.Dot(end - nextA, dir) / (len0 * len0), 0, 1);
                    var d0 = Vector3.Distance(nextA + dir * at0, end);
                    if (d0 > best || at0 * len0 > len0 - DropEdge) continue;   // at the end, and short of coming off it
                    best = d0;
                    b.ToBelt = next;
                    b.ToAt = at0 * len0;
                }
            }
        }
    }

    /// <summary>Whether a belt has room for an item arriving at this point along it.</summary>
    private static bool RoomAt(Structure belt, float at)
    {
        if (belt.Loads == null) return true;
        foreach (var c in belt.Loads)
            if (MathF.Abs(c.At - at) < 0.5f) return false;
        return true;
    }

    private static void PutOn(Structure belt, string item, int n, float at)
    {
        var loads = belt.Loads ??= new List<BeltItem>();
        var i = 0;
        while (i < loads.Count && loads[i].At > at) i++;   // up-stream first - that's the head of the line
        loads.Insert(i, new BeltItem { Item = item, N = n, At = at });
        belt.LoadsDirty = belt.LoadsUnsaved = true;
    }

    /// <summary>Moves what's on each belt along, hands the front item on at the end, picks up new ones and tells
    ///     the players nearby.</summary>
    private void BeltTick(float dt)
    {
        var now = Now;
        var catching = now >= _nextCatch;
        // Pickups run about every 0.3 s rather than every step.
        if (catching) _nextCatch = now + 0.3;
        foreach (var b in _belts)
        {
            var run = Vector3.Distance(SpanA(b), SpanB(b));
            var loads = b.Loads;
            if (loads is { Count: > 0 })
            {
                // Front to back, each pushed at the belt's speed but kept one width behind the one ahead - so a
                // stack rides on as one, and a stack that runs into the handoff backs up instead of minding it.
                var ahead = run;
                foreach (var c in loads)
                {
                    // The front item stops at the belt's end and each later one stays 0.5 behind
                    // the one ahead, so none overtakes.
                    c.At = MathF.Min(c.At + Defs.BeltSpeed * dt, ahead);
                    ahead = c.At - 0.5f;
                }

                // Off the end and into whatever the belt feeds, one item at a time; if it can't be taken,
                // wait a moment before trying again.
                if (loads[0].At >= run - 0.001f && now >= b.HandAt)
                {
                    if (HandOff(b, loads[0]))
                    {
                        loads.RemoveAt(0);
                        b.LoadsDirty = b.LoadsUnsaved = true;
                    }
                    else
                    {
                        b.HandAt = now + 0.3;   // walled off for now - give the rest a turn at it
                    }
                }
            }

            // Picking up what lies on a belt only needs to happen about three times a second.
            if (catching) Collect(b, run);

            // While changing, loads go out at most every 0.12 s. A loaded belt is resent every 2.5
            // s even without changes.
            if (b.LoadsDirty && now >= b.LoadsSent + 0.12 || b.Loads is { Count: > 0 } && now >= b.LoadsSent + 2.5)
                SendLoads(b);
        }
    }

    private void SendLoads(Structure b)
    {
        b.LoadsDirty = false;
        b.LoadsSent = Now;
        SendNear(b.Cx, b.Cz, LoadsMsg(b));
    }
}
