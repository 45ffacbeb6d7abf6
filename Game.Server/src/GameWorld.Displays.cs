using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>Put the given lines on the sign (each in a style tag, as any text a sign shows), remember it and tell everyone nearby.</summary>
    void SetSign(Structure s, List<string> lines)
    {
        // Every line is wrapped the same way a sign's text always is, before the trailing blanks
        // are trimmed.
        lines = lines.Select(Styled.Still).ToList();
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);   // no blank padding at the bottom
        // A sign with no lines left stores null rather than an empty list.
        s.Lines = lines.Count == 0 ? null : lines;
        SaveStruct(s);
        SendStruct(s);
    }

    /// <summary>One bar for every player, in the colour given as a style tag colour (hex or a name).</summary>
    static NetMsg BossMsg(string id, string text, double progress, string? color) =>
        new() { T = "boss", Id = id, Text = Clip(text, 80), X = (float)(double.IsFinite(progress) ? Math.Clamp(progress, 0, 1) : 1),
            Color = Styled.TryColour(color ?? "", out var c) ? c : 0 };

    /// <summary>Put the saved part of a bar in it and tell everyone. Returns false when a server already shows the most (8).</summary>
    bool SetBar(string id, string text, double progress, string? color, bool saved)
    {
        id = id?.Trim() ?? "";
        // A null id counts as empty, and an empty or overlong id is refused.
        if (id.Length is > 32 or 0) return false;
        if (!_bars.TryGetValue(id, out var b))
        {
            // The limit is only checked for a new id, so an existing bar can still be changed when
            // all eight are in use.
            if (_bars.Count >= 8) return false;                                    // there are only eight rows
            _bars[id] = b = new BarDef { Id = id };
        }
        else if (b.Saved && !saved)
            return false;                                                          // a plugin never changes what a player made; only a player does
        b.Text = Clip(text, 80);
        // NaN or infinity shows a full bar. Anything else is held to 0-1: 1.5 becomes 1 and -0.2
        // becomes 0.
        b.Progress = double.IsFinite(progress) ? Math.Clamp(progress, 0, 1) : 1;
        // A blank or unknown colour keeps the bar's current colour, or the default of a new
        // BarDef.
        if (!string.IsNullOrWhiteSpace(color) && Styled.TryColour(color, out _)) b.Color = color;   // a colour it does not know leaves the one there
        b.Saved = saved;
        // Only saved bars are written to the file, so only they mark it dirty.
        if (saved) _displaysDirty = true;
        Broadcast(b.Msg());
        return true;
    }

    bool RemoveBar(string id)
    {
        if (!_bars.Remove(id, out var b)) return false;
        // Plugin bars are never in the file, so removing one leaves it unchanged.
        if (b.Saved) _displaysDirty = true;
        Broadcast(new NetMsg { T = "unboss", Id = b.Id });
        return true;
    }

    string DisplaysPath => Path.Combine(_store.Folder, "displays.json");

    /// <summary>The hologram with this name, compared the way everything else is compared.</summary>
    Holo? NamedHolo(string name) => string.IsNullOrWhiteSpace(name)
        ? null
        : _holos.Values.FirstOrDefault(h => h.Name != null && h.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Put back the holograms and bars that were there at the last restart.</summary>
    void LoadDisplays()
    {
        try
        {
            if (!File.Exists(DisplaysPath)) return;
            var d = JsonSerializer.Deserialize<DisplayFile>(File.ReadAllText(DisplaysPath), PluginJson) ?? new DisplayFile();
            foreach (var h in d.Holograms)
            {
                if (string.IsNullOrWhiteSpace(h.Name)) continue;
                // Adding the three first means one check rejects NaN or infinity in any of them,
                // but two huge finite values whose sum overflows to infinity are skipped as well.
                if (!float.IsFinite(h.X + h.Y + h.Z)) continue;
                // The first hologram in the file with a given name wins, and later copies are
                // dropped.
                if (NamedHolo(h.Name) != null) continue;
                var holo = new Holo(this, _nextHolo++) { Pos = new Vector3(h.X, h.Y, h.Z), Name = h.Name.Trim() };
                _holos[holo.Id] = holo;
                holo.Lines = h.Lines ?? new List<string>();
            }
            // A saved bar whose name is no longer valid, or one beyond the eighth, is dropped
            // silently.
            foreach (var b in d.Bars) SetBar(b.Name, b.Text, b.Progress, b.Color, saved: true);
        }
        catch (Exception ex)
        {
            _log.LogWarning("displays.json could not be read, so the saved holograms and bars are not shown: {Error}", ex.Message);
        }
        // Cleared here because the SetBar calls above mark the file dirty, and bars just read from
        // it need no writing back. This also runs after a failed read.
        _displaysDirty = false;
    }

    /// <summary>Write down the holograms a player made and the bars a player saved. A plugin's bars are not written, like a door a plugin opens.</summary>
    void SaveDisplays()
    {
        // Cleared before the write, so a write that fails below leaves the flag clear.
        _displaysDirty = false;
        var d = new DisplayFile
        {
            Holograms = _holos.Values.Where(h => h.Name != null)
                .OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
                .Select(h => new HoloDoc { Name = h.Name, X = h.Pos.X, Y = h.Pos.Y, Z = h.Pos.Z, Lines = new List<string>(h.Text) }).ToList(),
            Bars = _bars.Values.Where(b => b.Saved)
                .Select(b => new BarDoc { Name = b.Id, Text = b.Text, Progress = b.Progress, Color = b.Color }).ToList(),
        };
        try { SaveJson(DisplaysPath, d); }
        catch (Exception ex) { _log.LogWarning("displays.json could not be written: {Error}", ex.Message); }
    }

    /// <summary>
    /// One to 24 ASCII letters, digits, '-' or '_', so names stay single command words.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_-]{1,24}$")]
    private static partial System.Text.RegularExpressions.Regex DisplayName();

    /// <summary>
    /// Holograms. A player's go where the player stands. From the console the words say where.
    /// </summary>
    void HoloCommand(Player? p, string[] parts, Action<string> say)
    {
        string sl = p == null ? "" : "/";    // what comes before a command someone would type into the world
        var a = new CommandArgs { parts = parts, say = say, sl = sl };

        switch (parts.Length >= 2 ? parts[1].ToLowerInvariant() : "")
        {
            case "list":
                var all = _holos.Values.Where(h => h.Name != null).OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase).ToList();
                say(all.Count == 0 ? $"No holograms yet. {sl}holo create <name> <text> makes one."
                                   : $"Holograms ({all.Count}):");
                foreach (var h in all)
                    say($"  {h.Name}  at X {h.Pos.X:0.#} Y {h.Pos.Y:0.#} Z {h.Pos.Z:0.#}  -  {h.Text.Count} line{(h.Text.Count == 1 ? "" : "s")}: {Styled.Strip(h.Text.FirstOrDefault() ?? "")}");
                {
                    // Every unnamed hologram is counted as a plugin's.
                    int more = _holos.Count - all.Count;
                    if (more > 0) say($"  and {more} made by plugins.");
                }
                break;

            case "create" or "add" or "new" or "spawn":
                {
                    Vector3 at; int from;
                    // Two metres up puts it at head height. Text then starts at parts[3], while
                    // from the console three coordinates come first and text starts at parts[6].
                    if (p != null) { at = p.Pos + new Vector3(0, 2, 0); from = 3; }   // the head, so a hologram made by a player is one they can walk up to and read
                    else if (parts.Length >= 7 && TryNumber(parts[3], out float x) && TryNumber(parts[4], out float y) && TryNumber(parts[5], out float z))
                    { at = new Vector3(x, y, z); from = 6; }
                    else { say("Usage: holo create <name> <x> <y> <z> <text>"); break; }

                    if (parts.Length <= from) { say(p != null ? "Usage: /holo create <name> <text>" : "Usage: holo create <name> <x> <y> <z> <text>"); break; }
                    if (!DisplayName().IsMatch(parts[2])) { say("A hologram's name is 1 to 24 letters, numbers, - or _."); break; }
                    if (NamedHolo(parts[2]) != null) { say($"There is already a hologram called {parts[2]}."); break; }
                    // Plugin holograms count toward the 500 as well.
                    if (_holos.Count >= 500) { say("That is as many holograms as one server shows (500)."); break; }

                    var holo = new Holo(this, _nextHolo++) { Pos = at, Name = parts[2] };
                    _holos[holo.Id] = holo;
                    holo.Lines = new[] { JoinFrom(from, ref a) };
                    SaveDisplays();
                    say($"Made hologram {holo.Name} at X {at.X:0.#} Y {at.Y:0.#} Z {at.Z:0.#}. Add lines with {sl}holo addline {holo.Name} <text>.");
                    break;
                }

            case "addline":
                {
                    var holo = PickHolo(ref a);
                    if (holo == null) break;
                    if (parts.Length < 4) { say("Usage: " + sl + "holo addline <name> <text>"); break; }
                    // Twelve lines is the most a hologram holds.
                    if (holo.Text.Count >= 12) { say("A hologram holds 12 lines."); break; }
                    holo.Lines = holo.Text.Append(JoinFrom(3, ref a)).ToList();
                    SaveDisplays();
                    say($"{holo.Name} now has {holo.Text.Count} lines.");
                    break;
                }

            case "setline":
                {
                    var holo = PickHolo(ref a);
                    if (holo == null) break;
                    // Line numbers are 1-based, from 1 to the current count.
                    if (parts.Length < 5 || !int.TryParse(parts[3], out int i) || i < 1 || i > holo.Text.Count)
                    {
                        say($"Usage: {sl}holo setline <name> <line 1-{holo.Text.Count}> <text>");
                        break;
                    }
                    var l = new List<string>(holo.Text);
                    l[i - 1] = JoinFrom(4, ref a);
                    holo.Lines = l;
                    SaveDisplays();
                    say($"Changed line {i} of {holo.Name}.");
                    break;
                }

            case "delline" or "removeline":
                {
                    var holo = PickHolo(ref a);
                    if (holo == null) break;
                    if (parts.Length < 4 || !int.TryParse(parts[3], out int i) || i < 1 || i > holo.Text.Count) { say("Usage: " + sl + "holo removeline <name> <line>"); break; }
                    // A hologram always keeps at least one line, and delete removes it entirely.
                    if (holo.Text.Count == 1) { say($"That is its only line. {sl}holo delete {holo.Name} takes the hologram away."); break; }
                    var l = new List<string>(holo.Text);
                    l.RemoveAt(i - 1);
                    holo.Lines = l;
                    SaveDisplays();
                    say($"Removed line {i} of {holo.Name}.");
                    break;
                }

            case "move" or "movehere":
                {
                    var holo = PickHolo(ref a);
                    if (holo == null) break;
                    // Coordinates are tried first even for a player. If they don't parse, a
                    // player's hologram moves to where that player stands.
                    if (parts.Length >= 6 && TryNumber(parts[3], out float mx) && TryNumber(parts[4], out float my) && TryNumber(parts[5], out float mz))
                        holo.MoveTo(mx, my, mz);
                    else if (p != null)
                        holo.MoveTo(p.Pos.X, p.Pos.Y + 2f, p.Pos.Z);
                    else { say("Usage: holo move <name> <x> <y> <z>"); break; }
                    SaveDisplays();
                    say($"Moved {holo.Name} to X {holo.Pos.X:0.#} Y {holo.Pos.Y:0.#} Z {holo.Pos.Z:0.#}.");
                    break;
                }

            case "tp":
                {
                    if (p == null) { say("Only a player can use that."); break; }
                    var holo = PickHolo(ref a);
                    if (holo == null) break;
                    // Two metres down undoes the head-height offset used at create and move, so
                    // the player lands where a creator would have stood.
                    Teleport(p, holo.Pos - new Vector3(0, 2f, 0), "command", null);
                    say($"Teleported to {holo.Name}.");
                    break;
                }

            case "kill" or "delete" or "remove":
                {
                    var holo = PickHolo(ref a);
                    if (holo == null) break;
                    // The name is taken before Remove so the reply can still use it.
                    string name = holo.Name;
                    holo.Remove();
                    SaveDisplays();
                    say($"Removed hologram {name}.");
                    break;
                }

            default:
                say("Holograms are text standing in the world. They take the styled-text tags (<gold>, <rainbow>, <wave>, <frames:0.5>a|b</frames>...).");
                say(p != null ? "/holo create <name> <text>  -  where you stand" : "holo create <name> <x> <y> <z> <text>");
                say($"{sl}holo addline <name> <text>     {sl}holo setline <name> <line> <text>     {sl}holo removeline <name> <line>");
                say($"{sl}holo movehere <name>     {sl}holo move <name> <x> <y> <z>     {sl}holo tp <name>");
                say($"{sl}holo delete <name>     {sl}holo list");
                break;
        }
    }

    /// <summary>
    /// Show a title (text|subtitle) or a bar message to one player, or to everyone (all, * or @a).
    /// </summary>
    void ScreenCommand(Player? p, string cmd, string[] parts, Action<string> say)
    {
        if (parts.Length < 3) { say(Usage(cmd, p == null)); return; }
        bool everyone = parts[1] is ("all" or "*" or "@a");
        var target = everyone ? null : Find(parts[1]);
        if (!everyone && target == null) { say($"Nobody online is called {parts[1]}."); return; }
        string text = string.Join(' ', parts.Skip(2));
        // The text splits at the first '|': "Hello|World" gives title "Hello" and subtitle
        // "World". With no '|' there is no subtitle.
        var msg = cmd == "title"
            ? (Action<string>)(s => { var bar = s.IndexOf('|'); var m = TitleMsg(bar < 0 ? s : s[..bar].Trim(), bar < 0 ? null : s[(bar + 1)..].Trim(), 4); if (everyone) Broadcast(m); else target!.Conn.Send(m); })
            : s => { var m = BarMsg(s, 4); if (everyone) Broadcast(m); else target!.Conn.Send(m); };
        msg(text);
        say(everyone ? "Shown to everyone." : $"Shown to {target!.Conn.Name}.");
    }

    /// <summary>
    /// The bars at the top of the screen, eight at most.<br/>
    /// <c>/bossbar set &lt;name&gt; &lt;0-100&gt; [colour] &lt;text&gt;</c> shows one or changes it &middot;
    /// <c>/bossbar remove &lt;name&gt;</c> takes it away &middot; <c>/bossbar list</c> lists them. A player's bars
    /// are kept across restarts; a plugin's are not, like a door a plugin opens.
    /// </summary>
    void BarCommand(Player? p, string[] parts, Action<string> say)
    {
        string sl = p == null ? "" : "/";
        switch (parts.Length >= 2 ? parts[1].ToLowerInvariant() : "")
        {
            case "list":
                say(_bars.Count == 0 ? $"No bars. {sl}bossbar set <name> <0-100> [colour] <text> makes one." : $"Bars ({_bars.Count}):");
                foreach (var b in _bars.Values) say($"  {b.Id}  {b.Progress * 100:0}%  {b.Color}  -  {Styled.Strip(b.Text)}{(b.Saved ? "" : "  (a plugin's)")}");
                break;

            case "set" or "add" or "create":
                {
                    // Parsed with the invariant culture, so "50.5" means the same on any server
                    // locale.
                    if (parts.Length < 5
                        || !DisplayName().IsMatch(parts[2]) || !double.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double percent) || percent < 0 || percent > 100)
                    { say($"Usage: {sl}bossbar set <name> <0-100> [colour] <text>"); break; }
                    // An optional colour goes between the number and the text, named the way a style tag colours are named.
                    string? color = parts.Length >= 6 && Styled.TryColour(parts[4], out _) ? parts[4] : null;
                    // SetBar with saved set would take over a plugin's bar of the same name, so
                    // the command refuses that here.
                    if (_bars.TryGetValue(parts[2], out var had) && !had.Saved)
                    { say($"A plugin is using the name {parts[2]}. Pick another."); break; }
                    // The 0-100 figure becomes the 0-1 progress SetBar keeps: 50 becomes 0.5.
                    if (!SetBar(parts[2], string.Join(' ', parts.Skip(color != null ? 5 : 4)), percent / 100, color, saved: true))
                    { say("A server shows 8 bars at most. Remove one first."); break; }
                    SaveDisplays();
                    say($"Bar {parts[2]} is showing at {percent:0}%.");
                    break;
                }

            case "remove" or "delete":
                if (parts.Length < 3) { say($"Usage: {sl}bossbar remove <name>"); break; }
                // This removes a plugin's bar too, because RemoveBar does not check who made it.
                if (!RemoveBar(parts[2])) say($"There is no bar called {parts[2]}.");
                else { SaveDisplays(); say($"Removed bar {parts[2]}."); }
                break;

            default:
                say($"{sl}bossbar set <name> <0-100> [colour] <text>  -  show a bar, or change it");
                say($"{sl}bossbar remove <name>     {sl}bossbar list");
                break;
        }
    }

    /// <summary>
    /// Put a structure into the world for a plugin, built free in the owner's name (or the server's). Returns null
    /// when the numbers are no good, something is built there already, or that chunk is full.
    /// </summary>
    IStructure? BuildFor(string piece, float x, float y, float z, int rot, Player? owner)
    {
        piece = (piece ?? "").Trim();
        int id = Array.FindIndex(Defs.Pieces, d => d.Id.Equals(piece, StringComparison.OrdinalIgnoreCase));
        // Enum.TryParse also accepts plain numbers, so IsDefined is what turns away "999". The
        // enum value is used as the index into Defs.Pieces.
        if (id < 0 && Enum.TryParse<Piece>(piece, true, out var pv) && Enum.IsDefined(pv)) id = (int)pv;   // an id or an enum name also works
        if (id < 0) throw new ArgumentException($"Unknown piece \"{piece}\". Use a piece name (Wall, StoneFloor, Chest) or its item id (wood_wall).");
        // The world reaches 3e6 across and 900 up or down. The sum test rejects any value that is
        // not finite.
        if (!float.IsFinite(x + y + z) || MathF.Abs(x) > 3e6f || MathF.Abs(z) > 3e6f || MathF.Abs(y) > 900)
            return null;                                                           // not a number, or far outside the world a player can reach

        var k = (Piece)id;
        var d = Defs.Pieces[id];
        if (d.Span) throw new ArgumentException($"A {d.Name.ToLowerInvariant()} runs between two points: use Link, not Build.");
        // Only the low two bits are kept, giving quarter turns: 5 becomes 1 and -1 becomes 3.
        rot &= 3;

        // The grid is 2 m. A post rounds to the nearest grid line and anything else floors to its
        // cell: x = 3.1 gives 2 for a post and 1 for a floor.
        int gx = d.Shape == PieceShape.Post ? (int)MathF.Round(x / 2f) : (int)MathF.Floor(x / 2f);
        int gz = d.Shape == PieceShape.Post ? (int)MathF.Round(z / 2f) : (int)MathF.Floor(z / 2f);
        // Height goes in half-metre steps: y = 1.3 gives round(2.6) = 3.
        int gy = (int)MathF.Round(y / 0.5f);
        // Normalized before the slot check, so two placements that describe the same spot collide.
        Defs.Normalize(k, ref gx, ref gy, ref gz, ref rot);
        if (_slots.Contains(Defs.Slot(k, gx, gy, gz, rot))) return null;           // something is built there already
        // The chunk comes from the grid position in metres (gx * 2) divided by the 64 m chunk
        // width.
        int cx = (int)MathF.Floor(gx * 2f / 64f);
        int cz = (int)MathF.Floor(gz * 2f / 64f);
        if (_structs.TryGetValue(WorldGen.Key(cx, cz), out var crowd) && crowd.Count >= 600)
            return null;                                                           // that chunk's list is as full as one is allowed to be

        var s = new Structure
        {
            Id = Store.NewId(), Piece = k,
            Gx = gx, Y2 = gy, Gz = gz, Rot = rot, Cx = cx, Cz = cz,
            OwnerId = owner?.Conn.UserId ?? "", OwnerName = owner?.Conn.Name ?? "Server", Free = true,
        };
        if (Defs.IsContainer(k)) s.Store = new();
        // Indexed before it is stored and sent, so nearby queries and the power lists already see
        // it.
        Index(s);
        _store.Put(new StructureDoc { Id = s.Id, Piece = id, Gx = gx, Y2 = gy, Gz = gz, Rot = rot, Cx = cx, Cz = cz,
            Owner = s.OwnerId, OwnerName = s.OwnerName, At = DateTime.UtcNow, Free = true });
        SendNear(cx, cz, new NetMsg { T = "struct", Struct = s.Info(Now) });
        return Handle(s);
    }

    /// <summary>What is built within that many metres of a point, crossing no chunk boundary that is not
    /// examined: a circle near a border still reports what stands just across it. Bounded by the widest land
    /// anyone can own, so a huge radius is not a chance to crawl the whole map on the world's thread. Empty when
    /// the numbers are no good.</summary>
    List<IStructure> StructuresNear(float x, float z, float radius)
    {
        var found = new List<IStructure>();
        if (!float.IsFinite(x + z + radius)) return found;
        // A negative radius becomes 0. The upper bound limits how many chunks one call can walk.
        radius = Math.Clamp(radius, 0, 64f);
        // The 2 m margin is one grid cell of slack, so a structure filed under the next chunk but
        // centred inside the circle is still examined.
        int x0 = WorldGen.ChunkOf(x - radius - 2f), x1 = WorldGen.ChunkOf(x + radius + 2f);
        int z0 = WorldGen.ChunkOf(z - radius - 2f), z1 = WorldGen.ChunkOf(z + radius + 2f);
        for (int gz = z0; gz <= z1; gz++)
            for (int gx = x0; gx <= x1; gx++)
                if (_structs.TryGetValue(WorldGen.Key(gx, gz), out var list))
                    foreach (var s in list)
                    {
                        var w = CenterOf(s);
                        // Squared distance on X and Z only, so height never counts and no square
                        // root is taken.
                        if ((w.X - x) * (w.X - x) + (w.Z - z) * (w.Z - z) <= radius * radius) found.Add(Handle(s));
                    }
        return found;
    }

    // JSON for plugin files. Crash-safe: write a whole copy beside it, then swap it in, so a power cut leaves the old file
    // or the new one and never a half-written one.

    /// <summary>A plugin's file, read as JSON into the document type it wrote. A missing file is an empty document; one that
    /// will not read is an empty document too, with a note, so one torn file cannot stop a plugin from starting again.</summary>
    T LoadJson<T>(string plugin, string path) where T : class, new()
    {
        if (!File.Exists(path)) return new T();
        // A file holding only "null" also yields an empty document.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), PluginJson) ?? new T(); }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            _log.LogError("[{Plugin}] {File} could not be read, so it starts empty: {Error}", plugin, Path.GetFileName(path), ex.Message);
            return new T();
        }
    }

    /// <summary>Write a plugin's file as JSON: a whole copy first, then the swap, so a crash leaves the old file or the new one.</summary>
    static void SaveJson<T>(string path, T value) where T : class
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The temporary file sits beside the target so the move below is a rename on the same
        // volume.
        string tmp = full + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, PluginJson));
        // Overwrite is true, so the old file is replaced in one step.
        File.Move(tmp, full, true);
    }

    /// <summary>Let a kind of machine make power by the given rule. Every one of that kind already built joins the makers.</summary>
    void PowerSource(Piece piece, Func<GameWorld, Structure, float> watts)
    {
        _powerSources[piece] = watts;
        foreach (var s in _structById.Values)
            if (s.Piece == piece && !_panels.Contains(s)) _panels.Add(s);
        _powerDirty = true;
    }

    /// <summary>The watts a battery gives: its own rate when it has one, else the usual.</summary>
    static float BatteryGives(Structure s) => s.Rate > 0f ? s.Rate : Waterworks.BatteryOut;

    /// <summary>Whether a machine takes power right now: a pump while it is busy, anything else while it is making something.</summary>
    static bool Draws(Structure m) =>
        m.Piece == Piece.Pump ? m.Water is { Busy: true } : m.Making != null;

    /// <summary>
    /// Span holds A in its first three values and B in its last three.
    /// </summary>
    static Vector3 SpanA(Structure s) => new(s.Span[0], s.Span[1], s.Span[2]);

    static Vector3 SpanB(Structure s) => new(s.Span[3], s.Span[4], s.Span[5]);

    /// <summary>Where a structure's plug is in the world.</summary>
    static Vector3 PlugOf(Structure s) => Placing.At(s.Fr, Defs.Plug(s.Piece, s.Gx, s.Y2, s.Gz));

    /// <summary>Add a structure to the lists the power network and the ports walk, or take it out of them.</summary>
    void FactoryIndex(Structure s, bool add)
    {
        // The water index is updated for every structure, whatever list it joins here.
        WaterIndex(s, add);
        var list = s.Piece switch
        {
            Piece.Furnace or Piece.ElectricFurnace or Piece.Still => _machines,
            Piece.Belt when s.Span != null => _belts,
            Piece.Wire or Piece.Cable when s.Span != null => _wires,
            _ => _powerSources.ContainsKey(s.Piece) ? _panels : null,
        };
        // A chest joins no list but still goes on, so ports are rescanned when one is added or
        // removed.
        if (list == null && s.Piece != Piece.Chest) return;
        if (add)
        {
            list?.Add(s);
            s.Scan = true;
        }
        else list?.Remove(s);
        // Any change to these lists means the power network and the ports must be worked out
        // again.
        _powerDirty = _portsDirty = true;
    }
}
