/*
 * Turns one chat line from a player, or one console line, into an action and sends every answer
 * back through a single reply callback. The text is split into words, short names are mapped onto
 * canonical ones, and spawnmob, summon and butcher are rewritten as mob subcommands. Console-only
 * decay and the market are handled before the lookup in Economy.Commands; names not found there go
 * to plugin commands, and found ones pass a "command.<name>" permission check before the switch
 * runs them. The local helpers at the end capture the caller, the words and the reply callback.
 * Several branches let plugins veto or change the action through events first, and several write
 * straight to the player store when the named player is offline.
 */
namespace Game.Server;
using System.Globalization;
using System.Numerics;
using Game.Plugins;
using Game.Shared;
using static Game.Shared.Defs;
using Msg = Game.Shared.NetMsg;

public sealed partial class GameWorld {
    // Chat and console commands. A player hears the answers as chat, the console
    // through its own callback; a leading slash is dropped, so the console needs none.
    void Command(Player? p, string text, Action<string>? console = null) {
        // TrimStart drops every leading slash, and RemoveEmptyEntries folds runs of spaces, so
        // "/tp  Ann   5 9" becomes tp, Ann, 5, 9.
        var parts = text.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A line of only slashes or spaces ends here with no reply at all.
        if (parts.Length == 0) return;
        // Player answers go out as chat in the Say colour; with neither a player nor a console
        // callback, answers are discarded.
        Action<string> say = p == null ? (console ?? (_ => { })) : (s => Reply(p, s, Color.Say));
        // Any call without a player counts as the console, callback or not, so Allowed passes and
        // level is int.MaxValue below.
        bool isConsole = p == null;
        // This name appears in broadcasts, logs and the By field of plugin events.
        string who = p?.Conn.Name ?? "The server";
        // Short and familiar forms of the command names.
        parts[0] = parts[0].ToLowerInvariant() switch {
            "pl" => "plugins",
            "rl" => "reload",
            "bc" or "broadcast" => "say",
            "display" or "hologram" or "holograms" or "text" => "holo",
            "mobs" or "creature" or "creatures" => "mob",
            "bar" or "bossbars" => "bossbar",
            "prop" or "property" or "properties" or "setting" or "settings" => "set",
            "gm" => "gamemode",
            "ab" => "actionbar",
            "xp" or "lvl" => "level",
            "teleport" or "tppos" => "tp",
            "tphere" => "bring",
            "pardon" => "unban",
            "gamerule" or "rules" => "rule",
            "slay" => "kill",
            "strike" or "smite" => "lightning",
            "regions" or "rg" => "region",
            "tell" or "whisper" or "w" => "msg",
            "players" or "online" => "list",
            "balance" or "money" => "coins",
            "whois" => "who",
            "setspawn" => "setworldspawn",
            "sky" => "weather",
            "save-all" => "save",
            "?" => "help",
            _ => parts[0].ToLowerInvariant(),
        };
        // This runs after the alias switch has lowercased the name. For example "summon wolf 3"
        // becomes mob, spawn, wolf, 3, which MobCommand then sees in its own subcommand form.
        if (parts[0] is "spawnmob" or "summon") { parts = [.. new[] { "mob", "spawn" }.Concat(parts.Skip(1))]; }
        else if (parts[0] == "butcher") { parts = [.. new[] { "mob", "clear" }.Concat(parts.Skip(1))]; }
        // cmd is fixed only after the rewrite, and the local helpers use it in their usage lines.
        string cmd = parts[0];
        // The console can fast-forward structure upkeep and decay.
        if (isConsole && cmd == "decay") {
            // The invariant culture makes "1.5" parse the same on any machine; zero, negatives and
            // anything above 100000 get the usage line.
            if (parts.Length < 2 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes)
                || minutes <= 0 || minutes > 100000) { say("Usage: decay <minutes>"); return; }
            // The count is taken before the tick so the difference is what fell apart: 120 before
            // and 113 after reports 7 gone and 113 remaining.
            int before = _structById.Count;
            DecayTick(minutes);
            say($"Moved upkeep and decay on by {minutes:0.#} minutes: {before - _structById.Count} pieces fell apart, {_structById.Count} remain, " +
                $"{_claims.Count(c => c.Paid)} of {_claims.Count} claim markers are stocked.");
            return;
        }
        // The market comes before the definition lookup, so it needs no Economy.Commands entry and
        // skips the permission check below; the caller goes in as given, null from the console.
        if (cmd == "market") { MarketCommand(p!, parts, say); return; }
        // Array.Find gives null when no base definition has this name, and only then are plugin
        // commands tried, so a base command wins over a plugin command with the same name.
        var def = Array.Find(Economy.Commands, d => d.Name == cmd);
        // Only player use of plugin commands is logged here; console use is not.
        if (def == null && _plugins.Commands.ContainsKey(cmd) && !isConsole) _log.LogInformation("{Player} ran: {Command}", who, text);
        // PluginCommandFor returns true when it took the command, which ends this call.
        if (def == null && PluginCommandFor(p, cmd, parts, say)) return;
        if (def == null) { say(isConsole ? $"Unknown command \"{cmd}\". Type help." : $"Unknown command /{cmd}. Type /help."); return; }
        // The node is built from the canonical name, so "/gm" is checked as command.gamemode.
        if (!Allowed("command." + cmd)) { say("You don't have permission to use that command."); return; }
        if (def.Admin && !isConsole) _log.LogInformation("{Admin} ran: {Command}", who, text);
        // Only op and deop use this rank, passing it to GrantRole.
        int level = isConsole ? int.MaxValue : _roles.Rank(p!.Conn.Roles);
        switch (cmd) {
        case "help": {
            // What this caller may run: the base commands, the plugins', the market,
            // and for the console its own commands too.
            var rows = new List<(string Name, string Line)>();
            // A base command is listed only when the caller holds its command permission.
            foreach (CommandDef d in Economy.Commands) if (Allowed("command." + d.Name)) rows.Add((d.Name, UsageText(d.Usage) + "  -  " + d.Blurb));
            // Plugin commands are sorted by name; one with no permission set is shown to every
            // player.
            foreach (var c in _plugins.Commands.Values.OrderBy(c => c.Name))
                if (isConsole || c.Permission == null || Can(p!, c.Permission)) rows.Add((c.Name, UsageText(c.Usage) + "  -  " + Styled.Strip(c.Blurb)));
            if (isConsole || Can(p!, MarketPermission)) rows.Add(("market", UsageText("/market search|info|install|update|remove|list") + "  -  Find plugins on the market and install them here"));
            if (isConsole) { rows.Add(("exit", "exit  -  Save and close the program")); rows.Add(("decay", "decay <minutes>  -  Fast-forward upkeep and decay")); rows.Add(("registration", "registration  -  The name and id this server is registered under")); rows.Add(("console-login", "console-login <username> <password>  -  Change the admin panel login")); }
            // This is ceiling division by eight lines per page: 17 rows give (17 + 7) / 8 = 3
            // pages, and no rows still give one page.
            int pages = Math.Max(1, (rows.Count + 8 - 1) / 8);
            // A command name instead of a page number: only the lines for it.
            if (parts.Length >= 2 && !int.TryParse(parts[1], out _)) {
                var want = parts[1].TrimStart('/').ToLowerInvariant();
                // A row matches by its name, or by a usage holding "/name " or starting with "name
                // ". The trailing space keeps "help t" from matching the "/tp ..." row, and
                // StartsWith is what matches console rows without a slash.
                var hits = rows.Where(l => l.Name == want || l.Line.Contains("/" + want + " ", StringComparison.OrdinalIgnoreCase)
                    || l.Line.StartsWith(want + " ", StringComparison.OrdinalIgnoreCase)).ToList();

                if (hits.Count == 0) say("There is no command called " + want + " that you can use.");
                foreach (var h in hits) say(h.Line);
                break;
            }
            // The console asking without a page gets the whole list at once.
            bool wholeList = isConsole && parts.Length < 2;
            // The asked page is clamped into range: "help 9" with 3 pages shows page 3, and "help
            // 0" or "help -2" shows page 1.
            int page = parts.Length >= 2 && int.TryParse(parts[1], out int asked) ? Math.Clamp(asked, 1, pages) : 1;

            say(wholeList
                ? $"Commands ({rows.Count}):"
                : $"Commands, page {page} of {pages}:");
            // Page 2 skips eight rows and shows rows 9 to 16.
            foreach (var (_, line) in wholeList ? rows : rows.Skip((page - 1) * 8).Take(8)) say(line);
            // The hint only appears when a later page exists, and for the console it has no slash.
            if (!wholeList && page < pages) say($"{(isConsole ? "" : "/")}help {page + 1} for the next page, {(isConsole ? "" : "/")}help <command> for one command.");
            break;
        }
        case "plugins": ListPlugins(say); break;
        case "holo": HoloCommand(p, parts, say); break;
        case "mob": MobCommand(p, parts, say); break;
        case "effect": EffectCommand(p, parts, say, Usage(cmd, isConsole)); break;
        case "set": SetCommand(p, parts, say); break;
        case "title": case "actionbar": ScreenCommand(p, cmd, parts, say); break;
        case "bossbar": BarCommand(p, parts, say); break;
        case "status":
            // Minutes come from the fractional hours, so 13.75 prints as 13:45. The spawn is a
            // Vector2 whose Y holds Z, as setworldspawn stores it, and uptime is cut to whole
            // seconds.
            say($"Untitled Survival 0.5.0: {_players.Count} online, {_structById.Count} structures, {_plugins.Loaded.Count} plugin{(_plugins.Loaded.Count == 1 ? "" : "s")}, " +
                $"seed {Gen.Seed}, time {(int)ClockHours(_time):00}:{(int)(ClockHours(_time) * 60) % 60:00}, spawn X {_spawn.X:0} Z {_spawn.Y:0}, up {TimeSpan.FromSeconds((int)UptimeSeconds)}.");
            say(WeatherLine());
            break;
        case "save": {
            // Every online player is flagged Dirty before SaveAll runs.
            foreach (Player o in _players.Values) o.Dirty = true;
            SaveAll();
            say($"Saved {_players.Count} player{(_players.Count == 1 ? "" : "s")} and the world clock.");
            break;
        }
        // The reload is queued on _jobs instead of running inside this call, and no reply is sent
        // from here.
        case "reload": _jobs.Enqueue(ReloadNow); break;
        case "start": say("The world is already running."); break;
        case "stop": case "restart": {
            // Stopping and restarting are done by whatever hosts the world.
            var power = PowerHook;
            if (power == null) { say("This server cannot do that from in the game."); break; }
            // Everyone is told before the hook is called.
            Broadcast(new Msg { T = "chat", Name = "SERVER", Text = cmd == "stop" ? who + " is stopping the server." : who + " is restarting the server. Join again in a moment.", A = 3 });
            // RunPower runs on the thread pool and its task is discarded; it gets say so it can
            // report from there.
            _ = Task.Run(() => RunPower(power, cmd, say));
            break;
        }
        case "who": {
            if (parts.Length < 2) {
                say($"Online ({_players.Count}):");
                // The full list is sorted by name, ignoring case.
                foreach (Player o in _players.Values.OrderBy(o => o.Conn.Name, StringComparer.OrdinalIgnoreCase)) say("  " + WhoLine(o));
                break;
            }
            // An online match wins. Otherwise the store is searched, but only for a name that
            // passes NameRule.
            var found = Find(parts[1]);
            if (found != null) { say(WhoLine(found)); break; }
            var file = NameRule().IsMatch(parts[1]) ? _store.PlayerByName(parts[1]) : null;
            if (file == null) { say(NoSuchPlayer(parts[1])); break; }
            var state = file.State;
            // An offline record with no roles shows the initial roles. Position and coins appear
            // only when a saved state exists, and a ban reason only when it is not blank.
            say($"{file.Name} ({RoleList(file.Roles ?? _roles.Initial(false))})  offline, last seen {file.LastSeen:yyyy-MM-dd HH:mm} UTC"
                + (state != null ? $"  at X {state.X:0} Y {state.Y:0} Z {state.Z:0}  coins {state.Coins}" : "")
                + (file.Banned ? "  BANNED" + (string.IsNullOrWhiteSpace(file.BanReason) ? "" : ": " + file.BanReason) : ""));
            break;
        }
        case "tpall": {
            if (p == null) { say("Only a player can use that."); break; }
            int brought = 0;
            // The loop goes over a copy of the players. Each other player lands 0.8 m off in X and
            // Z from the caller, and the caller is skipped.
            foreach (Player o in _players.Values.ToList()) {
                if (o == p) continue;
                Teleport(o, p.Pos + new Vector3(0.8f, 0, 0.8f), "command");
                Reply(o, p.Conn.Name + " teleported everyone to them.");
                brought++;
            }
            say(brought == 0 ? "Nobody else is online." : $"Brought {brought} player{(brought == 1 ? "" : "s")} to you.");
            break;
        }
        case "list":
            say($"Online ({_players.Count}): " + string.Join(", ", _players.Values.OrderBy(o => o.Conn.Name, StringComparer.OrdinalIgnoreCase).Select(ListName)));
            break;
        case "coins": {
            // Without command.coins.others the name is ignored and callers see their own coins.
            // The console always has the permission, so a name from the console always takes this
            // branch.
            if (parts.Length >= 2 && Allowed("command.coins.others")) {
                var t = Exact(parts[1]);
                if (t != null) { say($"{t.Conn.Name} has {t.Coins} coins."); break; }
                var file = NameRule().IsMatch(parts[1]) ? _store.PlayerByName(parts[1]) : null;
                if (file == null) { say(NoSuchPlayer(parts[1])); break; }
                // An offline record with no saved state reads as 0 coins.
                say($"{file.Name} has {file.State?.Coins ?? 0} coins (offline).");
                break;
            }
            // With no name the console gets the usage line with the player made mandatory.
            if (p == null) { say(Usage(cmd, true).Replace("[player]", "<player>")); break; }
            say($"You have {p.Coins} coins.");
            break;
        }
        case "spawn": {
            if (p == null) { say("Only a player can use that. To send someone to the spawn point, set it and they can type /spawn."); break; }
            // The seconds left are rounded up, so 4.2 s of combat left reads as 5.
            if (InCombat(p)) { say($"Not while you are in combat ({Math.Ceiling(p.CombatUntil - Now)} seconds left)."); break; }
            // For example, with a 60 s cooldown and the last use 45 s ago, wait is 15 and the
            // player is told to try again in 15 seconds. spawn.nocooldown skips this check.
            double wait = Economy.SpawnCooldown - (Now - p.LastSpawn);
            if (wait > 0 && !Can(p, "spawn.nocooldown")) { say($"You can use /spawn again in {Math.Ceiling(wait)} seconds."); break; }
            // LastSpawn is only updated when the teleport really happens.
            p.LastSpawn = Now;
            Teleport(p, SpawnPoint(), "command");
            say("Back at the spawn point.");
            break;
        }
        case "msg": {
            if (parts.Length < 3) { say(Usage(cmd, isConsole)); break; }
            // PlayerAt has already told the caller why when it returns null, so each branch simply
            // breaks.
            var to = PlayerAt(1); if (to == null) break;
            string message = TextFrom(2);
            if (p != null) {
                // Only player whispers go through the plugin event, which may stop or rewrite the
                // text. The result is then stripped of control characters, cut to 200 characters
                // and trimmed; an empty result is dropped without a reply. Without chat.style,
                // styling is escaped.
                var e = new PlayerWhisperEvent { Target = Handle(to), Message = message };
                if (!Ask(p, e)) break;
                message = new string((e.Message ?? "").Where(ch => !char.IsControl(ch)).Take(200).ToArray()).Trim();
                if (message.Length == 0) break;
                if (!Can(p, "chat.style")) message = Styled.Escape(message);
            }
            to.Conn.Send(new Msg { T = "chat", Name = p?.Conn.Name ?? "SERVER", Text = message, A = 2 });
            if (p == null) { say("Whispered to " + to.Conn.Name + "."); break; }
            // A whisper to oneself arrives once, not twice.
            if (to != p) p.Conn.Send(new Msg { T = "chat", Name = "to " + to.Conn.Name, Text = message, A = 2 });
            break;
        }
        case "pay": {
            if (p == null) { say("The console has no coins of its own. Use: give <player> coins <amount>"); break; }
            // The amount must be a positive int.
            if (parts.Length < 3 || !int.TryParse(parts[2], out int amount) || amount <= 0) { say(Usage(cmd, false)); break; }
            var to = PlayerAt(1); if (to == null) break;
            if (to == p) { say("That's already yours."); break; }
            // The balance is checked before either change, so the payer never goes below zero
            // here.
            if (p.Coins < amount) { say($"You only have {p.Coins} coins."); break; }
            // Both sides are changed, saved and sent their progress before either is told.
            AddCoins(p, -amount, "pay");
            AddCoins(to, amount, "pay");
            Save(p); Save(to);
            SendProg(p); SendProg(to);
            say($"Paid {amount} coins to {to.Conn.Name}.");
            Reply(to, $"{p.Conn.Name} paid you {amount} coins.");
            break;
        }
        case "tp": {
            // Up to three trailing numbers are a spot: x z, or x y z.
            var nums = new List<float>();
            // This reads backwards from the last word and stops at the first word that is not a
            // number within NoGround; the negated test also rejects NaN. "tp Ann 10 64 -20"
            // collects 10, 64, -20, and "tp 5 9" collects 5, 9.
            for (int i = parts.Length - 1; i >= 1 && nums.Count < 3; i--) {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) || !(MathF.Abs(n) <= NoGround)) break;
                nums.Insert(0, n);
            }
            // The coordinate form allows at most one word before the numbers; anything else falls
            // through to the player-to-player form below.
            if (nums.Count >= 2 && parts.Length - 1 - nums.Count <= 1) {
                // With no name the caller is moved. A console line with no name gets the hint
                // without PlayerAt, while a named player who is not online was already reported by
                // PlayerAt.
                Player? t = parts.Length - 1 == nums.Count ? p : PlayerAt(1);
                if (t == null) {
                    if (p == null && parts.Length - 1 == nums.Count) say("From the console, name the player: tp <player> <x> [y] <z>");
                    break;
                }
                float x = nums[0], z = nums[^1];
                // With two numbers the height comes from Gen.FloorAt at that X and Z; with three,
                // the middle one is Y.
                Teleport(t, new Vector3(x, nums.Count == 3 ? nums[1] : Gen.FloorAt(x, z), z), "command");
                // The reply reads the position after the teleport, so it shows where the player
                // really landed.
                say(t == p ? $"Teleported to X {t.Pos.X:0} Y {t.Pos.Y:0} Z {t.Pos.Z:0}." : $"Sent {t.Conn.Name} to X {t.Pos.X:0} Y {t.Pos.Y:0} Z {t.Pos.Z:0}.");
                if (t != p) Reply(t, who + " teleported you.");
                break;
            }
            // "tp A B" sends A to B; "tp A" sends the caller to A.
            var first = PlayerAt(1); if (first == null) break;
            if (parts.Length >= 3) {
                var dest = PlayerAt(2); if (dest == null) break;
                Teleport(first, dest.Pos + new Vector3(0.8f, 0, 0.8f), "command");
                say($"Sent {first.Conn.Name} to {dest.Conn.Name}.");
                if (first != p) Reply(first, who + " teleported you to " + dest.Conn.Name + ".");
                break;
            }
            if (p == null) { say("From the console, name both players: tp <player> <to player>"); break; }
            Teleport(p, first.Pos + new Vector3(0.8f, 0, 0.8f), "command");
            say("Teleported to " + first.Conn.Name + ".");
            break;
        }
        case "bring": {
            if (p == null) { say("Only a player can use that. From the console: tp <player> <to player>"); break; }
            var t = PlayerAt(1); if (t == null) break;
            Teleport(t, p.Pos + new Vector3(0.8f, 0, 0.8f), "command");
            say("Brought " + t.Conn.Name + " to you.");
            Reply(t, p.Conn.Name + " teleported you to them.");
            break;
        }
        case "kick": {
            var t = PlayerAt(1); if (t == null) break;
            string reason = TextFrom(2);
            // The kick event is only built when a plugin listens. A plugin may cancel the kick or
            // replace the reason, and a blank reason gets the generic message.
            if (_plugins.Listens<PlayerKickEvent>()) {
                var e = Fire(new PlayerKickEvent { Player = Handle(t), KickReason = reason, By = who });
                if (e.Cancelled) { say(e.Reason ?? t.Conn.Name + " stays: a plugin stopped the kick."); break; }
                reason = (e.KickReason ?? "").Trim();
            }
            t.Conn.Kick(reason.Length > 0 ? "Kicked: " + reason : "You were kicked from the server.");
            Broadcast(new Msg { T = "chat", Text = t.Conn.Name + " was kicked." }, t);
            if (isConsole) say("Kicked " + t.Conn.Name + ".");
            break;
        }
        case "ban": {
            // Bans go by name through SetAccount, so they work on offline accounts; the name must
            // pass NameRule.
            if (parts.Length < 2 || !NameRule().IsMatch(parts[1])) { say(Usage(cmd, isConsole)); break; }
            string reason = TextFrom(2);
            if (p != null && parts[1].Equals(p.Conn.Name, StringComparison.OrdinalIgnoreCase)) { say("You can't ban yourself."); break; }
            if (_plugins.Listens<PlayerBanEvent>()) {
                // The event fires before the online lookup, so plugins see bans of offline names
                // too. A rewritten reason is trimmed, and an empty one is stored as null.
                var e = Fire(new PlayerBanEvent { Name = parts[1], Banned = true, BanReason = reason, By = who });
                if (e.Cancelled) { say(e.Reason ?? "A plugin stopped that ban."); break; }
                reason = (e.BanReason ?? "").Trim();
            }
            var t = Exact(parts[1]);
            SetAccount(say, parts[1], u => { u.Banned = true; u.BanReason = reason.Length > 0 ? reason : null; }, "Banned {name} from this server.");
            // The account is updated first; only a player online under that exact name is kicked
            // and announced.
            if (t == null) break;
            t.Conn.Kick(reason.Length > 0 ? "You were banned: " + reason : "You were banned from the server.");
            Broadcast(new Msg { T = "chat", Text = t.Conn.Name + " was banned." }, t);
            break;
        }
        case "unban": {
            if (parts.Length < 2 || !NameRule().IsMatch(parts[1])) { say(Usage(cmd, isConsole)); break; }
            if (_plugins.Listens<PlayerBanEvent>()) {
                var e = Fire(new PlayerBanEvent { Name = parts[1], Banned = false, By = who });
                if (e != null && e.Cancelled) { say(e.Reason ?? "A plugin stopped that."); break; }
            }
            SetAccount(say, parts[1], u => { u.Banned = false; u.BanReason = null; }, "Unbanned {name}.");
            break;
        }
        case "op": case "deop":
            if (parts.Length < 2 || !NameRule().IsMatch(parts[1])) { say(Usage(cmd, isConsole)); break; }
            // A player cannot remove their own admin role, though op on oneself is not refused.
            if (cmd == "deop" && p != null && parts[1].Equals(p.Conn.Name, StringComparison.OrdinalIgnoreCase)) { say("Ask someone else to do that."); break; }
            // GrantRole gets the caller's rank, the admin role, and true for op or false for deop.
            GrantRole(p, level, parts[1], "admin", cmd == "op", say);
            break;
        case "give": {
            // The count must be 1 to 100000. "coins" pays money; any other id must be a known
            // item, and an unknown id stops before anything is saved.
            if (parts.Length < 4 || !int.TryParse(parts[3], out int count) || count <= 0 || count > 100000) { say(Usage(cmd, isConsole)); break; }
            var t = PlayerAt(1); if (t == null) break;
            string id = parts[2].ToLowerInvariant();
            if (id == "coins") { AddCoins(t, count, "command"); SendProg(t); }
            else if (Item(id) != null) { t.Add(id, count); SendInv(t); }
            else { say($"There is no item called {id}. See: {(isConsole ? "" : "/")}items"); break; }
            Save(t);
            string what = id == "coins" ? "coins" : ItemName(id).ToLowerInvariant();
            say($"Gave {t.Conn.Name} {count} {what}.");
            if (t != p) Reply(t, $"{who} gave you {count} {what}.");
            break;
        }
        case "items":
            say($"Items ({_items.Count}):");
            // Types are listed in key order and ids in ordinal order. Tools and weapons with
            // damage above zero show it, as in "axe (12.5 dmg)"; armor shows its percentage and
            // wear slot; everything else shows just its id.
            foreach (var group in _items.Values.GroupBy(i => i.Type).OrderBy(g => g.Key))
                say($"  {group.Key}: " + string.Join(", ", group.OrderBy(i => i.Id, StringComparer.Ordinal).Select(i => i.Type switch {
                    ItemType.Tool or ItemType.Weapon when i.Damage > 0 => $"{i.Id} ({i.Damage:0.#} dmg)",
                    ItemType.Armor => $"{i.Id} ({i.Armor:0.#}% {i.Wear.ToString().ToLowerInvariant()})",
                    _ => i.Id,
                })));
            break;
        case "clear": {
            // Without a name the caller is the target. The console without a name gets the usage
            // line; an unknown name was already reported by PlayerAt.
            Player? t = parts.Length >= 2 ? PlayerAt(1) : p;
            if (t == null) { if (p == null && parts.Length < 2) say("Usage: clear <player>"); break; }
            t.Inv.Clear();
            // Worn and hotbar slots are blanked along with the inventory, then the player is saved
            // and sent the new inventory.
            Array.Fill(t.Worn, "");
            Array.Fill(t.Hotbar, "");
            t.Dirty = true;
            Save(t); SendInv(t);
            say(t == p ? "Inventory emptied." : "Emptied " + t.Conn.Name + "'s inventory.");
            if (t != p) Reply(t, who + " emptied your inventory.");
            break;
        }
        case "kill": {
            Player? t = parts.Length >= 2 ? PlayerAt(1) : p;
            if (t == null) { if (p == null && parts.Length < 2) say("Usage: kill <player>"); break; }
            // A player in creative mode cannot be killed with this command.
            if (t.Mode == GameMode.Creative) { say(t.Conn.Name + " is in creative mode."); break; }
            Die(t, "command");
            // A player who kills themselves gets no reply here.
            if (isConsole || t != p) say("Killed " + t.Conn.Name + ".");
            break;
        }
        case "gamemode": GameModeCommand(p, parts, say); break;
        case "region": RegionCommand(p, parts, say); break;
        case "rule": RuleCommand(parts, say, isConsole); break;
        case "role": RoleCommand(p, parts, say); break;
        case "roles": {
            if (parts.Length < 2) {
                if (p == null) { say("Usage: roles <player>"); break; }
                var mine = p.Conn.Roles;
                say("Your roles: " + (mine != null && mine.Count > 0 ? string.Join(", ", mine) : "none"));
                break;
            }
            var t = Exact(parts[1]);
            if (t != null) {
                var theirs = t.Conn.Roles;
                say(t.Conn.Name + ": " + (theirs != null && theirs.Count > 0 ? string.Join(", ", theirs) : "no roles"));
                break;
            }
            var file = NameRule().IsMatch(parts[1]) ? _store.PlayerByName(parts[1]) : null;
            if (file == null) { say(NoSuchPlayer(parts[1])); break; }
            // An offline record with no roles shows the initial roles, as "who" does.
            var roles = file.Roles ?? _roles.Initial(false);
            say(file.Name + ": " + (roles.Count > 0 ? string.Join(", ", roles) : "no roles") + " (offline)");
            break;
        }
        case "level": {
            Player? t = p;
            // As with coins, the name is ignored without command.level.others, and the caller's
            // own level is shown.
            if (parts.Length >= 2 && Allowed("command.level.others")) {
                t = Exact(parts[1]);
                if (t == null) {
                    if (NameRule().IsMatch(parts[1])) {
                        var gone = _store.PlayerByName(parts[1]);
                        // The offline level is worked out from saved experience; no saved state
                        // counts as 0.
                        if (gone != null) { long xp = gone.State?.Xp ?? 0; say($"{gone.Name} is level {Levels.LevelOf(xp)} with {xp} experience (offline)."); break; }
                    }
                    say(NoSuchPlayer(parts[1]));
                    break;
                }
            }
            if (t == null) { say(Usage(cmd, isConsole)); break; }
            var w = t == p ? "You are" : $"{t.Conn.Name} is";
            if (!Leveling) { say("Levels are switched off on this server: everything can be made by everybody."); break; }
            if (t.Level >= Levels.Top) { say($"{w} level {t.Level}, the top, with {t.Xp} experience."); break; }
            // This lists the items that open at the next level, naming at most eight: eleven items
            // give eight names and "and 3 more".
            var next = _items.Values.Where(i => i.Level == t.Level + 1).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Select(i => i.Name).ToList();
            say($"{w} level {t.Level} with {t.Xp} experience: {Levels.XpFor(t.Level + 1) - t.Xp} more to level {t.Level + 1}" +
                (next.Count == 0 ? "." : ", which opens " + string.Join(", ", next.Take(8)) + (next.Count > 8 ? $" and {next.Count - 8} more." : ".")));
            break;
        }
        case "claims": ClaimsCommand(parts, say); break;
        case "deposits": DepositsCommand(p, parts, say); break;
        case "tune": TuneCommand(parts, say, p?.Conn.Name ?? "the console"); break;
        case "setlevel": {
            // The target level must be 1 to Levels.Top, and experience is set to exactly what that
            // level needs.
            if (parts.Length < 3 || !NameRule().IsMatch(parts[1]) || !int.TryParse(parts[2], out int to) || to < 1 || to > Levels.Top) { say(Usage(cmd, isConsole) + "  (1 to 40)"); break; }
            var t = Exact(parts[1]);
            if (t != null) { SetXp(t, Levels.XpFor(to), "command"); Save(t); say($"{t.Conn.Name} is now level {t.Level}."); if (t != p) Reply(t, $"{who} set your level to {t.Level}."); break; }
            var file = _store.PlayerByName(parts[1]);
            if (file == null) { say(NoSuchPlayer(parts[1])); break; }
            // An offline record with no saved state gets a new one holding the experience.
            _store.Change(file, f => (f.State ??= new()).Xp = Levels.XpFor(to));
            say($"{file.Name} is now level {to} (offline).");
            break;
        }
        case "givexp": {
            // Experience can only be given to a player who is online, 1 to 100000000 at a time.
            if (parts.Length < 3 || !int.TryParse(parts[2], out int xp) || xp <= 0 || xp > 100000000) { say(Usage(cmd, isConsole)); break; }
            var t = Exact(parts[1]); if (t == null) { say(NoSuchPlayer(parts[1])); break; }
            SetXp(t, t.Xp + xp, "command"); say($"{t.Conn.Name} got {xp} experience and is level {t.Level}.");
            if (t != p) Reply(t, $"{who} gave you {xp} experience.");
            break;
        }
        case "setcoins": {
            if (parts.Length < 3 || !NameRule().IsMatch(parts[1]) || !int.TryParse(parts[2], out int to) || to < 0 || to > 100000000) { say(Usage(cmd, isConsole)); break; }
            var t = Exact(parts[1]);
            // The online balance is moved by the difference through AddCoins: going from 50 to 200
            // adds 150.
            if (t != null) { AddCoins(t, to - t.Coins, "command"); Save(t); SendProg(t); say($"{t.Conn.Name} now has {to} coins."); if (t != p) Reply(t, $"{who} set your coins to {to}."); break; }
            var file = _store.PlayerByName(parts[1]);
            if (file == null) { say(NoSuchPlayer(parts[1])); break; }
            _store.Change(file, f => (f.State ??= new()).Coins = to);
            say($"{file.Name} now has {to} coins (offline).");
            break;
        }
        case "setworldspawn": {
            Vector2 to;
            if (parts.Length >= 3) {
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    || !(MathF.Abs(x) <= NoGround) || !(MathF.Abs(z) <= NoGround)) {
                    say(Usage(cmd, isConsole)); break;
                }
                // Coordinates are rounded to whole metres, and the Y of the vector holds Z.
                to = new Vector2(MathF.Round(x), MathF.Round(z));
            } else if (parts.Length == 2) {
                Player? t = PlayerAt(1); if (t == null) break;
                to = new Vector2(MathF.Round(t.Pos.X), MathF.Round(t.Pos.Z));
            } else if (p != null) {
                to = new Vector2(MathF.Round(p.Pos.X), MathF.Round(p.Pos.Z));
            } else { say("Usage: setworldspawn <x> <z>   or   setworldspawn <player>"); break; }
            // The spawn is changed in memory, kept in the world's stored meta, and sent to every
            // client.
            _spawn = to;
            _store.ChangeMeta(m => { m.SpawnX = to.X; m.SpawnZ = to.Y; });
            Broadcast(new Msg { T = "spawn", Sx = to.X, Sz = to.Y });
            say($"World spawn set to X {to.X:0}, Z {to.Y:0}.");
            if (!isConsole) _log.LogInformation("World spawn is now X {X}, Z {Z}", to.X, to.Y);
            break;
        }
        case "time": {
            // Noon is given as 0.5 directly, in the same units as _time, while the other words and
            // numbers go through AtHour. Any hour from 0 to 24 is accepted.
            double? to = parts.Length < 2 ? null : parts[1].ToLowerInvariant() switch {
                "day" or "morning" => AtHour(8), "noon" => 0.5, "dusk" => Dusk - 0.02, "night" => AtHour(22), "dawn" => Dawn + 0.01,
                _ when double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double h) && h is >= 0 and <= 24 => AtHour(h),
                _ => null,
            };
            if (to == null) { say(Usage(cmd, isConsole)); break; }
            // Plugins may veto the change or pick another hour.
            if (_plugins.Listens<TimeChangeEvent>()) {
                // Plugins see both times in clock hours. A cancel or a non-finite hour leaves the
                // time as it is; any other hour is clamped to 0 to 24.
                var asked = Fire(new TimeChangeEvent { From = ClockHours(_time), To = ClockHours(to.Value), By = who });
                if (asked.Cancelled || !double.IsFinite(asked.To)) { say(asked.Reason ?? "A plugin keeps the time as it is."); break; }
                to = AtHour(Math.Clamp(asked.To, 0, 24));
            }
            _time = to.Value;
            // Every online player is sent their stats again after the change.
            foreach (Player o in _players.Values) SendStats(o);
            say($"Time set to {(int)ClockHours(_time):00}:{(int)(ClockHours(_time) * 60) % 60:00}.");
            break;
        }
        case "weather": WeatherCommand(parts, Usage(cmd, isConsole), say); break;
        case "lightning": LightningCommand(p, parts, Usage(cmd, isConsole), say); break;
        case "terrain": {
            // terrain restore [radius] [x z]: puts the ground back as the world made it.
            if (parts.Length < 2 || !parts[1].Equals("restore", StringComparison.OrdinalIgnoreCase) || parts.Length == 4 || parts.Length > 5) { say(Usage(cmd, isConsole)); break; }
            // Without given coordinates the caller's position is used, so the console must give
            // all five words.
            float px = p?.Pos.X ?? 0, pz = p?.Pos.Z ?? 0;
            if (parts.Length == 5) {
                if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out px) || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out pz)
                    || !(MathF.Abs(px) <= NoGround) || !(MathF.Abs(pz) <= NoGround)) { say(Usage(cmd, isConsole)); break; }
            } else if (p == null) { say("From here it needs a spot: terrain restore <radius> <x> <z>"); break; }
            float range = 8;
            // The radius defaults to 8 m and must be 1 to 64; the negated tests also reject NaN.
            if (parts.Length >= 3 && (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out range) || !(range >= 1) || !(range <= 64f))) { say("The radius is a number from 1 to 64."); break; }
            int worked = RestoreLand(px, pz, range);
            // Flora is cleared in two calls that differ only in the last flag, and both counts add
            // to the total.
            int planted = PluginClearFlora(px, pz, range, false, false) + PluginClearFlora(px, pz, range, false, true);
            // When nothing changed at all, the reply says the ground was already untouched.
            say(worked + planted == 0 ? "The ground there is already as the world made it." : $"Put the ground back within {range:0.#} m of {px:0}, {pz:0}.");
            break;
        }
        case "heal": {
            Player? t = parts.Length >= 2 ? PlayerAt(1) : p; if (t == null) { if (p == null && parts.Length < 2) say("Usage: heal <player>"); break; }
            // Health and hunger are both set to 100, and the new stats are sent.
            t.Health = 100; t.Hunger = 100; t.Dirty = true; SendStats(t); say(t == p ? "Healed." : $"Healed {t.Conn.Name}.");
            break;
        }
        // The console also sees its own broadcast as a reply.
        case "say": if (parts.Length < 2) { say(Usage(cmd, isConsole)); break; } Broadcast(new Msg { T = "chat", Name = "SERVER", Text = TextFrom(1), A = 3 }); if (isConsole) say($"[SERVER] {TextFrom(1)}"); break;
        }
        // The caller's permission; the console may do everything.
        bool Allowed(string node) => isConsole || Can(p!, node);
        // The words from the i-th on, as one text.
        string TextFrom(int i) => string.Join(' ', parts.Skip(i));
        // The player online named by the i-th word; when there is none, the caller is told why.
        Player? PlayerAt(int i) {
            // A missing word gives the usage line, while a word matching nobody online names the
            // word in the answer.
            var t = parts.Length > i ? Find(parts[i]) : null;
            if (t == null) say(parts.Length > i ? $"Nobody online is called {parts[i]}." : Usage(cmd, isConsole));
            return t;
        }
        // A usage line as the caller types it: the console without the slash.
        string UsageText(string usage) => isConsole ? usage.TrimStart('/') : usage;
    }
}
