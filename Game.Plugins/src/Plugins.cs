namespace Game.Plugins;

/// <summary>
/// A structure's repair, before any of it runs. Cancel it to stop the repair; leave the cost as it stands
/// to let the normal one happen.
/// </summary>
public sealed class StructureRepairEvent : CancellablePlayerEvent
{
    /// <summary>The structure repaired.</summary>
    public IStructure Structure { get; internal set; } = null!;
    /// <summary>The wood it takes. Zero, or less, leaves the repair free of wood.</summary>
    public int Wood { get => Cost.GetValueOrDefault("wood"); set { if (value > 0) Cost["wood"] = value; else Cost.Remove("wood"); } }
    /// <summary>The stone it takes. Zero, or less, leaves the repair free of stone.</summary>
    public int Stone { get => Cost.GetValueOrDefault("stone"); set { if (value > 0) Cost["stone"] = value; else Cost.Remove("stone"); } }
    /// <summary>How much of it is mended.</summary>
    public float Mended { get; set; }
    /// <summary>The item put in hand to do it.</summary>
    public string Item { get; internal set; } = null!;
    /// <summary>What the repair will take, in each material - altered freely before the repair is made.</summary>
    public Dictionary<string, int> Cost { get; } = new();
}

/// <summary>A structure's upgrading, before any of it runs. Cancel it to stop it; leave the level and the
/// cost as they stand to let the normal one happen.</summary>
public sealed class StructureUpgradeEvent : CancellablePlayerEvent
{
    /// <summary>The structure upgraded.</summary>
    public IStructure Structure { get; internal set; } = null!;
    /// <summary>The level it's at.</summary>
    public int Level { get; set; }
    /// <summary>What the upgrading will take, in each material - altered freely before it's made.</summary>
    public Dictionary<string, int> Cost { get; } = new();
    /// <summary>The item put in hand to do it.</summary>
    public string Item { get; internal set; } = null!;
    /// <summary>The style it's coming from.</summary>
    public string From { get; internal set; } = "";
    /// <summary>The style it's going to.</summary>
    public string To { get; set; } = "";
}

/// <summary>A structure's style being changed, before any of it runs. Cancel it to stop the change.</summary>
public sealed class StructureStyleEvent : CancellablePlayerEvent
{
    /// <summary>The structure re-skinned.</summary>
    public IStructure Structure { get; internal set; } = null!;
    /// <summary>The item put in hand to do it.</summary>
    public string Item { get; internal set; } = null!;
    /// <summary>The style it's coming from.</summary>
    public string From { get; internal set; } = "";
    /// <summary>The style it's going to.</summary>
    public string To { get; set; } = "";
    /// <summary>What the new style will take, in each material.</summary>
    public Dictionary<string, int> Cost { get; } = new();
    /// <summary>What the old one gives back, in each material.</summary>
    public Dictionary<string, int> Back { get; } = new();
}

/// <summary>A claim's trust being granted to or taken from a player.</summary>
public sealed class ClaimTrustEvent : CancellablePlayerEvent
{
    /// <summary>The claim concerned.</summary>
    public IStructure Structure { get; internal set; } = null!;
    /// <summary>The player's name.</summary>
    public string Target { get; internal set; } = "";
    /// <summary>True when granting the trust, false when taking it back.</summary>
    public bool Trusted { get; internal set; }
}

/// <summary>A worn piece of armour breaking.</summary>
public sealed class ArmorBreakEvent : PlayerEvent
{
    /// <summary>The piece worn.</summary>
    public string Item { get; internal set; } = "";
}

/// <summary>The world's clock changing from one time of day to another. Cancel it to keep the clock as it was.</summary>
public sealed class TimeChangeEvent : CancellableEvent
{
    /// <summary>The time of day it is.</summary>
    public double From { get; internal set; }
    /// <summary>The time of day it's to be.</summary>
    public double To { get; set; }
    /// <summary>Who or what changed it.</summary>
    public string By { get; internal set; } = "";
}

/// <summary>A player's stance changing - moving, sprinting, gliding, swimming, eating, or diving.</summary>
public sealed class PlayerStanceEvent : PlayerEvent
{
    /// <summary>Whether they're moving.</summary>
    public bool Moving { get; internal set; }
    /// <summary>Whether they're sprinting.</summary>
    public bool Running { get; internal set; }
    /// <summary>Whether they're gliding.</summary>
    public bool Gliding { get; internal set; }
    /// <summary>Whether they're in the water.</summary>
    public bool Swimming { get; internal set; }
    /// <summary>Whether they're eating.</summary>
    public bool Eating { get; internal set; }
    /// <summary>Whether they're below the surface.</summary>
    public bool Diving { get; internal set; }
}

/// <summary>A game rule being changed. Cancel it to stop the change from being made.</summary>
public sealed class RuleChangeEvent : CancellableEvent
{
    /// <summary>The rule changed.</summary>
    public string Rule { get; internal set; } = "";
    /// <summary>The value it's changed to.</summary>
    public string Value { get; internal set; } = "";
}

/// <summary>A plugin switched on.</summary>
public sealed class PluginEnableEvent : GameEvent
{
    /// <summary>The plugin switched on, by its name.</summary>
    public string Name { get; internal set; } = "";
    /// <summary>Its version.</summary>
    public string Version { get; internal set; } = "";
}

/// <summary>A plugin switched off.</summary>
public sealed class PluginDisableEvent : GameEvent
{
    /// <summary>The plugin switched off, by its name.</summary>
    public string Name { get; internal set; } = "";
}

/// <summary>A kind of mob - its body, how it's shown and handled, and its drops when it dies.</summary>
public sealed class MobDef
{
    /// <summary>What it's called in game.</summary>
    public string Id { get; set; } = "";
    /// <summary>The name shown for one of its kind.</summary>
    public string Name { get; set; } = "";
    /// <summary>The body's model name.</summary>
    public string Body { get; set; } = "wolf";
    /// <summary>A multiple of how big the body is drawn, 1.0 the size it is.</summary>
    public float Scale { get; set; } = 1f;
    /// <summary>A web #RRGGBB colour for the body.</summary>
    public string Color { get; set; } = "#808080";
    /// <summary>A second such colour.</summary>
    public string Color2 { get; set; } = "#D0D0D0";
    /// <summary>Extra shapes put about its body.</summary>
    public List<ItemShape> Model { get; set; } = new();
    /// <summary>How much health it has.</summary>
    public float Health { get; set; } = 20f;
    /// <summary>Its walking speed.</summary>
    public float WalkSpeed { get; set; } = 1.6f;
    /// <summary>Its running speed.</summary>
    public float RunSpeed { get; set; } = 6f;
    /// <summary>How far it'll reach to hit something.</summary>
    public float Reach { get; set; } = 1.7f;
    /// <summary>The time between its strikes.</summary>
    public float Cooldown { get; set; } = 1f;
    /// <summary>How far it'll see a player.</summary>
    public float Sight { get; set; } = 12f;
    /// <summary>How many stay together.</summary>
    public int Group { get; set; } = 1;
    /// <summary>Stacks a mob drops when it dies, as (item, least, most) triples.</summary>
    public List<(string Item, int Least, int Most)> Drops { get; set; } = new();
    /// <summary>Each item's chance of dropping, from 0 to 1, keyed by the item's id.</summary>
    public Dictionary<string, float> DropChance { get; set; } = new();
    /// <summary>The shallowest depth it spawns at.</summary>
    public float MinDepth { get; set; } = 1f;
    /// <summary>
    /// Leaves every property at its initializer: Body "wolf", Scale 1, Health 20, WalkSpeed 1.6,
    /// RunSpeed 6, Reach 1.7, Cooldown 1, Sight 12, Group 1, MinDepth 1, colours #808080 and
    /// #D0D0D0. Id and Name start as empty strings. Model, Drops and DropChance start as empty
    /// collections, not null.
    /// </summary>
    public MobDef() { }
    /// <summary>
    /// Sets only Id and Name and keeps every other default above. Neither argument is checked, so
    /// an empty or null string is stored as given.
    /// </summary>
    public MobDef(string id, string name) { Id = id; Name = name; }

    /// <summary>
    /// No initializer, so Temper starts at the enum's default value. Damage, SpawnWeight, Coins,
    /// Seats and RideSpeed below start at zero. NightOnly, LivesInCaves, NeedsSaddle, Floats,
    /// Swims, Lands and Shore start at false.
    /// </summary>
    public MobTemper Temper { get; set; }
    /// <summary>The damage its strike deals.</summary>
    public float Damage { get; set; }
    /// <summary>Whether it only comes out at night.</summary>
    public bool NightOnly { get; set; }
    /// <summary>Whether it lives in caves.</summary>
    public bool LivesInCaves { get; set; }
    /// <summary>Its weight among the kinds being spawned.</summary>
    public int SpawnWeight { get; set; }
    /// <summary>Coins it gives when it dies.</summary>
    public int Coins { get; set; }
    /// <summary>How many players it'll carry.</summary>
    public int Seats { get; set; }
    /// <summary>Whether it has to be saddled before it's ridden.</summary>
    public bool NeedsSaddle { get; set; }
    /// <summary>Whether it floats in the water.</summary>
    public bool Floats { get; set; }
    /// <summary>Its riding speed.</summary>
    public float RideSpeed { get; set; }
    /// <summary>The item it gives when it's shorn.</summary>
    public string? Fleece { get; set; }
    /// <summary>
    /// Nullable with no initializer, so it stays null unless set, as Fleece does.
    /// </summary>
    public string? PacksAs { get; set; }

    /// <summary>Whether it moves along the surface of the water.</summary>
    public bool Swims { get; set; }
    /// <summary>Whether it walks on the land.</summary>
    public bool Lands { get; set; }
    /// <summary>Whether it keeps to the shore.</summary>
    public bool Shore { get; set; }
}

/// <summary>A cave as the world is built - where it was put, how it lies, how long, and how deep.</summary>
public sealed record CaveInfo(float X, float Y, float Z, float Yaw, float Length, float Depth);

/// <summary>A deposit as the world is built - its kind, its name, where it is, how deep, how much is left to
/// dig, and whether it's uncovered or mined out.</summary>
public sealed record DepositInfo(string Kind, string Name, float X, float Y, float Z,
    float Depth, float ToDig, bool Uncovered, bool MinedOut);

/// <summary>A mob about to be spawned, cancelable.</summary>
public sealed class MobSpawnEvent : CancellableEvent
{
    /// <summary>The kind being spawned.</summary>
    public string Type { get; internal set; } = "";
    /// <summary>Where it's being spawned.</summary>
    public float X { get; set; }
    /// <summary>Where it's being spawned.</summary>
    public float Y { get; set; }
    /// <summary>Where it's being spawned.</summary>
    public float Z { get; set; }
    /// <summary>What it's spawned by.</summary>
    public string Cause { get; internal set; } = "";
}

/// <summary>A mob that's been spawned.</summary>
public sealed class MobSpawnedEvent : GameEvent
{
    /// <summary>The mob spawned.</summary>
    public IMob Mob { get; internal set; } = null!;
}

/// <summary>A mob about to take a hit, cancelable.</summary>
public sealed class MobDamageEvent : CancellableEvent
{
    /// <summary>The mob hit.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>The player who hit it, or null.</summary>
    public IPlayer? Attacker { get; internal set; }
    /// <summary>The item in hand for it.</summary>
    public string Item { get; internal set; } = null!;
    /// <summary>How much damage it'll take.</summary>
    public float Damage { get; set; }
}

/// <summary>A mob that's died.</summary>
public sealed class MobDeathEvent : GameEvent
{
    /// <summary>The mob died.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>The player who killed it, or null.</summary>
    public IPlayer? Killer { get; internal set; }
    /// <summary>What it drops, as stack counts by item, altered freely before it's dropped.</summary>
    public Dictionary<string, int> Drops { get; internal set; } = new();
    /// <summary>Coins it gives its killer.</summary>
    public int Coins { get; set; }
}

/// <summary>A mob about to target a player, cancelable.</summary>
public sealed class MobTargetEvent : CancellableEvent
{
    /// <summary>The mob making the call.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>The player.</summary>
    public IPlayer Target { get; internal set; } = null!;
    /// <summary>Why it targets them.</summary>
    public string Cause { get; internal set; } = "";
}

/// <summary>A mob about to strike a player, cancelable.</summary>
public sealed class MobAttackEvent : CancellablePlayerEvent
{
    /// <summary>The mob about to strike.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>How much damage it'll deal.</summary>
    public float Damage { get; set; }
}

/// <summary>A mob about to despawn.</summary>
public sealed class MobDespawnEvent : GameEvent
{
    /// <summary>The mob going.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>Why it's going.</summary>
    public string Cause { get; internal set; } = "";
}

/// <summary>A place armour is worn.</summary>
public enum ArmorSlot { None, Head, Body, Legs }

/// <summary>Which button of the pointer was pressed.</summary>
public enum ClickButton { Left, Right }

/// <summary>A player about to use the item in hand on a mob, cancelable.</summary>
public sealed class PlayerInteractEntityEvent : CancellablePlayerEvent
{
    /// <summary>The mob used.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>The item being used.</summary>
    public string Item { get; internal set; } = null!;
    /// <summary>Which button was pressed.</summary>
    public ClickButton Button { get; internal set; } = ClickButton.Right;
    /// <summary>What the interaction does - "none" when nothing.</summary>
    public string Action { get; internal set; } = "none";
    /// <summary>Whether the item was held.</summary>
    public bool Held { get; internal set; }
}

/// <summary>A mob being shorn, cancelable.</summary>
public sealed class MobShearEvent : CancellablePlayerEvent
{
    /// <summary>The mob shorn.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>The item dropped for the shearing.</summary>
    public string Item { get; set; } = "";
    /// <summary>How many of the item.</summary>
    public int Count { get; set; }
}

/// <summary>A mob being saddled, or its saddle being taken off, cancelable.</summary>
public sealed class MobSaddleEvent : CancellablePlayerEvent
{
    /// <summary>The mob saddled.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>True for the saddle coming off, false for its going on.</summary>
    public bool Off { get; internal set; }
}

/// <summary>A player about to be seated on a mob, cancelable.</summary>
public sealed class MobMountEvent : CancellablePlayerEvent
{
    /// <summary>The mob the player's being seated on.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>Which seat.</summary>
    public int Seat { get; internal set; }
}

/// <summary>A player coming off a mob they'd been seated on.</summary>
public sealed class MobDismountEvent : PlayerEvent
{
    /// <summary>The mob the player came off.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>Which seat.</summary>
    public int Seat { get; internal set; }
    /// <summary>Why they came off.</summary>
    public string Cause { get; internal set; } = "";
}

/// <summary>Something being set down in the world, cancelable.</summary>
public sealed class MobSetDownEvent : CancellablePlayerEvent
{
    /// <summary>What's being set down.</summary>
    public string Type { get; internal set; } = "";
    /// <summary>The item it's set down from.</summary>
    public string Item { get; internal set; } = "";
    /// <summary>Where it's set down.</summary>
    public float X { get; internal set; }
    /// <summary>Where it's set down.</summary>
    public float Y { get; internal set; }
    /// <summary>Where it's set down.</summary>
    public float Z { get; internal set; }
}

/// <summary>A mob about to be picked up, cancelable.</summary>
public sealed class MobPickUpEvent : CancellablePlayerEvent
{
    /// <summary>The mob.</summary>
    public IMob Mob { get; internal set; } = null!;
    /// <summary>The item it's taken up as.</summary>
    public string Item { get; internal set; } = "";
}

/// <summary>A player's breath changing this tick, cancelable.</summary>
public sealed class PlayerBreathEvent : CancellableEvent
{
    /// <summary>The player.</summary>
    public IPlayer Player { get; internal set; } = null!;
    /// <summary>The breath they had.</summary>
    public float From { get; internal set; }
    /// <summary>The breath they're set to at the end of this tick - altered freely.</summary>
    public float To { get; set; }
    /// <summary>Whether they're under the water now.</summary>
    public bool Underwater { get; internal set; }
}

/// <summary>A player swinging with the item in hand. Target is set when the swing lands on another player;
/// Mob when it lands on a mob instead.</summary>
public sealed class PlayerSwingEvent : PlayerEvent
{
    /// <summary>The item in hand.</summary>
    public string Item { get; internal set; } = null!;
    /// <summary>The player struck, or null.</summary>
    public IPlayer? Target { get; internal set; }
    /// <summary>The mob struck, or null.</summary>
    public IMob? Mob { get; internal set; }

    /// <summary>Whether the swing hit nothing.</summary>
    public bool Missed => Target == null && Mob == null;
}
