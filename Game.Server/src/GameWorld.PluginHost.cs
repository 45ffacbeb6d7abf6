/*
 * Hosts server plugins. Load reads every .NET library in the plugin folder and indexes it by
 * assembly name. Each library is loaded into its own PluginContext, and when a library references
 * another plugin library, Shared supplies that library's existing copy. Libraries are then started
 * depth-first so that a dependency starts before the libraries that reference it. Each plugin gets
 * a Scope tagged with its name, so the event handlers, commands and timers it registers can be
 * removed together by Forget. Fire dispatches events by priority, Tick runs timers, Run executes
 * commands, and Disable stops plugins in reverse load order.
 */
using System.Numerics;
using System.Reflection;
using Game.Plugins;
using Game.Shared;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    private sealed partial record PluginCommand;

    /// <summary>A timer a plugin schedules. It is cancelled when its plugin is switched off.</summary>
    private sealed class PluginTimer : IRunnable, IDisposable
    {
        public string Plugin = "";
        public double Due, Every;
        public Action? Action;
        public Action<IRunnable>? Own;
        /// <summary>
        /// Remaining runs for a repeating timer. Zero means repeat without limit; a positive value
        /// is counted down by Tick, and the timer dies on the run that brings it to zero.
        /// </summary>
        public int Left;
        public int Count { get; set; }
        /// <summary>
        /// Cancel and Dispose only set this flag. Tick skips dead timers and removes them from the
        /// host's list at the end of its next pass.
        /// </summary>
        public bool Dead;
        public bool Done => Dead;
        public void Cancel() => Dead = true;
        public void Dispose() => Dead = true;
    }

    /// <summary>
    /// The library a plugin runs in.
    /// </summary>
    private sealed class PluginContext : System.Runtime.Loader.AssemblyLoadContext
    {
        private readonly System.Runtime.Loader.AssemblyDependencyResolver _resolver;
        private readonly PluginHost _host;
        /// <summary>
        /// The context cannot be unloaded. The resolver reads the dependency information that sits
        /// next to the plugin file at this path.
        /// </summary>
        public PluginContext(PluginHost host, string path) : base(Path.GetFileNameWithoutExtension(path), isCollectible: false)
        {
            _host = host;
            _resolver = new System.Runtime.Loader.AssemblyDependencyResolver(path);
        }

        /// <summary>
        /// Returning null for the two API libraries makes the runtime fall back to the default
        /// context, so plugins and the server share one copy of those types. Any other plugin
        /// library comes from the host, and anything else is resolved from the plugin's own
        /// dependency list.
        /// </summary>
        protected override Assembly? Load(AssemblyName name)
        {
            if (name.Name is "Game.PluginApi" or "Game.Shared")
                return null;
            if (name.Name != null) {
                // This may start loading another plugin library into a new context of its own.
                Assembly? shared = _host.Shared(name.Name);
                if (shared is not null) return shared;
            }
            string? path = _resolver.ResolveAssemblyToPath(name);
            return path == null ? null : LoadFromAssemblyPath(path);
        }
    }

    /// <summary>
    /// Every dll is read once, and a dependency that turns out to be another plugin is loaded where that plugin
    /// is, so the pair agree on what they pass between them.
    /// </summary>
    private sealed partial class PluginHost(GameWorld w, string dir)
    {
        private readonly GameWorld _w = w;
        private readonly string _dir = dir;
        private static readonly YamlDotNet.Serialization.IDeserializer YamlIn = new YamlDotNet.Serialization.DeserializerBuilder().WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
        private static readonly YamlDotNet.Serialization.ISerializer YamlOut = new YamlDotNet.Serialization.SerializerBuilder().WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance).Build();
        private readonly Dictionary<Type, List<(int Priority, string Plugin, Delegate Action)>> _handlers = [];
        private readonly List<PluginTimer> _timers = [];
        public readonly Dictionary<string, PluginCommand> Commands = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(Plugin Plugin, PluginAttribute Attr)> Loaded = [];
        private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Assembly> _assemblies = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);
        public bool Listens<T>() => _handlers.ContainsKey(typeof(T));

        /// <summary>
        /// Returns the cached assembly for a plugin library, loading it on first request. A name
        /// that has no plugin file gives null, so the caller goes on to normal resolution.
        /// </summary>
        public Assembly? Shared(string name)
        {
            if (_assemblies.TryGetValue(name, out Assembly? loaded)) return loaded;
            if (!_files.TryGetValue(name, out string? path)) return null;
            // A null placeholder is stored before loading starts. A reference cycle that comes
            // back here, or a later request after a failed load, then finds the null and returns
            // it instead of recursing or retrying.
            _assemblies[name] = null;
            try {
                PluginContext context = new(this, path);
                using MemoryStream copy = new(File.ReadAllBytes(path));
                return _assemblies[name] = context.LoadFromStream(copy);
            } catch (Exception e) {
                _w._log.LogError("plugins/{File} could not be loaded: {Error}", Path.GetFileName(path), e.Message);
                return null;
            }
        }

        public void Load()
        {
            Directory.CreateDirectory(_dir);
            // Files are taken in case-insensitive name order. If two files declare the same
            // assembly name, the later file overwrites the earlier entry. A file that is not a
            // .NET library throws, and the file is skipped with a warning.
            foreach (string file in Directory.GetFiles(_dir, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) {
                try { _files[AssemblyName.GetAssemblyName(file).Name ?? Path.GetFileNameWithoutExtension(file)] = file; }
                catch (Exception) { _w._log.LogWarning("plugins/{File} is not a .NET library; skipped", Path.GetFileName(file)); }
            }
            // Every library is loaded before any plugin starts, so a cross-plugin reference can
            // find its target during resolution.
            foreach (string name in _files.Keys.ToList()) Shared(name);
            HashSet<string> done = new(StringComparer.OrdinalIgnoreCase);
            // Libraries are visited in name order. LoadOne first recurses into each referenced
            // plugin library, skipping self-references, so a dependency is enabled before the
            // library that uses it.
            foreach (string name in _files.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList())
                LoadOne(name);

            void LoadOne(string name)
            {
                // The done set stops a library from being enabled twice. It also ends recursion
                // when two libraries reference each other.
                if (!done.Add(name)) return;
                Assembly? assembly = Shared(name);
                if (assembly is null) { _failed.Add(name); return; }
                List<string> needs = [];
                foreach (AssemblyName use in assembly.GetReferencedAssemblies())
                    if (use.Name is { } n && _files.ContainsKey(n) && !n.Equals(name, StringComparison.OrdinalIgnoreCase)) { needs.Add(n); LoadOne(n); }
                Enable(name, assembly, needs);
            }
        }

        /// <summary>Starts the plugins a library holds, unless one it builds on did not start.</summary>
        private void Enable(string name, Assembly assembly, List<string> needs)
        {
            string file = Path.GetFileName(_files[name]);
            // If any dependency failed, this library is marked failed too, so failure spreads down
            // the chain. For example, if A references B and B's OnEnable throws, A is left out and
            // the log names B.
            if (needs.FirstOrDefault(n => _failed.Contains(n) || _assemblies.GetValueOrDefault(n) is null) is { } missing) { _failed.Add(name); _w._log.LogError("plugins/{File} was left out: it builds on {Needs}, which did not start", file, missing); return; }
            try {
                // GetTypes can throw ReflectionTypeLoadException when the library's references do
                // not match. The outer catch reports the first loader error.
                List<Type> found = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(Plugin).IsAssignableFrom(t)).ToList();
                if (found.Count == 0) {
                    // A library with no plugin class gets a warning only if no other loaded
                    // library references it. A pure helper library therefore stays quiet.
                    if (!_assemblies.Values.Any(a => a is not null && a != assembly && a.GetReferencedAssemblies().Any(r => name.Equals(r.Name, StringComparison.OrdinalIgnoreCase))))
                        _w._log.LogWarning("plugins/{File} has no class that inherits Plugin; skipped", file);
                    return;
                }
                foreach (Type type in found) {
                    // Without the attribute, the plugin is named after its class and given version
                    // 1.0.
                    PluginAttribute info = type.GetCustomAttribute<PluginAttribute>() ?? new PluginAttribute(type.Name, "1.0");
                    // Plugin names are compared case-insensitively. The first one loaded keeps the
                    // name.
                    if (Loaded.Any(l => l.Attr.Name.Equals(info.Name, StringComparison.OrdinalIgnoreCase))) { _w._log.LogWarning("A plugin called {Name} is already loaded; skipped the one in {File}", info.Name, file); continue; }
                    Plugin plugin = (Plugin)Activator.CreateInstance(type)!;
                    plugin.Name = info.Name;
                    plugin.DataFolder = Path.Combine(_dir, info.Name);
                    // The Scope carries the plugin's name, and every handler and command
                    // registered through it is tagged with that name.
                    plugin.Server = new Scope(this, info.Name);
                    try { plugin.OnEnable(); }
                    catch (Exception e) { Forget(info.Name); _failed.Add(name); _w._log.LogError("Plugin {Name} failed to start and was left out: {Error}", info.Name, e.Message); continue; }
                    // A plugin joins Loaded only after OnEnable succeeds, so Disable calls
                    // OnDisable only on plugins that started.
                    Loaded.Add((plugin, info));
                    try { _w.Fire(new PluginEnableEvent { Name = info.Name, Version = info.Version }); } catch (Exception f) { _w._log.LogError(f, "Game loop error"); }
                    _w._log.LogInformation("Plugin {Name} {Version}{By} is on{On}", info.Name, info.Version, info.Author.Length > 0 ? " by " + info.Author : "", needs.Count > 0 ? " (builds on " + string.Join(", ", needs) + ")" : "");
                }
            } catch (ReflectionTypeLoadException e) { _failed.Add(name); _w._log.LogError("plugins/{File} could not be loaded. It was probably built for a different server version: {Error}", file, e.LoaderExceptions.FirstOrDefault()?.Message ?? e.Message); }
            catch (Exception e) { _failed.Add(name); _w._log.LogError("plugins/{File} could not be loaded: {Error}", file, e.Message); }
        }

        /// <summary>
        /// Removes every trace of a plugin. Handler lists that become empty are removed so Listens
        /// reports false. Timers are only marked dead here and are dropped on the next Tick.
        /// </summary>
        private void Forget(string plugin)
        {
            foreach (var handlers in _handlers.Values) handlers.RemoveAll(h => h.Plugin == plugin);
            foreach (Type type in _handlers.Where(h => h.Value.Count == 0).Select(h => h.Key).ToList()) _handlers.Remove(type);
            foreach (string command in Commands.Where(c => c.Value.Plugin == plugin).Select(c => c.Key).ToList()) Commands.Remove(command);
            foreach (PluginTimer timer in _timers.Where(t => t.Plugin == plugin)) timer.Dead = true;
        }

        /// <summary>Switch the loaded plugins off, the last loaded first.</summary>
        public void Disable()
        {
            // Going in reverse stops dependents before the libraries they build on. Each step is
            // caught separately, so one failure does not stop the rest.
            foreach ((Plugin plugin, PluginAttribute info) in ((IEnumerable<(Plugin, PluginAttribute)>)Loaded).Reverse()) {
                try { _w.Fire(new PluginDisableEvent { Name = info.Name }); } catch (Exception e) { _w._log.LogError(e, "Game loop error"); }
                try { plugin.OnDisable(); } catch (Exception e) { _w._log.LogError("Plugin {Name} failed while stopping: {Error}", info.Name, e.Message); }
            }
        }

        public void Fire<T>(T ev) where T : GameEvent
        {
            // Lookup uses the static type T exactly. A handler registered for a base event type is
            // not called when a derived type is fired.
            if (!_handlers.TryGetValue(typeof(T), out List<(int, string, Delegate)>? list)) return;
            for (int i = 0; i < list.Count; i++)
            {
                (_, string plugin, Delegate action) = list[i];
                // The list is already sorted by descending priority. An exception is reported
                // against its plugin, and the remaining handlers still run.
                try { ((Action<T>)action)(ev); }
                catch (Exception e) { Complain(plugin, typeof(T).Name, e); }
            }
        }

        /// <summary>An error, said once and against the plugin that made it.</summary>
        public void Complain(string plugin, string where, Exception e) => _w._log.LogError("Plugin {Plugin} failed in {Where}: {Type}: {Error}", plugin, where, e.GetType().Name, e.Message);

        /// <summary>
        /// Each due timer is updated before its callback runs. For example, with Every 2, Left 3
        /// and Due 10, the ticks at 10, 12 and 14 each run it, and the third run marks it dead.
        /// </summary>
        public void Tick(double now)
        {
            for (int i = 0; i < _timers.Count; i++)
            {
                PluginTimer timer = _timers[i];
                // A timer runs at most once per call, however far now has passed Due.
                if (timer.Dead || timer.Due > now) continue;
                if (timer.Every > 0)
                {
                    if (timer.Left != 0 && --timer.Left <= 0) timer.Dead = true;
                    // The next due time is measured from now, not from the old Due, so a late tick
                    // shifts the schedule.
                    timer.Due = now + timer.Every;
                }
                else timer.Dead = true;
                // Own receives the timer itself and takes the place of Action. Count rises before
                // the call, so the callback sees a count that includes the current run.
                try { timer.Count++; if (timer.Own != null) timer.Own(timer); else timer.Action?.Invoke(); }
                catch (Exception e) { Complain(timer.Plugin, "a timer", e); }
            }
            _timers.RemoveAll(t => t.Dead);
        }
        public void Run(string plugin, PluginCommand c, Sender sender, string[] args)
        {
            // A failing command is logged against its plugin, and the sender gets a generic reply
            // in place of the error.
            try { c.Handler(sender, args); }
            catch (Exception e) { Complain(plugin, "/" + c.Name, e); sender.Reply("That command ran into a problem. The server owner can see why in the console."); }
        }

        private sealed partial class Scope(PluginHost h, string plugin) : IServer
        {
            private GameWorld W => h._w;
            private PluginHost _h => h;
            private string _plugin => plugin;
            public string Version => "0.5.0";
            public IReadOnlyList<IPlayer> Players => W._players.Values.Select(W.Handle).ToList();
            public IPlayer? Player(string name) { Player? p = W.Exact(name); return p == null ? null : W.Handle(p); }
            /// <summary>
            /// The list is re-sorted after each add, highest priority first. List.Sort is not
            /// stable, so handlers with equal priority may not keep their registration order.
            /// </summary>
            public void On<T>(Action<T> handler, int priority = 0) where T : GameEvent
            {
                if (!h._handlers.TryGetValue(typeof(T), out var list)) h._handlers[typeof(T)] = list = [];
                list.Add((priority, plugin, handler));
                list.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            }
            public void Command(string name, string usage, string description, string? permission, Action<ICommandSender, string[]> handler)
            {
                // Names are normalised before checking. For example, " /Home" becomes "home".
                name = name.Trim().TrimStart('/').ToLowerInvariant();
                if (name.Length == 0 || name.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_'))
                    throw new ArgumentException("Command names are letters, digits, - and _.");
                if (Array.Exists(Economy.Commands, c => c.Name == name)) throw new ArgumentException("/" + name + " is a built-in command.");
                // A plugin may register one of its own names again and replace it. A name owned by
                // another plugin throws.
                if (h.Commands.TryGetValue(name, out PluginCommand? taken) && taken.Plugin != plugin) throw new ArgumentException($"/{name} already belongs to the plugin {taken.Plugin}.");
                // The usage text gets a leading slash if it lacks one, and the permission is
                // stored in lower case.
                h.Commands[name] = new PluginCommand(plugin, name, usage.StartsWith('/') ? usage : "/" + usage, description, permission?.ToLowerInvariant(), handler);
            }
            public void Broadcast(string message) => W.Broadcast(new NetMsg { T = "chat", Name = "SERVER", Text = message, A = 3 });
            /// <summary>
            /// Runs a command with no sending player. Replies are written to the server log.
            /// </summary>
            public void Console(string command) => W.Command(null, command, text => W._log.LogInformation("{Reply}", text));
            /// <summary>
            /// The setter wraps any value into [0, 1): -0.25 gives 0.75 and 1.5 gives 0.5. Every
            /// player is then sent their stats again.
            /// </summary>
            public double TimeOfDay { get => W._time; set { W._time = ((value % 1 + 1) % 1); foreach (Player p in W._players.Values) W.SendStats(p); } }
            public bool IsNight => Defs.IsNight(W._time);
            /// <summary>
            /// The stored spawn's second component is reported as Z.
            /// </summary>
            public (float X, float Z) Spawn => (W._spawn.X, W._spawn.Y);
            public float GroundAt(float x, float z) => W.Gen.FloorAt(x, z);
            public float BuildHeightLimit => W.BuildTop;
            /// <summary>
            /// The stored bottom value is negated before it is returned.
            /// </summary>
            public float BuildDepthLimit => -W.BuildBottom;
            public float NaturalGroundAt(float x, float z) => W.Gen.NaturalAt(x, z);
            public bool HasCaves => W.Gen.Caves;
            public float GroundAt(float x, float y, float z) => W.Gen.FloorAt(x, y, z);
            public bool IsUnderground(float x, float y, float z) => W.Gen.Under(x, y, z);
            /// <summary>
            /// Returns a value only when caves are enabled and RoofAt finds a roof. The floor is
            /// then taken from BaseAt, not from RoofAt's floor output.
            /// </summary>
            public float? CaveFloorAt(float x, float z) { float floor, roof; return W.Gen.Caves && W.Gen.RoofAt(x, z, out roof, out floor) ? W.Gen.BaseAt(x, z) : null; }
            public float? CaveRoofAt(float x, float z) { float floor, roof; return W.Gen.Caves && W.Gen.RoofAt(x, z, out roof, out floor) ? roof : null; }
            public float DarknessAt(float x, float y, float z) => W.Gen.DarkAt(x, y, z);
            public bool HasBuriedOre => W.Gen.Buried;
            public IReadOnlyList<DepositInfo> Deposits(float x, float z, float radius, string? kind = null) => W.PluginDeposits(x, z, radius, kind);
            /// <summary>
            /// Takes the first deposit, in the order PluginDeposits returns them, that is neither
            /// uncovered nor mined out.
            /// </summary>
            public DepositInfo? NearestDeposit(float x, float z, float radius = 96f, string? kind = null) => W.PluginDeposits(x, z, radius, kind).FirstOrDefault(d => !d.Uncovered && !d.MinedOut);
            public CaveInfo? NearestCave(float x, float z) { Cave? cave = W.Gen.NearestCave(x, z, 2); return cave == null ? null : new CaveInfo(cave.Mouth.X, cave.Mouth.Y, cave.Mouth.Z, cave.MouthYaw, cave.Length, cave.Deepest); }
            public int WorkbenchAt(float x, float y, float z) => W.BenchNear(new Vector3(x, y, z));
            /// <summary>
            /// The mode is matched case-insensitively against ShapeWords, and its index is cast to
            /// LandMode. The two must therefore list their modes in the same order. An unknown mode
            /// throws.
            /// </summary>
            public int ShapeTerrain(float x, float z, float radius, string mode, float amount = .5f, float level = 0) { int i = Array.FindIndex(ShapeWords, w => w.Equals(mode?.Trim(), StringComparison.OrdinalIgnoreCase)); if (i < 0) throw new ArgumentException("\"" + mode + "\" is not a way to shape the ground: use raise, lower, level, smooth or restore."); return W.PluginShape(x, z, radius, (LandMode)i, amount, level); }
            public IReadOnlyList<string> FloraKinds => Flora.Ids;
            public bool PlaceFlora(string kind, float x, float z) => W.PluginFlora(kind, x, z);
            public int ClearFlora(float x, float z, float radius, bool bare = true) => W.PluginClearFlora(x, z, radius, bare, false);
            /// <summary>
            /// Clearing and regrowing share one world call and differ only in the two flags.
            /// </summary>
            public int RegrowFlora(float x, float z, float radius) => W.PluginClearFlora(x, z, radius, false, true);
            public void Particles(Particles particles) => W.Particles(Fx(particles));
            public bool PlaySound(string name, float x, float y, float z, float volume = 1f, float pitch = 1f, float range = 45f) => W.Sound(name, new Vector3(x, y, z), volume, pitch, range);
            public IReadOnlyList<string> Sounds => SoundNames.All;
            /// <summary>
            /// These facades are created once on first use and cached on the world, so every
            /// plugin's Scope shares the same instances.
            /// </summary>
            public IItems Items => W._itemBook ??= new ItemBook(W);
            public IRecipes Recipes => W._recipeBook ??= new RecipeBook(W);
            public IRules Rules => W._rulesFace ??= new RulesFace(W);
            public IWeather Weather => W._weatherFace ??= new WeatherFace(W);
            public IWater Water => W._waterFace ??= new WaterFace(W);
            public IAbilities Abilities => W._abilityBook ??= new AbilityBook(W);
            public IEffects Effects => W._effectBook ??= new EffectBook(W);
            public IBrews Brews => W._brewBook ??= new BrewBook(W);
            public ILevels Levels => W._levelsFace ??= new LevelsFace(W);
            public IBalance Balance => W._balanceFace ??= new BalanceFace(W);
            public IRegions Regions => W._regionsFace ??= new RegionsFace(W);
            /// <summary>
            /// Each read builds a new list of handles.
            /// </summary>
            public IReadOnlyList<IDroppedItem> DroppedItems => W._drops.Values.Select(d => W.Handle(d)).ToList();
            public IReadOnlyList<IMob> Mobs => W._mobs.Values.Select(m => W.Handle(m)).ToList();
            public IMob? Mob(int id) => W._mobs.TryGetValue(id, out Mob? m) ? W.Handle(m) : null;
        }
    }
}
