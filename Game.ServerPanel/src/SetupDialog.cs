/*
 * Shows a fixed-size form that collects the game server's port, who may reach it, proxy and router
 * trust, registration or server key, public-list settings and web console login. The constructor
 * pre-fills these from appsettings.Local.json and console.json next to the server executable. Save
 * checks the entries, turns them into one newline-terminated answer per setup question, and pipes
 * them to the server run with the "setup" argument. The dialog closes with OK only when that
 * process exits with code zero; otherwise the last line of its output is shown in the error label.
 */
namespace Game.ServerPanel;

using Game.Shared;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Asks for the server's network, registration, public listing and web console
/// login, then answers the server's own <c>setup</c> command with them.
/// </summary>
sealed class SetupDialog : Form
{
    readonly string _serverExe;
    readonly TextBox _port = Field();
    readonly TextBox _routers = Field();
    readonly TextBox _key = Field();
    readonly TextBox _serverName = Field();
    readonly TextBox _account = Field();
    readonly TextBox _accountPass = Field();
    readonly TextBox _user = Field();
    readonly TextBox _password = Field();
    readonly RadioButton _anyone = new() { Text = "Anyone - players connect straight to this PC", AutoSize = true };
    readonly RadioButton _local = new() { Text = "Only this PC - a proxy or tunnel sits in front", AutoSize = true };
    readonly CheckBox _proxy = new() { Text = "There is a proxy (Cloudflare, nginx) in front of this server", AutoSize = true };
    readonly CheckBox _listed = new() { Text = "Show this server on the public list of open servers", AutoSize = true };
    readonly TextBox _address = Field();
    readonly Label _error = new() { ForeColor = Color.Firebrick, AutoSize = false };
    readonly Button _save = Look.Button("SAVE", primary: true);
    /// <summary>
    /// Record whether a key and a console password hash are already saved; Save lets the key and
    /// password boxes stay empty only when these are true.
    /// </summary>
    readonly bool _hasKey, _hasLogin;

    static TextBox Field() => new() { BorderStyle = BorderStyle.FixedSingle, Font = Look.Body };

    public SetupDialog(string serverExe)
    {
        _serverExe = serverExe;
        var dir = Path.GetDirectoryName(serverExe)!;
        JsonNode? local = null, console = null;
        // A missing or unparsable file leaves the node null, so every lookup below falls back to
        // its default.
        try { local = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.Local.json"))); } catch { }
        try { console = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "console.json"))); } catch { }
        _hasKey = Central.LooksLikeKey((string?)local?["Server"]?["Key"]);
        _hasLogin = console?["hash"] != null;

        var urls = (string?)local?["Urls"] ?? "";
        var m = Regex.Match(urls, @":(\d+)\s*$");

        Text = "Server setup";
        Look.Brand(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        BackColor = Look.Cream;
        ForeColor = Look.Ink;
        Font = Look.Body;
        ClientSize = new Size(520, 640);
        var soft = ColorTranslator.FromHtml("#6B5A48");
        // Running top edge for the next control; each helper places at y and the layout code
        // advances it, so control order is also visual order.
        int y = 18;

        void Section(string text)
        {
            Controls.Add(new Label { Text = text, Font = Look.Small, ForeColor = Look.Ember, Location = new Point(22, y), AutoSize = true });
            y += 24;
        }
        // AddField does not advance y. Its callers add 54 for the label and box.
        void AddField(string label, TextBox box, string? hint, int left = 22, int width = 476)
        {
            Controls.Add(new Label { Text = label, Location = new Point(left, y), AutoSize = true });
            box.SetBounds(left, y + 20, width, 24);
            if (hint != null) box.PlaceholderText = hint;
            Controls.Add(box);
        }
        void Note(string text, int height = 20)
        {
            Controls.Add(new Label { Text = text, Location = new Point(22, y), Size = new Size(476, height), ForeColor = soft });
            y += height + 6;
        }
        void Pair(string label1, TextBox box1, string? hint1, string label2, TextBox box2, string? hint2)
        {
            AddField(label1, box1, hint1, 22, 232);
            AddField(label2, box2, hint2, 266, 232);
            y += 54;
        }

        Section("NETWORK");
        _port.Text = m.Success ? m.Groups[1].Value : "5080";
        AddField("Port", _port, null); y += 54;

        Controls.Add(new Label { Text = "Who may connect to that port?", Location = new Point(22, y), AutoSize = true }); y += 22;
        _anyone.Location = new Point(26, y); y += 24;
        _local.Location = new Point(26, y); y += 28;
        // A plain substring test, so any loopback host anywhere in Urls selects the "only this PC"
        // option.
        bool localOnly = urls.Contains("127.0.0.1") || urls.Contains("localhost");
        _local.Checked = localOnly; _anyone.Checked = !localOnly;

        _proxy.Location = new Point(26, y); y += 36;
        _proxy.Checked = (bool?)local?["TrustProxy"] ?? false;
        // Choosing local-only ticks the proxy box, since something must forward traffic to a
        // loopback-only server; switching back does not untick it.
        _local.CheckedChanged += (_, _) => { if (_local.Checked) _proxy.Checked = true; };
        Controls.AddRange([_anyone, _local, _proxy]);

        // Joins the saved router list with commas, dropping null or empty entries; a missing or
        // non-array value gives an empty box.
        _routers.Text = string.Join(", ", (local?["TrustedRouters"] as JsonArray)?.Select(n => (string?)n ?? "").Where(n => n.Length > 0) ?? []);
        AddField("TCP router in front (sends the PROXY protocol): its addresses", _routers, "None - or 203.0.113.10, 198.51.100.0/24"); y += 54;

        Section("REGISTRATION");
        Note(_hasKey
            ? "This server is registered with Untitled Survival. Leave these empty to keep it that way."
            : "Every server is registered with Untitled Survival: players' accounts live there, not here. Register this one now with your own game account, or paste a server key you already have.", _hasKey ? 20 : 54);
        _accountPass.UseSystemPasswordChar = true;
        AddField("Server name, as players will see it", _serverName, _hasKey ? "Only to register it again as a new server" : "My Survival Server"); y += 54;
        Pair("Your Untitled Survival username", _account, null, "Your password (used once, not saved)", _accountPass, null);
        _key.UseSystemPasswordChar = true;
        AddField("...or a server key you already have", _key, _hasKey ? "Saved - leave empty to keep it" : "sk_..."); y += 54;

        Section("PUBLIC LIST");
        Note("A listed server shows its name, how many are playing and its address on Untitled Survival's website while it runs. Untick to keep it private.", 38);
        _listed.Location = new Point(26, y); y += 30;
        // Compared with false rather than cast to bool, so a missing Listed value counts as
        // listed.
        _listed.Checked = (bool?)local?["Server"]?["Listed"] != false;
        Controls.Add(_listed);
        _address.Text = (string?)local?["Server"]?["Address"] ?? "";
        AddField("Address players type to join (empty: this PC's own internet address)", _address, "play.example.com"); y += 54;
        _listed.CheckedChanged += (_, _) => _address.Enabled = _listed.Checked;
        // Set once here because the handler above only runs on later changes.
        _address.Enabled = _listed.Checked;

        Section("WEB CONSOLE LOGIN");
        Note("The same console in a browser, at  http://<this server>:<port>/console");
        _user.Text = (string?)console?["user"] ?? "admin";
        _password.UseSystemPasswordChar = true;
        Pair("Username", _user, null, "Password", _password, _hasLogin ? "Saved - leave empty to keep it" : "8 or more characters");

        _error.SetBounds(22, y, 260, 48);
        _save.SetBounds(402, y + 4, 96, 34);
        var cancel = Look.Button("CANCEL");
        cancel.SetBounds(298, y + 4, 96, 34);
        cancel.BackColor = Look.Cream;
        cancel.ForeColor = Look.Ink;
        cancel.DialogResult = DialogResult.Cancel;
        _save.Click += (_, _) => Save();
        Controls.AddRange([_error, _save, cancel]);
        AcceptButton = _save;
        CancelButton = cancel;
        // Shrinks or grows the form to the final y so the button row, 58 pixels with margins, sits
        // at the bottom.
        ClientSize = new Size(520, y + 58);
    }

    void Save()
    {
        _error.Text = "";
        var key = _key.Text.Trim();
        var srvName = _serverName.Text.Trim();
        var account = _account.Text.Trim();
        var accountPass = _accountPass.Text;
        // Any one of the three registration boxes being filled means the user is registering,
        // which then requires all three.
        var registering = srvName.Length > 0 || account.Length > 0 || accountPass.Length > 0;

        if (key.Length > 0 && registering)
        {
            _error.Text = "Either paste a server key or fill in the three boxes to register - not both.";
            return;
        }
        if (key.Length > 0 && !Central.LooksLikeKey(key))
        {
            _error.Text = "That is not a server key. They start with sk_.";
            return;
        }
        if (registering && (srvName.Length == 0 || account.Length == 0 || accountPass.Length == 0))
        {
            _error.Text = "To register, fill in the server name, your username and your password.";
            return;
        }
        // Leaving both key and registration empty is accepted only when a valid key is already
        // saved, which setup keeps.
        if (key.Length == 0 && !registering && !_hasKey)
        {
            _error.Text = "Register this server (name, username, password) or paste a server key.";
            return;
        }
        // The console password may stay empty only when a hash already exists; it is not trimmed,
        // so spaces count as characters.
        if (_password.Text.Length == 0 && !_hasLogin)
        {
            _error.Text = "Choose a password for the web console.";
            return;
        }
        var address = _address.Text.Trim();
        // A typed "-" is treated as an empty box, matching how an empty address is sent below.
        if (address == "-") address = "";
        // The address is checked only while listing is on; when unlisted it is neither checked nor
        // sent.
        if (_listed.Checked && address.Length > 0 && ServerAddress.Normalize(address) == null)
        {
            _error.Text = "The public address is not something players could type. Use a domain or an address, with :port if needed.";
            return;
        }
        // Each answer is one line, so an embedded break would split it and shift every later
        // answer onto the wrong question.
        if (new[] { _port.Text, _routers.Text, key, srvName, account, accountPass, address, _user.Text, _password.Text }.Any(v => v.Contains('\n') || v.Contains('\r')))
        {
            _error.Text = "Remove the line breaks.";
            return;
        }

        // The order of these answers is the order the setup questions are asked in.
        var answers = new List<string>
        {
            _port.Text.Trim(),
            _local.Checked ? "2" : "1",
            _proxy.Checked ? "y" : "n",
            _routers.Text.Trim().Length > 0 ? _routers.Text.Trim() : "-",
        };
        // "+" picks registration, followed by name, username and password; otherwise a single line
        // carries the key or "-" for none. With a key, port 5080, open access, no proxy, no
        // routers, listed without address, the text is "5080, 1, n, -, sk_..., y, -, admin,
        // password", one per line.
        if (registering) answers.AddRange(["+", srvName, account, accountPass]);
        else answers.Add(key.Length > 0 ? key : "-");
        answers.Add(_listed.Checked ? "y" : "n");
        // The address question only follows a "y" to listing, so it is added only then.
        if (_listed.Checked) answers.Add(address.Length > 0 ? address : "-");
        answers.Add(_user.Text.Trim());
        answers.Add(_password.Text);

        var sb = new StringBuilder();
        // Every answer, the last one included, ends with '\n' so the last prompt receives a
        // complete line.
        foreach (var a in answers) sb.Append(a).Append('\n');

        // Disabled during the run so a second click cannot start another setup process.
        _save.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_serverExe, "setup")
            {
                WorkingDirectory = Path.GetDirectoryName(_serverExe)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // No byte-order mark: the server reads its answers by line.
            var input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
            input.Write(sb.ToString());
            input.Flush();
            // Closing the input tells the server there are no further answers, so an extra prompt
            // sees end of input instead of waiting.
            p.StandardInput.Close();
            // Both outputs are read while waiting on the process, so neither a full pipe nor output
            // that never closes can stall it past the time limit.
            var output = p.StandardOutput.ReadToEndAsync();
            // Standard error is drained and discarded; it is read only so its pipe cannot fill up.
            p.StandardError.ReadToEndAsync();
            // Waits at most 90 seconds before treating the run as failed.
            if (!p.WaitForExit(90_000))
            {
                // Kills the whole process tree; an error here, such as the process having just
                // exited, is ignored.
                try { p.Kill(true); } catch { }
                _error.Text = "Setup did not finish.";
                return;
            }
            if (p.ExitCode != 0)
            {
                // Output is complete by now because the process has exited; trimmed, non-empty
                // lines are kept and the last one is taken as the reason.
                var lines = output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | Compat.TrimEntries);
                var why = lines.Length > 0 ? lines[^1] : "Setup failed.";
                // Removes the " Nothing was saved." sentence so the label shows only the cause.
                _error.Text = why.Replace(" Nothing was saved.", "");
                return;
            }
        }
        catch (Exception ex)
        {
            _error.Text = "Could not run setup: " + ex.Message;
            return;
        }
        finally
        {
            // Runs on every path, including the early returns inside the try, so the button and
            // cursor are always restored.
            _save.Enabled = true;
            Cursor = Cursors.Default;
        }
        // Reached only after a zero exit code; every failure above returns and keeps the dialog
        // open with its message.
        DialogResult = DialogResult.OK;
        Close();
    }
}
