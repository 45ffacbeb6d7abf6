/*
 * Runs a WinForms window for a game server's plugins. One page lists the .dll files in the
 * server's plugins folder, and the other searches the plugin market over HTTP. The installed list
 * matches each file to its entry in market.json by file name, then asks the market about each
 * known id so newer versions can be marked. Install, update, remove and reload are not done here:
 * each becomes a text command handed to the send callback, and only while the running callback
 * says the server is up. Server lines passed to Said fill the footer and start a short countdown,
 * which a one-second timer runs down before reading the installed list again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Game.Shared;

namespace Game.ServerPanel;

/// <summary>
/// Plugins a server owner has already put in the server's plugins/ folder, and the market's plugins he can
/// put there.
///
/// A market plugin installs when his account owns it. Paid ones are listed too: the server says where to
/// buy one.
/// </summary>
internal sealed class PluginsDialog : Form
{
    // One line per plugin he has: the server writes it next to the .dlls when one of them is installed or
    // updated from the market.
    private sealed class Record
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string File { get; set; } = "";
        public DateTime Installed { get; set; }
    }

    /// <summary>
    /// Shape of market.json as a whole: an object whose plugins array holds one Record per plugin.
    /// </summary>
    private sealed class Records
    {
        public List<Record> Plugins { get; set; } = [];
    }

    /// <summary>
    /// Web defaults read camelCase keys without regard to case, so "plugins" and "id" in the file
    /// fill Plugins and Id.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _dir;
    /// <summary>
    /// Base address of the market API, found from the server folder; every Link.Send in this class
    /// goes to it.
    /// </summary>
    private readonly string _api;
    /// <summary>
    /// Polled on each Buttons call, which the timer makes once a second, so the window follows the
    /// server starting or stopping.
    /// </summary>
    private readonly Func<bool> _running;
    /// <summary>
    /// Hands one command line to the server; the server's output comes back later through Said, not
    /// as a return value.
    /// </summary>
    private readonly Action<string> _send;

    private readonly Button _tabHave = Look.Button("INSTALLED");
    private readonly Button _tabFind = Look.Button("FIND PLUGINS");
    private readonly Panel _havePage = new();
    private readonly ListView _have = List();
    private readonly Button _remove;
    private readonly Button _update;
    private readonly Button _updateAll;
    private readonly Button _reloadNow;
    private readonly Button _folder;
    private readonly Button _refresh;
    private readonly Label _haveNote = new();

    private readonly Panel _findPage = new();
    private readonly ListView _found = List();
    private readonly TextBox _query = new();
    private readonly Button _search;
    private readonly Button _install;
    private readonly Button _page;
    private readonly CheckBox _reload = new();
    private readonly Label _foundNote = new();

    private readonly Label _state = new();
    private readonly Label _said = new();
    // What the server has answered to this window's commands, a few lines only.
    private readonly List<string> _lines = [];
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };

    // A small countdown to reading the plugins again after a change.
    private int _refreshAt;
    // Lines of a command's echo and reply still to show.
    private int _listen;
    // Only the newest market search may fill the window.
    private int _asked;
    /// <summary>
    /// The rows last passed to Fill; Buttons and Install use them to know which market ids are
    /// installed and at what version.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Items of the last search that finished and was not beaten by a newer one; empty after a
    /// failed search.
    /// </summary>
    private List<MarketPlugin> _results = [];

    /// <summary>
    /// find picks which page shows first. Nothing is read from disk or the network here: that waits
    /// for Shown.
    /// </summary>
    public PluginsDialog(string serverDir, Func<bool> running, Action<string> send, bool find = false)
    {
        _dir = Path.Combine(serverDir, "plugins");
        _api = ApiAddress.Find(serverDir);
        _running = running;
        _send = send;

        Text = "Untitled Survival - plugins";
        Look.Brand(this);
        BackColor = Look.Ink;
        ForeColor = Look.Cream;
        Font = Look.Body;
        ClientSize = new Size(940, 640);
        MinimumSize = new Size(760, 440);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        KeyPreview = true;
        // KeyPreview lets the form see Escape first, whichever control has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // Header: two tabs, INSTALLED and FIND PLUGINS.

        var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Look.Ink2 };
        header.Controls.Add(new Label
        {
            Text = "PLUGINS", Font = Look.Heavy, ForeColor = Look.Cream, AutoSize = true,
            Location = new Point(16, 12)
        });
        _tabHave.SetBounds(150, 14, 112, 30);
        _tabFind.SetBounds(270, 14, 128, 30);
        _tabHave.Click += (_, _) => Pick(false);
        _tabFind.Click += (_, _) => Pick(true);
        header.Controls.Add(_tabHave);
        header.Controls.Add(_tabFind);

        _state.Font = Look.Small;
        _state.AutoSize = false;
        _state.TextAlign = ContentAlignment.MiddleRight;
        header.Controls.Add(_state);
        // Keeps the state label right of the tabs. At a header width of 940 it gets x 504 and
        // width 420; at 760 it is held at x 410 with width 334. It shrinks toward zero rather than
        // overlap the tabs.
        header.Resize += (_, _) =>
        {
            int width = Math.Min(420, Math.Max(0, header.Width - 16 - 410));
            _state.SetBounds(Math.Max(410, header.Width - 16 - 420), 19, width, 20);
        };

        header.Paint += (_, e) =>
        {
            using var pen = new Pen(Look.Line, 2);
            e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        };

        // Footer: what the server said about the last command.

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 104, BackColor = Color.Black, Padding = new Padding(14, 8, 14, 6) };
        _said.Dock = DockStyle.Fill;
        _said.Font = Look.Mono;
        _said.ForeColor = Look.Text;
        _said.AutoEllipsis = true;
        _said.Text = "What the server answers shows here (and in the main window's log).";
        footer.Controls.Add(_said);
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(Look.Ember, 2);
            e.Graphics.DrawLine(pen, 0, 1, footer.Width, 1);
        };

        // The installed page.

        _have.Columns.Add("Plugin", 230);
        _have.Columns.Add("Version", 90);
        _have.Columns.Add("From", 250);
        _have.Columns.Add("Size", 80, HorizontalAlignment.Right);
        _have.Columns.Add("File", 220);

        _remove = Look.Button("REMOVE");
        _update = Look.Button("UPDATE", primary: true);
        _updateAll = Look.Button("UPDATE ALL");
        _reloadNow = Look.Button("RELOAD PLUGINS");
        _folder = Look.Button("OPEN FOLDER");
        _refresh = Look.Button("REFRESH");

        _remove.Click += (_, _) => Remove();
        // Only a plugin with a market record can be updated by id; a hand-placed file has nothing
        // to update from. Flag appends " --reload" when the box is ticked.
        _update.Click += (_, _) => { if (Picked is { Market: { } m }) Do($"market update {m.Id}{Flag}"); };
        _updateAll.Click += (_, _) => Do($"market update all{Flag}");
        _reloadNow.Click += (_, _) => Do("reload");
        _folder.Click += (_, _) =>
        {
            // The folder is created first so opening it works on a server with no plugins yet; a
            // failure to create or open it is dropped silently.
            try { Directory.CreateDirectory(_dir); PanelForm.Open(_dir); }
            catch (Exception) { }
        };
        _refresh.Click += (_, _) => LoadInstalled();
        _have.SelectedIndexChanged += (_, _) => Buttons();

        _haveNote.Text = "A plugin is one .dll file in the plugins folder. What you install or remove is " +
            "switched on or off when the plugins are reloaded: players stay online.";

        // Widths pair with the buttons by position, so the two arrays must keep the same length
        // and order.
        Page(_havePage, _have, _haveNote,
            [_update, _updateAll, _remove, _reloadNow, _folder, _refresh],
            [84, 104, 84, 132, 112, 84]);

        // The market page.

        _found.Columns.Add("Plugin", 190);
        _found.Columns.Add("Version", 70);
        _found.Columns.Add("By", 110);
        _found.Columns.Add("Price", 90);
        _found.Columns.Add("Downloads", 100, HorizontalAlignment.Right);
        _found.Columns.Add("What it does", 330);

        _install = Look.Button("INSTALL", primary: true);
        _page = Look.Button("OPEN ITS PAGE");
        _search = Look.Button("SEARCH", primary: true);

        _install.Click += (_, _) => Install();
        _page.Click += (_, _) => { if (Found is { } m) Browse(m.Url); };
        _search.Click += (_, _) => Search();
        _found.SelectedIndexChanged += (_, _) => Buttons();
        // A double click installs only when Buttons has enabled INSTALL, so it goes through the
        // same running, selection and version checks.
        _found.DoubleClick += (_, _) => { if (_install.Enabled) Install(); };

        _query.BorderStyle = BorderStyle.FixedSingle;
        _query.BackColor = Look.Ink2;
        _query.ForeColor = Look.Cream;
        _query.Font = Look.Mono;
        _query.PlaceholderText = "Search the plugin market: wolves, homes, economy...";
        _query.MaxLength = 80;
        _query.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the Enter key from reaching the box itself.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); }
        };

        _reload.Text = "Reload the plugins straight after a change";
        // Ticked by default, so every command sent from either page carries --reload unless the
        // owner clears it.
        _reload.Checked = true;
        _reload.AutoSize = true;
        _reload.ForeColor = Look.Text;
        _reload.FlatStyle = FlatStyle.Flat;

        _foundNote.Text = "Plugins are code that runs inside your server. Everything on the market was " +
            "looked at by the game's staff before it was listed; install what you trust.";

        Page(_findPage, _found, _foundNote, [_install, _page], [92, 124]);

        var bar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Look.Ink };
        _query.SetBounds(14, 10, 420, 24);
        _query.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _search.SetBounds(444, 8, 88, 28);
        _search.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bar.Controls.Add(_query);
        bar.Controls.Add(_search);
        // With a bar 912 wide, the box gets 912 - 126 = 786 and SEARCH sits at 810, leaving a 10
        // pixel gap. The box is never narrower than 120.
        bar.Resize += (_, _) =>
        {
            _query.Width = Math.Max(120, bar.Width - 14 - 14 - 88 - 10);
            _search.Left = bar.Width - 14 - 88;
        };
        _findPage.Controls.Add(bar);
        // Sent to the back so it docks before the list's fill panel and keeps the top strip of the
        // page.
        bar.SendToBack();

        // This strip sits outside both pages, so the reload choice is shared by the installed and
        // market pages.
        var reload = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Look.Ink };
        _reload.Location = new Point(14, 5);
        reload.Controls.Add(_reload);

        // The header, footer and reload strip dock to their edges, and the two pages fill what is
        // left; Pick decides which page is visible.
        Controls.Add(_havePage);
        Controls.Add(_findPage);
        Controls.Add(reload);
        Controls.Add(footer);
        Controls.Add(header);
        _havePage.BringToFront();
        _findPage.BringToFront();

        // Do sets the countdown to 7, so the list is read at 4 (three ticks in) and again at 0
        // (seven ticks in). Said sets it to 2, so the list is read once, two ticks later.
        _tick.Tick += (_, _) =>
        {
            Buttons();
            // Reading the config while the server is still writing it would catch a half written file.
            if (_refreshAt > 0 && --_refreshAt is 0 or 4) LoadInstalled();
        };

        // The dark styling of both lists, the first page, the first read of the plugins folder and
        // the timer all wait until the window is on screen.
        Shown += (_, _) =>
        {
            Native.Dark(this, _have, _found);
            Pick(find);
            LoadInstalled();
            _tick.Start();
        };
        // Stops the timer with the window, so it no longer calls Buttons or LoadInstalled on a
        // closed form.
        FormClosed += (_, _) => _tick.Dispose();
    }

    // ------------------------------------------------------------------ two pages, two tabs

    private static ListView List()
    {
        // Builds a details list that this class draws itself. Headers are small dim capitals, the
        // selected row gets the line color with an ember strip on its left, and the last column
        // stretches to the remaining width.
        var view = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            BorderStyle = BorderStyle.None, BackColor = Look.Ink2, ForeColor = Look.Cream,
            Font = Look.Body, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable,
            OwnerDraw = true, ShowItemToolTips = true
        };
        view.DrawColumnHeader += (_, e) =>
        {
            using var bg = new SolidBrush(Look.Ink);
            e.Graphics.FillRectangle(bg, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header?.Text.ToUpperInvariant(), Look.Small,
                Rectangle.Inflate(e.Bounds, -6, 0), Look.Dim,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis |
                (e.Header?.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : 0));
        };

        view.DrawSubItem += (_, e) =>
        {
            // Skips draw events that carry no item or sub-item.
            if (e.Item is null || e.SubItem is null) return;
            // Column 0's bounds are cut to that column's width so its fill stays inside the first
            // column.
            var cell = e.ColumnIndex == 0
                ? new Rectangle(e.Bounds.X, e.Bounds.Y, view.Columns[0].Width, e.Bounds.Height)
                : e.Bounds;
            using var back = new SolidBrush(e.Item.Selected ? Look.Line : view.BackColor);
            e.Graphics.FillRectangle(back, cell);
            if (e.Item.Selected && e.ColumnIndex == 0)
            {
                using var mark = new SolidBrush(Look.Ember);
                e.Graphics.FillRectangle(mark, cell.X, cell.Y, 3, cell.Height);
            }

            // The market list turns UseItemStyleForSubItems off to color prices per cell; the
            // installed list leaves it on and colors whole rows through the item.
            var fore = e.Item.UseItemStyleForSubItems ? e.Item.ForeColor : e.SubItem.ForeColor;
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, view.Font, Rectangle.Inflate(cell, -6, 0), fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                (e.Header?.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : 0));
        };

        // The last column takes whatever width the others leave, never less than 90. This runs on
        // every resize and when the handle is made.
        void Fit()
        {
            if (view.Columns.Count == 0) return;
            int fixedWidth = 0;
            for (int i = 0; i < view.Columns.Count - 1; i++) fixedWidth += view.Columns[i].Width;
            view.Columns[^1].Width = Math.Max(90, view.ClientSize.Width - fixedWidth);
        }

        view.Resize += (_, _) => Fit();
        view.HandleCreated += (_, _) => Fit();
        return view;
    }

    /// <summary>
    /// Lays out a page: buttons left to right in a bottom row with 8 pixels between them, the note
    /// above them, and the list filling the rest inside a 1 pixel rim of the line color. Widths 84
    /// and 104 put the first button at 0 and the second at 92.
    /// </summary>
    private static void Page(Panel page, ListView list, Label note, Button[] buttons, int[] widths)
    {
        page.Dock = DockStyle.Fill;
        page.BackColor = Look.Ink;
        page.Padding = new Padding(14, 10, 14, 0);

        var row = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = Look.Ink };
        int left = 0;
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].SetBounds(left, 6, widths[i], 30);
            left += widths[i] + 8;
            row.Controls.Add(buttons[i]);
        }

        note.Dock = DockStyle.Bottom;
        note.Height = 38;
        note.ForeColor = Look.Dim;
        note.Font = Look.Body;
        note.Padding = new Padding(0, 6, 0, 0);

        var rim = new Panel { Dock = DockStyle.Fill, BackColor = Look.Line, Padding = new Padding(1) };
        rim.Controls.Add(list);
        page.Controls.Add(rim);
        page.Controls.Add(note);
        page.Controls.Add(row);
    }

    /// <summary>
    /// One installed .dll: its file name and size, its market.json record if it has one, and the
    /// newer market version once the check finds one, else null.
    /// </summary>
    private sealed record Row(string File, long Size, Record? Market, string? Latest);

    /// <summary>
    /// Tags hold a Row on the installed list and a MarketPlugin on the market list; with no single
    /// selection these give null.
    /// </summary>
    private Row? Picked => _have.SelectedItems.Count == 1 ? _have.SelectedItems[0].Tag as Row : null;
    private MarketPlugin? Found => _found.SelectedItems.Count == 1 ? _found.SelectedItems[0].Tag as MarketPlugin : null;

    private string Flag => _reload.Checked ? " --reload" : "";

    /// <summary>
    /// Shows one page and colors the matching tab. The first time the market page opens, with no
    /// results and no search ever asked, it searches at once with the current box text.
    /// </summary>
    private void Pick(bool find)
    {
        _findPage.Visible = find;
        _havePage.Visible = !find;
        foreach (var (tab, on) in new[] { (_tabHave, !find), (_tabFind, find) })
        {
            tab.BackColor = on ? Look.Ember : Look.Ink2;
            tab.ForeColor = on ? Color.White : Look.Cream;
            tab.FlatAppearance.BorderColor = on ? Look.Ember : Look.Line;
        }
        if (find)
        {
            _query.Focus();
            if (_results.Count == 0 && _asked == 0) Search();
        }
        Buttons();
    }

    private void Buttons()
    {
        // Reads the server state fresh each time, and every action button needs the server
        // running.
        bool running = _running();
        _state.Text = running ? "● THE SERVER IS RUNNING" : "○ THE SERVER IS STOPPED: START IT TO INSTALL OR REMOVE";
        _state.ForeColor = running ? Look.Green : Look.Gold;

        var mine = Picked;
        _remove.Enabled = running && mine is not null;
        // UPDATE needs a selected row that came from the market and for which the check found a
        // newer version.
        _update.Enabled = running && mine?.Market is not null && mine.Latest is not null;
        _updateAll.Enabled = running && _rows.Any(r => r.Latest is not null);
        _reloadNow.Enabled = running;

        var theirs = Found;
        // already is the market record of the installed copy of the selected market plugin,
        // matched by id, or null if it is not installed.
        var already = theirs is not null ? _rows.FirstOrDefault(r => r.Market?.Id == theirs.Id)?.Market : null;
        // Install is allowed when the plugin is not installed, since a null version differs, or
        // when the installed version is not the listed one.
        _install.Enabled = running && theirs is not null && already?.Version != theirs.Version;
        // The label reads INSTALLED for the same version, UPDATE for a different installed
        // version, and INSTALL otherwise.
        _install.Text = already is not null && already.Version == theirs?.Version ? "INSTALLED"
            : already is not null ? "UPDATE" : "INSTALL";
        // A null or empty address makes the comparison false, so the button stays off.
        _page.Enabled = theirs?.Url?.Length > 0;

        // Only these two primary buttons change color with their enabled state.
        foreach (var b in new[] { _install, _update })
        {
            b.BackColor = b.Enabled ? Look.Ember : Look.Ink2;
            b.FlatAppearance.BorderColor = b.Enabled ? Look.Ember : Look.Line;
        }
    }

    /// <summary>
    /// Sends a command to the server and echoes it in the footer first; with the server stopped,
    /// only a notice is shown and nothing is sent.
    /// </summary>
    private void Do(string command)
    {
        if (!_running())
        {
            Tell("The server is not running. Start it in the main window first.");
            return;
        }
        // The footer is cleared for each command so it shows only this command's echo and reply.
        _lines.Clear();
        Tell("> " + command);
        // Said shows the next four lines the server prints, counting the echo of the command.
        _listen = 4;
        _send(command);
        // The answer, and the changed file being read again.
        _refreshAt = 7;
    }

    /// <summary>
    /// Keeps the last five lines: a sixth drops the oldest, and the footer shows them one per line.
    /// </summary>
    private void Tell(string line)
    {
        _lines.Add(line);
        while (_lines.Count > 5) _lines.RemoveAt(0);
        _said.Text = string.Join(Environment.NewLine, _lines);
    }

    /// <summary>
    /// Selects the first market result and installs it through the same checks as the INSTALL
    /// button; with no results nothing happens.
    /// </summary>
    public void TestInstallFirst()
    {
        if (_found.Items.Count == 0) return;
        _found.Items[0].Selected = true;
        Buttons();
        if (_install.Enabled) Install();
    }

    // ------------------------------------------------------------------ what the server answers

    public void Said(string line)
    {
        // Lines starting with @ are skipped, and so is every line once the window is disposed.
        if (IsDisposed || line.StartsWith('@')) return;

        // A line such as "[x] done" gives stamp 2, and the footer shows "done". A line without a
        // leading bracket or without "] " is shown whole.
        int stamp = line.StartsWith('[') ? line.IndexOf("] ", StringComparison.Ordinal) : -1;
        if (_listen > 0)
        {
            _listen--;
            Tell(stamp > 0 ? line[(stamp + 2)..] : line);
        }
        // A line that names plugins/ or says Reloaded moves the next read of the list to two ticks
        // away. A countdown already at 1 or 2 is left alone, so repeated lines don't keep pushing
        // it back.
        if ((line.Contains("plugins/") || line.Contains("Reloaded")) && _refreshAt is 0 or > 2)
            _refreshAt = 2;
    }

    // ------------------------------------------------------------------ installed

    private void Remove()
    {
        // Removes by market id, or by file name for a hand-placed file, after the owner confirms.
        var row = Picked;
        if (row is null) return;
        // The file name goes into a one-line command, so a name with whitespace or control
        // characters is refused here and left to be deleted by hand.
        if (row.File.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)))
        {
            Tell($"{row.File} has a space in its name: delete it in the plugins folder instead.");
            return;
        }

        string what = row.Market?.Name ?? row.File;
        if (MessageBox.Show(this,
            $"Remove {what}?\n\nplugins/{row.File} is deleted. Its settings folder stays, so putting the " +
            "plugin back later keeps what it saved.",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        Do($"market remove {(row.Market?.Id ?? row.File)}{Flag}");
    }

    /// <summary>
    /// Reads the plugins folder and shows it at once. It then asks the market about each plugin
    /// with a record and shows the list again only if any has a newer version.
    /// </summary>
    private async void LoadInstalled()
    {
        string? keep = Picked?.File;
        var records = ReadRecords();

        var files = new List<FileInfo>();
        try
        {
            // A missing or unreadable folder leaves the list empty rather than failing.
            if (Directory.Exists(_dir))
                files = new DirectoryInfo(_dir).GetFiles("*.dll")
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // Each .dll is matched to the first record whose File equals its name, ignoring case; a
        // file without one counts as put there by hand.
        var rows = files
            .Select(f => new Row(
                f.Name, f.Length,
                records.FirstOrDefault(r => r.File.Equals(f.Name, StringComparison.OrdinalIgnoreCase)),
                null))
            .ToList();

        Fill(rows, keep);

        // Which of the installed plugins the market has a newer version of.
        var newer = new Dictionary<string, string>();
        // All version checks run together and the list waits for every one; a failed check leaves
        // that plugin unmarked.
        await Task.WhenAll(rows.Where(r => r.Market is not null).Select(async r =>
        {
            try
            {
                var reply = await Link.Send(_api, HttpMethod.Get,
                    $"/api/market/plugins/{Uri.EscapeDataString(r.Market!.Id)}");
                var page = reply.Json<MarketPlugin>();
                if (reply.Ok && page?.Version.Length > 0 && page.Version != r.Market.Version)
                    newer[r.Market.Id] = page.Version;
            }
            // A market that can't be reached leaves the version unchecked.
            catch (Exception) { }
        }));
        // If the window closed meanwhile, or nothing is newer, the first fill stays as it is.
        if (IsDisposed || newer.Count == 0) return;

        // The selection may have changed while the checks ran, so the current one is preferred
        // over the one taken at the start.
        Fill(rows.Select(r => r.Market is not null && newer.TryGetValue(r.Market.Id, out var v)
            ? r with { Latest = v } : r).ToList(), Picked?.File ?? keep);
    }

    /// <summary>
    /// Replaces the installed list and _rows together, so Buttons sees the same rows as the list;
    /// the row whose file equals keep is selected again.
    /// </summary>
    private void Fill(List<Row> rows, string? keep)
    {
        _rows = rows;
        _have.BeginUpdate();
        _have.Items.Clear();
        foreach (var row in rows)
        {
            string from = row.Market is null ? "Put there by hand"
                : row.Latest is null ? "Market" : $"Market - version {row.Latest} is out";
            // Sizes under 1 MiB show in KB and larger ones in MB, with at most one decimal: 1536
            // bytes reads 1.5 KB and 3145728 bytes reads 3 MB.
            var item = new ListViewItem([
                row.Market?.Name ?? Path.GetFileNameWithoutExtension(row.File),
                row.Market?.Version ?? "", from,
                row.Size < 1 << 20 ? $"{row.Size / 1024.0:0.#} KB" : $"{row.Size / 1048576.0:0.#} MB",
                row.File]) { Tag = row };
            if (row.Latest is not null) item.ForeColor = Look.Gold;
            _have.Items.Add(item);
            if (row.File == keep) item.Selected = true;
        }
        _have.EndUpdate();

        // The note becomes a hint for an empty folder and returns to the usual text once there is
        // a plugin.
        _haveNote.Text = rows.Count == 0
            ? "There are no plugins here yet. Find one on the market (FIND PLUGINS), or put a .dll in the plugins folder."
            : "A plugin is one .dll file in the plugins folder. What you install or remove is switched on or " +
              "off when the plugins are reloaded: players stay online.";
        Buttons();
    }

    // ------------------------------------------------------------------ find plugins

    private async void Search()
    {
        // Each search takes a new number. When its reply arrives, a search whose number is no
        // longer the latest is dropped, so an older reply can't overwrite a newer one.
        int asked = ++_asked;
        string q = _query.Text.Trim();
        _foundNote.ForeColor = Look.Dim;
        _foundNote.Text = "Asking " + Central.Display(_api) + "...";

        MarketPage? page = null;
        string? error = null;
        try
        {
            // With words the market is asked for top results, and with an empty box for the
            // newest; only the first page is requested.
            var reply = await Link.Send(_api, HttpMethod.Get,
                $"/api/market/plugins?words={Uri.EscapeDataString(q)}&sort={(q.Length > 0 ? "top" : "new")}&page=1");
            page = reply.Json<MarketPage>();
            // A failed status or an unreadable body becomes the error text, preferring an error
            // the market sent in its body.
            if (!reply.Ok || page is null) error = page?.Error ?? $"The market answered {reply.Status}.";
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            error = "Can't reach " + Central.Display(_api) + " right now.";
        }

        if (IsDisposed || asked != _asked) return;   // one a newer search already beat

        // On error the list is emptied, so old results don't look current.
        _results = error is null ? page!.Items : [];
        _found.BeginUpdate();
        _found.Items.Clear();
        foreach (var p in _results)
        {
            var item = new ListViewItem([p.Name, p.Version, p.Author, Price(p), $"{p.Downloads}", Styled.Strip(p.Summary ?? "")])
            {
                Tag = p, ToolTipText = Styled.Strip(p.Summary ?? ""), UseItemStyleForSubItems = false
            };
            foreach (ListViewItem.ListViewSubItem s in item.SubItems) s.ForeColor = Look.Cream;
            // The price cell is gold for paid plugins and green for free ones; the other cells
            // stay cream.
            item.SubItems[3].ForeColor = p.Price > 0 ? Look.Gold : Look.Green;
            _found.Items.Add(item);
        }
        _found.EndUpdate();

        if (error is not null)
        {
            _foundNote.ForeColor = Look.Gold;
            _foundNote.Text = error;
        }
        else if (_results.Count == 0)
        {
            _foundNote.Text = q.Length > 0
                ? $"Nothing on the market matches \"{q}\"." : "The market has no plugins yet.";
        }
        else
        {
            // When the market holds more than it sent, the note says so first, e.g. "The first 20
            // of 57."
            _foundNote.Text = (page!.Total > _results.Count
                ? $"The first {_results.Count} of {page.Total}. " : "")
                + "Plugins are code that runs inside your server. Everything on the market was looked at by " +
                "the game's staff before it was listed; install what you trust.";
        }
        Buttons();
    }

    /// <summary>
    /// Price counts hundredths of the currency: 499 with no currency shows "4.99 USD", and zero or
    /// below shows Free. The invariant culture keeps the dot as the separator.
    /// </summary>
    private static string Price(MarketPlugin p) => p.Price <= 0
        ? "Free"
        : $"{(p.Price / 100.0).ToString("0.00", CultureInfo.InvariantCulture)} {(p.Currency ?? "usd").ToUpperInvariant()}";

    // Only a web address gets opened: the API's answer must not become a command line.
    private static void Browse(string? url)
    {
        // Anything that isn't an absolute http or https address is ignored.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var address) ||
            address.Scheme is not ("http" or "https")) return;
        PanelForm.Open(address.AbsoluteUri);
    }

    // ------------------------------------------------------------------ install

    // An id is ASCII letters, digits, dashes and underscores, at most 64 of them; anything else is not sent.
    private void Install()
    {
        if (Found is not { } p) return;
        // The id goes straight into the command text, which is why it is checked here.
        if (p.Id.Length is 0 or > 64 ||
            p.Id.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))) return;
        // A paid plugin needs a yes first; a free one is sent without asking.
        if (p.Price > 0 && MessageBox.Show(this,
            $"{p.Name} costs {Price(p)}.\n\n" +
            "It installs when the account that owns this server has bought it on the website. If it has not, " +
            "the server says where to buy it.\n\nTry to install it now?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // A plugin that already has an installed market record is sent as update, otherwise as
        // install.
        bool update = _rows.Any(r => r.Market?.Id == p.Id);
        Do($"market {(update ? "update" : "install")} {p.Id}{Flag}");
    }

    // ------------------------------------------------------------------ the record

    // market.json, next to the plugins: one line per plugin installed from the market.
    private List<Record> ReadRecords()
    {
        // A missing file, a read or access error, bad JSON, or a file that reads as null all give
        // an empty list, so every file then shows as put there by hand.
        try
        {
            var file = Path.Combine(_dir, "market.json");
            return !File.Exists(file)
                ? []
                : JsonSerializer.Deserialize<Records>(File.ReadAllText(file), Json)?.Plugins ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }
}
