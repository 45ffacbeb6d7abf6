/*
 * Hosts the game server as a child process and gives it a window: the panel starts the server
 * executable with redirected pipes, passes each output line to OnOutput on the UI thread, and
 * writes typed or button-built commands to its standard input as UTF-8. Output lines beginning
 * with @state, @roles or @players update the status label, the role choices and the player list,
 * and are not printed; other lines are coloured by level into the console, and the "is up on" line
 * records the web address and marks the server running. Stopping sends "exit" and waits for the
 * Exited event. OnExited then clears state and, depending on the _closing or _restart flags,
 * closes the window or starts the server again. A --shot argument turns on a scripted test run
 * that sends commands, screenshots a window to a PNG and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;

namespace Game.ServerPanel;

/// <summary>The window itself: start/stop buttons, the live console, the command line, and the list of who is on.</summary>
internal sealed class PanelForm : Form
{
    /// <summary>
    /// Full path of the server executable; its folder is also the working directory, where setup
    /// files are looked for, and the root handed to the plugins window.
    /// </summary>
    private readonly string _serverExe;
    private readonly RichTextBox _log = new();
    private readonly ListBox _players = new();
    private readonly TextBox _cmd = new();
    private readonly Label _status = new();
    private readonly Label _count = new();
    private readonly Button _start;
    private readonly Button _stop;
    private readonly Button _again;
    private readonly Button _reload;
    private readonly Button _setup;
    private readonly Button _web;
    private readonly Button _plugins;
    private PluginsDialog? _pluginsWin;
    /// <summary>
    /// The eleven player actions, which UpdateButtons enables and disables together.
    /// </summary>
    private readonly List<Button> _playerButtons = new();

    /// <summary>
    /// Command history and a cursor into it; _pastAt equals _past.Count when the command line sits
    /// past the newest entry and shows empty text.
    /// </summary>
    private readonly List<string> _past = new();
    private int _pastAt;

    /// <summary>
    /// The live server process, or null; OnExited compares against it to ignore a process that is
    /// no longer current.
    /// </summary>
    private Process? _proc;
    /// <summary>
    /// Web address taken from the server's "is up on" line, without a trailing slash; reset to null
    /// on each start until that line arrives.
    /// </summary>
    private string? _url;
    /// <summary>
    /// _closing makes OnExited close the form once the server is gone; _restart makes OnExited
    /// start the server again after a stop requested by setup.
    /// </summary>
    private bool _closing;
    private bool _restart;
    /// <summary>
    /// Screenshot path from --shot; when not null it also turns on the test script, echoing of
    /// shown text to standard output, and skipping the setup dialog.
    /// </summary>
    private readonly string? _shot;
    private readonly string[] _autoCommands = Array.Empty<string>();
    /// <summary>
    /// Test timing in seconds: commands go out _commandsAt seconds after the window shows, and the
    /// screenshot follows about _seconds after it.
    /// </summary>
    private readonly int _seconds = 25;
    private readonly int _commandsAt = 12;
    private readonly string? _autoPlugins;
    private string[] _roles = Array.Empty<string>();

    public PanelForm(string[] args)
    {
        string? server = null;
        // Each flag reads the argument after it, so the loop stops one short of the end and a flag
        // in last place is ignored; a repeated flag keeps its last value, and a non-numeric
        // --seconds or --cmdat leaves the default.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--server") server = args[i + 1];
            if (args[i] == "--shot") _shot = args[i + 1];
            if (args[i] == "--plugins") _autoPlugins = args[i + 1];
            // --cmd takes one argument holding several commands split on semicolons, e.g. "heal
            // Ann; kick Bob" gives two trimmed commands; empty pieces are dropped.
            if (args[i] == "--cmd") _autoCommands = args[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | Compat.TrimEntries);
            if (args[i] == "--seconds" && int.TryParse(args[i + 1], out var s)) _seconds = s;
            if (args[i] == "--cmdat" && int.TryParse(args[i + 1], out var c)) _commandsAt = c;
        }
        // Without --server the executable is expected beside the panel's own files.
        _serverExe = Path.GetFullPath(server ?? Path.Combine(AppContext.BaseDirectory, "Game.Server.exe"));

        Text = "Untitled Survival - server";
        Look.Brand(this);
        BackColor = Look.Ink;
        ForeColor = Look.Cream;
        Font = Look.Body;
        ClientSize = new Size(1140, 660);
        MinimumSize = new Size(900, 480);
        StartPosition = FormStartPosition.CenterScreen;

        var header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Look.Ink2 };
        var brand = new Label { Text = "Untitled Survival".ToUpperInvariant(), Font = Look.Heavy, ForeColor = Look.Cream, AutoSize = true, Location = new Point(16, 8) };
        var sub = new Label { Text = "SERVER  0.5.0", Font = Look.Small, ForeColor = Look.Ember, AutoSize = true, Location = new Point(19, 38) };

        _status.SetBounds(0, 0, 150, 20);
        _status.Font = Look.Small;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.AutoSize = false;
        _count.Font = Look.Small;
        _count.ForeColor = Look.Dim;
        _count.AutoSize = false;
        _count.TextAlign = ContentAlignment.MiddleLeft;

        _start = Look.Button("START", primary: true);
        _stop = Look.Button("STOP");
        _again = Look.Button("RESTART");
        _reload = Look.Button("RELOAD");
        _setup = Look.Button("SETUP");
        _web = Look.Button("WEB CONSOLE");
        _plugins = Look.Button("PLUGINS");
        _start.Click += (_, _) => StartServer();
        _stop.Click += (_, _) => StopServer();
        // RESTART sends the server its own "restart" command, so the process stays the same,
        // unlike the stop-and-start that follows setup.
        _again.Click += (_, _) => { if (Running && Confirm("Restart the world? Everyone online is disconnected for a moment.")) Send("restart"); };
        _reload.Click += (_, _) => { if (Running) Send("reload"); };
        _setup.Click += (_, _) => OpenSetup();
        _plugins.Click += (_, _) => OpenPlugins(find: false);
        // WEB CONSOLE has an address only once the server has reported where it listens.
        _web.Click += (_, _) => { if (_url is not null) Open(_url + "/console"); };

        header.Controls.AddRange(new Control[] { brand, sub, _status, _count, _start, _stop, _again, _reload, _plugins, _setup, _web });
        // Buttons are placed from the right edge, so they are repositioned every time the header
        // changes width.
        header.Resize += (_, _) => LayoutHeader(header);
        header.Paint += (_, e) =>
        {
            using var rule = new Pen(Look.Line, 2);
            e.Graphics.DrawLine(rule, 0, header.Height - 1, header.Width, header.Height - 1);
        };

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.Black };
        var prompt = new Label { Text = ">", Font = Look.Mono, ForeColor = Look.Ember, AutoSize = true, Location = new Point(14, 11) };
        _cmd.BorderStyle = BorderStyle.None;
        _cmd.BackColor = Color.Black;
        _cmd.ForeColor = Look.Cream;
        _cmd.Font = Look.Mono;
        _cmd.PlaceholderText = "Type a command (help lists them) and press Enter";
        _cmd.SetBounds(34, 11, 600, 20);
        _cmd.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _cmd.KeyDown += CommandKey;
        footer.Controls.AddRange(new Control[] { prompt, _cmd });
        footer.Resize += (_, _) => _cmd.Width = footer.Width - 50;
        footer.Paint += (_, e) =>
        {
            using var rule = new Pen(Look.Ember, 2);
            e.Graphics.DrawLine(rule, 0, 1, footer.Width, 1);
        };

        var side = new Panel { Dock = DockStyle.Right, Width = 236, BackColor = Look.Ink2, Padding = new Padding(12) };
        var who = new Label { Text = "PLAYERS ONLINE", Font = Look.Small, ForeColor = Look.Dim, Dock = DockStyle.Top, Height = 24 };
        _players.Dock = DockStyle.Fill;
        _players.BorderStyle = BorderStyle.None;
        _players.BackColor = Look.Ink2;
        _players.ForeColor = Look.Cream;
        _players.Font = Look.Mono;
        _players.IntegralHeight = false;
        _players.DrawMode = DrawMode.OwnerDrawFixed;
        _players.ItemHeight = 26;
        _players.DrawItem += DrawPlayer;
        _players.SelectedIndexChanged += (_, _) => UpdateButtons();
        // Double-clicking a name drops it into the command line, ready to finish.
        _players.DoubleClick += (_, _) =>
        {
            var chosen = Selected;
            if (chosen is not null)
            {
                // A space goes in first only when the line has text not ending in a space, so
                // "kick" becomes "kick Ann " and an empty line becomes "Ann ".
                _cmd.AppendText((_cmd.TextLength > 0 && !_cmd.Text.EndsWith(' ') ? " " : "") + chosen + " ");
                _cmd.Focus();
            }
        };

        // Eleven buttons in two columns fill five and a half of the six rows.
        var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 210, ColumnCount = 2, RowCount = 6, BackColor = Look.Ink2, Padding = new Padding(0, 8, 0, 0) };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Each action builds its command from the selected name; a prompt that returns null, or a
        // No answer, yields null, and AddAction then sends nothing.
        AddAction(actions, "GIVE ROLE", name => Ask.Choice(this, "Give " + name + " which role?", "Give role", _roles) is { } r ? "role give " + name + " " + r : null);
        AddAction(actions, "TAKE ROLE", name => Ask.Choice(this, "Take which role from " + name + "?", "Take role", _roles) is { } r ? "role take " + name + " " + r : null);
        AddAction(actions, "HEAL", name => "heal " + name);
        AddAction(actions, "SET COINS", name => Ask.Number(this, "Coins for " + name, "Set coins") is { } n ? $"setcoins {name} {n}" : null);
        AddAction(actions, "GIVE ITEM", name => Ask.Text(this, "Give " + name + " what? Item and amount, like: sword 1", "Give item (the command \"items\" lists them)") is { } i ? "give " + name + " " + i : null);
        // This command puts the mode before the name, e.g. "gamemode creative Ann".
        AddAction(actions, "GAME MODE", name => Ask.Choice(this, "Game mode for " + name, "Game mode", new[] { "creative", "survival" }) is { } m ? "gamemode " + m + " " + name : null);
        AddAction(actions, "EMPTY BAG", name => Confirm("Empty everything " + name + " carries and wears?") ? "clear " + name : null);
        AddAction(actions, "KILL", name => Confirm("Kill " + name + "? They drop what the death-drop rule says.") ? "kill " + name : null);
        AddAction(actions, "SPAWN HERE", name => Confirm("Move the world spawn to where " + name + " is standing?") ? "setworldspawn " + name : null);
        AddAction(actions, "KICK", name => Confirm("Kick " + name + "?") ? "kick " + name : null);
        AddAction(actions, "BAN", name => Confirm("Ban " + name + " from the server?") ? "ban " + name : null);

        // Docked children are laid out from the last added to the first, so the list, added first,
        // fills what the title at the top and the actions at the bottom leave.
        side.Controls.Add(_players);
        side.Controls.Add(actions);
        side.Controls.Add(who);
        side.Paint += (_, e) =>
        {
            using var rule = new Pen(Look.Line, 2);
            e.Graphics.DrawLine(rule, 1, 0, 1, side.Height);
        };

        _log.Dock = DockStyle.Fill;
        _log.BorderStyle = BorderStyle.None;
        _log.BackColor = Look.Ink;
        _log.ForeColor = Look.Text;
        _log.Font = Look.Mono;
        _log.ReadOnly = true;
        _log.DetectUrls = false;
        _log.HideSelection = false;
        _log.WordWrap = true;
        _log.ScrollBars = RichTextBoxScrollBars.Vertical;
        var console = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 4, 6), BackColor = Look.Ink };
        console.Controls.Add(_log);

        Controls.Add(console);
        Controls.Add(side);
        Controls.Add(footer);
        Controls.Add(header);
        // The filling console must be laid out last, inside the space the header, footer and side
        // panel leave, which bringing it to the front of the order ensures.
        console.BringToFront();
        LayoutHeader(header);

        // Dark styling, focus, the STOPPED state and an automatic server start happen once the
        // window first appears; the test script, if any, starts after that.
        Shown += (_, _) =>
        {
            Native.Dark(this, _log, _players);
            _cmd.Focus();
            SetState(false, "STOPPED");
            StartServer();
            if (_shot is not null) RunTestScript();
        };
        FormClosing += OnClosing;
    }

    /// <summary>One button under the player list: it asks for what it needs and sends the command for the selected player.</summary>
    private void AddAction(TableLayoutPanel actions, string text, Func<string, string?> command)
    {
        var button = Look.Button(text);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(2);
        button.Click += (_, _) =>
        {
            // The name is read at click time, so the command targets whoever is selected then;
            // with no selection the click does nothing.
            var name = Selected;
            if (name is null) return;
            var line = command(name);
            if (line is not null) Send(line);
        };
        actions.Controls.Add(button);
        _playerButtons.Add(button);
    }

    // The server lists people as "Name|Archer". The tag is their worn role: the
    // list shows it small and gold on the right, and selecting the name fills it back in.
    private static string NameOf(string item) => item.Split('|')[0];
    /// <summary>
    /// Everything after the first bar is the tag, e.g. "Ann|Archer" gives "Archer"; an item without
    /// a bar gives an empty tag, and NameOf returns it whole.
    /// </summary>
    private static string TagOf(string item) => item.Contains('|') ? item[(item.IndexOf('|') + 1)..] : "";

    /// <summary>
    /// Yields the bare name without the tag, or null when nothing is selected.
    /// </summary>
    private string? Selected => _players.SelectedItem is string item ? NameOf(item) : null;
    /// <summary>
    /// False both when no process exists and when the last one has exited but OnExited has not yet
    /// cleared it.
    /// </summary>
    private bool Running => _proc is { HasExited: false };

    private bool Confirm(string question) =>
        MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    private void LayoutHeader(Control header)
    {
        // For a 1140-pixel header: the seven buttons and their gaps take 662 pixels from 1126,
        // leaving right at 464, so both labels start at 274, left of START.
        var right = header.Width - 14;
        foreach (var b in new[] { _web, _setup, _plugins, _reload, _again, _stop, _start })
        {
            b.Width = b == _web ? 118 : b == _again || b == _plugins ? 88 : 78;
            right -= b.Width;
            b.Location = new Point(right, 16);
            right -= 8;
        }
        _status.SetBounds(right - 190, 12, 180, 18);
        _count.SetBounds(right - 190, 32, 180, 18);
    }

    /// <summary>
    /// Called with running true for STARTING, RUNNING and STOPPING, and false for STOPPED; leaving
    /// the running state also empties the player list and count.
    /// </summary>
    private void SetState(bool running, string text)
    {
        _status.Text = (running ? "● " : "○ ") + text;
        _status.ForeColor = running ? Look.Green : Look.Dim;
        _start.Enabled = !running;
        _stop.Enabled = running;
        _again.Enabled = running;
        _reload.Enabled = running;
        // The one button that does something right now is the lit one.
        _start.BackColor = running ? Look.Ink2 : Look.Ember;
        _start.FlatAppearance.BorderColor = running ? Look.Line : Look.Ember;
        _web.Enabled = running && _url is not null;
        if (!running)
        {
            _players.Items.Clear();
            _count.Text = "";
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Player actions need both a live server and a selected row.
        var ok = Running && _players.SelectedIndex >= 0;
        foreach (var b in _playerButtons)
        {
            b.Enabled = ok;
        }
    }

    private void DrawPlayer(object? sender, DrawItemEventArgs e)
    {
        // The index is -1 when there is no item to draw.
        if (e.Index < 0) return;
        var item = (string)_players.Items[e.Index];
        var worn = TagOf(item);
        var selected = (e.State & DrawItemState.Selected) != 0;
        using var bg = new SolidBrush(selected ? Look.Line : Look.Ink2);
        e.Graphics.FillRectangle(bg, e.Bounds);
        if (selected)
        {
            using var accent = new SolidBrush(Look.Ember);
            e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
        }
        TextRenderer.DrawText(e.Graphics, NameOf(item), Look.Mono, new Point(e.Bounds.X + 10, e.Bounds.Y + 4), Look.Cream);
        if (worn.Length > 0)
        {
            // The tag is right-aligned by measuring it, 6 pixels in from the row's right edge.
            var w = TextRenderer.MeasureText(e.Graphics, worn, Look.Small).Width;
            TextRenderer.DrawText(e.Graphics, worn, Look.Small, new Point(e.Bounds.Right - w - 6, e.Bounds.Y + 6), Look.Gold);
        }
    }

    private void Append(string text, Color color)
    {
        // A zero-length selection at the end makes SelectionColor apply to the text appended next,
        // giving each piece its own colour.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionLength = 0;
        _log.SelectionColor = color;
        _log.AppendText(text);
        // The test mode also writes what it shows to its own output, each piece after its colour.
        if (_shot is not null) Console.Write(ColorTranslator.ToHtml(color) + " " + text);
    }

    /// <summary>
    /// Matches a timestamped line such as "[12:34:56 WARN] Low disk": group 1 is the bracket, group
    /// 2 the level word and group 3 the rest.
    /// </summary>
    private static readonly Regex LineRule = new(@"^(\[\d\d:\d\d:\d\d (\w+)\]) (.*)$", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Captures the address after "is up on", ending at whitespace or a comma.
    /// </summary>
    private static readonly Regex UpRule = new(@"is up on (https?://[^\s,]+)", RegexOptions.Compiled);

    private void Print(string line, Color? force = null)
    {
        // Past 400,000 characters the oldest 120,000 are cut, dropping the log to about 280,000
        // before it grows again; the box is unlocked only for the cut.
        if (_log.TextLength > 400000)
        {
            _log.ReadOnly = false;
            _log.Select(0, 120000);
            _log.SelectedText = "";
            _log.ReadOnly = true;
        }
        var match = LineRule.Match(line);
        // A forced colour prints the whole line in that colour and skips the level colouring.
        if (force is null && match.Success)
        {
            var level = match.Groups[2].Value;
            var body = match.Groups[3].Value;
            // The level picks the colour; any other level whose body starts with "<Name> " is
            // shown white, everything else in the normal text colour.
            var color = level switch
            {
                "WARN" => Look.Gold,
                "ERROR" or "FATAL" => Look.Red,
                "WEB" => Look.Ember,
                _ when Regex.IsMatch(body, @"^<[A-Za-z0-9_]+> ") => Color.White,
                _ => Look.Text,
            };
            Append(match.Groups[1].Value + " ", Look.Time);
            Append(body + "\n", color);
        }
        else
        {
            Append(line + "\n", force ?? Look.Text);
        }
        _log.ScrollToCaret();
    }

    private void OnOutput(string line)
    {
        // These @ control lines are consumed here and never reach the console or the plugins
        // window.
        if (line.StartsWith("@state", StringComparison.Ordinal))
        {
            // While it is still coming up the pipes say "world starting" and the like;
            // once running, the line reverts to plain "running".
            var state = line.Length > 7 ? line[7..].Trim() : "";
            // Shown only while running and non-empty, e.g. "@state loading" gives "● WORLD
            // LOADING" and "@state running" gives "● RUNNING".
            if (Running && state.Length > 0)
            {
                _status.Text = "● " + (state == "running" ? "RUNNING" : "WORLD " + state.ToUpperInvariant());
            }
            return;
        }
        if (line.StartsWith("@roles", StringComparison.Ordinal))
        {
            // The text after "@roles " is split on commas, e.g. "@roles Archer,Mage" gives two
            // roles; a bare "@roles" empties the list.
            _roles = line.Length > 7 ? line[7..].Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
            return;
        }
        if (line.StartsWith("@players", StringComparison.Ordinal))
        {
            // The server lists who is on whenever they change. Keep the names and what
            // each one is wearing: the second part is shown small on the right.
            var selected = Selected;
            // E.g. "@players Ann|Archer,Bob" gives two rows and "2 players online"; "@players"
            // alone empties the list.
            var list = line.Length > 9 ? line[9..].Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
            _players.BeginUpdate();
            _players.Items.Clear();
            foreach (var p in list)
            {
                _players.Items.Add(p);
            }
            for (var i = 0; i < list.Length; i++)
            {
                if (NameOf(list[i]) == selected) _players.SelectedIndex = i;
            }
            _players.EndUpdate();
            _count.Text = list.Length == 1 ? "1 player online" : $"{list.Length} players online";
            UpdateButtons();
            return;
        }
        var up = UpRule.Match(line);
        if (up.Success)
        {
            _url = up.Groups[1].Value.Replace("0.0.0.0", "localhost").Replace("[::]", "localhost").TrimEnd('/');
            // This line, not the process start, switches the status to RUNNING and enables WEB
            // CONSOLE.
            SetState(true, "RUNNING");
            _count.Text = "0 players online";
        }
        Print(line);
        // Every line also goes to the plugins window while it is open.
        if (_pluginsWin is { IsDisposed: false } win) win.Said(line);
    }

    private bool NeedsSetup()
    {
        // Setup counts as needed only when there is neither a local settings file beside the
        // server nor a non-empty GAME_Server__Key environment variable.
        var dir = Path.GetDirectoryName(_serverExe)!;
        return !File.Exists(Path.Combine(dir, "appsettings.Local.json"))
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GAME_Server__Key"));
    }

    private void StartServer()
    {
        if (Running) return;
        if (!File.Exists(_serverExe))
        {
            Print("Game.Server.exe is not next to this panel. Keep ServerPanel.exe inside the server folder.", Look.Red);
            return;
        }

        if (NeedsSetup())
        {
            Print("This server has not been set up yet.", Look.Gold);
            // In test mode the dialog is never shown and the start is abandoned; outside it,
            // cancelling setup abandons the start too.
            if (_shot is not null || !OpenSetup()) return;
        }

        // Output pipes are decoded as UTF-8 without a byte-order mark; input is written by Send as
        // raw UTF-8 bytes.
        var info = new ProcessStartInfo(_serverExe)
        {
            WorkingDirectory = Path.GetDirectoryName(_serverExe)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        // The child process sees SURVIVAL_PANEL=1 in its environment.
        info.Environment["SURVIVAL_PANEL"] = "1";
        var p = new Process { StartInfo = info, EnableRaisingEvents = true };
        // Data events arrive on pool threads, so each line is posted to the UI thread; a null Data
        // marks the end of the stream, and the catch covers the window handle being gone during
        // closing.
        p.OutputDataReceived += (_, e) => { if (e.Data is not null && !IsDisposed) try { BeginInvoke(new Action(() => OnOutput(e.Data))); } catch (InvalidOperationException) { } };
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null && !IsDisposed) try { BeginInvoke(new Action(() => OnOutput(e.Data))); } catch (InvalidOperationException) { } };
        // Exited fires only because EnableRaisingEvents is set above.
        p.Exited += (_, _) => { if (!IsDisposed) try { BeginInvoke(new Action(() => OnExited(p))); } catch (InvalidOperationException) { } };
        try
        {
            p.Start();
        }
        catch (Exception e)
        {
            Print("Could not start the server: " + e.Message, Look.Red);
            return;
        }
        // _proc is set only after Start succeeds, and the old address is dropped so WEB CONSOLE
        // waits for the new "is up on" line.
        _proc = p;
        _url = null;
        // Line reading must be started on both pipes, or the data events never fire.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        SetState(true, "STARTING");
        Print("Starting the server...", Look.Dim);
    }

    private void OnExited(Process p)
    {
        if (_proc != p) return; // an old process finishing, e.g. during a restart
        var code = 0;
        // Reading the exit code can throw; the stop then counts as clean, with code 0.
        try { code = p.ExitCode; } catch (InvalidOperationException) { }
        _proc = null;
        p.Dispose();
        Print(code == 0 ? "The server has stopped." : $"The server stopped unexpectedly (code {code}).", code == 0 ? Look.Dim : Look.Red);
        SetState(false, "STOPPED");
        // After a close request Running is now false, so OnClosing lets this Close through;
        // otherwise a pending restart starts a fresh process.
        if (_closing) { Close(); return; }
        if (_restart) { _restart = false; StartServer(); }
    }

    private void StopServer()
    {
        if (!Running) return;
        // The stop is only a request: state changes when the process exits and OnExited runs.
        Send("exit", echo: false);
        // Stays in the running state for the buttons, with just STOP disabled, while the server
        // winds down.
        SetState(true, "STOPPING");
        _stop.Enabled = false;

        // This is only so a stuck process never keeps the panel hanging.
        var p = _proc!;
        // After 15 seconds the whole process tree is killed if the process has not exited; any
        // error, such as it exiting in between, is ignored, and the kill in turn raises Exited.
        Task.Delay(15000).ContinueWith(_ =>
        {
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch (Exception) { }
        });
    }

    private void Send(string line, bool echo = true)
    {
        if (!Running)
        {
            Print("The server is not running.", Look.Gold);
            return;
        }
        // A console-login line is echoed only as "console-login ...", so what follows it never
        // shows in the log; the full line is still sent.
        if (echo) Print("> " + (line.StartsWith("console-login", StringComparison.OrdinalIgnoreCase) ? "console-login ..." : line), Look.Ember);
        try
        {
            // Written as UTF-8 bytes: .NET Framework has no StandardInputEncoding, and Mono's default can't carry "£" or "é".
            var bytes = new UTF8Encoding(false).GetBytes(line + Environment.NewLine);
            // The base stream is written and flushed at once, each command ending with the
            // platform newline.
            _proc!.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            _proc.StandardInput.BaseStream.Flush();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            // A broken pipe or a finished process is reported in the log instead of throwing.
            Print("The command did not reach the server.", Look.Red);
        }
    }

    private void CommandKey(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            var line = _cmd.Text.Trim();
            if (line.Length == 0) return;
            // A line is stored unless it is a console login or equals the newest entry, so
            // entering "list" twice in a row keeps one "list".
            if (!line.StartsWith("console-login", StringComparison.OrdinalIgnoreCase) && (_past.Count == 0 || _past[^1] != line))
            {
                _past.Add(line); // the console login is not worth scrolling back to
            }
            // Every sent line resets the cursor past the newest entry.
            _pastAt = _past.Count;
            _cmd.Clear();
            Send(line);
        }
        else if (e.KeyCode == Keys.Up && _past.Count > 0)
        {
            e.SuppressKeyPress = true;
            // With history "a","b" from the reset position: Up shows "b", Up shows "a", further Up
            // stays on "a"; Down then shows "b" and once more an empty line.
            _pastAt = Math.Max(0, _pastAt - 1);
            _cmd.Text = _past[_pastAt];
            _cmd.SelectionStart = _cmd.TextLength;
        }
        else if (e.KeyCode == Keys.Down)
        {
            e.SuppressKeyPress = true;
            _pastAt = Math.Min(_past.Count, _pastAt + 1);
            _cmd.Text = _pastAt < _past.Count ? _past[_pastAt] : "";
            _cmd.SelectionStart = _cmd.TextLength;
        }
    }

    /// <summary>
    /// Returns true only when setup was saved; a running server is then stopped with _restart set,
    /// and OnExited starts it again.
    /// </summary>
    private bool OpenSetup()
    {
        using var dlg = new SetupDialog(_serverExe);
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        Print("Setup saved.", Look.Green);
        if (Running)
        {
            Print("Restarting the server to use the new settings...", Look.Dim);
            _restart = true;
            StopServer();
        }
        return true;
    }

    /// <summary>The add-ons window; if it is already open, just lifted to the front.</summary>
    private void OpenPlugins(bool find)
    {
        if (_pluginsWin is { IsDisposed: false } exists)
        {
            exists.Activate();
            return;
        }
        // The dialog gets the server folder, a live check of Running and a way to send through
        // Send; clearing the field on close lets the next call build a new one.
        _pluginsWin = new PluginsDialog(Path.GetDirectoryName(_serverExe)!, () => Running, line => Send(line), find);
        _pluginsWin.FormClosed += (_, _) => _pluginsWin = null;
        _pluginsWin.Show(this);
    }

    /// <summary>Opens an address or a folder with the desktop's own program; Mono finds none for them, so outside Windows xdg-open is named.</summary>
    internal static void Open(string url)
    {
        // Any failure to launch is ignored. On a Unix platform the address is passed quoted to
        // xdg-open.
        try { Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") : new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>Closing the panel with the server running stops it first: a shutdown is meant to save, not lose work.</summary>
    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // With no server running the close goes ahead. Otherwise it is cancelled, repeat attempts
        // during the stop do nothing more, and OnExited calls Close again once the process is
        // gone.
        if (!Running) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        Print("Saving and closing...", Look.Dim);
        StopServer();
    }

    /// <summary>Runs a script from the command line, takes a screenshot, and closes, for checking the panel.</summary>
    private async void RunTestScript()
    {
        // With the defaults, commands start at 12 seconds, 700 ms apart, then 13 more seconds pass
        // before the shot; the IsDisposed checks end the script if the window has closed.
        await Task.Delay(_commandsAt * 1000);
        foreach (var command in _autoCommands)
        {
            if (IsDisposed) return;
            Send(command);
            await Task.Delay(700);
        }
        // Math.Max keeps at least a one-second wait even when --seconds is not larger than
        // --cmdat.
        await Task.Delay(Math.Max(1, _seconds - _commandsAt) * 1000);
        if (IsDisposed) return;
        TopMost = true;
        Activate();

        // Looks at the plugins window instead of the main panel.
        var shown = (Form)this;
        // A --plugins value starting with "find" opens the dialog in find mode; exactly
        // "find+install" also runs TestInstallFirst and waits 9 seconds.
        if (_autoPlugins is not null)
        {
            OpenPlugins(find: _autoPlugins.StartsWith("find"));
            await Task.Delay(4000);
            if (_autoPlugins == "find+install" && _pluginsWin is { IsDisposed: false } shop)
            {
                shop.TestInstallFirst();
                await Task.Delay(9000);
            }
            if (_pluginsWin is { IsDisposed: false } win) { shown = win; win.Activate(); }
        }
        await Task.Delay(600);

        // The picture is copied from the screen at the window's place, so it shows whatever is on
        // top there; TopMost and Activate above bring the panel forward first.
        using (var shot = new Bitmap(shown.Width, shown.Height))
        {
            using (var g = Graphics.FromImage(shot))
            {
                g.CopyFromScreen(shown.Location, Point.Empty, shown.Size);
            }
            // The folder of the target path is created if missing before the PNG is saved.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_shot!))!);
            shot.Save(_shot!, System.Drawing.Imaging.ImageFormat.Png);
        }
        // Closing goes through OnClosing, so a running server is stopped before the window ends.
        Close();
    }
}
