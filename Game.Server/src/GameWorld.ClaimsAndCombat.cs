using System.Numerics;
using System.Text.RegularExpressions;
using Game.Shared;

namespace Game.Server;

/// <summary>The authoritative simulation.</summary>
public sealed partial class GameWorld
{
    // ---- claims -------------------------------------------

    /// <summary>
    /// Pay for the next step of a claim, or undo the one in progress. A zero in the message asks to stop
    /// the step that is building.
    /// </summary>
    private void OnClaimUp(Player p, NetMsg m)
    {
        Structure? s = OpenBox(p, m.Id);
        if (s == null || s.Piece != Piece.Claim) return;
        double now = Now;
        // At most one claim action per 0.2 s, counted on the same clock as other uses.
        if (now - p.LastUse < 0.2) return;
        p.LastUse = now;

        if (m.A == 0) { CancelClaimStep(p, s); return; }

        int to = s.Tier + 1;
        string? refused = ClaimStepRefused(p, s, to);
        if (refused != null) { Toast(p, refused); return; }

        // Creative players pay nothing and wait nothing.
        var cost = p.Mode == GameMode.Creative ? new Dictionary<string, int>() : Claims.Cost(to, ClaimCostScale * 100);
        double secs = p.Mode == GameMode.Creative ? 0 : Claims.Seconds(to, ClaimTimeScale * 100);

        // A plugin may change what the step costs and how long it takes, or refuse it.
        if (_plugins.Listens<Plugins.ClaimUpgradeStartEvent>())
        {
            var ev = new Plugins.ClaimUpgradeStartEvent
            {
                Structure = Handle(s), From = Claims.Tier(s.Tier).Id, To = Claims.Tier(to).Id, Seconds = secs,
            };
            foreach (var (n, v) in cost) ev.Cost[n] = v;
            // A plugin refusing means nothing has been taken yet.
            if (!Ask(p, ev)) return;
            // Plugin edits are bounded. Entries that are zero, negative or not a known item are
            // dropped, and each amount is capped at 100000.
            cost = ev.Cost.Where(x => x.Value > 0 && Item(x.Key) != null)
                .ToDictionary(x => x.Key, x => Math.Min(x.Value, 100000));
            // Non-finite seconds keep the earlier value. Anything else is held to between zero and
            // seven days (604800 s).
            secs = double.IsFinite(ev.Seconds) ? Math.Clamp(ev.Seconds, 0, 7 * 24 * 3600) : secs;
        }

        // Every item the step costs must be in the bag.
        if (cost.Any(x => p.Get(x.Key) < x.Value))
        {
            Toast(p, Claims.A(to, true) + " takes " + CostText(cost, ItemWord) + ".");
            return;
        }
        if (cost.Count > 0)
        {
            foreach (var (id, n) in cost) p.Add(id, -n);
            SendInv(p);
        }
        // What was paid is recorded so a cancel or a clash can hand it back. It is null for a free
        // step.
        s.TierPaid = cost.Count > 0 ? cost : null;
        // No wait: the step is done at once.
        if (secs <= 0) { FinishClaimStep(s, to, p); return; }
        s.TierTo = to; s.TierAt = now + secs; s.TierSecs = secs;
        SaveStruct(s); SendStruct(s); ClaimBoxes(s);
        Toast(p, $"The {Claims.Title(to).ToLowerInvariant()} is in the building: {Span(secs)}.");
        _log.LogInformation("{Player} began taking their claim at {X:0},{Z:0} up to {Tier}",
            p.Conn.Name, CenterOf(s).X, CenterOf(s).Z, Claims.Tier(to).Id);
    }

    /// <summary>
    /// Rounds up. 59.2 s gives "60 seconds", 75 s gives "a minute", and 90 s gives "2 minutes".
    /// </summary>
    private static string Span(double seconds) =>
        seconds >= 90 ? $"{Math.Ceiling(seconds / 60):0} minutes"
        : seconds >= 60 ? "a minute" : $"{Math.Ceiling(seconds):0} seconds";

    /// <summary>Stop a claim being built and give back a share of what it took.</summary>
    private void CancelClaimStep(Player p, Structure s)
    {
        if (s.TierTo <= 0) return;
        // Only the owner, or someone with the bypass, may stop the step.
        if (s.OwnerId != p.Conn.UserId && !Can(p, "build.claims.bypass"))
        { Toast(p, "Only " + s.OwnerName + " can stop it."); return; }
        int to = s.TierTo; GiveBack(s, p, Claims.CancelBack);
        s.TierTo = 0; s.TierAt = 0; s.TierSecs = 0; s.TierPaid = null;
        SaveStruct(s); SendStruct(s); ClaimBoxes(s);
        Toast(p, "The " + Claims.Title(to).ToLowerInvariant() + " was stopped. What it took is back in your bag.");
    }

    /// <summary>Hand back a share of what a claim's step cost, to the bag of who acted,
    /// or to the claim's own store where there is nobody to give it to.</summary>
    private void GiveBack(Structure s, Player? to, float share)
    {
        var paid = s.TierPaid;
        if (paid == null || paid.Count == 0) return;
        foreach (var (id, n) in paid)
        {
            // Each share rounds down, so 5 of an item at half share gives back 2. An item whose
            // share rounds to zero is not given back.
            int back = (int)MathF.Floor(n * Math.Clamp(share, 0f, 1f));
            if (back <= 0) continue;
            if (to != null) to.Add(id, back); else (s.Store ??= new())[id] = s.Store.GetValueOrDefault(id) + back;
        }
        if (to != null) SendInv(to);
        // Cleared afterwards, so what was paid is never handed back twice.
        s.TierPaid = null;
    }

    /// <summary>A build that has waited out its time becomes that tier, by itself and without ceremony: the
    /// box is simply the new one when you next open it. A no-op when none is building.</summary>
    private void ClaimTick()
    {
        if (_claims.Count == 0) return;
        double now = Now;
        // Collected into a list first, so no step is finished while _claims is being walked. A
        // step due exactly now counts.
        foreach (var s in _claims.Where(c => c.TierTo > 0 && c.TierAt <= now).ToList()) FinishClaimStep(s, s.TierTo);
    }

    /// <summary>Carry a claim the rest of the way, to what it is called and how far it reaches now. Who is
    /// told is decided by who asked: you, on screen, or the owner, when nobody was there to. `by` is null
    /// when the tick or a plugin does it; an owner who is away gets the note when they are next in.</summary>
    private void FinishClaimStep(Structure s, int to, Player? by = null)
    {
        var owner = _players.Values.FirstOrDefault(o => o.Conn.UserId == s.OwnerId);
        to = Claims.Of(to);

        // It was allowed at the moment it was asked, and a second later somebody else may have built to
        // within `to`'s reach. Going up regardless of that is how two claims end up claiming the same
        // ground.
        if (by == null || !Can(by, "claim.overlap.bypass"))
            if (Clash(s.OwnerId, CenterOf(s), Claims.Radius(to), s) is var (other, _))
            {
                var note = $"Your claim could not become {Claims.A(to, false)}: {other.OwnerName} claimed the ground beside it first. What it took is in the marker.";
                // Unlike a cancel, a clash hands back all of it. It goes to whoever acted, or into
                // the claim's own store when the tick or a plugin finished it. The tier stays
                // where it was.
                GiveBack(s, by, 1f);
                s.TierTo = 0; s.TierAt = 0; s.TierSecs = 0;
                // The note is kept only when nobody could be told now. It waits for the owner's
                // next sign-in.
                s.TierNote = by == null && owner == null ? note : null;
                SaveStruct(s); SendStruct(s); ClaimBoxes(s);
                if (by != null) Toast(by, note.Replace("What it took is in the marker.", "What it took is back in your bag."));
                else if (owner != null) Reply(owner, note);
                return;
            }

        int was = s.Tier;
        s.Tier = to; s.TierTo = 0; s.TierAt = 0; s.TierSecs = 0; s.TierPaid = null; s.Hit = 0;
        SaveStruct(s); SendStruct(s); ClaimBoxes(s);
        var spot = CenterOf(s);
        Sound("upgrade", spot, 0.9f, 1f, 40f, null);
        Particles(new FxInfo { X = spot.X, Y = spot.Y + 1.2f, Z = spot.Z, Count = 26, Color = Claims.Tier(to).Color, Size = 0.09f, Life = 0.9f, Speed = 3.2f }, null);

        string doneNote = $"Your claim is now {Claims.A(to, false)}: it reaches {Claims.Radius(to):0} m.";
        if (by != null) Toast(by, doneNote); else if (owner != null) Reply(owner, doneNote); else s.TierNote = doneNote;
        // The note may have been set after the save above, so it is saved again.
        if (s.TierNote != null) SaveStruct(s);
        _log.LogInformation("{Owner}'s claim at {X:0},{Z:0} is now {Tier} ({Reach:0} m)",
            s.OwnerName, spot.X, spot.Z, Claims.Tier(to).Id, Claims.Radius(to));
        if (_plugins.Listens<Plugins.ClaimUpgradeDoneEvent>())
            Fire(new Plugins.ClaimUpgradeDoneEvent
            { Structure = Handle(s), Owner = s.OwnerName, From = Claims.Tier(was).Id, To = Claims.Tier(to).Id, Radius = Claims.Radius(to) });
    }

    /// <summary>Deliver, to anyone who is back, what became of their claim while they were away.</summary>
    private void ClaimNotes(Player p)
    {
        foreach (var s in _claims)
            if (s.OwnerId == p.Conn.UserId && s.TierNote != null) { Reply(p, s.TierNote); s.TierNote = null; SaveStruct(s); }
    }

    /// <summary>Re-draw the box of everyone looking at a claim, after one of its numbers moved.</summary>
    private void ClaimBoxes(Structure s)
    {
        foreach (var b in _players.Values)
            if (b.OpenBox == s.Id) SendBox(b, s);
    }

    /// <summary>Fill in what opening a claim's box shows: what it is, what building toward the next one
    /// costs, and whether that may be done at all right now. The player is who is looking, because a
    /// creative player is not charged what everyone else is, and the offer follows the cost.</summary>
    private void FillClaimBox(BoxInfo info, Structure s, Player p)
    {
        info.Tier = s.Tier; info.TierTo = s.TierTo;
        // Held at zero, so a step that is overdue but not yet ticked shows no time left.
        info.TierLeft = s.TierTo > 0 ? Math.Max(0, s.TierAt - Now) : 0;
        info.TierSecs = s.TierSecs;
        // Shown to creative players even where upgrades are off.
        info.TierOn = ClaimUpgrades || p.Mode == GameMode.Creative;
        // While building or at the top tier, the offer fields are left unfilled.
        if (s.TierTo > 0 || s.Tier >= Claims.Top) return;
        int next = s.Tier + 1;
        info.UpCost = p.Mode == GameMode.Creative ? new Dictionary<string, int>() : Claims.Cost(next, ClaimCostScale * 100);
        info.UpSecs = p.Mode == GameMode.Creative ? 0 : Claims.Seconds(next, ClaimTimeScale * 100);
        info.UpLevel = ClaimLevel(next);
        info.UpWhy = ClaimStepRefused(p, s, next);
    }

    /// <summary>Re-draw every open claim box, after something all claims depend on changed.</summary>
    private void ClaimsChanged()
    {
        foreach (var s in _claims) ClaimBoxes(s);
    }

    // ---- commands -----------------------------------------

    /// <summary>`claims`: list everyone's claims, or with `finish` complete every step in the building
    /// now.</summary>
    private void ClaimsCommand(string[] parts, Action<string> say)
    {
        if (parts.Length > 1 && parts[1].Equals("finish", StringComparison.OrdinalIgnoreCase))
        {
            // Each claim with the tier it is building to, so a step a clash turned back is not counted.
            var building = _claims.Where(c => c.TierTo > 0).ToDictionary(c => c, c => Claims.Of(c.TierTo));
            // Marking the step as due is what lets the tick finish it, clash check included.
            foreach (var s in building.Keys) s.TierAt = Now;   // so the tick below finishes it
            ClaimTick();
            var done = building.Count(b => b.Key.Tier == b.Value);
            say(building.Count == 0 ? "No claim has a step in the building." : $"{done} claim{(done == 1 ? "" : "s")} finished building.");
            return;
        }
        if (_claims.Count == 0) { say("Nobody has claimed any ground."); return; }
        // At most 60 lines. The rest are counted below.
        foreach (var s in _claims.OrderBy(c => c.OwnerName, StringComparer.OrdinalIgnoreCase).Take(60))
        {
            var c = CenterOf(s);
            say($"{s.OwnerName}: {Claims.Title(s.Tier)} at {c.X:0}, {c.Z:0}, reaching {Reach(s):0} m" +
                (s.TierTo > 0 ? "; " + Claims.Title(s.TierTo) + " done in " + Span(Math.Max(0, s.TierAt - Now)) : "") +
                (s.Paid ? "" : "; out of upkeep"));
        }
        if (_claims.Count > 60) say($"... and {_claims.Count - 60} more.");
    }

    // ---- plugin commands ----------------------------------

    /// <summary>Set a claim's tier for a plugin, at once and free, handing what a step in progress took
    /// to the claim's store. False when it is no claim or no such tier.</summary>
    private bool TierByPlugin(Structure s, string tier)
    {
        if (s.Piece != Piece.Claim) return false;
        int to = Claims.Index(tier);
        // The structure must still be registered.
        if (to < 0 || !_structById.ContainsKey(s.Id)) return false;
        // Already at that tier with nothing building: this counts as success and nothing changes.
        if (to == s.Tier && s.TierTo == 0) return true;
        // What a step in progress took goes in full to the claim's store.
        int was = s.Tier; GiveBack(s, null, 1); s.Tier = to; s.TierTo = 0; s.TierAt = 0; s.TierSecs = 0;
        SaveStruct(s); SendStruct(s); ClaimBoxes(s);
        if (_plugins.Listens<Plugins.ClaimUpgradeDoneEvent>())
            Fire(new Plugins.ClaimUpgradeDoneEvent { Structure = Handle(s), Owner = s.OwnerName, From = Claims.Tier(was).Id, To = Claims.Tier(to).Id, Radius = Claims.Radius(to) });
        return true;
    }

    // ---- PvP ----------------------------------------------

    /// <summary>A swing at another player. A client's word that it hit is not trusted: reach and line of
    /// sight are checked here, then creative mode, the PvP rule and regions, and
    /// <see cref="Plugins.PlayerAttackEvent"/> may still refuse.</summary>
    private void OnAttack(Player a, NetMsg m)
    {
        double now = Now;
        var weapon = Item(HeldId(a));

        // The browser declares what it swung at: a player by `Pid`, a mob by `I`, nothing when both are zero.
        float cooldown = weapon != null && weapon.Cooldown > 0 ? weapon.Cooldown : 0.5f;
        // 0.08 s of slack, so a client swinging right on its cooldown is not turned away by timing
        // jitter.
        if (now - a.LastAttack < cooldown - 0.08) return;

        if (m.Pid == 0 && m.I != 0) { AttackMob(a, m.I, weapon, now); return; }
        if (m.Pid == 0) { a.LastAttack = now; Swung(a, weapon, null, null); return; }

        Player? t = null;
        foreach (var o in _players.Values) if (o.Pid == m.Pid) { t = o; break; }
        // Self-hits and unknown targets are ignored.
        if (t == null || t == a) return;

        // Default reach is 2.8 m, plus 1.2 m of slack for every weapon, so an unarmed swing
        // reaches 4.0 m.
        float reach = (weapon != null && weapon.Reach > 0 ? weapon.Reach : 2.8f) + 1.2f;
        var eye = Body(a) + new Vector3(0, 1.2f, 0);
        var chest = Body(t);
        // Out of reach returns before LastAttack is set, so a miss at range costs no cooldown.
        if (Hit.Distance(Hit.Player, chest, t.Yaw, 1, eye) > reach) return;

        // Through a wall is not a hit: the torso or the head must be in sight.
        a.LastAttack = now;
        // The head is tried as well as the torso, so cover up to the chest does not stop a hit.
        if (!SightClear(eye, chest + new Vector3(0, 1.2f, 0), true) && !SightClear(eye, chest + new Vector3(0, 1.7f, 0), true))
        { Swung(a, weapon, null, null); return; }

        Swung(a, weapon, t, null);

        if (a.Mode == GameMode.Creative || t.Mode == GameMode.Creative)
        { Hint(a, t.Mode == GameMode.Creative ? t.Conn.Name + " is in creative mode." : "You can't fight in creative mode."); return; }
        if (!_rules.Data.Pvp) { Hint(a, "PvP is off on this server."); return; }

        // Either party standing where PvP is off settles it.
        var off = _regions.Off(a.Pos.X, a.Pos.Z, "pvp") ?? _regions.Off(t.Pos.X, t.Pos.Z, "pvp");
        if (off != null)
        { Hint(a, "PvP is off in " + off.Name + "."); return; }

        // Unless a plugin says no: this is what a protection or safe zone plugin hangs off.
        var ev = new Plugins.PlayerAttackEvent { Target = Handle(t), Item = weapon?.Id,
            Damage = (weapon != null && weapon.Damage > 0 ? weapon.Damage : 5f) * FxBlow(a) };
        if (!Ask(a, ev)) return;

        Hurt(t, ev.Damage, "player", a, weapon?.Id, armored: true);
    }

    /// <summary>Tell plugins that someone swung, at a player, a mob or nothing.</summary>
    private void Swung(Player a, ItemInfo? weapon, Player? at = null, Mob? mob = null)
    {
        if (!_plugins.Listens<Plugins.PlayerSwingEvent>()) return;
        Fire(new Plugins.PlayerSwingEvent { Player = Handle(a), Item = weapon?.Id,
            Target = at == null ? null : Handle(at), Mob = mob == null ? null : Handle(mob) });
    }

    /// <summary>A reason why nothing happened, said at most every couple of seconds so holding the button
    /// while PvP is off does not write a line a frame.</summary>
    private void Hint(Player p, string text)
    {
        // One clock for every hint, so different reasons still share the two seconds.
        if (Now - p.LastHint < 2) return; p.LastHint = Now; Toast(p, text);
    }

    // ---- health and dying ---------------------------------

    /// <summary>
    /// Take health off someone. Everything that hurts a player comes through here: mobs, falls, starvation,
    /// other players. Nearby clients are told too, so they can see the blow land.
    /// </summary>
    private bool Hurt(Player p, float amount, string cause, Player? attacker = null, string? weapon = null, bool armored = false, float fall = 0, Vector3? from = null)
    {
        // Returns true only when the blow killed. Creative or dead targets, and blows that are
        // non-finite, zero or negative, do nothing.
        if (p.Mode == GameMode.Creative || p.Dead || !float.IsFinite(amount) || amount <= 0) return false;

        // Effects on the player change the blow first.
        amount = FxTaken(p, amount, cause);
        if (amount <= 0) return false;

        // A plugin may change the blow, the armor that meets it, or refuse it.
        var ev = new Plugins.PlayerDamageEvent
        { Cause = cause, Attacker = attacker == null ? null : Handle(attacker), Item = weapon,
            Damage = amount, Armor = armored ? ArmorOf(p) : 0, FallHeight = fall };
        if (!Ask(p, ev)) return false;
        float ward = double.IsFinite(ev.Armor) ? Math.Clamp(ev.Armor, 0, 100) : 0;
        // Armor is a percentage taken off the blow, clamped to 0..100. For example, Damage 20 with
        // Armor 25 deals 15 and wears the armor by the 5 it stopped. A non-finite Damage deals
        // nothing.
        float dealt = double.IsFinite(ev.Damage) ? MathF.Max(0, ev.Damage) * (1 - ward / 100) : 0;
        if (dealt <= 0) return false;
        // Health may go below zero here. Clients are only ever sent zero or more.
        p.Health -= dealt; p.Dirty = true;
        if (armored && ward > 0) WearArmor(p, MathF.Max(0, ev.Damage) * ward / 100);
        // Never shown as less than 1. A blow of 0.3 shows as 1.
        int dealtShown = Math.Max(1, (int)MathF.Round(dealt));

        // Tell the victim to flash and wobble, and tell everything near enough to watch it happen.
        p.Conn.Send(new NetMsg { T = "hurt", Health = MathF.Max(0, p.Health), A = dealtShown, Text = cause,
            Pid = attacker?.Pid ?? 0, X = from?.X ?? attacker?.Pos.X ?? p.Pos.X, Z = from?.Z ?? attacker?.Pos.Z ?? p.Pos.Z });
        var strike = new NetMsg { T = "strike", Pid = p.Pid, A = dealtShown,
            I = attacker?.Pid ?? 0, X = p.Pos.X, Y = p.Pos.Y, Z = p.Pos.Z };
        // Onlookers within 80 m. Squared distances skip a square root.
        foreach (var o in _players.Values) if (o != p && Vector3.DistanceSquared(o.Pos, p.Pos) < 80f * 80f) o.Conn.Send(strike);

        // A blow ties you to whatever dealt it, which is what tagging out later is held to.
        if (attacker != null) { Tag(p, attacker); Tag(attacker, p); }

        if (p.Health > 0) return false;
        Die(p, cause, attacker, weapon);
        return true;
    }

    // ---- combat tagging -----------------------------------

    /// <summary>Mark someone as in a fight with `by`, for the rule's seconds unless a plugin changes
    /// them.</summary>
    private void Tag(Player p, Player by)
    {
        int seconds = _rules.Data.CombatSeconds;
        // A rule of zero or less turns tagging off.
        if (seconds <= 0) return;
        var ev = new Plugins.CombatTagEvent { Opponent = Handle(by), Seconds = seconds };
        // `!(x > 0)` also turns away a NaN from a plugin. Seconds are capped at an hour below.
        if (!Ask(p, ev) || !(ev.Seconds > 0)) return;
        double until = Math.Min(ev.Seconds, 3600), now = Now;
        p.CombatUntil = now + until; p.CombatWith = by.Conn.Name;
        p.Conn.Send(new NetMsg { T = "combat", Time = until, Name = by.Conn.Name });
    }

    /// <summary>The fight is over: the clock and what it was against are gone. With `tell`, the client
    /// is sent the news and plugins are told.</summary>
    private void EndCombat(Player p, bool tell)
    {
        // Not tagged means nothing to end, so CombatEndEvent fires at most once per tag.
        if (p.CombatUntil <= 0) return;
        p.CombatUntil = 0; p.CombatWith = null;
        if (!tell) return;
        p.Conn.Send(new NetMsg { T = "combat", Time = 0 });
        Fire(new Plugins.CombatEndEvent { Player = Handle(p) });
    }

    private void CombatTick()
    {
        double now = Now;
        foreach (var p in _players.Values)
            if (p.CombatUntil > 0 && now >= p.CombatUntil) EndCombat(p, true);
    }

    private bool InCombat(Player p) => p.CombatUntil > Now;

    /// <summary>Someone signed off with a fight's clock on them: what is in the bag goes to this spot,
    /// the same as on dying, unless a plugin says otherwise.</summary>
    private void CombatLog(Player p)
    {
        var ev = new Plugins.CombatLogEvent { Opponent = p.CombatWith };
        // A refusing plugin ends the tag quietly, and nothing is dropped.
        if (!Ask(p, ev)) { EndCombat(p, false); return; }
        string with = p.CombatWith is string n ? " with " + n : "";
        _log.LogInformation("{Name} left during a fight{With} and dropped everything", p.Conn.Name, with);
        var ko = Fire(new Plugins.PlayerDeathEvent { Player = Handle(p), Cause = "combatlog", Drop = "all",
            Message = p.Conn.Name + " left during a fight" + with + " and dropped everything." });
        // Any drop mode other than "half" or "none" is treated as "all".
        if (!ko.KeepItems) DropLoot(p, ko.Drop is "half" or "none" ? ko.Drop : "all");
        EndCombat(p, false);
        p.Health = 100; p.Hunger = 70; ClearEffects(p, "death");
        // Back at spawn when they return.
        p.Pos = SpawnPoint();   // back at spawn when they return
        // Sent to everyone but the player who left.
        if (!string.IsNullOrWhiteSpace(ko.Message)) Broadcast(new NetMsg { T = "chat", Text = ko.Message }, p);
    }

    private void Die(Player p, string cause, Player? killer = null, string? weapon = null)
    {
        if (p.Dead) return;
        Unseat(p, "died"); CraftStop(p, "died"); GroundThrows(p);
        Tally(p, t => t.Deaths++);
        // A kill only counts for these causes, and never for killing yourself.
        if (cause is "player" or "explosion" or "venom" && killer != null && killer != p) Tally(killer, t => t.Kills++);
        string text = cause switch
        {
            "player" when killer != null => p.Conn.Name + " was killed by " + killer.Conn.Name + (weapon != null ? " with a " + ItemName(weapon).ToLowerInvariant() + "." : "."),
            "fall" => p.Conn.Name + " fell from a high place.",
            "spikes" => p.Conn.Name + " fell onto sharp rocks.",
            "hunger" => p.Conn.Name + " starved.",
            "cold" => p.Conn.Name + " froze in the night.",
            "drowning" => p.Conn.Name + " drowned.",
            "lightning" => p.Conn.Name + " was struck by lightning.",
            "venom" when killer != null && killer != p => p.Conn.Name + " was poisoned by " + killer.Conn.Name + ".",
            "venom" => p.Conn.Name + " died of venom.",
            "explosion" when killer != null && killer != p => p.Conn.Name + " was blown up by " + killer.Conn.Name + ".",
            "explosion" => p.Conn.Name + " blew up.",
            "thrown" => p.Conn.Name + " was hit by something thrown.",
            "mob" => p.Conn.Name + " was killed by " + (p.Slayer ?? "a wild animal") + ".",
            _ => p.Conn.Name + " died.",
        };

        // Someone may change what the message says (or stay quiet), and be asked what is lost before
        // the bags are handed over.
        var ev = Fire(new Plugins.PlayerDeathEvent { Player = Handle(p), Cause = cause,
            Killer = killer == null ? null : Handle(killer), Item = weapon, Drop = _rules.Data.DeathDrop, Message = text });
        // Any drop mode other than "half" or "none" is treated as "all".
        if (!ev.KeepItems) DropLoot(p, ev.Drop is "half" or "none" ? ev.Drop : "all");

        // Death ends any fight.
        EndCombat(p, true);

        // Back to full health and air.
        p.Health = 100; p.Hunger = 70; p.Air = 100;
        ClearEffects(p, "death");
        p.NightSecs = 0;
        p.Dirty = true;
        // This must stay in step with the chat messages above: the same causes and the same killer
        // conditions.
        string title = cause switch
        {
            "player" when killer != null => "Killed by " + killer.Conn.Name,
            "fall" => "You fell too far",
            "spikes" => "You fell onto sharp rocks",
            "hunger" => "You starved",
            "cold" => "You froze in the night",
            "drowning" => "You drowned",
            "lightning" => "Struck by lightning",
            "venom" when killer != null && killer != p => "Poisoned by " + killer.Conn.Name,
            "venom" => "The venom got you",
            "explosion" when killer != null && killer != p => "Blown up by " + killer.Conn.Name,
            "explosion" => "You blew up",
            "thrown" => "Hit by something thrown",
            "mob" => "Killed by " + (p.Slayer ?? "a wild animal"),
            _ => "You died",
        };
        Fallen(p, cause, title);
        if (!string.IsNullOrWhiteSpace(ev.Message)) Broadcast(new NetMsg { T = "chat", Text = ev.Message });
        if (killer != null) _log.LogInformation("{Victim} was killed by {Killer}", p.Conn.Name, killer.Conn.Name);
    }

    private void Landed(Player p, float height)
    {
        if (height <= Defs.SafeFall || p.Mode == GameMode.Creative || !_rules.Data.FallDamage) return;

        // Landing in water is not a fall.
        if (Gen.HeightAt(p.Pos.X, p.Pos.Z) < Gen.Sea(p.Pos.X, p.Pos.Z) - 0.4f && p.Pos.Y <= Gen.Sea(p.Pos.X, p.Pos.Z) + 0.5f) return;

        // `fall-damage` set to false in a region turns it off there.
        if (_regions.Flag(p.Pos.X, p.Pos.Z, "fall-damage") is false) return;

        // Only the height past SafeFall hurts, at FallDamagePerMetre per metre.
        Hurt(p, (height - Defs.SafeFall) * Defs.FallDamagePerMetre, "fall", fall: height);
    }

    [GeneratedRegex("^[A-Za-z0-9_]{3,16}$")]
    private static partial Regex NameRule();

    private static void Reply(Player p, string text, uint color = 0) =>
        p.Conn.Send(new NetMsg { T = "chat", Text = text, A = 1, Color = color });
}
