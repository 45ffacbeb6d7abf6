/*
 * Scope is the IServer a plugin calls. Most members forward to the world W. Item, mob and region
 * names are trimmed and lowercased, player handles are unwrapped to their players, and bad input
 * becomes null, false or an exception. Timers go into the host's list, and Run, Async callbacks
 * and error reports are queued on W._jobs. That way plugin code and its failures are handled on
 * the tick, not on the caller's thread.
 */
using System.Numerics;
using Game.Plugins;
using Game.Shared;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class GameWorld
{
    private sealed partial class PluginHost
    {
        private sealed partial class Scope : IServer
        {
            public IMob? SpawnMob(string type, float x, float y, float z)
            {
                // A null type becomes an empty string. A null mob from the world is passed back as
                // null, not wrapped in a handle.
                var mob = W.SpawnMob((type ?? "").Trim().ToLowerInvariant(), new Vector3(x, y, z), "plugin");
                return mob == null ? null : W.Handle(mob);
            }

            /// <summary>
            /// Each read builds a new list by converting every registered mob type with ToDef.
            /// </summary>
            public IReadOnlyList<MobDef> MobTypes => W._mobTypes.Values.Select(ToDef).ToList();

            public void RegisterMob(MobDef mob) => W.RegisterMob(mob ?? throw new ArgumentNullException(nameof(mob)));

            public void UnregisterMob(string id) => W.UnregisterMob(id);

            /// <summary>
            /// The thrower is passed only for an online PlayerHandle. Any other or offline player
            /// makes it an ownerless throw, and the same holds for Explode.
            /// </summary>
            public bool Throw(string item, float x, float y, float z, float vx, float vy, float vz, IPlayer? by = null)
                => W.PluginThrow(item, new Vector3(x, y, z), new Vector3(vx, vy, vz),
                    by is PlayerHandle h && h.Online ? h.P : null);

            public bool Explode(float x, float y, float z, float radius, float damage, IPlayer? by = null, float pieceDamage = -1)
                => W.PluginBlast(new Vector3(x, y, z), radius, damage, pieceDamage,
                    by is PlayerHandle h && h.Online ? h.P : null);

            public IReadOnlyList<CatchDef> Catches => W._catches.ToList();
            public void AddCatch(string item, int weight, float minDepth = 0) => W.AddCatch(item, weight, minDepth);
            public bool RemoveCatch(string item) => W.RemoveCatch(item);

            public void DropItem(string item, int amount, float x, float y, float z)
            {
                item = (item ?? "").Trim().ToLowerInvariant();
                if (W.Item(item) == null) throw new ArgumentException($"Unknown item \"{item}\".");
                // The amount is clamped before spawning, so -5 becomes 0 and 2,000,000 becomes
                // 1,000,000. The item is checked after it is normalised, so the error names the
                // cleaned-up id.
                W.SpawnDrop(item, Math.Clamp(amount, 0, 1_000_000), new Vector3(x, y, z), null, "plugin");
            }

            public string Name => W.ServerName;
            public string? Motd
            {
                get => W._motdPlugin ?? W._motdOwner;
                // The text is clipped to 120 characters. Setting null clears the plugin's message,
                // so the getter falls back to the owner's. Resetting _infoBeat to 0 is part of
                // every set.
                set { W._motdPlugin = value == null ? null : GameWorld.Clip(value, 120); W._infoBeat = 0; }
            }
            public double Uptime => W.Now;

            public IStructure? Structure(string id)
                => id != null && W._structById.TryGetValue(id, out var s) ? W.Handle(s) : null;

            public IStructure? ClaimAt(float x, float z)
                => float.IsFinite(x + z) && W.ClaimAt(x, z) is { } c ? W.Handle(c) : null;

            public IReadOnlyList<IStructure> Structures(float x, float z, float radius)
                => W.StructuresNear(x, z, radius);

            public IStructure? Build(string piece, float x, float y, float z, int rot = 0, IPlayer? owner = null)
                => W.BuildFor(piece, x, y, z, rot, owner is PlayerHandle h ? h.P : null);

            public IStructure? BuildAt(string piece, float x, float y, float z, float yaw = 0,
                IStructure? snapTo = null, IPlayer? owner = null)
                => W.BuildAtFor(piece, x, y, z, yaw, snapTo, owner is PlayerHandle h ? h.P : null);

            public IStructure? Link(string piece, float ax, float ay, float az, float bx, float by, float bz, IPlayer? owner = null)
                => W.LinkFor(piece, ax, ay, az, bx, by, bz, owner is PlayerHandle h ? h.P : null);

            public IMenu CreateMenu(string title, int rows = 3) => W.NewMenu(_plugin, title, rows);

            public IHologram Hologram(float x, float y, float z, params string[] lines)
                => W.NewHolo(x, y, z, lines);

            public IHologram? Hologram(string name) => W.NamedHolo(name);

            public IReadOnlyList<IHologram> Holograms => W._holos.Values.ToList();

            public void BossBar(string id, string text, double progress = 1, string color = "ember")
                => W.SetBar(id, text, progress, color, false);

            public void RemoveBossBar(string id)
            {
                // Bars marked Saved are left in place. A null or unknown id does nothing.
                if (id != null && W._bars.TryGetValue(id, out var b) && !b.Saved) W.RemoveBar(id);
            }

            public void Title(string title, string? subtitle = null, double seconds = 3)
                => W.Broadcast(GameWorld.TitleMsg(title, subtitle, seconds));

            public T LoadJson<T>(string path) where T : class, new() => W.LoadJson<T>(_plugin, path);
            public void SaveJson<T>(string path, T value) where T : class => GameWorld.SaveJson(path, value);

            public T? Plugin<T>() where T : Plugins.Plugin
                => _h.Loaded.Select(l => l.Plugin).OfType<T>().FirstOrDefault();

            public IReadOnlyList<string> Plugins => _h.Loaded.Select(l => l.Attr.Name).ToList();

            private IDisposable Timer(double seconds, double every, Action action)
            {
                // A negative delay is clamped to 0, so it is due at once. After passes every as 0.
                var t = new PluginTimer { Due = W.Now + Math.Max(0, seconds), Every = every, Action = action, Plugin = _plugin };
                _h._timers.Add(t);
                return t;
            }
            /// <summary>
            /// Every(seconds, action) is Repeat with times 0.
            /// </summary>
            public IRunnable Every(double seconds, Action<IRunnable> action) => Repeat(0, seconds, action);

            public IRunnable Repeat(int times, double seconds, Action<IRunnable> action)
            {
                // The interval is floored at 0.05 seconds, so 0.01 becomes 0.05. The first run
                // comes one interval from now. Timer instead uses the given delay for the first
                // run.
                var every = Math.Max(0.05, seconds);
                var t = new PluginTimer
                {
                    Due = W.Now + every, Every = every, Own = action ?? throw new ArgumentNullException(nameof(action)),
                    Left = Math.Max(0, times), Plugin = _plugin
                };
                _h._timers.Add(t);
                return t;
            }

            public void Async(Action work, Action? then = null) => Async<object?>(() => { work(); return null; }, _ => then?.Invoke());

            // Runs work on a pool thread and hands its answer back on the tick. Only the
            // callback is on the tick; the work does not block it. The pool thread must
            // not take or touch anything of the game's own.
            public void Async<T>(Func<T> work, Action<T> then)
            {
                // Only work is checked for null. A null then is allowed and skipped by the ?.
                // call.
                ArgumentNullException.ThrowIfNull(work);
                Task.Run(() =>
                {
                    T made;
                    try { made = work(); }
                    catch (Exception e) { W._jobs.Enqueue(() => _h.Complain(_plugin, "Async work", e)); return; }
                    W._jobs.Enqueue(() =>
                    {
                        // If the plugin host has been replaced since the work started, the result
                        // is dropped and then is not called.
                        if (!ReferenceEquals(W._plugins, _h)) return;
                        try { then?.Invoke(made); } catch (Exception e) { _h.Complain(_plugin, "Async", e); }
                    });
                });
            }
            public Plugins.IConfig OpenConfig(string path) => new PluginConfig(path, _plugin, W._log);
            public IDisposable After(double seconds, Action action) => Timer(seconds, 0, action);
            /// <summary>
            /// The repeat interval is floored at 0.05, but the first run is due after seconds,
            /// clamped at 0. So Every(0, a) is due at once and then every 0.05 seconds.
            /// </summary>
            public IDisposable Every(double seconds, Action action) => Timer(seconds, Math.Max(0.05, seconds), action);

            public void Run(Action action)
                => W._jobs.Enqueue(() =>
                {
                    // Each queued action is wrapped on its own, so one plugin's exception is
                    // reported without stopping the other jobs.
                    try { action(); } catch (Exception e) { _h.Complain(_plugin, "Run", e); }
                });

            public void Log(string plugin, string message) => W._log.LogInformation("[{Plugin}] {Message}", plugin, message);

            // Reading a file the player typo'd must not crash the plugin out of its
            // hook, so a bad file is logged and the type's own defaults are used.
            public T LoadYaml<T>(string path) where T : class, new()
            {
                if (!File.Exists(path))
                {
                    // First run: write the defaults out so the player has something to open.
                    var made = new T();
                    SaveYaml(path, made);
                    return made;
                }
                // A file that deserializes to null also falls back to a new T.
                try { return YamlIn.Deserialize<T>(File.ReadAllText(path)) ?? new T(); }
                catch (Exception e)
                {
                    W._log.LogError("[{Plugin}] {File} has a mistake in it, so the defaults are used: {Error}",
                        _plugin, Path.GetFileName(path), e.Message);
                    return new T();
                }
            }

            public void SaveYaml<T>(string path, T value) where T : class
            {
                // The directory of the full path is created first, so writing into a folder that
                // does not exist yet does not fail.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(path, YamlOut.Serialize(value));
            }
        }
    }
}
