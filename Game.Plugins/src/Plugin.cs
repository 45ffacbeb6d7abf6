namespace Game.Plugins;

/// <summary>
/// What a plugin derives from. The server makes one with its public parameterless constructor, sets
/// Name, DataFolder and Server, then calls OnEnable.
/// </summary>
public abstract class Plugin
{
    /// <summary>The plugin's name, from its [Plugin] attribute or its class.</summary>
    public string Name { get; internal set; } = "";
    /// <summary>plugins/&lt;Name&gt;, the place for its own files. It is not made until the plugin makes it.</summary>
    public string DataFolder { get; internal set; } = "";
    /// <summary>The server, as this plugin is dealt it.</summary>
    public IServer Server { get; internal set; } = null!;
    /// <summary>Runs once the plugin is loaded. A throw here leaves the plugin out.</summary>
    public abstract void OnEnable();
    /// <summary>Runs when the plugins are switched off for a reload, the last loaded first.</summary>
    public virtual void OnDisable() { }
}

/// <summary>A plugin's name and version, and who made it. Without it, a plugin is named after its class, version "1.0".</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PluginAttribute : Attribute
{
    public string Name { get; }
    public string Version { get; }
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public PluginAttribute(string name, string version) { Name = name; Version = version; }
}

/// <summary>A repeating timer, handed to its own callback so it can stop itself.</summary>
public interface IRunnable
{
    /// <summary>How many times it has run, this run included.</summary>
    int Count { get; }
    bool Done { get; }
    void Cancel();
}

/// <summary>Text shared by the plugins and the server.</summary>
public static class Text
{
    /// <summary>Takes the styling out of a line; the server puts its own in.</summary>
    public static Func<string, string> Stripper { get; internal set; } = s => s;
    /// <summary>The line as plain text, without its styling.</summary>
    public static string Strip(string text) => Stripper(text);
}

/// <summary>The server, as one plugin sees it. Listeners, commands and timers it adds are that plugin's.</summary>
public interface IServer
{
    string Version { get; }
    string Name { get; }
    /// <summary>The message of the day. Null clears the plugin's, and the owner's shows again.</summary>
    string? Motd { get; set; }
    /// <summary>Seconds since the world started.</summary>
    double Uptime { get; }
    IReadOnlyList<IPlayer> Players { get; }
    /// <summary>An online player by name, or null.</summary>
    IPlayer? Player(string name);
    /// <summary>Listens for one exact type of event. Higher priority runs first.</summary>
    void On<T>(Action<T> handler, int priority = 0) where T : GameEvent;
    /// <summary>Adds a command. A null permission lets anyone use it.</summary>
    void Command(string name, string usage, string description, string? permission, Action<ICommandSender, string[]> handler);
    void Broadcast(string message);
    /// <summary>Runs a line as the console would.</summary>
    void Console(string command);
    void Title(string title, string? subtitle = null, double seconds = 3);
    void BossBar(string id, string text, double progress = 1, string color = "ember");
    void RemoveBossBar(string id);
    void Log(string plugin, string message);

    /// <summary>The time of day, 0 to 1.</summary>
    double TimeOfDay { get; set; }
    bool IsNight { get; }
    (float X, float Z) Spawn { get; }
    float GroundAt(float x, float z);
    float GroundAt(float x, float y, float z);
    float NaturalGroundAt(float x, float z);
    float BuildHeightLimit { get; }
    float BuildDepthLimit { get; }
    bool HasCaves { get; }
    bool IsUnderground(float x, float y, float z);
    float? CaveFloorAt(float x, float z);
    float? CaveRoofAt(float x, float z);
    float DarknessAt(float x, float y, float z);
    CaveInfo? NearestCave(float x, float z);
    bool HasBuriedOre { get; }
    IReadOnlyList<DepositInfo> Deposits(float x, float z, float radius, string? kind = null);
    DepositInfo? NearestDeposit(float x, float z, float radius = 96f, string? kind = null);
    /// <summary>The workbench level reached at a spot, 0 for none.</summary>
    int WorkbenchAt(float x, float y, float z);
    /// <summary>Raises, lowers, levels, smooths or restores the ground in a circle.</summary>
    int ShapeTerrain(float x, float z, float radius, string mode, float amount = .5f, float level = 0);
    IReadOnlyList<string> FloraKinds { get; }
    bool PlaceFlora(string kind, float x, float z);
    int ClearFlora(float x, float z, float radius, bool bare = true);
    int RegrowFlora(float x, float z, float radius);
    void Particles(Particles particles);
    bool PlaySound(string name, float x, float y, float z, float volume = 1f, float pitch = 1f, float range = 45f);
    IReadOnlyList<string> Sounds { get; }

    IItems Items { get; }
    IRecipes Recipes { get; }
    IRules Rules { get; }
    IWeather Weather { get; }
    IWater Water { get; }
    IAbilities Abilities { get; }
    IEffects Effects { get; }
    IBrews Brews { get; }
    ILevels Levels { get; }
    IBalance Balance { get; }
    IRegions Regions { get; }

    IReadOnlyList<IDroppedItem> DroppedItems { get; }
    void DropItem(string item, int amount, float x, float y, float z);
    bool Throw(string item, float x, float y, float z, float vx, float vy, float vz, IPlayer? by = null);
    bool Explode(float x, float y, float z, float radius, float damage, IPlayer? by = null, float pieceDamage = -1);
    IReadOnlyList<CatchDef> Catches { get; }
    void AddCatch(string item, int weight, float minDepth = 0);
    bool RemoveCatch(string item);

    IReadOnlyList<IMob> Mobs { get; }
    IMob? Mob(int id);
    IMob? SpawnMob(string type, float x, float y, float z);
    IReadOnlyList<MobDef> MobTypes { get; }
    void RegisterMob(MobDef mob);
    void UnregisterMob(string id);

    IStructure? Structure(string id);
    IStructure? ClaimAt(float x, float z);
    IReadOnlyList<IStructure> Structures(float x, float z, float radius);
    IStructure? Build(string piece, float x, float y, float z, int rot = 0, IPlayer? owner = null);
    /// <summary>Builds at a free position and turn, on the grid of snapTo when one is given.</summary>
    IStructure? BuildAt(string piece, float x, float y, float z, float yaw = 0, IStructure? snapTo = null, IPlayer? owner = null);
    /// <summary>Builds a span, such as a wire or a belt, from one point to another.</summary>
    IStructure? Link(string piece, float ax, float ay, float az, float bx, float by, float bz, IPlayer? owner = null);

    IMenu CreateMenu(string title, int rows = 3);
    IHologram Hologram(float x, float y, float z, params string[] lines);
    IHologram? Hologram(string name);
    IReadOnlyList<IHologram> Holograms { get; }

    /// <summary>Another loaded plugin of that class, or null.</summary>
    T? Plugin<T>() where T : Plugin;
    /// <summary>The names of the loaded plugins.</summary>
    IReadOnlyList<string> Plugins { get; }

    /// <summary>Runs the action once, after so many seconds.</summary>
    IDisposable After(double seconds, Action action);
    /// <summary>Runs the action every so many seconds, the first time after that long.</summary>
    IDisposable Every(double seconds, Action action);
    IRunnable Every(double seconds, Action<IRunnable> action);
    /// <summary>Runs the action so many times (0 for no end), one interval apart.</summary>
    IRunnable Repeat(int times, double seconds, Action<IRunnable> action);
    /// <summary>Runs the action on the game's thread.</summary>
    void Run(Action action);
    /// <summary>Runs the work off the game's thread, and then back on it.</summary>
    void Async(Action work, Action? then = null);
    void Async<T>(Func<T> work, Action<T> then);

    IConfig OpenConfig(string path);
    T LoadYaml<T>(string path) where T : class, new();
    void SaveYaml<T>(string path, T value) where T : class;
    T LoadJson<T>(string path) where T : class, new();
    void SaveJson<T>(string path, T value) where T : class;
}
