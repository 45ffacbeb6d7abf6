namespace Game.Plugins;

/// <summary>Anything the server tells the plugins about. A handler is called for the exact type it listens for.</summary>
public abstract class GameEvent { }

/// <summary>An event a plugin can call off. The reason, when one is given, is shown to whoever asked.</summary>
public abstract class CancellableEvent : GameEvent
{
    public bool Cancelled { get; set; }
    public string? Reason { get; set; }
}

/// <summary>Something a player did or had happen to them.</summary>
public abstract class PlayerEvent : GameEvent
{
    public IPlayer Player { get; internal set; } = null!;
}

/// <summary>Something a player is about to do, which a plugin can call off.</summary>
public abstract class CancellablePlayerEvent : CancellableEvent
{
    public IPlayer Player { get; internal set; } = null!;
}

/// <summary>A player buying an ability.</summary>
public sealed class AbilityBuyEvent : CancellablePlayerEvent
{
    public string Ability { get; internal set; } = "";
    /// <summary>The coins it costs. Below 0 counts as 0.</summary>
    public int Price { get; set; }
}

/// <summary>A player has bought an ability.</summary>
public sealed class AbilityBoughtEvent : PlayerEvent
{
    public string Ability { get; internal set; } = "";
    public int Price { get; internal set; }
}

/// <summary>A player using an ability.</summary>
public sealed class AbilityUseEvent : CancellablePlayerEvent
{
    public string Ability { get; internal set; } = "";
    public float Pitch { get; internal set; }
}

/// <summary>Tunable amounts changed.</summary>
public sealed class BalanceChangeEvent : GameEvent
{
    /// <summary>The paths changed.</summary>
    public IReadOnlyList<string> Keys { get; internal set; } = [];
}

/// <summary>A bed is gone.</summary>
public sealed class BedLostEvent : GameEvent
{
    /// <summary>Its owner, when online.</summary>
    public IPlayer? Owner { get; internal set; }
    public string OwnerName { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>A bed being set or renamed. Called off, a placed bed stays but wakes nobody.</summary>
public sealed class BedSetEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Name { get; set; } = "";
    /// <summary>Whether its owner wakes at it.</summary>
    public bool Wake { get; set; }
    /// <summary>True when it was just placed.</summary>
    public bool Placed { get; internal set; }
}

/// <summary>A belt taking a stack in.</summary>
public sealed class BeltCollectEvent : CancellableEvent
{
    public IStructure Belt { get; internal set; } = null!;
    /// <summary>The piece it takes from, or null for the ground.</summary>
    public IStructure? From { get; internal set; }
    public string Item { get; internal set; } = "";
    public int Amount { get; internal set; }
}

/// <summary>A belt handing a stack on.</summary>
public sealed class BeltDeliverEvent : CancellableEvent
{
    public IStructure Belt { get; internal set; } = null!;
    /// <summary>The piece it hands to, or null to drop it.</summary>
    public IStructure? To { get; internal set; }
    public string Item { get; internal set; } = "";
    public int Amount { get; internal set; }
}

/// <summary>A brew finishing.</summary>
public sealed class BrewEvent : CancellableEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Brew { get; internal set; } = "";
    public string Output { get; set; } = "";
    public int Amount { get; set; }
}

/// <summary>A bucket being filled.</summary>
public sealed class BucketFillEvent : CancellablePlayerEvent
{
    /// <summary>The tank it is filled from, or null for open water.</summary>
    public IStructure? Structure { get; internal set; }
    public float Litres { get; internal set; }
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>A bucket being poured.</summary>
public sealed class BucketPourEvent : CancellablePlayerEvent
{
    /// <summary>The tank it is poured into, or null for the ground.</summary>
    public IStructure? Structure { get; internal set; }
    public float Litres { get; internal set; }
    /// <summary>How far the ground around is wetted.</summary>
    public float Wets { get; set; }
    /// <summary>How long it stays wet.</summary>
    public float Seconds { get; set; }
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>A campfire lighting or going out.</summary>
public sealed class CampfireStateEvent : CancellableEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public bool Lit { get; internal set; }
    public string Cause { get; internal set; } = "";
}

/// <summary>A claim starting an upgrade to the next tier.</summary>
public sealed class ClaimUpgradeStartEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string From { get; internal set; } = "";
    public string To { get; internal set; } = "";
    public double Seconds { get; set; }
    /// <summary>What it takes, in each item - altered freely.</summary>
    public Dictionary<string, int> Cost { get; } = new();
}

/// <summary>A claim finished its upgrade.</summary>
public sealed class ClaimUpgradeDoneEvent : GameEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Owner { get; internal set; } = "";
    public string From { get; internal set; } = "";
    public string To { get; internal set; } = "";
    public float Radius { get; internal set; }
}

/// <summary>A player is out of combat.</summary>
public sealed class CombatEndEvent : PlayerEvent { }

/// <summary>A player left during a fight. Called off, nothing is dropped.</summary>
public sealed class CombatLogEvent : CancellablePlayerEvent
{
    public string? Opponent { get; internal set; }
}

/// <summary>A player being tagged in combat.</summary>
public sealed class CombatTagEvent : CancellablePlayerEvent
{
    public IPlayer Opponent { get; internal set; } = null!;
    public double Seconds { get; set; }
}

/// <summary>A line typed at the console.</summary>
public sealed class ConsoleCommandEvent : CancellableEvent
{
    public string Command { get; internal set; } = "";
    public string[] Args { get; internal set; } = [];
}

/// <summary>A player closed a container.</summary>
public sealed class ContainerCloseEvent : PlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
}

/// <summary>A crop grew a stage, or wilted.</summary>
public sealed class CropGrowEvent : GameEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Crop { get; internal set; } = "";
    public int Stage { get; internal set; }
    public bool Ripe { get; internal set; }
    public bool Wilted { get; internal set; }
}

/// <summary>A crop being harvested.</summary>
public sealed class CropHarvestEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Crop { get; internal set; } = "";
    public string Item { get; set; } = "";
    public int Amount { get; set; }
}

/// <summary>A crop being planted.</summary>
public sealed class CropPlantEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Crop { get; internal set; } = "";
}

/// <summary>The day has begun.</summary>
public sealed class DayStartEvent : GameEvent { }

/// <summary>An effect ended on a player or a mob.</summary>
public sealed class EffectEndEvent : GameEvent
{
    public IPlayer? Player { get; internal set; }
    public IMob? Mob { get; internal set; }
    public string Effect { get; internal set; } = "";
    public int Level { get; internal set; }
    public string Cause { get; internal set; } = "";
}

/// <summary>An effect being put on a player or a mob.</summary>
public sealed class EffectStartEvent : CancellableEvent
{
    public IPlayer? Player { get; internal set; }
    public IMob? Mob { get; internal set; }
    public string Effect { get; internal set; } = "";
    public float Seconds { get; set; }
    public int Level { get; set; }
    public string Cause { get; internal set; } = "";
    public string? Item { get; internal set; }
    public IPlayer? By { get; internal set; }
}

/// <summary>An effect running on a player or a mob, each second.</summary>
public sealed class EffectTickEvent : GameEvent
{
    public IPlayer? Player { get; internal set; }
    public IMob? Mob { get; internal set; }
    public string Effect { get; internal set; } = "";
    public int Level { get; internal set; }
    public float SecondsLeft { get; internal set; }
}

/// <summary>An explosion about to go off.</summary>
public sealed class ExplosionEvent : CancellableEvent
{
    /// <summary>Who set it off, or null.</summary>
    public IPlayer? Player { get; internal set; }
    public string? Item { get; internal set; }
    public string Cause { get; internal set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Radius { get; set; }
    public float Damage { get; set; }
    /// <summary>The damage to built pieces.</summary>
    public float PieceDamage { get; set; }
}

/// <summary>Something bites on a player's line.</summary>
public sealed class FishBiteEvent : PlayerEvent
{
    public string Item { get; set; } = "";
    /// <summary>How long the bite lasts.</summary>
    public double Seconds { get; set; }
    public float X { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>Flasks being filled.</summary>
public sealed class FlaskFillEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    /// <summary>How many. A plugin may lower it but not raise it.</summary>
    public int Amount { get; set; }
    public string Output { get; set; } = "";
}

/// <summary>Water about to flood a point.</summary>
public sealed class FloodEvent : CancellableEvent
{
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    /// <summary>"sea", "lake" or "river".</summary>
    public string From { get; internal set; } = "";
    public LakeInfo? Lake { get; internal set; }
}

/// <summary>A furnace burning a piece of fuel.</summary>
public sealed class FurnaceFuelEvent : CancellableEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Item { get; internal set; } = "";
    public float Seconds { get; set; }
}

/// <summary>A player lighting a fuse.</summary>
public sealed class FuseLitEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    /// <summary>The item used up to light it, or null.</summary>
    public string? Lighter { get; internal set; }
    public float Seconds { get; set; }
}

/// <summary>A player's game mode being changed.</summary>
public sealed class GameModeEvent : CancellablePlayerEvent
{
    public string Mode { get; internal set; } = "";
}

/// <summary>A piece of armour being put on or taken off.</summary>
public sealed class ItemEquipEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    public ArmorSlot Slot { get; internal set; }
    public bool Equip { get; internal set; }
}

/// <summary>A player took another item in hand.</summary>
public sealed class ItemHoldEvent : PlayerEvent
{
    public string Item { get; internal set; } = "";
}

/// <summary>A lake's fill changing.</summary>
public sealed class LakeLevelEvent : CancellableEvent
{
    public LakeInfo Lake { get; internal set; } = null!;
    public float From { get; internal set; }
    public float To { get; set; }
    public string Cause { get; internal set; } = "";
}

/// <summary>Lightning about to strike.</summary>
public sealed class LightningStrikeEvent : CancellableEvent
{
    public IPlayer? Player { get; internal set; }
    public IMob? Mob { get; internal set; }
    public IStructure? Structure { get; internal set; }
    /// <summary>What it strikes.</summary>
    public string Target { get; internal set; } = "";
    public string Cause { get; internal set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Damage { get; set; }
    public float Radius { get; set; }
}

/// <summary>A machine started or stopped running.</summary>
public sealed class MachineStateEvent : GameEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public bool Running { get; internal set; }
}

/// <summary>A player switching a machine.</summary>
public sealed class MachineSwitchEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    /// <summary>True when it is being switched on.</summary>
    public bool On { get; internal set; }
}

/// <summary>A click in a plugin's menu.</summary>
public sealed class MenuClickEvent : PlayerEvent
{
    public IMenu Menu { get; internal set; } = null!;
    /// <summary>The slot, or -1 for an item from the bag.</summary>
    public int Slot { get; internal set; }
    public MenuItem? Item { get; internal set; }
    public string? BagItem { get; internal set; }
    public bool Right { get; internal set; }
    public bool Shift { get; internal set; }
}

/// <summary>A player closed a plugin's menu.</summary>
public sealed class MenuCloseEvent : PlayerEvent
{
    public IMenu Menu { get; internal set; } = null!;
}

/// <summary>A plugin's menu being opened to a player.</summary>
public sealed class MenuOpenEvent : CancellablePlayerEvent
{
    public IMenu Menu { get; internal set; } = null!;
}

/// <summary>The night has begun.</summary>
public sealed class NightStartEvent : GameEvent { }

/// <summary>A resource node grew back.</summary>
public sealed class NodeRespawnEvent : GameEvent
{
    public string Kind { get; internal set; } = "";
    public float X { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>A deposit of ore being uncovered.</summary>
public sealed class OreUncoverEvent : CancellableEvent
{
    /// <summary>Who uncovered it, or null.</summary>
    public IPlayer? Player { get; internal set; }
    public string Kind { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    public float Depth { get; internal set; }
    public bool MinedOut { get; internal set; }
}

/// <summary>A picture's link being changed.</summary>
public sealed class PictureChangeEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string? Url { get; set; }
}

/// <summary>A player about to hit another.</summary>
public sealed class PlayerAttackEvent : CancellablePlayerEvent
{
    public IPlayer Target { get; internal set; } = null!;
    public string? Item { get; internal set; }
    public float Damage { get; set; }
}

/// <summary>A player being banned or unbanned.</summary>
public sealed class PlayerBanEvent : CancellableEvent
{
    public string Name { get; internal set; } = "";
    public bool Banned { get; internal set; }
    public string? BanReason { get; set; }
    public string By { get; internal set; } = "";
}

/// <summary>A player casting a line.</summary>
public sealed class PlayerCastEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    public float X { get; internal set; }
    public float Z { get; internal set; }
    public float Depth { get; internal set; }
    /// <summary>Seconds till a bite.</summary>
    public double Wait { get; set; }
}

/// <summary>A player landing a catch.</summary>
public sealed class PlayerCatchEvent : CancellablePlayerEvent
{
    public string Item { get; set; } = "";
    public int Amount { get; set; }
    public float X { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>A player's chat line.</summary>
public sealed class PlayerChatEvent : CancellablePlayerEvent
{
    public string Message { get; set; } = "";
    /// <summary>A template with {name}, {message}, {tag} and {player}, or null.</summary>
    public string? Format { get; set; }
    /// <summary>Who gets it - altered freely.</summary>
    public List<IPlayer> Recipients { get; } = new();
}

/// <summary>A player's coins changing.</summary>
public sealed class PlayerCoinsEvent : PlayerEvent
{
    public int Before { get; internal set; }
    public int After { get; set; }
    public string Cause { get; internal set; } = "";
}

/// <summary>A player typed a command.</summary>
public sealed class PlayerCommandEvent : CancellablePlayerEvent
{
    public string Command { get; internal set; } = "";
    public string[] Args { get; internal set; } = [];
}

/// <summary>What a player wears changing. A plugin can take items away, not add them.</summary>
public sealed class PlayerCosmeticsEvent : CancellablePlayerEvent
{
    public List<Cosmetic> Cosmetics { get; internal set; } = new();
}

/// <summary>A player starting a craft.</summary>
public sealed class PlayerCraftEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    public string Recipe { get; internal set; } = "";
    public string Station { get; internal set; } = "";
    public int Workbench { get; internal set; }
    public string[] Grid { get; internal set; } = [];
    public int GridSize { get; internal set; }
    /// <summary>What it takes - altered freely.</summary>
    public Dictionary<string, int> Cost { get; internal set; } = new();
    public string Result { get; set; } = "";
    public int Amount { get; set; }
    public float Seconds { get; set; }
    public int Queued { get; internal set; }
}

/// <summary>A player's craft is done.</summary>
public sealed class PlayerCraftedEvent : PlayerEvent
{
    public string Item { get; internal set; } = "";
    public string Recipe { get; internal set; } = "";
    public string Result { get; internal set; } = "";
    public int Amount { get; internal set; }
    public float Seconds { get; internal set; }
}

/// <summary>A player's craft stopped before it was done.</summary>
public sealed class PlayerCraftStopEvent : PlayerEvent
{
    public string Item { get; internal set; } = "";
    public string Recipe { get; internal set; } = "";
    public string Reason { get; internal set; } = "";
    public Dictionary<string, int> Returned { get; internal set; } = new();
    public int Waiting { get; internal set; }
}

/// <summary>A player about to be hurt.</summary>
public sealed class PlayerDamageEvent : CancellablePlayerEvent
{
    public string Cause { get; internal set; } = "";
    public IPlayer? Attacker { get; internal set; }
    public string? Item { get; internal set; }
    public float Damage { get; set; }
    /// <summary>The share the armour stops, in percent.</summary>
    public float Armor { get; set; }
    public float FallHeight { get; internal set; }
}

/// <summary>A player dashing.</summary>
public sealed class PlayerDashEvent : CancellablePlayerEvent { }

/// <summary>A player died.</summary>
public sealed class PlayerDeathEvent : PlayerEvent
{
    public string Cause { get; internal set; } = "";
    public IPlayer? Killer { get; internal set; }
    public string? Item { get; internal set; }
    /// <summary>"all", "half" or "none".</summary>
    public string Drop { get; set; } = "";
    public bool KeepItems { get; set; }
    public string? Message { get; set; }
}

/// <summary>A player eating.</summary>
public sealed class PlayerEatEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    public float Food { get; set; }
    public float Heal { get; set; }
}

/// <summary>A player has fallen and waits to respawn.</summary>
public sealed class PlayerFallenEvent : PlayerEvent
{
    public string Cause { get; internal set; } = "";
    /// <summary>Seconds till they wake by themselves, 0 for never.</summary>
    public double Timeout { get; set; }
}

/// <summary>A player gathering from a node.</summary>
public sealed class PlayerHarvestEvent : CancellablePlayerEvent
{
    public string Node { get; internal set; } = "";
    public string Kind { get; internal set; } = "";
    public string Item { get; internal set; } = "";
    public int Amount { get; set; }
    public bool Depletes { get; internal set; }
    public float X { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>A player healing.</summary>
public sealed class PlayerHealEvent : CancellablePlayerEvent
{
    public float Amount { get; set; }
    public string Cause { get; internal set; } = "";
}

/// <summary>A player's hunger changing.</summary>
public sealed class PlayerHungerEvent : CancellablePlayerEvent
{
    public float From { get; internal set; }
    public float To { get; set; }
}

/// <summary>A player's click about to do something.</summary>
public sealed class PlayerInteractEvent : CancellablePlayerEvent
{
    public string Action { get; internal set; } = "none";
    /// <summary>What it is aimed at: "player", "creature", "structure", "ground", "node" or "drop".</summary>
    public string Target { get; internal set; } = "none";
    public ClickButton Button { get; internal set; }
    public string? Item { get; internal set; }
    public float Pitch { get; internal set; }
    public IPlayer? Other { get; internal set; }
    public IMob? Mob { get; internal set; }
    public IStructure? Structure { get; internal set; }
    public IDroppedItem? Drop { get; internal set; }
}

/// <summary>A player being kicked.</summary>
public sealed class PlayerKickEvent : CancellablePlayerEvent
{
    public string? KickReason { get; set; }
    public string By { get; internal set; } = "";
}

/// <summary>A player moving.</summary>
public sealed class PlayerMoveEvent : CancellablePlayerEvent
{
    public float FromX { get; internal set; }
    public float FromY { get; internal set; }
    public float FromZ { get; internal set; }
    public float ToX { get; internal set; }
    public float ToY { get; internal set; }
    public float ToZ { get; internal set; }
}

/// <summary>A player waking after death.</summary>
public sealed class PlayerRespawnEvent : PlayerEvent
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public string Cause { get; internal set; } = "";
    public IStructure? Bed { get; internal set; }
    /// <summary>Why not at their bed, or null.</summary>
    public string? Reason { get; internal set; }
    public string? Message { get; set; }
}

/// <summary>A player's roles changed.</summary>
public sealed class PlayerRolesEvent : PlayerEvent { }

/// <summary>A player being teleported.</summary>
public sealed class PlayerTeleportEvent : CancellablePlayerEvent
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public string Cause { get; internal set; } = "";
    public string? Item { get; internal set; }
}

/// <summary>A player throwing an item.</summary>
public sealed class PlayerThrowEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    public float Power { get; internal set; }
    public float Speed { get; set; }
    public float Damage { get; set; }
}

/// <summary>A player whispering to another.</summary>
public sealed class PlayerWhisperEvent : CancellablePlayerEvent
{
    public IPlayer Target { get; internal set; } = null!;
    public string Message { get; set; } = "";
}

/// <summary>A thrown tonic bursting.</summary>
public sealed class PotionBurstEvent : CancellableEvent
{
    public IPlayer? Thrower { get; internal set; }
    public string Item { get; internal set; } = "";
    public string? Effect { get; set; }
    public float Seconds { get; set; }
    public int Level { get; set; }
    public float Radius { get; set; }
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
}

/// <summary>A player drinking a tonic.</summary>
public sealed class PotionDrinkEvent : CancellablePlayerEvent
{
    public string Item { get; internal set; } = "";
    public string? Effect { get; set; }
    public float Seconds { get; set; }
    public int Level { get; set; }
}

/// <summary>A power network's tick.</summary>
public sealed class PowerEvent : GameEvent
{
    public float Supply { get; set; }
    public float Demand { get; internal set; }
    public float Stored { get; internal set; }
    public float Capacity { get; internal set; }
    public float Limit { get; internal set; }
    public List<IStructure> Panels { get; internal set; } = new();
    public List<IStructure> Machines { get; internal set; } = new();
    public List<IStructure> Wires { get; internal set; } = new();
    public List<IStructure> Batteries { get; internal set; } = new();
}

/// <summary>A thrown item landing. Called off, it does no harm.</summary>
public sealed class ProjectileHitEvent : CancellableEvent
{
    /// <summary>The player hit, or null.</summary>
    public IPlayer? Player { get; internal set; }
    public IMob? Mob { get; internal set; }
    public IPlayer? Thrower { get; internal set; }
    public string Item { get; internal set; } = "";
    /// <summary>What it hit.</summary>
    public string What { get; internal set; } = "";
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    public float Damage { get; set; }
    /// <summary>False when nothing is left where it landed.</summary>
    public bool Keep { get; set; } = true;
}

/// <summary>A pump drawing water.</summary>
public sealed class PumpEvent : CancellableEvent
{
    public IPlayer? Player { get; internal set; }
    public IStructure Structure { get; internal set; } = null!;
    public float Litres { get; set; }
}

/// <summary>A player came into a region.</summary>
public sealed class RegionEnterEvent : PlayerEvent
{
    public string Region { get; internal set; } = "";
}

/// <summary>A player left a region.</summary>
public sealed class RegionLeaveEvent : PlayerEvent
{
    public string Region { get; internal set; } = "";
}

/// <summary>The server's listing being sent.</summary>
public sealed class ServerInfoEvent : GameEvent
{
    public int Online { get; internal set; }
    public string? Motd { get; set; }
}

/// <summary>The server is ready.</summary>
public sealed class ServerReadyEvent : GameEvent { }

/// <summary>The server is stopping.</summary>
public sealed class ServerStopEvent : GameEvent
{
    public bool Restarting { get; internal set; }
}

/// <summary>A tick of the world.</summary>
public sealed class ServerTickEvent : GameEvent
{
    public double Uptime { get; internal set; }
}

/// <summary>A sign's lines being changed.</summary>
public sealed class SignChangeEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string[] Lines { get; set; } = [];
}

/// <summary>The world about to build a site.</summary>
public sealed class SiteGenerateEvent : CancellableEvent
{
    public string Kind { get; internal set; } = "";
    public string Biome { get; internal set; } = "";
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    public Dictionary<string, int>? Loot { get; set; } = new();
}

/// <summary>The world built a site.</summary>
public sealed class SiteGeneratedEvent : GameEvent
{
    public string Kind { get; internal set; } = "";
    public string Biome { get; internal set; } = "";
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    public List<IStructure> Pieces { get; internal set; } = new();
}

/// <summary>A furnace smelting.</summary>
public sealed class SmeltEvent : CancellableEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Input { get; internal set; } = "";
    public int InputAmount { get; internal set; }
    public string Output { get; set; } = "";
    public int Amount { get; set; }
}

/// <summary>A plot got wet or dried out.</summary>
public sealed class SoilWetEvent : GameEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public bool Wet { get; internal set; }
    public string Cause { get; internal set; } = "";
}

/// <summary>A store's fill changed.</summary>
public sealed class StoreLevelEvent : GameEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string Kind { get; internal set; } = "";
    public float Amount { get; internal set; }
    public float Capacity { get; internal set; }
}

/// <summary>A piece about to break.</summary>
public sealed class StructureBreakEvent : CancellableEvent
{
    /// <summary>Who broke it, or null.</summary>
    public IPlayer? Player { get; internal set; }
    public IStructure Structure { get; internal set; } = null!;
    public string Cause { get; internal set; } = "";
}

/// <summary>A piece about to take a hit.</summary>
public sealed class StructureDamageEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string? Item { get; internal set; }
    public float Damage { get; set; }
}

/// <summary>A player using a piece.</summary>
public sealed class StructureInteractEvent : CancellablePlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
    public string? Item { get; internal set; }
}

/// <summary>A player placing a piece.</summary>
public sealed class StructurePlaceEvent : CancellablePlayerEvent
{
    public string Piece { get; internal set; } = "";
    public string Style { get; set; } = "";
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    public float Yaw { get; internal set; }
    /// <summary>The piece it is put on, or null.</summary>
    public IStructure? On { get; internal set; }
    /// <summary>Whether it is off the grid.</summary>
    public bool Free { get; internal set; }
}

/// <summary>A player placed a piece.</summary>
public sealed class StructurePlacedEvent : PlayerEvent
{
    public IStructure Structure { get; internal set; } = null!;
}

/// <summary>A player finished a tier of a task.</summary>
public sealed class TaskCompleteEvent : PlayerEvent
{
    public string Task { get; internal set; } = "";
    public int Tier { get; internal set; }
    public int Reward { get; set; }
}

/// <summary>The weather about to change.</summary>
public sealed class WeatherChangeEvent : CancellableEvent
{
    public string From { get; internal set; } = "";
    public string To { get; set; } = "";
    public double Minutes { get; set; }
    public string Cause { get; internal set; } = "";
}

/// <summary>The world was saved.</summary>
public sealed class WorldSaveEvent : GameEvent { }
