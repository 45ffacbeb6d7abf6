using System.Numerics;
using System.Globalization;
using Game.Shared;
using Game.Plugins;

namespace Game.Server;

public sealed partial class GameWorld
{
	/// <summary>
	/// Gives the first stored item Tonics.Finished accepts with a count above zero, or null when
	/// there is none.
	/// </summary>
	private string StillOutput(Structure m)
	{
		foreach (var (item, n) in m.Store)
			if (n > 0 && Tonics.Finished(m.Store, _brews, item)) return item;
		return null!;
	}

	/// <summary>Whether they may put this in the still. Level gates the brews
	/// using it: a gated one is walked past; only none left open gives the
	/// lowest level that would fit. Creative passes every gate.</summary>
	private bool StillLets(Player p, Structure s, string item)
	{
		// Creative players pass even when tonics are off.
		if (!Potions && p.Mode != GameMode.Creative) { Toast(p, "Tonics are switched off on this server."); return false; }
		BrewInfo? gated = null;
		bool open = false;
		foreach (BrewInfo g in _brews)
			if (g.Base == item || g.Parts.ContainsKey(item))
			{
				if (LevelOk(p, g.Item)) { open = true; break; }
				// The lowest gate is kept so the toast names the nearest level.
				if (gated == null || LevelNeed(g.Item) < LevelNeed(gated.Item)) gated = g;
			}
		// An item no brew uses is let in.
		if (!open && gated != null)
		{
			Toast(p, Styled.Strip(ItemName(gated.Item)) + " opens at level " + LevelNeed(gated.Item) + ".");
			return false;
		}
		// Creative sets the skill to int.MaxValue; otherwise the skill only ever rises, to the
		// highest level of anyone who loaded it.
		s.Skill = p.Mode == GameMode.Creative ? int.MaxValue : Math.Max(s.Skill, p.Level);
		return true;
	}

	/// <summary>Runs the still while a brew is picked: seconds add up, and when
	/// the brew's time is out its ingredients go and the output goes in. A
	/// plugin may change or cancel the output. Missing ingredients send it
	/// looking for another brew.</summary>
	private void StillTick(Structure m, float dt)
	{
		m.Store ??= new();
		void Take(Dictionary<string, int> box, string item, int s)
		{
			// A count that falls to zero or below removes the key, so the store holds no empty
			// entries.
			int rest = box.GetValueOrDefault(item) - s;
			if (rest <= 0) box.Remove(item); else box[item] = rest;
		}

		if (m.Scan)
		{
			m.Scan = false;
			string? pick = null;
			if (Potions)
				foreach (BrewInfo b in _brews)
					if (BrewReady(m.Store, b) && BrewOpen(m, b) && Item(b.Item) != null) { pick = b.Id; break; }
			// Progress resets only when the pick changes. A rescan that lands on the same brew
			// keeps the seconds already run.
			if (pick != m.Making) { m.Making = pick; m.Prog = 0; m.BoxDirty = true; }
		}
		SetRunning(m, m.Making != null);
		if (m.Making == null) return;
		BrewInfo? r = BrewOf(m.Making);
		if (r == null || !BrewReady(m.Store, r)) { m.Scan = true; return; }    // took what it needed off
		m.Prog += dt;
		if (m.Prog < r.Seconds) return;
		// Rescans next tick, since taking the ingredients may leave this brew no longer ready.
		m.Prog = 0; m.Scan = true; m.BoxDirty = true;
		string output = r.Item; int amount = r.N;
		if (_plugins.Listens<Plugins.BrewEvent>())
		{
			Plugins.BrewEvent e = Fire(new Plugins.BrewEvent { Structure = Handle(m), Brew = r.Id, Output = output, Amount = amount });
			if (e.Cancelled) return;
			// Plugin output is trimmed and lowercased, and the amount is held to 0..1000.
			output = (e.Output ?? "").Trim().ToLowerInvariant(); amount = Math.Clamp(e.Amount, 0, 1000);
			// An unknown output item makes nothing, but the ingredients below are still used up.
			if (Item(output) == null) amount = 0;
		}
		// Ingredients go only after the plugin has answered, so a cancelled brew keeps them.
		Take(m.Store, r.Base, 1);
		foreach (var (item, s) in r.Parts) Take(m.Store, item, s);
		// The sum is taken in long and capped at 1,000,000, so a full stack never overflows int:
		// 999,950 held plus 100 made stores 1,000,000.
		if (amount > 0) m.Store[output] = (int)Math.Min(1_000_000L, (long)m.Store.GetValueOrDefault(output) + amount);
		SaveStruct(m);
		Vector3 at = CenterOf(m);
		// Falls back to the bubbles sound when the brew sound does not play.
		if (!Sound("brew", at, 0.6f, 1f, 16))
			Sound("bubbles", at, 0.6f, 1.1f, 16);
	}

	/// <summary>Prog is seconds into the brew; the still shows what it is
	/// making and has no power light.</summary>
	private void FillStillBox(BoxInfo info, Structure m)
	{
		BrewInfo? r = BrewOf(m.Making);
		info.Making = r?.Item; info.Prog = m.Prog; info.ProgMax = r?.Seconds ?? 0f;
		info.Power = -1; info.On = m.Open;
	}

	/// <summary>/effect give | take | list: puts an effect on someone online,
	/// takes it off, or reads back what they wear.</summary>
	private void EffectCommand(Player? p, string[] parts, Action<string> say, string usage)
	{
		// A console caller (p null) is shown commands without the slash.
		string slash = p == null ? "" : "/";
		// "list" with nothing after it lists every effect. With more words, "list" is read as a
		// player name.
		if (parts.Length >= 2 && parts[1].Equals("list", StringComparison.OrdinalIgnoreCase) && parts.Length == 2)
		{
			say("Effects: " + string.Join(", ", _effects.Values.Select(e => e.Id + (e.Bad ? " (harms)" : ""))));
			return;
		}
		if (parts.Length < 3) { say(usage); return; }
		Player? who = Find(parts[1]);
		if (who == null) { say("Nobody online is called " + parts[1] + "."); return; }
		double now = Now;
		string act = parts[2].ToLowerInvariant();
		if (act is "give" or "add")
		{
			if (parts.Length < 4) { say(usage); return; }
			string id = parts[3].ToLowerInvariant();
			if (!_effects.TryGetValue(id, out EffectInfo? fx))
			{ say($"There is no effect called {id}. See: {slash}effect list"); return; }
			float seconds = 60;
			int level = 1;
			if (parts.Length > 4)
				if (!float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 0) { say(usage); return; }
			if (parts.Length > 5)
				if (!int.TryParse(parts[5], out level) || level < 1 || level > 10) { say("A level is 1 to 10."); return; }
			if (!AddEffect(who, id, seconds, level, "command", null, null, true))
			{
				// fx is set here, because the TryGetValue above succeeded.
				say(who.Mode == GameMode.Creative && fx!.Bad
					? who.Conn.Name + " is in creative mode: nothing harms them."
					: "That did not take.");
				return;
			}
			// The message shows at most 86,400 seconds.
			say($"{who.Conn.Name} has {Styled.Strip(fx!.Name)}{(level > 1 ? " " + Effects.Roman(level) : "")} for {Effects.Clock(MathF.Min(seconds, 86_400))}.");
			return;
		}
		if (act is "take" or "clear" or "remove")
		{
			if (parts.Length >= 4)
			{
				string id = parts[3].ToLowerInvariant();
				say(RemoveEffect(who, id, "removed")
					? $"Took {id} off {who.Conn.Name}."
					: who.Conn.Name + " has no " + id + " on them.");
				return;
			}
			// Counted before clearing, including entries whose time has run out.
			int n = who.Fx?.Count ?? 0;
			ClearEffects(who, "removed");
			say(n != 0 ? $"Took {n} effect{(n == 1 ? "" : "s")} off {who.Conn.Name}."
				: who.Conn.Name + " has no effects on them.");
			return;
		}
		if (act is "list" or "show")
		{
			if (who.Fx == null || who.Fx.Count == 0) { say(who.Conn.Name + " has no effects on them."); return; }
			say(who.Conn.Name + ": " + string.Join(", ", who.Fx.Where(e => e.Value.Until > now)
				.Select(e => e.Key + (e.Value.Level > 1 ? " " + Effects.Roman(e.Value.Level) : "") + " " + Effects.Clock((float)(e.Value.Until - now)))));
			return;
		}
		say(usage);
	}

	private IReadOnlyList<ActiveEffect> ActiveOn(Dictionary<string, Lasting>? on)
	{
		if (on == null) return Array.Empty<ActiveEffect>();
		double now = Now;
		// Only unexpired entries count. Seconds is the time left.
		return on.Where(e => e.Value.Until > now)
			.Select(e => new ActiveEffect { Id = e.Key, Level = e.Value.Level, Seconds = (float)(e.Value.Until - now), Total = e.Value.Total })
			.ToList();
	}

	private static EffectDef ToDef(EffectInfo e) => new(e.Id, e.Name)
	{
		Description = e.Blurb ?? "", Color = Hex(e.Color), Icon = e.Icon ?? "", Harmful = e.Bad, Custom = e.Custom,
	};
	private static BrewDef ToDef(BrewInfo b) => new()
	{
		Id = b.Id, Item = b.Item, Amount = b.N, Base = b.Base,
		Parts = new Dictionary<string, int>(b.Parts), Seconds = b.Seconds, Custom = b.Custom,
	};

	/// <summary>Adds one custom effect, or replaces a custom one with its id.
	/// The game's own effects cannot be replaced.</summary>
	private void RegisterEffect(EffectDef d)
	{
		string id = (d.Id ?? "").Trim().ToLowerInvariant();
		if (!ItemIdRule().IsMatch(id)) throw new ArgumentException("\"" + d.Id + "\" is not an effect id: use 2 to 32 of a-z, 0-9 and _.");
		// A custom effect may replace another custom one; the game's own ones never.
		if (_effects.TryGetValue(id, out EffectInfo? old) && !old.Custom)
			throw new ArgumentException("\"" + id + "\" is one of the game's own effects: pick another id.");
		if (string.IsNullOrWhiteSpace(d.Name)) throw new ArgumentException("Effect " + id + " needs a name.");
		string name = Clip(d.Name, 24);
		// With no icon, the name gives it: styling is stripped and the first two characters are
		// uppercased, so "swift" gives "SW".
		string icon = Styled.Strip(string.IsNullOrWhiteSpace(d.Icon) ? d.Name : d.Icon).Trim();
		_effects[id] = new EffectInfo
		{
			Id = id, Name = name, Blurb = string.IsNullOrWhiteSpace(d.Description) ? null : Clip(d.Description, 80),
			Color = Rgb(d.Color), Icon = icon.Length > 2 ? icon.Substring(0, 2).ToUpperInvariant() : icon.ToUpperInvariant(),
			Bad = d.Harmful, Custom = true,
		};
		_effectBook?.Changed();
		BrewsChanged();
	}

	/// <summary>Takes a custom effect away, off everyone who wears it.</summary>
	private bool UnregisterEffect(string id)
	{
		id = (id ?? "").Trim().ToLowerInvariant();
		if (!_effects.TryGetValue(id, out EffectInfo? fx) || !fx.Custom) return false;
		// The effect leaves the table before it is taken off its wearers.
		_effects.Remove(id);
		foreach (Player p in _players.Values.ToList()) RemoveEffect(p, id, "unloaded");
		foreach (Mob f in _fxMobs.ToList()) RemoveEffect(f, id, "unloaded");
		_effectBook?.Changed();
		BrewsChanged();
		return true;
	}

	/// <summary>Adds one brew, or replaces the one with its id.</summary>
	private void AddBrew(BrewDef d)
	{
		string item = NormalizeKey(d.Item);
		// With no id, the brew takes its output item's id.
		string id = NormalizeKey(d.Id).Length > 0 ? NormalizeKey(d.Id) : item;
		string baseItem = NormalizeKey(d.Base);
		if (!ItemIdRule().IsMatch(id)) throw new ArgumentException("\"" + d.Id + "\" is not a brew id: use 2 to 32 of a-z, 0-9 and _.");
		if (Item(item) == null) throw new ArgumentException($"Brew {id} makes \"{d.Item}\", and there is no such item. Register the item first.");
		if (Item(baseItem) == null) throw new ArgumentException($"Brew {id} starts from \"{d.Base}\", and there is no such item.");
		if (d.Parts == null || d.Parts.Count == 0 || d.Parts.Count > 4)
			throw new ArgumentException("Brew " + id + " needs one to four things to go in with the flask.");
		var parts = new Dictionary<string, int>();
		foreach (var (p, s) in d.Parts)
		{
			if (Item(NormalizeKey(p)) == null) throw new ArgumentException($"Brew {id} lists \"{p}\", and there is no such item.");
			// Names are lowercased, so two that differ only in case collapse and the later count
			// wins. Counts are held to 1..100.
			parts[NormalizeKey(p)] = Math.Clamp(s, 1, 100);
		}
		var info = new BrewInfo
		{
			Id = id, Item = item, N = Math.Clamp(d.Amount, 1, 100), Base = baseItem,
			Parts = parts, Seconds = float.IsFinite(d.Seconds) ? Math.Clamp(d.Seconds, 1f, 3600f) : 30f,
			Custom = true,
		};
		int at = _brews.FindIndex(b => b.Id == id);
		// A replaced brew keeps its place in the list. Order matters because the scan picks the
		// first ready brew.
		if (at >= 0) _brews[at] = info; else _brews.Add(info);
		_brewBook?.Changed();
		BrewsChanged();
	}

	private bool RemoveBrew(string id)
	{
		id = (id ?? "").Trim().ToLowerInvariant();
		if (_brews.RemoveAll(b => b.Id == id) == 0) return false;
		_brewBook?.Changed();
		BrewsChanged();
		return true;
	}

	/// <summary>Back to the game's own tables: every custom effect goes, off
	/// whoever wears it, and the brews are the built-in ones again.</summary>
	private void ResetTonics()
	{
		foreach (string id in _effects.Values.Where(e => e.Custom).Select(e => e.Id).ToList())
		{
			_effects.Remove(id);
			foreach (Player p in _players.Values.ToList()) RemoveEffect(p, id, "unloaded");
			foreach (Mob f in _fxMobs.ToList()) RemoveEffect(f, id, "unloaded");
		}
		_brews = Tonics.Brews.Select(b => b.Copy()).ToList();
		_effectBook = null; _brewBook = null;
		BrewsChanged();
	}

	/// <summary>The sentence a join shows right now.</summary>
	public string Motd => _motdShown;

	public Func<string, Task<string?>>? PowerHook { get; set; }

	/// <summary>The owner's sentence, shown at once.</summary>
	public void SetOwnerMotd(string motd) { _motdOwner = Clip(motd, 120); _motdShown = _motdOwner; }

	/// <summary>One line, without control characters, at most the given number
	/// of shown characters; text whose styling runs far past that loses its
	/// styling.</summary>
	private static string Clip(string? text, int shown)
	{
		if (string.IsNullOrEmpty(text)) return "";
		if (text.Any(char.IsControl)) text = new string(text.Where(ch => !char.IsControl(ch)).ToArray());
		text = Styled.Limit(text.Trim(), shown);
		// Past shown * 6 + 200 characters the styling is dropped. For 120 shown, that limit is
		// 920.
		return text.Length <= shown * 6 + 200 ? text : Styled.Limit(Styled.Strip(text), shown);
	}

	/// <summary>Every tenth beat: the plugin's sentence or the owner's, and a
	/// plugin listening for server info may change it.</summary>
	private void InfoTick()
	{
		// Runs on beats 1, 11, 21 and so on, so the first beat already sets the message.
		if (++_infoBeat % 10 != 1) return;
		string motd = _motdPlugin ?? _motdOwner;
		if (_plugins.Listens<Plugins.ServerInfoEvent>())
		{
			Plugins.ServerInfoEvent e = new() { Online = _players.Count, Motd = motd };
			// A plugin that sets no message leaves it empty.
			motd = Fire(e).Motd ?? "";
		}
		_motdShown = Clip(motd, 120);
	}

	/// <summary>For the control panel.</summary>
	public double UptimeSeconds => _clock.Elapsed.TotalSeconds;

	/// <summary>Runs something on the loop and hands the answer to whoever
	/// asked.</summary>
	public Task<T> OnLoop<T>(Func<T> ask)
	{
		// Continuations run asynchronously, so whoever awaits the answer does not run inside
		// SetResult on the loop.
		var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		_jobs.Enqueue(() => {
			// A throwing question faults the task instead of escaping into the loop.
			try { done.SetResult(ask()); } catch (Exception ex) { done.SetException(ex); }
		});
		return done.Task;
	}

	/// <summary>Who is on, for the control panel: name, id, role, mode,
	/// health, hunger, coins, where, and whether in a fight.</summary>
	public List<PanelPlayer> PanelPlayers() => _players.Values.OrderBy(p => p.Conn.Name, StringComparer.OrdinalIgnoreCase).Select(p =>
		new PanelPlayer(p.Conn.Name, p.Conn.UserId, _roles.Display(p.Conn.Roles).Tag, new List<string>(p.Conn.Roles ?? new()), ModeName(p.Mode),
			(int)MathF.Ceiling(p.Health), (int)MathF.Ceiling(p.Hunger), p.Coins,
			(int)p.Pos.X, (int)p.Pos.Y, (int)p.Pos.Z, InCombat(p))).ToList();

	/// <summary>Every player the store has a file for.</summary>
	public List<PlayerFile> KnownPlayers() => _store.Players();

	/// <summary>Every permission a plugin command asks of whoever types it, by
	/// the name asked: what the panel offers when one is handed out. A command
	/// that takes no permission is left out; two commands on one name are one
	/// line.</summary>
	public List<(string Permission, string Blurb)> PluginPermissions() =>
	_plugins.Commands.Values.Where(c => c.Permission != null)
		.Select(c => (c.Permission!, c.Usage + "  -  " + c.Blurb + " (" + c.Plugin + ")"))
		.DistinctBy(c => c.Item1).ToList();

	/// <summary>What everyone sees of them: their chosen name, or their
	/// account's.</summary>
	private static string Shown(Player p) => p.Display ?? p.Conn.Name;

	/// <summary>Empty (or nothing but styling and spaces) puts the account
	/// name back, and only moves when it really is another name, so chatty
	/// scripts cost no packets.</summary>
	private void SetDisplay(Player p, string name)
	{
		name = Clip(name, 32);
		// Null puts the account name back: empty, equal to the account name, or nothing but
		// styling and spaces.
		if (name.Length == 0 || name == p.Conn.Name || Styled.Strip(name).Trim().Length == 0) name = null;
		if (name == p.Display) return;
		p.Display = name;
		if (_players.TryGetValue(p.Conn.UserId, out Player? n) && ReferenceEquals(n, p))    // not a gone or replaced one
			Broadcast(new NetMsg { T = "name", Pid = p.Pid, Text = name }, null);
	}

	/// <summary>A plugin may have its say; the wallet stays between 0 and
	/// 100,000,000.</summary>
	private void AddCoins(Player p, int delta, string cause)
	{
		// Summed in long so a large delta cannot wrap. 99,999,990 plus 100 gives 100,000,000, and
		// a plugin's answer is clamped the same way.
		int after = (int)Math.Clamp((long)p.Coins + delta, 0, 100_000_000);
		if (_plugins.Listens<Plugins.PlayerCoinsEvent>())
			after = Math.Clamp(Fire(new Plugins.PlayerCoinsEvent {
				Player = Handle(p), Before = p.Coins, After = after, Cause = cause }).After, 0, 100_000_000);
		p.Coins = after;
		p.Dirty = true;
	}

	/// <summary>
	/// Times outside 0.5..30 are clamped and a non-finite one becomes 3. An empty subtitle is sent
	/// as null.
	/// </summary>
	private static NetMsg TitleMsg(string title, string subtitle, double seconds) => new()
	{ T = "title", Text = Clip(title, 60), Name = string.IsNullOrEmpty(Clip(subtitle, 120)) ? null : Clip(subtitle, 120),
		Time = double.IsFinite(seconds) ? Math.Clamp(seconds, 0.5, 30) : 3 };
	private static NetMsg BarMsg(string text, double seconds) => new()
	{ T = "bar", Text = Clip(text, 120), Time = double.IsFinite(seconds) ? Math.Clamp(seconds, 0.3, 30) : 2.5 };
	/// <summary>
	/// A null title sends a bare "side" message. A blank title becomes one space, and at most 12
	/// lines of 48 go out.
	/// </summary>
	private static NetMsg SideMsg(string? title = null, string[]? lines = null) => title == null ? new NetMsg { T = "side" } : new()
	{ T = "side", Name = string.IsNullOrEmpty(Clip(title, 32)) ? " " : Clip(title, 32),
		Lines = (lines ?? Array.Empty<string>()).Take(12).Select(l => Clip(l, 48)).ToList() };

	private IHologram NewHolo(float x, float y, float z, string[]? lines)
	{
		// A NaN or infinity in any one coordinate makes the sum non-finite, so one check covers
		// all three.
		if (!float.IsFinite(x + y + z)) throw new ArgumentException("A hologram needs a real position.");
		if (_holos.Count >= 500) throw new InvalidOperationException("That is as many holograms as one server shows (500). Remove some first.");
		var h = new Holo(this, _nextHolo++) { Pos = new Vector3(x, y, z) };
		_holos[h.Id] = h;
		h.Lines = lines;
		return h;
	}

	/// <summary>
	/// The handle is made once and kept on the structure, so plugins always get the same object.
	/// </summary>
	private IStructure Handle(Structure s) => (IStructure)(s.Handle ??= new StructureHandle(this, s));

	private bool Breaking(Structure s, Player? by, string cause)
	{
		if (!_plugins.Listens<Plugins.StructureBreakEvent>()) return true;
		Plugins.StructureBreakEvent e = Fire(new Plugins.StructureBreakEvent
		{ Structure = Handle(s), Player = by == null ? null : Handle(by), Cause = cause });
		// Breaks with cause "plugin" go ahead even when cancelled.
		if (e.Cancelled && cause != "plugin")
		{
			if (by != null && !string.IsNullOrWhiteSpace(e.Reason)) Toast(by, e.Reason!);
			return false;
		}
		return true;
	}

	private bool Interacted(Player p, Structure s)
	{
		if (!_plugins.Listens<Plugins.StructureInteractEvent>()) return true;
		return Ask(p, new Plugins.StructureInteractEvent { Structure = Handle(s), Item = HeldId(p) });
	}
	private void OnInteract(Player p, NetMsg m)
	{
		if (m.Id == null || !_structById.TryGetValue(m.Id, out Structure? s)) return;
		double now = Now;
		// Uses closer than 0.15 seconds apart are dropped, per player.
		if (now - p.LastUse < 0.15) return;
		p.LastUse = now;
		// Pitch is taken even when the use fails the reach or plugin checks below.
		if (float.IsFinite(m.Y)) p.Pitch = Math.Clamp(m.Y, -1.6f, 1.6f);
		// Reach is measured from one unit above the feet.
		if (Vector3.Distance(CenterOf(s), p.Pos + new Vector3(0, 1f, 0)) > 7f) return;
		if (!Interacted(p, s)) return;
		if (s.Piece == Piece.Bed) BedTouched(p, s);
		if (s.Piece == Piece.Sign && MayEdit(p, s)) p.Conn.Send(new NetMsg { T = "sign", Id = s.Id });
		if (s.Piece == Piece.PictureFrame && MayEdit(p, s)) p.Conn.Send(new NetMsg { T = "sign", Id = s.Id, Text = PictureHosts });
	}

	/// <summary>Who writes on a structure: anyone allowed to remove any build,
	/// else, unless something blocks them there, the one who built it or
	/// anyone on a claim there.</summary>
	private bool MayEdit(Player p, Structure s)
	{
		// Those allowed to remove any build pass even where something blocks them.
		if (Can(p, "build.remove.any")) return true;
		Vector3 at = CenterOf(s);
		if (BlockedBy(p, at) != null) return false;
		return s.OwnerId == p.Conn.UserId || OnAnyClaim(p, at);
	}

	/// <summary>A sign carries up to four lines; a picture frame one: a web
	/// picture's address. Styling is kept only for those allowed to style
	/// chat.</summary>
	private void OnSign(Player p, NetMsg m)
	{
		// Bed cards come in on the sign message.
		if (m.Id != null && _structById.TryGetValue(m.Id, out Structure? b) && b.Piece == Piece.Bed)
		{ OnBedCard(p, b, m); return; }
		if (m.Id == null || !_structById.TryGetValue(m.Id, out Structure? s) || s.Piece is not (Piece.Sign or Piece.PictureFrame)) return;
		// Writing reaches 10.5 from the eye point, farther than the 7 allowed to open the sign.
		if (Vector3.Distance(CenterOf(s), p.Pos + new Vector3(0, 1f, 0)) > 10.5f) return;
		if (s.Piece == Piece.PictureFrame) { OnPicture(p, s, m.Lines is { Count: > 0 } first ? first[0] : ""); return; }
		if (!MayEdit(p, s)) { Toast(p, "That sign belongs to " + s.OwnerName + "."); return; }
		bool styled = Can(p, "chat.style");
		// Unstyled lines are cut to 200 first, then escaped, then cut to 22 shown.
		List<string> lines = (m.Lines ?? new()).Take(4).Select(l => Clip(styled ? l : Styled.Escape(Clip(l, 200)), 22)).ToList();
		if (_plugins.Listens<Plugins.SignChangeEvent>())
		{
			Plugins.SignChangeEvent e = new() { Structure = Handle(s), Lines = lines.ToArray() };
			if (!Ask(p, e)) return;
			// Plugin lines are clipped again but not escaped.
			lines = (e.Lines ?? Array.Empty<string>()).Take(4).Select(l => Clip(l, 22)).ToList();
		}
		SetSign(s, lines);
	}
}
