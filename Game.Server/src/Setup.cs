/*
 * Runs the first-run questionnaire and writes its answers to appsettings.Local.json, with the web
 * console login going to console.json through ConsoleLogin. Needed reports a first run when there
 * is no settings file and GAME_Server__Key is empty. Run reads any saved settings as the defaults,
 * then asks in a fixed order: port, who may connect, proxy, routers, server key (registering a new
 * server if asked), public listing and address, and the console login. Each invalid answer prints
 * a message and returns 1 before either file is written. Ask and AskSecret read lines instead of
 * keystrokes when input is redirected, so answers can be piped in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Game.Server;

/// <summary>
/// The setup questions, also asked the first time the server starts with nothing configured.
/// Writes appsettings.Local.json next to the server.
/// </summary>
public static class Setup
{
    /// <summary>
    /// Needed, Run and the final write all go through this path, so they agree on which file counts
    /// as saved settings.
    /// </summary>
    private static string SettingsIn(string home) => Path.Combine(home, "appsettings.Local.json");

    /// True when this looks like a first run: nothing saved here and nothing set through the environment.
    public static bool Needed(string home) =>
        !File.Exists(SettingsIn(home))
        && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GAME_Server__Key"));

    /// A name to print where the examples show what to run: the copy being used rather than the
    /// dotnet host.
    public static string Self
    {
        get
        {
            // ProcessPath can be null, so "" falls back to the default name. So does running under
            // the dotnet host. Outside Windows the program has no extension: its whole name is kept.
            var path = Environment.ProcessPath ?? "";
            var name = OperatingSystem.IsWindows() ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path);
            // For example, /opt/game/MyServer on Linux gives "./MyServer", and C:\g\MyServer.exe
            // on Windows gives "MyServer".
            var file = name is { Length: > 0 } && !name.Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                ? name : "Game.Server";
            return OperatingSystem.IsWindows() ? file : "./" + file;
        }
    }

    /// <summary>
    /// A blank answer, or the end of piped input where ReadLine returns null, becomes the fallback,
    /// and becomes "" when there is no fallback.
    /// </summary>
    private static string Ask(string question, string? fallback)
    {
        Console.Write(fallback is { Length: > 0 } ? $"{question} [{fallback}]: " : $"{question}: ");
        // Piped input is not echoed, so this newline stops the next output from running on after
        // the prompt.
        if (Console.IsInputRedirected) Console.WriteLine();
        var typed = Console.ReadLine()?.Trim() ?? "";
        return typed.Length > 0 ? typed : (fallback ?? "");
    }

    /// As Ask, but the answer is not echoed to the terminal.
    private static string AskSecret(string question)
    {
        Console.Write($"{question}: ");
        // Piped answers are trimmed, while keystroke answers keep their spaces.
        if (Console.IsInputRedirected)
        {
            Console.WriteLine();
            return Console.ReadLine()?.Trim() ?? "";
        }

        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // intercept: true keeps the typed character off the screen.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            // Backspace on an empty answer is ignored instead of failing.
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            // Control keys such as Tab or Escape are dropped and never reach the password.
            if (!char.IsControl(key.KeyChar)) sb.Append(key.KeyChar);
        }
        Console.WriteLine();
        return sb.ToString();
    }

    /// Asks the questions and writes the file. `home` is where the file is written.
    public static async Task<int> Run(string home)
    {
        // What is saved already becomes the default for each question.
        JsonNode? old = null;
        try
        {
            if (File.Exists(SettingsIn(home)))
                old = JsonNode.Parse(File.ReadAllText(SettingsIn(home)));
        }
        catch (Exception) { /* unreadable, so start from the defaults */ }

        var urls = (string?)old?["Urls"] ?? "";
        var portNow = Regex.Match(urls, @":(\d+)\s*$") is { Success: true } m ? m.Groups[1].Value : "5080";
        var key = (string?)old?["Server"]?["Key"] ?? "";
        // A saved key that LooksLikeKey rejects counts as no key, so the key question later offers
        // + as its default.
        if (!Game.Shared.Central.LooksLikeKey(key)) key = "";
        var piped = Console.IsInputRedirected;   // a questionnaire piped in from a provisioning script
        // The saved Api setting comes first, then the GAME_Api environment variable.
        var api = Game.Shared.Central.Find((string?)old?["Api"] ?? Environment.GetEnvironmentVariable("GAME_Api"), typeof(Setup).Assembly);

        Console.WriteLine();
        Console.WriteLine($"  First-time setup");
        Console.WriteLine($"  ----------------");
        Console.WriteLine($"  Answers are saved next to the server. Press Enter to keep the value in [brackets].");
        Console.WriteLine();

        // The answer must parse and lie in 1..65535, so "0", "70000" and "abc" all stop setup.
        if (!int.TryParse(Ask("Port", portNow), out var port) || port is < 1 or > 65535)
        {
            Console.WriteLine("That is not a port number. Nothing was saved.");
            return 1;
        }

        Console.WriteLine();
        Console.WriteLine("  Who may connect to that port?");
        Console.WriteLine("    1  Anyone (players connect straight to this machine)");
        Console.WriteLine("    2  Only this machine (a proxy such as nginx or a Cloudflare tunnel sits in front)");
        // Any answer starting with 2 means this machine only. Anything else, "3" included, means
        // anyone.
        var local = Ask("Choose 1 or 2", urls.Contains("127.0.0.1") || urls.Contains("localhost") ? "2" : "1").StartsWith('2');

        // The default is y when only this machine may connect or TrustProxy was saved as true.
        var proxy = Ask("Is there a proxy (Cloudflare, nginx) in front of this server? y/n",
            local || old?["TrustProxy"]?.GetValue<bool>() == true ? "y" : "n").StartsWith("y", StringComparison.OrdinalIgnoreCase);

        // A TCP router in front of the server, which hides each player's address behind its own and
        // passes the real one on with the PROXY protocol.
        Console.WriteLine();
        Console.WriteLine("  A TCP router in front of this server (one address for many servers, like TCPShield) hides each");
        Console.WriteLine("  player's address behind its own, and passes the real one on with the PROXY protocol.");
        // Null and empty entries are dropped, and a missing or non-array value gives an empty
        // list.
        var routers = (old?["TrustedRouters"] as JsonArray)
            ?.Select(n => (string?)n ?? "").Where(n => n.Length > 0).ToArray() ?? [];
        var routersIn = Ask("Addresses of such a router, separated by commas (- for none)",
            routers.Length > 0 ? string.Join(",", routers) : "-");
        var routerList = routersIn.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(r => r != "-").ToArray();
        // Trust hands back the entries it refuses, and any at all stops setup.
        var badRouters = new TcpGateway().Trust(routerList);
        if (badRouters is { Count: > 0 })
        {
            Console.WriteLine($"  Not an address or a range like 203.0.113.0/24: {string.Join(", ", badRouters)}. Nothing was saved.");
            return 1;
        }

        Console.WriteLine();
        Console.WriteLine($"  Every server is registered with Untitled Survival ({Game.Shared.Central.Display(api)}). That is where players' accounts");
        Console.WriteLine($"  are: this server asks it who is joining, and proves itself with a server key. Paste a key you already");
        Console.WriteLine($"  have, or answer + to register this server now with your game account.");
        // With a saved key there is no fallback, so Enter returns "" and keeps it. Without one,
        // Enter returns "+" and registers.
        var keyIn = Ask(
            key.Length > 0 ? "Server key (Enter keeps the saved one, + registers a new server)" : "Server key (+ to register this server now)",
            key.Length > 0 ? null : "+");
        string serverKey;
        // With nothing saved, "-" leaves serverKey empty, and the check below then stops setup.
        if (keyIn.Length == 0 || keyIn == "-")
        {
            serverKey = key;
        }
        else if (keyIn == "+")
        {
            var name = Ask("Name of this server, as players will see it", null);
            var user = Ask("Your Untitled Survival username", null);
            var pass = AskSecret("Your password (used once to register; it is not saved)");
            // The password is passed only to this call and is never written to either file.
            var made = await Game.Shared.Central.Register(api, name, user, pass);
            if (made.Error != null || !Game.Shared.Central.LooksLikeKey(made.Key))
            {
                Console.WriteLine($"  Could not register the server: {made.Error ?? "no key came back."}");
                return 1;
            }
            serverKey = made.Key!;
            Console.WriteLine($"  Registered \"{made.Name}\" to {made.Owner}.");
        }
        else
        {
            serverKey = keyIn;
        }
        // This one check covers a pasted key and a kept saved key alike.
        if (!Game.Shared.Central.LooksLikeKey(serverKey))
        {
            Console.WriteLine("  That is not a server key (they start with sk_). Nothing was saved.");
            return 1;
        }

        Console.WriteLine();
        Console.WriteLine($"  Untitled Survival has a public list of open servers ({Game.Shared.Central.SiteOf(api)}). A server on it shows its name,");
        Console.WriteLine($"  how many are playing and the address to join, for as long as it runs. Answer n to keep this one");
        Console.WriteLine($"  private: people can then only join if you give them the address yourself.");
        // The default is n only when Listed was saved as false; a missing value defaults to y.
        var listed = Ask("Show this server on the public list? y/n",
            old?["Server"]?["Listed"]?.GetValue<bool>() == false ? "n" : "y").StartsWith("y", StringComparison.OrdinalIgnoreCase);

        var address = "";
        if (listed)
        {
            var savedAddress = (string?)old?["Server"]?["Address"] ?? "";
            Console.WriteLine($"  The address players type to join it: a domain such as play.example.com, with :port if it is not");
            Console.WriteLine($"  5080. Answer - to list this machine's own internet address with port {port}.");
            address = Ask("Public address (- for this machine's own)", savedAddress.Length > 0 ? savedAddress : "-");
            if (address == "-") address = "";
            // The address is saved as typed; Normalize only decides whether it is accepted.
            if (address.Length > 0 && Game.Shared.ServerAddress.Normalize(address) == null)
            {
                Console.WriteLine("  That is not an address players could type. Nothing was saved.");
                return 1;
            }
        }

        Console.WriteLine();
        Console.WriteLine($"  The web console is a terminal in your browser at  http://<this server>:{port}/console");
        var existingLogin = ConsoleLogin.Load(home);
        // The saved console username is the default, or "admin" when console.json is missing or
        // unusable.
        var consoleUser = Ask("Web console username", existingLogin?.User ?? "admin");
        var consolePassword = "";
        while (true)
        {
            consolePassword = AskSecret(existingLogin == null
                ? "Web console password (8 or more characters)"
                : "Web console password (Enter keeps the saved one)");
            // Enter keeps the password only when a login is saved. Without one, an empty password
            // fails Problem and the question repeats.
            if (consolePassword.Length == 0 && existingLogin != null) break;   // keep what is saved
            var wrong = ConsoleLogin.Problem(consoleUser, consolePassword);
            if (wrong == null) break;
            Console.WriteLine($"  {wrong}");
            // Piped input cannot be asked again, so a rejected username or password ends setup
            // instead of looping.
            if (piped) return 1;   // a pipe cannot be asked again
        }

        var all = new JsonObject
        {
            ["Urls"] = $"http://{(local ? "127.0.0.1" : "0.0.0.0")}:{port}",
            ["TrustProxy"] = proxy,
            ["TrustedRouters"] = new JsonArray(routerList.Select(r => (JsonNode)r).ToArray()),
            ["Server"] = new JsonObject { ["Key"] = serverKey, ["Listed"] = listed, ["Address"] = address },
        };
        // Keep the rest of what is saved.
        foreach (var keep in new[] { "Motd", "World", "DecayScale", "WebConsole", "Console", "Api" })
        {
            var kept = old?[keep];
            // A JsonNode can have only one parent, so adding the node from old directly would
            // throw; the clone is added instead. Saved keys outside this list and the ones rebuilt
            // above are dropped.
            if (kept != null) all[keep] = kept.DeepClone();
        }

        // The whole file is replaced, not merged, which is why the kept keys were copied first.
        File.WriteAllText(SettingsIn(home), all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        if (!OperatingSystem.IsWindows())
        {
            // Outside Windows only the owner may read or write the file, which holds the server
            // key. Failures are ignored.
            try { File.SetUnixFileMode(SettingsIn(home), UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch (Exception) { /* best effort */ }
        }

        // Only when something here changed or was typed; an untouched answer keeps what is saved.
        if (consolePassword.Length > 0)
            ConsoleLogin.Save(home, consoleUser, consolePassword);
        else if (existingLogin is { } saved && saved.User != consoleUser)
            File.WriteAllText(Path.Combine(home, "console.json"),
                JsonSerializer.Serialize(new { user = consoleUser, hash = saved.Hash }, new JsonSerializerOptions { WriteIndented = true }));

        Console.WriteLine();
        Console.WriteLine("  Saved.");
        Console.WriteLine();
        // Returns 0 for success and 1 for any answer that stopped setup.
        return 0;
    }
}
