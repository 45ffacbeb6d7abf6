/*
 * Checks the plugin system end to end by starting a central service and a real server, then
 * driving the server's console. The plugin libraries are either the built HelloPlugin example or
 * small ones that Compile builds in memory with Roslyn. Each test places them in a server home's
 * plugins folder or in the central service's market folder, then starts, reloads or updates the
 * server. Ask sends a console line and waits for its answer. The position it returns lets later
 * WaitFor calls look only at output printed from there on, so earlier lines with the same text
 * don't count.
 */
using Game.Plugins;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace Game.Tests;

/// <summary>Plugins dropped into the server's plugins/ folder, and the market that fetches them.</summary>
public class PluginTests
{
    /// <summary>
    /// Finds the example plugin's build under the same configuration as the tests. With a base
    /// directory of .../bin/Debug/net10.0/, trimming the slash and taking the parent folder's name
    /// gives Debug, so the path ends in HelloPlugin/bin/Debug/net10.0/HelloPlugin.dll.
    /// </summary>
    private static readonly string Hello = Path.Combine(Built.Root, "examples", "HelloPlugin", "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!, "net10.0", "HelloPlugin.dll");

    [Fact]
    public void TheExamplePluginIsOnAnswersHearsAndGoesAndComesBackWithAReload()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        // The library is in place before the server starts, so the first answers show that it was
        // loaded on start with no reload.
        var dll = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "plugins")).FullName, "HelloPlugin.dll");
        File.Copy(Hello, dll);
        using var server = Server.Start(central, central.Register(), home).Up();
        // The line carries the plugin's [Hello] tag, so the plugin itself reacted to the server
        // becoming ready.
        server.WaitFor("[Hello] The server is ready, and Hello heard it.");
        server.Ask("plugins", "Hello 1.0 by The game's makers");
        server.Ask("hello Ann", "Hello, Ann! Hello's timer has ticked 0 times");
        server.Ask("help hello", "hello [name]  -  Says hello, to show the plugin runs");

        // Deleting the file and reloading must switch the plugin off and take away the command it
        // added, which the next lines check.
        File.Delete(dll);
        // at marks where this reload answered. The second reload's ready line is searched for only
        // from there, because the one printed at start would match as well.
        var at = server.Ask("reload", "Reloaded. No plugins are on.");
        // This is checked right after the answer, so the plugin's off message must be printed
        // before the reload reports.
        Assert.Contains("[Hello] Hello is off.", server.Output);
        server.Ask("hello", "Unknown command \"hello\"");
        File.Copy(Hello, dll);
        server.Ask("reload", "Reloaded. 1 plugin is on: Hello.");
        server.WaitFor("The server is ready, and Hello heard it.", at);
        // With no name given, the greeting names the console, which is the one that asked.
        server.Ask("hello", "Hello, Console!");
    }

    [Fact]
    public void TheMarketSearchesShowsInstallsUpdatesListsRemovesAndRefusesWhatIsNotBought()
    {
        using var central = Central.Start();
        // The market lives in the central service's data folder: libraries go in market/ and the
        // catalog in market.json, which Catalog rewrites so versions can change mid-test.
        var market = Directory.CreateDirectory(Path.Combine(central.Data, "market")).FullName;
        File.Copy(Hello, Path.Combine(market, "HelloPlugin.dll"));
        // The same library is copied under a second file name for the hello-gold entry.
        File.Copy(Hello, Path.Combine(market, "HelloGold.dll"));
        // Both entries share one version. hello costs 0 and hello-gold 499 in eur, which the
        // search shows as 4.99 EUR, so prices are written in hundredths.
        void Catalog(string version) => File.WriteAllText(Path.Combine(central.Data, "market.json"), $$"""
            [{"id":"hello","name":"Hello","version":"{{version}}","author":"Ann","price":0,"summary":"Says hello","file":"HelloPlugin.dll"},
             {"id":"hello-gold","name":"Hello Gold","version":"{{version}}","author":"Ann","price":499,"currency":"eur","summary":"Says hello in gold","file":"HelloGold.dll"}]
            """);
        Catalog("1.0");
        // A newer Hello for the market, built while the server starts.
        var newer = Task.Run(() => Compile("HelloPlugin", """[Game.Plugins.Plugin("Hello", "1.1")] public class Hello : Game.Plugins.Plugin { public override void OnEnable() { } }"""));
        var key = central.Register();
        using var server = Server.Start(central, key).Up();
        var plugins = Path.Combine(server.Home, "plugins");

        server.Ask("market search hello", "2 plugins on the market");
        server.WaitFor("Says hello in gold  (4.99 EUR, by Ann)");
        server.Ask("market search nothing-like-it", "Nothing on the market matches");
        server.Ask("market info hello", "Not installed here");
        // Install is refused because this server's key has not bought hello-gold, and the assert
        // after it shows the file was never written.
        server.Ask("market install hello-gold", "Hello Gold is a paid plugin that this server's owner has not bought.");
        Assert.False(File.Exists(Path.Combine(plugins, "HelloGold.dll")));

        // --reload installs and reloads in one command, so the plugin is running by the time the
        // reload answer arrives.
        var at = server.Ask("market install hello --reload", "Reloaded. 1 plugin is on: Hello.");
        server.Ask("market info hello", "Installed here: 1.0.");
        // The installed 1.0 matches the catalog, so there is nothing to update.
        server.Ask("market update", "Hello 1.0 is the newest there is.");
        // Both the library and the catalog have to change for update to see 1.1. The -r below asks
        // for the same reload as --reload.
        File.WriteAllBytes(Path.Combine(market, "HelloPlugin.dll"), newer.Result);
        Catalog("1.1");
        server.Ask("market update -r", "Reloaded. 1 plugin is on: Hello.");
        // Each listed file shows its market id and version, next to the name and version the
        // running plugin reports.
        server.Ask("market list", "HelloPlugin.dll  -  hello 1.1 from the market, running as Hello 1.1");
        at = server.Ask("market remove hello --reload", "Hello is removed");
        // The reload after a removal prints after the removal answer, so it is searched for only
        // from there.
        server.WaitFor("Reloaded. No plugins are on.", at);
        server.Ask("market list", "The plugins folder has no plugins.");

        using var http = new HttpClient();
        // The central service's stub endpoint records hello-gold as bought for this key. After
        // that the same install is allowed, at the catalog's current 1.1.
        Assert.True(http.PostAsync($"{central.Url}/stub/bought?id=hello-gold&key={key}", null).Result.IsSuccessStatusCode);
        server.Ask("market install hello-gold", "Hello Gold 1.1 is installed as HelloGold.dll");

        // A plugin whose file the market no longer has leaves the others to update.
        server.Ask("market install hello", "Hello 1.1 is installed as HelloPlugin.dll");
        // hello's library disappears from the market, while hello-gold's file gets different bytes
        // from the appended text and the catalog moves to 1.2.
        File.Delete(Path.Combine(market, "HelloPlugin.dll"));
        File.AppendAllText(Path.Combine(market, "HelloGold.dll"), "1.2");
        Catalog("1.2");
        at = server.Ask("market update", "There is no plugin called hello.");
        // hello's failure does not stop hello-gold from updating. Its line may be printed just
        // before the failure answer, so the search starts two lines earlier.
        server.WaitFor("Hello Gold 1.2 is installed as HelloGold.dll", at - 2);
    }

    [Fact]
    public void TheLoaderStartsWhatOthersBuildOnFirstLeavesOutFailuresAndTwinsAndRunsTimers()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        var dir = Directory.CreateDirectory(Path.Combine(home, "plugins")).FullName;
        // Put compiles a library, writes it as name.dll into plugins/ and returns its bytes so
        // later plugins can be compiled against it.
        byte[] Put(string name, string source, params byte[][] uses) { var b = Compile(name, source, uses); File.WriteAllBytes(Path.Combine(dir, name + ".dll"), b); return b; }
        // Alpha comes first by name, but builds on Zeta; Child builds on Boom, which throws as it starts and so leaves nothing behind.
        var zeta = Put("Zeta", """[Game.Plugins.Plugin("Zeta", "2.0")] public class Zeta : Game.Plugins.Plugin { public static bool On; public override void OnEnable() => On = true; }""");
        // Alpha has no Plugin attribute, yet the test expects it listed as Alpha 1.0. It must
        // start after Zeta, or Zeta.On would still be false when it logs.
        Put("Alpha", """public class Alpha : Game.Plugins.Plugin { public override void OnEnable() => Server.Log(Name, "Zeta was on first: " + Zeta.On); }""", zeta);
        // Boom registers a command, an event handler and a timer before it throws. The test then
        // expects none of them to remain: boom is unknown and no [Boom] line ever appears.
        var boom = Put("Boom", """
            public class Boom : Game.Plugins.Plugin
            {
                public override void OnEnable()
                {
                    Server.Command("boom", "/boom", "Goes off", null, (s, a) => s.Reply("bang"));
                    Server.On<Game.Plugins.ServerReadyEvent>(_ => Server.Log(Name, "heard it"));
                    Server.Every(0.1, () => Server.Log(Name, "ticks"));
                    throw new System.Exception("no fuse");
                }
            }
            """);
        Put("Child", """public class Child : Game.Plugins.Plugin { public override void OnEnable() => Server.Log(Name, typeof(Boom).Name); }""", boom);
        // The two plugin names differ only in case, and the test expects the second to be skipped,
        // so names clash regardless of case.
        Put("Twin1", """[Game.Plugins.Plugin("Twin", "1.0")] public class One : Game.Plugins.Plugin { public override void OnEnable() { } }""");
        Put("Twin2", """[Game.Plugins.Plugin("twin", "2.0")] public class Two : Game.Plugins.Plugin { public override void OnEnable() { } }""");
        // The timer callback gets a handle that counts its ticks, and it cancels on the third.
        // config.Set stores a nested map that GetInt reads back through the dotted path
        // limits.max.
        Put("Ticker", """
            public class Ticker : Game.Plugins.Plugin
            {
                public override void OnEnable()
                {
                    Server.Every(0.1, t => { Server.Log(Name, "tick " + t.Count); if (t.Count == 3) t.Cancel(); });
                    Server.Command("oops", "/oops", "Fails", null, (s, a) => throw new System.Exception("oops"));
                    var config = Server.OpenConfig("plugins/ticker.yml");
                    config.Set("limits", new System.Collections.Generic.Dictionary<string, int> { ["max"] = 5 });
                    Server.Log(Name, "max " + config.GetInt("limits.max"));
                }
            }
            """);
        // A file with a .dll name that is not a library has to be skipped with a note rather than
        // stop the loading.
        File.WriteAllText(Path.Combine(dir, "notes.dll"), "not a library");
        using var server = Server.Start(central, central.Register(), home).Up();

        server.WaitFor("[Alpha] Zeta was on first: True");
        server.WaitFor("Plugin Alpha 1.0 is on (builds on Zeta)");
        server.WaitFor("Plugin Boom failed to start and was left out: no fuse");
        server.WaitFor("plugins/Child.dll was left out: it builds on Boom, which did not start");
        server.WaitFor("A plugin called twin is already loaded; skipped the one in Twin2.dll");
        server.WaitFor("plugins/notes.dll is not a .NET library; skipped");
        // Four plugins are on: Zeta, Alpha, Twin from Twin1, and Ticker. Boom failed, Child builds
        // on Boom, Twin2 clashed and notes.dll was not a library.
        server.Ask("plugins", "Plugins (4):");
        server.Ask("boom", "Unknown command \"boom\"");
        // A command whose handler throws still gets a reply on the console.
        server.Ask("oops", "That command ran into a problem.");
        server.WaitFor("[Ticker] max 5");
        server.WaitFor("[Ticker] tick 3");
        // At 0.1 seconds a tick, a second's wait would leave room for about ten more ticks if the
        // cancel had not held.
        Thread.Sleep(1000);
        Assert.DoesNotContain("[Ticker] tick 4", server.Output);
        Assert.DoesNotContain("[Boom]", server.Output);
    }

    /// <summary>A tiny plugin built from source against the plugin API, as its own library.</summary>
    private static byte[] Compile(string name, string source, params byte[][] uses)
    {
        // Compiles against the System*.dll files and netstandard.dll from the core library's
        // folder, the assembly that defines Plugin, and the images of any libraries passed in
        // uses.
        var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        var refs = Directory.GetFiles(runtime, "System*.dll").Append(Path.Combine(runtime, "netstandard.dll")).Append(typeof(Plugin).Assembly.Location)
            .Select(f => (MetadataReference)MetadataReference.CreateFromFile(f)).Concat(uses.Select(u => MetadataReference.CreateFromImage(u)));
        var build = CSharpCompilation.Create(name, [CSharpSyntaxTree.ParseText(source)], refs, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        using var dll = new MemoryStream();
        var result = build.Emit(dll);
        // A failed build fails the test, with the compiler's diagnostics as the message.
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));
        return dll.ToArray();
    }
}
