namespace Game.Plugins;

/// <summary>A registry of abilities.</summary>
public interface IAbilities
{
    /// <summary>Every one registered.</summary>
    IReadOnlyList<AbilityInfo> All { get; }
    /// <summary>One by its id, or null.</summary>
    AbilityInfo? Get(string id);
    /// <summary>Registers one, or replaces the one with its id.</summary>
    void Register(AbilityInfo ability);
    /// <summary>Removes the one with that id, whether one's there.</summary>
    bool Unregister(string id);
    /// <summary>Sets an ability's price, for one level or all of them.</summary>
    void SetPrice(string id, int price, int level = -1);
}

/// <summary>A handle on the game's tunable amounts, by their path.</summary>
public interface IBalance
{
    /// <summary>The root keys.</summary>
    IReadOnlyList<string> Keys { get; }
    /// <summary>Whether there is one at a path.</summary>
    bool Has(string key);
    /// <summary>The number at a path.</summary>
    double Get(string key);
    /// <summary>The game's base value at a path, before a plugin's set.</summary>
    double Usual(string key);
    /// <summary>A note kept beside the value at a path.</summary>
    string Note(string key);
    /// <summary>Sets the number at a path.</summary>
    void Set(string key, double value);
    /// <summary>Resets a path to the game's base value.</summary>
    void Reset(string key);
}

/// <summary>A registry of brews.</summary>
public interface IBrews
{
    /// <summary>Every one registered.</summary>
    IReadOnlyList<BrewDef> All { get; }
    /// <summary>One by its id, or null.</summary>
    BrewDef? Get(string id);
    /// <summary>Adds one.</summary>
    void Add(BrewDef brew);
    /// <summary>Removes the one with that id, whether one's there.</summary>
    bool Remove(string id);
}

/// <summary>Whoever sent a command - a player or the console.</summary>
public interface ICommandSender
{
    string Name { get; }
    /// <summary>The player who sent it, or null for the console.</summary>
    IPlayer? Player { get; }
    bool IsConsole { get; }
    void Reply(string text);
    bool Can(string permission);
}

/// <summary>A plugin's config, read and written by path.</summary>
public interface IConfig
{
    string Path { get; }
    bool Changed { get; }
    bool Has(string path);
    /// <summary>
    /// Each getter takes its fallback as an optional argument, defaulting to "", 0, 0d and false in
    /// turn.
    /// </summary>
    string GetString(string path, string fallback = "");
    int GetInt(string path, int fallback = 0);
    double GetDouble(string path, double fallback = 0d);
    bool GetBool(string path, bool fallback = false);
    IReadOnlyList<string> GetList(string path);
    IReadOnlyList<string> Keys(string path = "");
    /// <summary>
    /// value is typed object, so nothing in this signature limits it to strings, numbers or lists.
    /// </summary>
    void Set(string path, object value);
    void Default(string path, object value);
    void Save();
    void Reload();
}

/// <summary>An item lying dropped in the world.</summary>
public interface IDroppedItem
{
    int Id { get; }
    ItemDef Item { get; }
    /// <summary>
    /// Amount and DespawnIn can be set, unlike the item, the position and the cause.
    /// </summary>
    int Amount { get; set; }
    float X { get; }
    float Y { get; }
    float Z { get; }
    /// <summary>The player who dropped it, or null.</summary>
    IPlayer? DroppedBy { get; }
    string Cause { get; }
    double DespawnIn { get; set; }
    bool Exists { get; }
    void Remove();
}

/// <summary>A registry of effects.</summary>
public interface IEffects
{
    /// <summary>Every one registered.</summary>
    IReadOnlyList<EffectDef> All { get; }
    /// <summary>One by its id, or null.</summary>
    EffectDef? Get(string id);
    /// <summary>Registers one, or replaces the one with its id.</summary>
    void Register(EffectDef effect);
    /// <summary>Removes the one with that id, whether one's there.</summary>
    bool Unregister(string id);
}

/// <summary>Floating text in the world.</summary>
public interface IHologram
{
    string Name { get; }
    float X { get; }
    float Y { get; }
    float Z { get; }
    /// <summary>
    /// The list itself is read-only, so the lines are changed by assigning a whole new list.
    /// </summary>
    IReadOnlyList<string> Lines { get; set; }
    void MoveTo(float x, float y, float z);
    void Remove();
}

/// <summary>A registry of held-item types (see ItemDef).</summary>
public interface IItems
{
    /// <summary>Every one registered.</summary>
    IReadOnlyList<ItemDef> All { get; }
    /// <summary>One by its id, or null.</summary>
    ItemDef? Get(string id);
    /// <summary>Registers one, or replaces the one with its id.</summary>
    void Register(ItemDef item);
    /// <summary>Removes the one with that id, whether one's there.</summary>
    bool Unregister(string id);
}

/// <summary>Levels and the experience they take.</summary>
public interface ILevels
{
    bool Enabled { get; }
    int Max { get; }
    /// <summary>
    /// XpFor and LevelOf work in long, but IPlayer.GiveXp takes an int, so a single grant is
    /// bounded by int.MaxValue while a total can go past it.
    /// </summary>
    long XpFor(int level);
    int LevelOf(long xp);
    int ItemLevel(string item);
    void SetItemLevel(string item, int level);
}

/// <summary>A menu of slots shown to players.</summary>
public interface IMenu
{
    string Id { get; }
    string Title { get; set; }
    int Rows { get; }
    int Size { get; }
    MenuItem? Get(int slot);
    void Set(int slot, MenuItem item);
    /// <summary>
    /// This overload takes the item by string. amount defaults to 1 and name to null, and lore may
    /// be left out entirely, which gives an empty array.
    /// </summary>
    void Set(int slot, string item, int amount = 1, string? name = null, params string[] lore);
    void Fill(MenuItem item);
    void Clear();
    void Open(IPlayer player);
    void Close(IPlayer player);
    void Close();
    IReadOnlyList<IPlayer> Viewers { get; }
    /// <summary>
    /// Both handlers are nullable and settable, so a plugin can clear one by assigning null.
    /// </summary>
    Action<MenuClickEvent>? OnClick { get; set; }
    Action<IPlayer>? OnClose { get; set; }
    bool Exists { get; }
    void Remove();
}

/// <summary>A mob in the world.</summary>
public interface IMob
{
    int Id { get; }
    string Type { get; }
    string TypeName { get; }
    MobTemper Temper { get; }
    string Name { get; set; }
    float X { get; }
    float Y { get; }
    float Z { get; }
    bool IsUnderground { get; }
    float Health { get; set; }
    float MaxHealth { get; }
    IPlayer? Target { get; set; }
    string Cause { get; }
    bool Persistent { get; set; }
    bool Exists { get; }
    /// <summary>
    /// Owner is a nullable string, not an IPlayer.
    /// </summary>
    string? Owner { get; set; }
    bool Saddled { get; set; }
    bool Shorn { get; set; }
    IReadOnlyList<IPlayer> Riders { get; }
    bool Seat(IPlayer player);
    void Unseat();
    void Teleport(float x, float y, float z);
    /// <summary>
    /// Takes only x and z; no height is passed.
    /// </summary>
    bool WalkTo(float x, float z, bool run = false);
    bool Damage(float amount, IPlayer? by = null);
    /// <summary>
    /// level defaults to 1, as it does for IPlayer.AddEffect.
    /// </summary>
    bool AddEffect(string id, float seconds, int level = 1);
    bool RemoveEffect(string id);
    bool HasEffect(string id);
    int EffectLevel(string id);
    IReadOnlyList<ActiveEffect> Effects { get; }
    void Kill();
    void Remove();
    string? Get(string key);
    void Set(string key, string value);
}

/// <summary>A player.</summary>
public interface IPlayer
{
    string Name { get; }
    IReadOnlyList<IStructure> Beds { get; }
    bool IsDead { get; }
    /// <summary>
    /// bedId is optional and defaults to null.
    /// </summary>
    bool Respawn(string? bedId = null);
    string DisplayName { get; set; }
    string Id { get; }
    bool Online { get; }
    float X { get; }
    float Y { get; }
    float Z { get; }
    bool IsUnderground { get; }
    float Health { get; set; }
    float Food { get; set; }
    float Breath { get; set; }
    IMob? Mount { get; }
    void Dismount();
    int Coins { get; set; }
    IReadOnlyList<string> Roles { get; }
    string Tag { get; }
    bool Can(string permission);
    void GiveRole(string role);
    void TakeRole(string role);
    int Count(string item);
    IReadOnlyDictionary<string, int> Inventory { get; }
    void ClearInventory();
    string Held { get; }
    IReadOnlyList<Cosmetic> Cosmetics { get; }
    void RefreshCosmetics();
    string Wearing(ArmorSlot slot);
    float Armor { get; }
    float Yaw { get; }
    bool InCombat { get; }
    double CombatSeconds { get; }
    void EndCombat();
    /// <summary>
    /// cause defaults to "plugin", attacker to null and armor to false. Kill and GiveXp below also
    /// default their cause to "plugin".
    /// </summary>
    void Damage(float amount, string cause = "plugin", IPlayer? attacker = null, bool armor = false);
    void Kill(string cause = "plugin");
    void Drop(string item, int amount);
    string GameMode { get; set; }
    IReadOnlyList<string> Regions { get; }
    void Give(string item, int amount);
    bool HasAbility(string id);
    void GrantAbility(string id);
    void RevokeAbility(string id);
    bool AddEffect(string id, float seconds, int level = 1);
    bool RemoveEffect(string id);
    void ClearEffects();
    IReadOnlyList<ActiveEffect> Effects { get; }
    bool HasEffect(string id);
    int EffectLevel(string id);
    int Level { get; set; }
    long Xp { get; set; }
    void GiveXp(int amount, string cause = "plugin");
    void Message(string text);
    void Toast(string text);
    /// <summary>
    /// A title lasts 3 seconds by default; an ActionBar message lasts 2.5 by default.
    /// </summary>
    void Title(string title, string? subtitle = null, double seconds = 3d);
    bool HudShown(string feature);
    /// <summary>
    /// shown is a nullable bool, so null is accepted as well as true and false.
    /// </summary>
    void SetHud(string feature, bool? shown);
    void ActionBar(string text, double seconds = 2.5);
    /// <summary>
    /// progress defaults to 1 and color to "ember". RemoveBossBar takes the same kind of string id.
    /// </summary>
    void BossBar(string id, string text, double progress = 1d, string color = "ember");
    void RemoveBossBar(string id);
    void Sidebar(string title, params string[] lines);
    string? Get(string key);
    void Set(string key, string value);
    float Pitch { get; }
    void Teleport(float x, float y, float z);
    void Kick(string reason);
    bool Throw(string item, float power = 1f);
    bool IsFishing { get; }
    void StopFishing();
    void Particles(Particles particles);
    bool PlaySound(string name, float volume = 1f, float pitch = 1f);
    /// <summary>
    /// This overload takes a position. volume and pitch default to 1, and range defaults to 45.
    /// </summary>
    bool PlaySound(string name, float x, float y, float z, float volume = 1f, float pitch = 1f, float range = 45f);
}
