using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

/// <summary>The authoritative world. Everything the clients believe about shared state comes
/// from here: terrain shape, block contents, other players, mobs, fire, and nothing else.</summary>
public sealed partial class GameWorld
{
    //  Tonics
    //  ------

    /// <summary>Damage after what is running on the player: light feet take no fall, stoneskin
    /// softens every blow that is not venom, drowning, hunger or cold.</summary>
    static float FxTaken(Player p, float amount, string cause)
    {
        if (p.Fx == null) return amount;
        if (cause == "fall" && FxLevel(p.Fx, "lightfoot") > 0) return 0f;
        // These causes skip stoneskin; lightfoot at any level cancels falls only.
        if (cause == "venom" || cause == "drowning" || cause == "hunger" || cause == "cold") return amount;
        return amount * Effects.At(Effects.StoneskinTakes, FxLevel(p.Fx, "stoneskin"), 1);
    }

    static float FxBreath(Player p) => Effects.At(Effects.GillsBreath, FxLevel(p.Fx, "gills"), 1);

    static bool FxHas(Player p, string id) => p.Fx != null && p.Fx.ContainsKey(id);

    static float MobPace(Mob m) =>
        Effects.At(Effects.FleetSpeed, FxLevel(m.Fx, "fleet"), 1) * Effects.At(Effects.MireSpeed, FxLevel(m.Fx, "mire"), 1);

    static float MobBlow(Mob m) => m.Fx == null
        ? 1
        : Effects.At(Effects.MightBlow, FxLevel(m.Fx, "might"), 1) * Effects.At(Effects.FrailBlow, FxLevel(m.Fx, "frail"), 1);

    bool AddEffect(Player p, string id, float seconds, int level, string cause, string item = null, Player by = null,
        bool force = false)
    {
        id = id?.Trim().ToLowerInvariant();
        if (id == null || !_effects.TryGetValue(id, out var def) || !float.IsFinite(seconds) || seconds <= 0f) return false;
        // Harmful effects never land on a creative player; mobs have no such check.
        if (def.Bad && p.Mode == GameMode.Creative) return false;
        // Clamped again after the plugin, which may return any level or time; 24 * 3600 caps an
        // effect at one day.
        level = Math.Clamp(level, 1, 10);
        seconds = MathF.Min(seconds, 24 * 3600f);
        double now = Now;
        // A higher level replaces what is running even with less time left: level 2 with 30 s left
        // refuses level 2 for 20 s, but takes level 3 for 5 s.
        if (!force && FxBetter(p.Fx, id, level, seconds, now)) return false; // never shorten or weaken one already running
        if (_plugins.Listens<EffectStartEvent>())
        {
            var ev = Fire(new EffectStartEvent
            {
                Player = Handle(p), Effect = id, Seconds = seconds, Level = level, Cause = cause, Item = item,
                By = by == null ? null : Handle(by),
            });
            if (ev.Cancelled || !float.IsFinite(ev.Seconds) || ev.Seconds <= 0) return false;
            seconds = MathF.Min(ev.Seconds, 24 * 3600f);
            level = Math.Clamp(ev.Level, 1, 10);
        }
        (p.Fx ??= new())[id] = new Lasting { Level = level, Until = now + seconds, Total = seconds, Item = item, By = by, MotesAt = now + 0.5 };
        p.Dirty = true;
        SendEffects(p);
        return true;
    }

    bool AddEffect(Mob m, string id, float seconds, int level, string cause, string item = null, Player by = null,
        bool force = false)
    {
        id = id?.Trim().ToLowerInvariant();
        if (m.Gone || id == null || !_effects.ContainsKey(id) || !float.IsFinite(seconds) || seconds <= 0f) return false;
        level = Math.Clamp(level, 1, 10);
        seconds = MathF.Min(seconds, 24 * 3600f);
        double now = Now;
        if (!force && FxBetter(m.Fx, id, level, seconds, now)) return false;
        if (_plugins.Listens<EffectStartEvent>())
        {
            var ev = Fire(new EffectStartEvent
            {
                Mob = Handle(m), Effect = id, Seconds = seconds, Level = level, Cause = cause, Item = item,
                By = by == null ? null : Handle(by),
            });
            // Gone is checked again because a start handler may have removed the mob.
            if (ev.Cancelled || m.Gone || !float.IsFinite(ev.Seconds) || ev.Seconds <= 0) return false;
            seconds = MathF.Min(ev.Seconds, 24 * 3600f);
            level = Math.Clamp(ev.Level, 1, 10);
        }
        (m.Fx ??= new())[id] = new Lasting { Level = level, Until = now + seconds, Total = seconds, Item = item, By = by, MotesAt = now + 0.5 };
        // Only mobs in this set are ticked, so every mob given an effect must be added here.
        _fxMobs.Add(m);
        return true;
    }

    /// <summary><c>fx</c> already has <paramref name="id"/> at or above this level, running at least
    /// as long. A potion never shortens or weakens what is on a body.</summary>
    static bool FxBetter(Dictionary<string, Lasting> fx, string id, int level, float seconds, double now) =>
        fx != null && fx.TryGetValue(id, out var cur) && cur.Until > now
        && (cur.Level > level || (cur.Level == level && cur.Until - now >= seconds));

    void Ended(Player p, Mob m, string id, int level, string cause)
    {
        // Ending spring leaves its level on the player, held for 1.5 s.
        if (p != null && id == "spring") { p.SpringWas = level; p.SpringHold = Now + 1.5; }
        if (!_plugins.Listens<EffectEndEvent>()) return;
        Fire(new EffectEndEvent
        {
            Player = p == null ? null : Handle(p), Mob = m == null ? null : Handle(m),
            Effect = id, Level = level, Cause = cause,
        });
    }

    bool RemoveEffect(Player p, string id, string cause)
    {
        id = id?.Trim().ToLowerInvariant();
        if (id == null || p.Fx == null || !p.Fx.Remove(id, out var was)) return false;
        if (p.Fx.Count == 0) p.Fx = null;
        p.Dirty = true;
        SendEffects(p);
        Ended(p, null, id, was.Level, cause);
        return true;
    }

    bool RemoveEffect(Mob m, string id, string cause)
    {
        id = id?.Trim().ToLowerInvariant();
        if (id == null || m.Fx == null || !m.Fx.Remove(id, out var was)) return false;
        // An empty table goes back to null and the mob leaves the tick set.
        if (m.Fx.Count == 0) { m.Fx = null; _fxMobs.Remove(m); }
        Ended(null, m, id, was.Level, cause);
        return true;
    }

    void ClearEffects(Player p, string cause)
    {
        var fx = p.Fx;
        if (fx == null) return;
        // Detached before the end events fire, so a handler that adds an effect starts a fresh
        // table and the walk below still sees only the old one.
        p.Fx = null;
        p.Dirty = true;
        SendEffects(p);
        foreach (var (id, was) in fx) Ended(p, null, id, was.Level, cause);
    }

    /// <summary>Whatever is running on <paramref name="p"/>, with the remaining seconds, so the
    /// client can show the count-down. Empty (and again empty once none is left) when nothing is.</summary>
    void SendEffects(Player p)
    {
        double now = Now;
        var state = new List<EffectState>();
        if (p.Fx != null)
            foreach (var (id, f) in p.Fx)
                if (f.Until > now) state.Add(new EffectState { Id = id, L = f.Level, S = (float)(f.Until - now), M = f.Total });
        p.Conn.Send(new NetMsg { T = "effects", Effects = state });
    }

    /// <summary>The effects to persist across a restart: the definition, how long is left, and how
    /// strong it is. <c>null</c> when nothing is running (the common case).</summary>
    List<EffectState> EffectsToSave(Player p)
    {
        var fx = p.Fx;
        if (fx == null || fx.Count <= 0) return null;
        double now = Now;
        // Effects with half a second or less left are not saved.
        var list = fx.Where(e => e.Value.Until > now + 0.5)
            .Select(e => new EffectState { Id = e.Key, L = e.Value.Level, S = (float)(e.Value.Until - now), M = e.Value.Total }).ToList();
        return list.Count <= 0 ? null : list;
    }

    /// <summary>Put back what was running when the player was saved, skipping any effect that is
    /// no longer defined or has no time left.</summary>
    void RestoreEffects(Player p, List<EffectState> saved)
    {
        if (saved == null) return;
        double now = Now;
        foreach (var s in saved)
        {
            // Ids are matched as saved, with no trimming or lowercasing.
            if (s?.Id == null || !_effects.ContainsKey(s.Id) || !float.IsFinite(s.S) || s.S <= 0f) continue;
            float seconds = MathF.Min(s.S, 24 * 3600f);
            (p.Fx ??= new())[s.Id] = new Lasting
            {
                Level = Math.Clamp(s.L, 1, 10), Until = now + seconds,
                Total = MathF.Max(seconds, float.IsFinite(s.M) ? s.M : seconds), MotesAt = now + 2,
            };
        }
    }

    void TonicsJoin(Player p)
    {
        p.Conn.Send(BrewsMsg());
        if (p.Fx != null) SendEffects(p);
    }

    NetMsg BrewsMsg() => _brewsMsg ??= new NetMsg
    {
        T = "brews",
        EffectDefs = _effects.Values.ToList(),
        Brews = _brews.ToList(),
        A = Potions ? 1 : 0,
    };

    /// <summary>The recipe book changed: every still is scanned again, and the players get the
    /// new book.</summary>
    void BrewsChanged()
    {
        _brewsMsg = null;
        // Every still scans again against the new book.
        foreach (var s in _machines) if (s.Piece == Piece.Still) s.Scan = true;
        if (_players.Count > 0) Broadcast(BrewsMsg());
    }

    void EffectTick()
    {
        double now = Now;
        bool observe = _plugins.Listens<EffectTickEvent>();

        // Effects that run on a player: mend, venom, and the motes. Snapshot of the keys, so an
        // effect that ends (expires, or kills the player) is removed from the live table before
        // the next one is asked about — and its `effect_end` says so.
        foreach (var p in _players.Values.ToList())
        {
            var dict = p.Fx;
            if (dict == null || dict.Count == 0 || StillHere(p) == null) continue;
            _fxRound.Clear();
            _fxRound.AddRange(dict);
            bool ran = false;
            foreach (var (id, fx) in _fxRound)
            {
                // The table was swapped or cleared during the round (a tick handler, or death
                // clearing effects), so the rest of the snapshot belongs to a table that is no
                // longer the player's.
                if (p.Fx != dict) break;
                // An entry that was removed or replaced during this round (a handler re-adding the
                // effect makes a new Lasting) is skipped, so the stale copy in the snapshot never
                // expires or ticks a fresh one.
                if (!dict.TryGetValue(id, out var f) || !ReferenceEquals(f, fx)) continue;
                if (now >= fx.Until)
                {
                    dict.Remove(id);
                    ran = true;
                    Ended(p, null, id, fx.Level, "expired");
                    continue;
                }

                if (observe)
                    Fire(new EffectTickEvent { Player = Handle(p), Effect = id, Level = fx.Level, SecondsLeft = (float)(fx.Until - now) });

                if (id == "renew") Mend(p, fx.Level);
                else if (id == "venom")
                {
                    // Hurt returns true when the player died, and the rest of this player's
                    // effects are left for the next tick.
                    if (Hurt(p, Effects.At(Effects.VenomPerSecond, fx.Level, 1), "venom", StillHere(fx.By), null))
                        break; // the player died
                }

                if (now >= fx.MotesAt && _effects.TryGetValue(id, out var def))
                {
                    fx.MotesAt = now + 3;
                    Motes(Body(p) + new Vector3(0, 1, 0), def.Color, 0.8f);
                }
            }
            // Same case after the round: the player's table is not this one any more, so nothing
            // here may null it or send it.
            if (p.Fx != dict) continue;
            if (dict.Count == 0) p.Fx = null;
            // Only an expiry changes what the client shows; the count-down runs on the remaining
            // seconds already sent.
            if (ran) { p.Dirty = true; SendEffects(p); }
        }

        if (_fxMobs.Count == 0) return;
        foreach (var m in _fxMobs.ToList())
        {
            var dict = m.Fx;
            if (m.Gone || dict == null || dict.Count <= 0) { _fxMobs.Remove(m); continue; }
            _fxRound.Clear();
            _fxRound.AddRange(dict);
            foreach (var (id, fx) in _fxRound)
            {
                if (m.Gone) break;
                if (!dict.TryGetValue(id, out var f) || !ReferenceEquals(f, fx)) continue;
                if (now >= fx.Until)
                {
                    dict.Remove(id);
                    Ended(null, m, id, fx.Level, "expired");
                    continue;
                }

                if (observe)
                    Fire(new EffectTickEvent { Mob = Handle(m), Effect = id, Level = fx.Level, SecondsLeft = (float)(fx.Until - now) });

                // A tick handler may have killed or removed the mob.
                if (m.Gone) break; // a tick handler killed it
                // Mobs heal with no heal event, capped at their type's health.
                if (id == "renew") { m.Health = Math.Min(m.Type.Health, m.Health + Effects.At(Effects.RenewPerSecond, fx.Level, 1)); }
                else if (id == "venom" && MobVenom(m, fx)) break;

                if (now >= fx.MotesAt && _effects.TryGetValue(id, out var def))
                {
                    fx.MotesAt = now + 3;
                    Motes(m.Pos + new Vector3(0, MobTop(m) * 0.7f, 0), def.Color, MathF.Max(0.4f, MobTop(m) * 0.5f));
                }
            }
            // A mob that is gone keeps its table; it is only dropped from the tick set.
            if (m.Gone || dict.Count == 0) { if (!m.Gone) m.Fx = null; _fxMobs.Remove(m); }
        }
    }

    void Mend(Player p, int level)
    {
        // No healing in creative, at full health, or for the dead.
        if (p.Mode == GameMode.Creative || p.Health >= 100 || p.Health <= 0) return;
        float add = Effects.At(Effects.RenewPerSecond, level, 1);
        if (_plugins.Listens<PlayerHealEvent>())
        {
            var ev = Fire(new PlayerHealEvent { Player = Handle(p), Amount = add, Cause = "renew" });
            // Cancelled or non-finite means no healing; otherwise 0..100 per tick.
            add = ev.Cancelled || !float.IsFinite(ev.Amount) ? 0 : Math.Clamp(ev.Amount, 0, 100);
        }
        if (add <= 0) return;
        p.Health = MathF.Min(100, p.Health + add);
        p.Dirty = true;
    }

    /// <summary>Venom on a mob. A dose that would kill is credited to whoever caused it, while they
    /// are still here; otherwise it is ordinary damage.</summary>
    bool MobVenom(Mob m, Lasting f)
    {
        float dmg = Effects.At(Effects.VenomPerSecond, f.Level, 1);
        var by = StillHere(f.By);
        // Kill credit goes to the causer only when this dose would kill and they are still here;
        // any other dose is plain damage with no attacker.
        if (m.Health > dmg || by == null) return HurtMob(m, dmg, null, f.Item);
        if (_plugins.Listens<MobDamageEvent>())
        {
            var ev = Fire(new MobDamageEvent { Mob = Handle(m), Attacker = Handle(by), Item = f.Item, Damage = dmg });
            // A handler may have removed the mob; returning Gone tells the tick loop to stop on
            // it.
            if (ev.Cancelled || m.Gone) return m.Gone;
            dmg = float.IsFinite(ev.Damage) ? Math.Clamp(ev.Damage, 0, 1e6f) : 0;
            if (dmg <= 0) return false;
            // A reduced dose that no longer kills is taken straight off health, with no second
            // damage event.
            if (m.Health > dmg) { m.Health -= dmg; return false; }
        }
        m.Health = 0;
        KillMob(m, by);
        return true;
    }

    void Motes(Vector3 at, uint color, float tall) => Particles(new FxInfo
    {
        X = at.X, Y = at.Y, Z = at.Z, Count = 3, Color = color, Color2 = Effects.Lighter(color) | (1u << 24),
        Size = 0.07f, Life = 1.1f, Speed = 0.25f, Gravity = -0.9f, Ox = 0.3f, Oy = tall, Oz = 0.3f, Shape = 1, Fade = 0.6f,
    });

    /// <summary>Drinking a tonic, or filling a flask at a source. <c>false</c> for an item that is not
    /// a tonic at all, so the caller falls through to every other use.</summary>
    bool TonicUse(Player p, ItemInfo item)
    {
        if (item.Acts == "fill") { FillFlask(p, item); return true; }
        if (item.Effect == null) return false;

        if (item.Bursts) { Hint(p, "Hold the right button, or C, and let go to throw it."); return true; }
        if (!Potions && p.Mode != GameMode.Creative) { Hint(p, "Tonics are switched off on this server."); return true; }
        double now = Now;
        // Shares the eating cooldown, with 0.2 s of slack; outside creative at least one of the
        // item must be held.
        if (now - p.LastEat < Effects.DrinkSeconds - 0.2f || (p.Get(item.Id) <= 0 && p.Mode != GameMode.Creative)) return true;
        var ev = new PotionDrinkEvent { Item = item.Id, Effect = item.Effect, Seconds = item.EffectSecs, Level = Math.Max(1, item.EffectLevel) };
        // Refused before the plugin is asked and before a flask is used, so a drink that could not
        // take effect costs nothing.
        if (_effects.TryGetValue(item.Effect, out var def) && FxBetter(p.Fx, def.Id, ev.Level, ev.Seconds, now))
        {
            Hint(p, Styled.Strip(def.Name) + " is on you already, and no weaker."); return true;
        }
        // A plugin may change the effect, seconds or level on the event; what it leaves there is
        // what is applied below, and a null effect still uses the flask.
        if (!Ask(p, ev)) return true;
        p.LastEat = now;
        if (p.Mode != GameMode.Creative)
        {
            p.Add(item.Id, -1);
            string leaves = item.Leaves;
            if (leaves != null && Item(leaves) != null) p.Add(leaves, 1);
            SendInv(p);
        }
        // Falls back to the eating sound at a higher pitch where no drink sound is loaded.
        if (!Sound("drink", Body(p) + new Vector3(0, 1.5f, 0), 0.7f, 1)) Sound("eat", Body(p) + new Vector3(0, 1.5f, 0), 0.7f, 1.25f);
        if (ev.Effect != null) AddEffect(p, ev.Effect, ev.Seconds, ev.Level, "tonic", item.Id);
        return true;
    }

    /// <summary>Whether there is water at, or within <paramref name="reach"/> of, <paramref name="at"/>.
    /// Where it was found is kept in <c>_nearWater</c>.</summary>
    bool WaterNear(Vector3 at, float reach)
    {
        // Far above the sea there is no water to reach.
        if (at.Y > Gen.Sea(at.X, at.Z) + 40 + reach) return false;

        // FillFlask takes water from _nearWater, so it must be set on every true return.
        if (WaterDepth(at.X, at.Z) > 0.05f) { _nearWater = new(at.X, at.Z); return true; }
        // The centre first, then two rings at half and full reach, eight points 45° apart; reach 4
        // samples rings at 2 and 4. The 0.01 keeps the outer ring despite float steps.
        for (float r = reach * 0.5f; r <= reach + 0.01f; r += reach * 0.5f)
            for (int i = 0; i < 8; i++)
            {
                float ang = i * MathF.PI / 4;
                float x = at.X + MathF.Sin(ang) * r, z = at.Z + MathF.Cos(ang) * r;
                if (WaterDepth(x, z) > 0.05f) { _nearWater = new(x, z); return true; }
            }
        return false;
    }

    void FillFlask(Player p, ItemInfo flask)
    {
        if (Item("water_flask") == null) return;
        if (p.Under || !WaterNear(p.Pos, 4)) { Hint(p, "Stand at the water to fill it."); return; }
        // Never more than 32 at once; in creative 32 whatever is held.
        int want = Math.Min(p.Mode == GameMode.Creative ? 32 : p.Get(flask.Id), 32);
        if (want <= 0) return;
        var ev = new FlaskFillEvent { Item = flask.Id, Amount = want, Output = "water_flask" };
        if (!Ask(p, ev)) return;
        // A plugin may lower the amount but not raise it.
        want = Math.Clamp(ev.Amount, 0, want);
        string full = (ev.Output ?? "").Trim().ToLowerInvariant();
        if (want <= 0 || Item(full) == null) return;
        // Whole flasks only; the 0.001 lets 2.9995 flasks' worth count as 3.
        int got = (int)MathF.Floor(TakeWater(_nearWater.X, _nearWater.Y, want * Waterworks.FlaskLitres) / Waterworks.FlaskLitres + 0.001f);
        if (got <= 0) { Hint(p, "There is not enough water left here."); return; }
        if (p.Mode != GameMode.Creative) p.Add(flask.Id, -got);
        p.Add(full, got);
        // When the selected slot's last empty flask was filled, the slot switches to the filled
        // flask and any other slot holding it is cleared, so it is not on the bar twice.
        if (p.Get(flask.Id) <= 0 && p.Hotbar[p.Sel] == flask.Id)
        {
            int j = Array.IndexOf(p.Hotbar, full);
            if (j >= 0) p.Hotbar[j] = "";
            p.Hotbar[p.Sel] = full;
            p.Fresh.Remove(full);
        }
        SendInv(p);
        Sound("splash", p.Pos, 0.35f, 1.5f, 12);
        Hint(p, got == 1 ? "Filled the flask." : $"Filled {got} flasks.");
    }

    /// <summary>A flask broke in the air: the tonic goes off where it landed, on whoever is near —
    /// the thrower, or whatever was struck. Returns <c>false</c> when a plugin refused it, so the
    /// flask comes back whole and unfilled.</summary>
    bool BurstTonic(Player by, Vector3 at, ItemInfo item, Player hitP, Mob hitM)
    {
        if (!Potions && by?.Mode != GameMode.Creative) return false;
        var burst = new PotionBurstEvent
        {
            Thrower = by == null ? null : Handle(by), Item = item.Id, Effect = item.Effect,
            Seconds = item.EffectSecs, Level = Math.Max(1, item.EffectLevel),
            Radius = Effects.SplashRadius, X = at.X, Y = at.Y, Z = at.Z,
        };
        if (_plugins.Listens<PotionBurstEvent>() && Fire(burst).Cancelled) return false;
        // Radius from a plugin is held to 0.5..24; a non-finite one falls back to the default.
        float radius = float.IsFinite(burst.Radius) ? Math.Clamp(burst.Radius, 0.5f, 24) : Effects.SplashRadius;

        // Full strength at the centre, falling to `SplashEdge` at the rim; nothing beyond it.
        float Share(float k) => k >= radius ? 0 : 1 - (1 - Effects.SplashEdge) * (k / radius);

        // Looked up after the plugin had its say; an unknown effect still splashes and sounds, and
        // the flask counts as used.
        _effects.TryGetValue(burst.Effect?.Trim().ToLowerInvariant() ?? "", out var def);
        uint color = def?.Color ?? item.Color;
        Particles(new FxInfo
        {
            X = at.X, Y = at.Y + 0.15f, Z = at.Z, Count = 14, Color = 0xC6D6D4, Color2 = 0x01FFFFFF,
            Size = 0.06f, Life = 0.7f, Speed = 3.2f, Gravity = 14, Vy = 2.2f, Bounce = 0.3f,
        });
        Particles(new FxInfo
        {
            X = at.X, Y = at.Y + 0.1f, Z = at.Z, Count = 22, Kind = "splash", Color = color,
            Color2 = Effects.Lighter(color) | (1u << 24), Size = 0.1f, Life = 0.6f, Speed = 2.6f, Gravity = 12, Vy = 2.6f,
        });
        // A cloud of the tonic's colour over the whole reach.
        Particles(new FxInfo
        {
            X = at.X, Y = at.Y + 0.5f, Z = at.Z, Count = 46, Color = color,
            Color2 = Effects.Lighter(color) | (1u << 24), Size = 0.34f, Life = 2.4f, Speed = radius * 0.55f, Gravity = -0.5f,
            Ox = radius * 0.3f, Oy = 0.4f, Oz = radius * 0.3f, Shape = 1, Grow = 2.2f, Drag = 1.6f, Fade = 0.55f,
        });
        if (!Sound("potion_burst", at, 0.9f, 1, 30)) Sound("breakglass", at, 0.8f, 1.2f, 30);
        if (def == null || !float.IsFinite(burst.Seconds) || burst.Seconds <= 0) return true;

        // Everyone in reach catches a share of it, the thrower included; whoever was struck gets it
        // in full. A harmful tonic only reaches other players where harming them is allowed.
        foreach (var t in _players.Values.ToList())
        {
            // Distance is taken from a point 0.9 above the body; whoever was struck directly gets
            // the full share whatever the distance.
            float share = ReferenceEquals(t, hitP) ? 1 : Share(Vector3.Distance(Body(t) + new Vector3(0, 0.9f, 0), at));
            // The thrower always qualifies; MayHarm may hint the thrower once for each player it
            // refuses.
            if (share <= 0 || (def.Bad && by != null && !ReferenceEquals(t, by) && !MayHarm(by, t))) continue;
            // The thrower is not recorded as the cause of an effect on themselves; the two are
            // tagged against each other only when a harmful effect actually landed.
            if (AddEffect(t, def.Id, burst.Seconds * share, burst.Level, "burst", item.Id, ReferenceEquals(t, by) ? null : by)
                && def.Bad && by != null && !ReferenceEquals(t, by) && StillHere(by) != null) { Tag(t, by); Tag(by, t); }
        }
        foreach (var m in _mobs.Values.ToList())
        {
            if (m.Gone) continue;
            float share = ReferenceEquals(m, hitM) ? 1 : Share(Vector3.Distance(m.Pos + new Vector3(0, MobTop(m) * 0.5f, 0), at));
            // A mob is provoked only by a harmful effect that landed, from a known thrower who is
            // not in creative.
            if (share <= 0 || !AddEffect(m, def.Id, burst.Seconds * share, burst.Level, "burst", item.Id, by) || !def.Bad || by == null || by.Mode == GameMode.Creative) continue;
            Provoke(m, by);
        }
        return true;
    }

    bool MayHarm(Player by, Player t)
    {
        // Creative on either side is never harmed, and no hint is given for it.
        if (t.Mode == GameMode.Creative || by.Mode == GameMode.Creative) return false;
        if (!_rules.Data.Pvp) { Hint(by, "PvP is off on this server."); return false; }
        // PvP off at either player's position blocks it.
        var reg = _regions.Off(by.Pos.X, by.Pos.Z, "pvp") ?? _regions.Off(t.Pos.X, t.Pos.Z, "pvp");
        if (reg != null) { Hint(by, "PvP is off in " + reg.Name + "."); return false; }
        return true;
    }

    /// <summary>A mob hit by a harmful tonic. One that cannot do harm (docile, harmless, or the game
    /// at peace) runs from the thrower; any other turns on them.</summary>
    void Provoke(Mob m, Player by)
    {
        if (m.Gone || StillHere(by) == null) return;
        // Docile, harmless, or no difficulty: it drops its target and flees 7 instead.
        if (m.Type.Temper == Temper.Docile || m.Type.Damage <= 0 || Difficulty <= 0)
        {
            m.Target = null;
            Flee(m, by.Pos, 7);
            return;
        }
        m.AngryUntil = Now + 25;
        m.CalmUntil = 0;
        SetTarget(m, by, "hurt");
    }

    /// <summary>Whether this item counts as tonic loot: a tonic, or one of the trophies listed in
    /// <c>Tonics.Trophies</c>.</summary>
    bool TonicLoot(string id) => Item(id)?.Effect != null || Array.IndexOf(Tonics.Trophies, id) >= 0;

    BrewInfo BrewOf(string id) => id == null ? null : _brews.Find(b => b.Id == id);

    static bool BrewReady(Dictionary<string, int> store, BrewInfo b)
    {
        if (store.GetValueOrDefault(b.Base) < 1) return false;
        // A part that is also the base needs one more than listed: base water_flask with Parts
        // {water_flask: 2} needs 3 in the store.
        foreach (var (item, n) in b.Parts) if (store.GetValueOrDefault(item) < n + (item == b.Base ? 1 : 0)) return false;
        return true;
    }

    /// <summary>
    /// A structure skill of 0 or less means no level limit.
    /// </summary>
    bool BrewOpen(Structure s, BrewInfo b) => s.Skill <= 0 || !(LevelNeed(b.Item) > s.Skill);

    bool StillTakes(ItemInfo item)
    {
        if (item == null) return false;
        foreach (var b in _brews) if (b.Base == item.Id || b.Parts.ContainsKey(item.Id)) return true;
        return false;
    }
}
