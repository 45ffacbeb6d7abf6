using System.Globalization;
using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    // ---------------------------------------------------------------------------
    // Water
    // ---------------------------------------------------------------------------

    /// Drops carried along by a river's current. One leaves the list once it is gone,
    /// out of running river water, or grounded.
    private void Drift(float dt)
    {
        float carry = MathF.Max(0, FlowRules.CarryThing);
        // The loop walks backwards so RemoveAt does not skip the next drop.
        for (int d = _adrift.Count - 1; d >= 0; d--)
        {
            var drop = _adrift[d];
            if (drop.Gone || carry <= 0f) { _adrift.RemoveAt(d); continue; }

            var sp = Gen.WaterOver(drop.Pos.X, drop.Pos.Z);
            // A squared length of 0.01 means a current slower than 0.1.
            if (sp.Kind != Water.River || sp.Flow.LengthSquared() < 0.01f) { _adrift.RemoveAt(d); continue; }

            var np = new Vector3(drop.Pos.X + sp.Flow.X * carry * dt, drop.Pos.Y,
                                 drop.Pos.Z + sp.Flow.Y * carry * dt);
            float bed = Gen.HeightAt(np.X, np.Z), level = Gen.Sea(np.X, np.Z);
            // A drop stops drifting over ground within 0.05 of the surface or under support
            // reaching within 0.3 of it.
            if (bed > level - 0.05f || SupportTop(np.X, np.Z) > level - 0.3f) { _adrift.RemoveAt(d); continue; }
            // The drop rides 0.3 below the surface but never below the bed. With level 10 and bed
            // 8 it sits at 9.7.
            np.Y = MathF.Max(bed, level - 0.3f);

            int cx = WorldGen.ChunkOf(np.X), cz = WorldGen.ChunkOf(np.Z);
            drop.Pos = np;
            if (cx != drop.Cx || cz != drop.Cz)
            {
                if (_dropsAt.TryGetValue(WorldGen.Key(drop.Cx, drop.Cz), out var from)) from.Remove(drop);
                SendNear(drop.Cx, drop.Cz, new NetMsg { T = "drop", Drop = drop.Info() });
                drop.Cx = cx; drop.Cz = cz;
                var key = WorldGen.Key(cx, cz);
                if (!_dropsAt.TryGetValue(key, out var to)) _dropsAt[key] = to = new List<Drop>();
                to.Add(drop);
            }
            SendNear(cx, cz, new NetMsg { T = "drop", Drop = drop.Info() });
        }
    }

    private static string KindName(int kind) => kind switch
    {
        Water.Sea => "sea", Water.Lake => "lake", Water.River => "river", Water.Loose => "loose", _ => "none"
    };

    private void Tell(double now)
    {
        Dictionary<long, float> msg = null;
        foreach (var (id, d) in Gen.Fills)
        {
            // Only changes of 0.004 or more are sent.
            if (!_lakeSent.TryGetValue(id, out var was) || MathF.Abs(was - d) >= 0.004f)
            {
                (msg ??= new Dictionary<long, float>())[id] = d;
                _lakeSent[id] = d;
            }
        }
        // ToList is needed because _lakeSent is changed inside the loop. A lake that has left
        // Fills is sent once as 1.
        foreach (long id in _lakeSent.Keys.Where(k => !Gen.Fills.ContainsKey(k)).ToList())
        {
            (msg ??= new Dictionary<long, float>())[id] = 1f;
            _lakeSent.Remove(id);
        }
        if (msg == null) return;
        if (_players.Count > 0) Broadcast(new NetMsg { T = "waters", Fills = msg });
    }

    // ---------------------------------------------------------------------------
    // Saving
    // ---------------------------------------------------------------------------

    private void LoadWaters(MetaDoc meta)
    {
        // A brand-new world gets the current water style; an old one keeps the style
        // it was built with.
        if (_store.IsNew && meta.WaterStyle == 0)
            _store.ChangeMeta(m => m.WaterStyle = 1);
        // The style is read back from the store so that one set just above is the one used.
        int style = _store.Meta.WaterStyle;

        // With rivers switched off in the server properties, the sea is the only water.
        if (Props is { } p && !p.Bool("rivers"))
        {
            Gen.SetWaters(false, null, style);
            _log.LogInformation("Rivers and lakes are switched off (server.properties: " +
                "rivers=false): the only water is the sea");
        }
        else
        {
            var shut = meta.WatersShut;
            // The first time an existing world meets rivers and lakes, decide once which
            // of them stay out because they would cut into what was built.
            bool decide = shut == null && !_store.IsNew;
            if (shut == null)
            {
                var gone = new HashSet<long>();
                if (!_store.IsNew)
                {
                    // The caves pieces were built near, as they are without any waters.
                    var notes = new List<Cave>();
                    if (meta.CavesShut != null && (Props is not { } q1 || q1.Bool("caves")))
                    {
                        // Caves are looked up with waters off, so the caves found are the ones the
                        // pieces were built beside.
                        Gen.SetWaters(false, null, style);
                        Gen.SetCaves(true, meta.CavesShut);
                        foreach (var b in _structById.Values)
                        {
                            var at = b.Span is { Count: 6 } bs ? Defs.SpanMid(bs)
                                : Placing.Center(b.Piece, b.Gx, b.Y2, b.Gz, b.Rot, b.Fr);
                            var c = Gen.CaveNear(at.X, at.Z);
                            if (c != null && !notes.Contains(c)) notes.Add(c);
                        }
                    }

                    // All waters go in, with none left out, so WetIdsNear can see every lake and
                    // river that might go.
                    Gen.SetWaters(true, null, style);
                    // Leave out the waters near every piece, near shaped ground, near the
                    // caves pieces were built by, and near the spawn.
                    foreach (var b in _structById.Values)
                    {
                        var at = b.Span is { Count: 6 } bs ? Defs.SpanMid(bs)
                            : Placing.Center(b.Piece, b.Gx, b.Y2, b.Gz, b.Rot, b.Fr);
                        foreach (long id in Gen.WetIdsNear(at.X, at.Z, 16f))
                            gone.Add(id);
                    }
                    foreach (var (cx, cz, tiles) in Gen.Land.All())
                    {
                        if (LandEdits.Flat(tiles)) continue;
                        // The bound is inclusive, so both edges of the shaped square are sampled.
                        for (float z = cz * 64f; z <= (cz + 1) * 64f; z += 16)
                            for (float x = cx * 64f; x <= (cx + 1) * 64f; x += 16)
                                foreach (long id in Gen.WetIdsNear(x, z, 14f))
                                    gone.Add(id);
                    }
                    // The step runs one past the far edge and is clamped to it, so the far side is
                    // always sampled. With MinX 0 and MaxX 40, x is 0, 16, 32 and then 40.
                    foreach (var cv in notes)
                        for (float z = cv.MinZ; z <= cv.MaxZ + 16; z += 16)
                            for (float x = cv.MinX; x <= cv.MaxX + 16; x += 16)
                                foreach (long id in Gen.WetIdsNear(MathF.Min(x, cv.MaxX), MathF.Min(z, cv.MaxZ), 26f))
                                    gone.Add(id);
                    foreach (long id in Gen.WetIdsNear(meta.SpawnX, meta.SpawnZ, 30f))
                        gone.Add(id);
                    _log.LogInformation("This world now has rivers and lakes. {Shut} of them " +
                        "would have cut the ground under buildings, shaped ground or a cave somebody " +
                        "built in, and are left out for good", gone.Count);
                }
                // A new world stores an empty list too, so this decision is never made again.
                shut = gone.ToList();
                _store.ChangeMeta(m => m.WatersShut = shut);
            }
            _wetShut = shut;
            Gen.SetWaters(true, shut, style);
            if (decide)
            {
                int wet = 0, cut = 0;
                foreach (var b in _structById.Values)
                {
                    var at = b.Span is { Count: 6 } bs ? Defs.SpanMid(bs)
                        : Placing.Center(b.Piece, b.Gx, b.Y2, b.Gz, b.Rot, b.Fr);
                    if (Gen.WaterOver(at.X, at.Z).Kind is Water.Lake or Water.River) wet++;
                    // A gap of more than 0.001 between raw and base height means the waters
                    // reshaped the ground there.
                    if (MathF.Abs(Gen.RawHeight(at.X, at.Z) - Gen.BaseRaw(at.X, at.Z)) > 1e-3f) cut++;
                }
                _log.LogInformation("Checked {Count} building pieces against the new rivers and " +
                    "lakes: {Wet} stand in their water, {Cut} stand on ground they changed",
                    _structById.Count, wet, cut);
            }
        }
        // Fills go in after the waters are built. A key that is not a number is skipped.
        if (meta.Lakes != null)
            foreach (var (id, fill) in meta.Lakes)
                if (long.TryParse(id, out long key)) Gen.SetFill(key, fill);
        HydroReset();
        // Loose depths are kept only when both lists are present and the same length. They are
        // held until LoadLoose.
        _looseLoad = meta.LooseKeys != null && meta.LooseDepths != null
            && meta.LooseKeys.Count == meta.LooseDepths.Count
            ? meta.LooseKeys.Zip(meta.LooseDepths).ToList() : null;
    }

    private void LoadLoose()
    {
        HydroLoad();
        if (_looseLoad is { } loaded)
        {
            int kept = 0;
            foreach (var (k, wd) in loaded)
            {
                if (!float.IsFinite(wd) || wd <= 0) continue;
                // The key holds i in its high 32 bits and j in its low 32. Squares are 2 m wide,
                // so i = 3 puts the centre at x = 7.
                int i = (int)(k >> 32), j = (int)k;
                HydroPut((i + 0.5f) * 2f, (j + 0.5f) * 2f, MathF.Min(wd, 30f));
                kept++;
            }
            if (kept > 0) _log.LogInformation("{Count} squares of loose water this world " +
                "kept from before now run by themselves", kept);
            _looseLoad = null;
            // The old lists are cleared so the same water is not loaded twice.
            _store.ChangeMeta(m => { m.LooseKeys = null; m.LooseDepths = null; });
        }
        // This is cleared last so the state just loaded does not count as an unsaved change.
        _watersDirty = false;
    }

    private void SaveWaters()
    {
        // With no fills the field is set to null. Keys are written as text and read back by
        // long.TryParse in LoadWaters.
        var lakes = Gen.Fills.Count > 0
            ? Gen.Fills.ToDictionary(p => p.Key.ToString(), p => p.Value) : null;
        _store.ChangeMeta(m => m.Lakes = lakes);
        HydroSave();
    }

    // ---------------------------------------------------------------------------
    // Water-wheels
    // ---------------------------------------------------------------------------

    /// What a wheel makes: its speed in the current, when fast enough, plus what
    /// the spouts running close by add.
    private float WheelWatts(Structure s)
    {
        var c = Placing.Center(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr);
        float watts = 0f;
        float v = WheelSpeed(s);
        // Below WheelMinFlow the current gives nothing, and only the spouts count.
        if (v >= FlowRules.WheelMinFlow) watts = v * FlowRules.WheelWatts;
        // Every running spout close to the wheel adds by how much water it throws.
        if (FlowRules.WheelSpoutWatts > 0)
            foreach (var u in _waterUsers)
            {
                if (u.Piece != Piece.Spout || u.Flow <= 0.001f) continue;
                // Squared distances are compared, so the reach is 3.2 m.
                if (Vector3.DistanceSquared(Placing.Center(u.Piece, u.Gx, u.Y2, u.Gz, u.Rot, u.Fr), c)
                    >= 3.2f * 3.2f) continue;
                watts += u.Flow * FlowRules.WheelSpoutWatts;
            }
        // The upper bound is kept at 0 or more because Math.Clamp throws when max is below min.
        return Math.Clamp(watts, 0, MathF.Max(0, FlowRules.WheelMax));
    }

    /// The strongest current among nine points around a wheel, counted more the more
    /// it crosses the axle.
    private float WheelSpeed(Structure s)
    {
        var c = Placing.Center(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr);
        var cur = Vector2.Zero;
        float v = 0f;
        float r = Placing.WheelReach;
        for (int i = 0; i < 9; i++)
        {
            // i % 3 - 1 and i / 3 - 1 each run -1, 0, 1, giving a 3 × 3 grid spaced WheelReach
            // apart and centred on the wheel.
            float x = c.X + (i % 3 - 1) * r, z = c.Z + (i / 3 - 1) * r;
            if (WaterDepth(x, z) <= 0.15f) continue;
            var fl = WaterFlow(x, z);
            if (fl.Length() > v) { v = fl.Length(); cur = fl; }
        }
        // This also keeps the division below off a zero speed.
        if (v < 1e-3f) return 0f;
        var onAxle = Placing.Of(s.Fr).DirToLocal(new Vector3(cur.X, 0, cur.Y));
        // The part of the current across the axle is what turns the blades.
        float share = MathF.Abs((s.Rot & 1) == 1 ? onAxle.X : onAxle.Z) / v;
        // A current along the axle still gives 35 percent. With v = 2 and share 0.5 the result is
        // 2 × (0.35 + 0.65 × 0.5) = 1.35.
        return v * (0.35f + 0.65f * share);
    }

    /// What a wheel reads as it works: the flow it stands in, what it makes, and what
    /// its net made and used.
    private void WheelLines(Structure s, string name, List<string> lines)
    {
        float v = WheelSpeed(s), w = WheelWatts(s) * PowerScale;
        lines.Add(name + (w > 0.01f ? $"  {w:0.#} W" : "  STANDS STILL"));
        // Below the minimum flow, power can only come from a spout, so that message comes before
        // the slow-water one.
        lines.Add(v >= FlowRules.WheelMinFlow ? $"THE WATER RUNS {v:0.0} M/S PAST IT"
            : w > 0.01f ? "A SPOUT TURNS IT"
            : v > 1e-3f ? "THE WATER HERE IS TOO SLOW" : "NO RUNNING WATER UNDER IT: STAND IT IN A RIVER");
        if (s.Net is PowerNet pn) lines.Add($"MADE {pn.Supply:0.#} W   USED {pn.Used:0.#} OF {pn.Demand:0.#} W");
        else lines.Add("NOT WIRED TO ANYTHING");
    }

    // ---------------------------------------------------------------------------
    // Plugins: what the server tells them and what they may change
    // ---------------------------------------------------------------------------

    private IReadOnlyList<LakeInfo> LakesNear(float x, float z, float radius) =>
        Gen.LakesNear(x, z, Math.Clamp(radius, 1f, 2000f)).Select(LakeFace).ToList();

    /// A plugin may raise or lower a lake. A fill for a lake not found is kept while
    /// rivers are on, and the water is sent again.
    private bool SetLake(long id, float fill)
    {
        // NaN and infinities are refused before any lake is touched.
        if (!float.IsFinite(fill)) return false;
        var l = Gen.LakeById(id);
        if (l == null)
        {
            // A fill for an unknown lake is stored only while rivers are on. _watersDirty marks it
            // for sending and saving.
            if (!Gen.Rivers) return false;
            Gen.SetFill(id, fill);
            _watersDirty = true;
            return true;
        }
        return LakeFill(l, fill, "plugin");
    }

    // ---------------------------------------------------------------------------
    // Weather
    // ---------------------------------------------------------------------------

    /// The light a panel gets from the sky right now.
    public float Sunlight => WeatherOn ? Math.Clamp(_sky.Sun, 0f, 1f) : 1f;

    /// True while it is raining anywhere.
    private bool Raining => WeatherOn && _sky.Rain >= 0.12f;

    /// True when it rains on the ground or the water surface at a point.
    public bool RainingAt(float x, float z) =>
        Raining && OpenSkyCached(x, MathF.Max(Gen.HeightAt(x, z), Gen.Sea(x, z)), z);

    /// True when it rains on a point: neither a cave roof nor a built piece is over it.
    public bool RainingAt(float x, float y, float z) => Raining && OpenSky(x, y, z);

    private bool OpenSky(float x, float y, float z)
    {
        // Under a cave roof, a point below its roof value is covered.
        if (Gen.Caves && Gen.RoofAt(x, z, out float roof, out _) && y < roof) return false;
        return RoofOver(x, y, z) == null;
    }

    /// Open sky over a square metre, remembered for eight seconds.
    private bool OpenSkyCached(float x, float y, float z)
    {
        var key = ((int)MathF.Floor(x), (int)MathF.Floor(z));
        double now = Now;
        // The key holds only x and z, so whatever height is asked first for a square is the answer
        // for the next eight seconds.
        if (_skyCache.TryGetValue(key, out var e) && e.At > now) return e.Open;
        // The whole cache is dropped at once rather than aged out, so it never grows past 8193
        // entries.
        if (_skyCache.Count > 8192) _skyCache.Clear();
        bool open = OpenSky(x, y, z);
        _skyCache[key] = (open, now + 8);
        return open;
    }

    /// The highest building piece with a box above a point, and the top of that box.
    /// Spanned pieces and water pieces are not counted.
    private (Structure With, float Top)? RoofOver(float x, float y, float z)
    {
        // Placing.Boxes writes into this buffer, so a piece must never have more than GridN boxes.
        Span<Box> bs = stackalloc Box[GridN];
        (Structure With, float Top)? best = null;
        for (int cz = WorldGen.ChunkOf(z - 2.5f); cz <= WorldGen.ChunkOf(z + 2.5f); cz++)
            for (int cx = WorldGen.ChunkOf(x - 2.5f); cx <= WorldGen.ChunkOf(x + 2.5f); cx++)
            {
                if (!_structs.TryGetValue(WorldGen.Key(cx, cz), out var list)) continue;
                foreach (var s in list)
                {
                    if (s.Span != null || Defs.Pieces[(int)s.Piece].Shape is PieceShape.WaterWheel or PieceShape.Spout) continue;
                    float ox = s.Fr == null ? s.Gx * 2f : CenterOf(s).X - 1f;
                    float oz = s.Fr == null ? s.Gz * 2f : CenterOf(s).Z - 1f;
                    // This quick test uses the piece's 2 m footprint against a 2.5 m reach before
                    // the exact boxes are built.
                    if (ox > x + 2.5f || ox + 2 < x - 2.5f || oz > z + 2.5f || oz + 2 < z - 2.5f) continue;
                    int n = Placing.Boxes(s.Piece, s.Gx, s.Y2, s.Gz, s.Rot, s.Fr, bs, s.Open);
                    for (int i = 0; i < n; i++)
                    {
                        ref var b = ref bs[i];
                        if (x < b.Min.X || x > b.Max.X || z < b.Min.Z || z > b.Max.Z) continue;
                        // Boxes whose bottom is within 0.9 above the point do not count as a roof
                        // over it.
                        if (b.Min.Y <= y + 0.9f) continue;
                        if (best == null || b.Max.Y > best.Value.Top) best = (s, b.Max.Y);
                    }
                }
            }
        return best;
    }

    private void LoadWeather(MetaDoc meta)
    {
        // A stored index out of range is clamped to a known weather.
        _weather = (WeatherKind)Math.Clamp(meta.Weather, 0, Weathers.All.Length - 1);
        if (!WeatherOn) _weather = WeatherKind.Clear;
        _sky = Sky.Of(Weathers.Of(_weather));
        // A saved remainder is used only above one second, capped at a day (86400 s). Otherwise a
        // fresh natural length is drawn.
        _weatherUntil = Now + (meta.WeatherLeft > 1
            ? Math.Min(meta.WeatherLeft, 86400) : Weathers.Stay(_weather, Random.Shared.NextDouble()));
        _nextStrike = -1;
    }

    /// <summary>
    /// The last sky value is the time of day in seconds.
    /// </summary>
    private NetMsg WeatherMsg(double blend) => new()
    {
        T = "weather", Weather = (int)_weather, Time = blend,
        Sky = new[] { _sky.Cloud, _sky.Rain, _sky.Dark, _sky.Wind, _sky.Sun, (float)(Now % 86400) }
    };

    private void WeatherTick()
    {
        double now = Now;
        // The first tick counts as 1 s, and gaps are capped at 5 s, so a stall does not jump the
        // blend.
        float dt = _weatherTickAt < 0 ? 1 : (float)Math.Clamp(now - _weatherTickAt, 0, 5);
        _weatherTickAt = now;
        if (!WeatherOn)
        {
            // The sky turns back to clear.
            if (_weather != WeatherKind.Clear)
            {
                _weather = WeatherKind.Clear;
                Broadcast(WeatherMsg(Weathers.BlendSeconds));
            }
            _sky.Towards(Sky.Of(Weathers.Of(WeatherKind.Clear)), dt / (float)Weathers.BlendSeconds);
            FireTick(now);
            return;
        }
        _sky.Towards(Sky.Of(Weathers.Of(_weather)), dt / (float)Weathers.BlendSeconds);
        if (_weatherUntil < 0) _weatherUntil = now + Weathers.Stay(_weather, Random.Shared.NextDouble());
        // Weather held by a plugin never changes here, even after its time is up.
        if (now >= _weatherUntil && !_weatherLocked)
        {
            var next = Weathers.After(_weather, Random.Shared.NextDouble(), RainChance);

            // A plugin may refuse the change; then the weather stays for another while.
            if (!SetWeather(next, 0, "natural", out _))
                _weatherUntil = now + Weathers.Stay(_weather, Random.Shared.NextDouble());
        }

        // A storm at its worst strikes near somebody picked at random.
        if (_weather == WeatherKind.Storm && LightningOn && _sky.Rain > 0.8f && _players.Count > 0)
        {
            // The first strike of a storm falls within StrikeGapMin. Later gaps fall between
            // StrikeGapMin and StrikeGapMax.
            if (_nextStrike < 0) _nextStrike = now + Weathers.StrikeGapMin * Random.Shared.NextDouble();
            if (now >= _nextStrike)
            {
                _nextStrike = now + Weathers.StrikeGapMin
                    + Random.Shared.NextDouble() * (Weathers.StrikeGapMax - Weathers.StrikeGapMin);
                var target = _players.Values.ElementAt(Random.Shared.Next(_players.Count));
                float d = Random.Shared.NextSingle() < Weathers.CloseShare
                    ? Weathers.CloseMin + Random.Shared.NextSingle() * (Weathers.CloseMax - Weathers.CloseMin)
                    : Weathers.FarMin + Random.Shared.NextSingle() * (Weathers.FarMax - Weathers.FarMin);
                float a = Random.Shared.NextSingle() * MathF.PI * 2;
                Lightning(target.Pos.X + MathF.Cos(a) * d, target.Pos.Z + MathF.Sin(a) * d, LightningHurts, "storm");
            }
        }
        else _nextStrike = -1;
        FireTick(now);
    }

    /// Changes the weather for the given minutes, or for a natural while when 0.
    /// Plugins may cancel it or change the kind and the length; why holds the reason
    /// of a refusal.
    private bool SetWeather(WeatherKind to, double minutes, string cause, out string why)
    {
        why = null;

        // Minutes are capped at 1440, one day.
        double seconds = minutes > 0 ? Math.Min(minutes, 1440) * 60 : Weathers.Stay(to, Random.Shared.NextDouble());
        if (_plugins.Listens<WeatherChangeEvent>())
        {
            var beforeIt = Fire(new WeatherChangeEvent {
                From = Weathers.Of(_weather).Id, To = Weathers.Of(to).Id,
                Minutes = seconds / 60, Cause = cause });
            if (beforeIt.Cancelled) { why = beforeIt.Reason; return false; }
            var changed = Weathers.Find(beforeIt.To);
            // A To the plugin gives that matches no weather is ignored, and so are non-finite or
            // non-positive minutes.
            if (changed != null) to = changed.Kind;
            if (double.IsFinite(beforeIt.Minutes) && beforeIt.Minutes > 0)
                seconds = Math.Min(beforeIt.Minutes, 1440) * 60;
        }

        bool turned = to != _weather;
        _weather = to;
        _weatherUntil = Now + seconds;
        // The timer and strike schedule reset even when the kind stays the same. Only a real
        // change is broadcast and logged.
        _nextStrike = -1;
        if (turned)
        {
            Broadcast(WeatherMsg(Weathers.BlendSeconds));
            _log.LogInformation("Weather: {Kind} for {Minutes:0.0} min ({Cause})",
                Weathers.Of(to).Id, seconds / 60, cause);
        }
        return true;
    }

    private string WeatherLine()
    {
        if (!WeatherOn)
            return "Weather is switched off on this server: the sky is always clear.";
        var w = Weathers.Of(_weather);
        double left = Math.Max(0, _weatherUntil - Now) / 60;
        // The sky counts as still turning while cloud or rain is more than 0.04 from the target.
        string turning = MathF.Abs(_sky.Cloud - w.Cloud) > 0.04f || MathF.Abs(_sky.Rain - w.Rain) > 0.04f
            ? " (still turning)" : "";
        return $"Weather: {w.Name.ToLowerInvariant()}{turning}, " +
            $"{(_weatherLocked ? "held by a plugin" : $"{left:0.0} min left")}; "
            + $"cloud {_sky.Cloud * 100:0}%, rain {_sky.Rain * 100:0}%, sun on the panels {Sunlight * 100:0}%.";
    }

    /// '/weather', '/weather storm', '/weather clear 30'.
    private void WeatherCommand(string[] parts, string usage, Action<string> say)
    {
        if (parts.Length < 2) { say(WeatherLine()); return; }
        var w = Weathers.Find(parts[1]);
        if (w == null) { say(usage + "  (clear, cloudy, rain, storm)"); return; }
        double minutes = 0;
        // Invariant culture makes "0.5" read the same on every server locale.
        if (parts.Length >= 3 && (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)
            || minutes <= 0 || minutes > 1440))
        { say(usage + $"  (minutes: up to {1440:0})"); return; }
        // Arguments are checked before this, so usage errors are reported even with weather off.
        if (!WeatherOn) { say("Weather is switched off on this server (server.properties: weather)."); return; }
        if (!SetWeather(w.Kind, minutes, "command", out var why)) { say(why ?? "A plugin keeps the weather as it is."); return; }
        say($"Weather set to {Weathers.Of(_weather).Name.ToLowerInvariant()} for {Math.Max(0, _weatherUntil - Now) / 60:0.0} minutes. " +
            "It takes about a minute to turn.");
    }

    /// '/lightning [name]', '/lightning X Z', '/lightning' alone - where you are looking.
    private void LightningCommand(Player p, string[] parts, string usage, Action<string> say)
    {
        float x, z;
        // With no argument, the strike lands 12 ahead along the yaw. From the
        // console, where p is null, this falls through to usage.
        if (parts.Length == 1 && p != null)
        { x = p.Pos.X + MathF.Sin(p.Yaw) * 12f; z = p.Pos.Z + MathF.Cos(p.Yaw) * 12f; }
        else if (parts.Length == 2 && Exact(parts[1]) is { } pl)
        { x = pl.Pos.X; z = pl.Pos.Z; }
        else if (parts.Length != 3 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
            || !(MathF.Abs(x) < NoGround) || !(MathF.Abs(z) < NoGround))
        { say(parts.Length == 2 ? NoSuchPlayer(parts[1]) : usage); return; }

        var at = Lightning(x, z, LightningHurts, "command");
        say(at != null
            ? $"Lightning struck {at.Value.Who} at X {at.Value.Pos.X:0} Y {at.Value.Pos.Y:0} Z {at.Value.Pos.Z:0}."
            : _strikeStopped == "region" ? "No lightning comes down there: the region has it switched off (flag: lightning)."
            : "A plugin stopped the strike.");
    }
}
