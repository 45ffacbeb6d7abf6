namespace Game.Shared;

/// <summary>
/// What a structure is. The value indexes <see cref="Defs.Pieces"/>, so pieces run from 0 without gaps;
/// None lies below them all. Some pieces go by more than one name, as a plugin may give it; those names
/// share the value of the piece they mean.
/// </summary>
public enum Piece
{
    None = -1,
    // The building parts (Placing.IsBase), the foundations first (Placing.IsFoundation).
    Floor, StoneFloor, Block, StoneBlock,
    Wall, StoneWall, LowWall, LowStoneWall, Beam, StoneBeam, Roof, StoneRoof,
    Brace, StoneBrace, Edge, StoneEdge, Corner, StoneCorner,
    // What is set on them, or anywhere.
    Door, DoubleDoor, Chest, Campfire, Bed, Claim, Sign, PictureFrame, Lantern, StoneLantern, BiscuitSmall, CampTicket, Workbench,
    // Machines, power and water.
    Furnace, ElectricFurnace, Still, Belt, Wire, Cable, Lamp, Solar, Turbine, Battery,
    Pipe, Pipe2, Pump, Crank, WaterTank, Sprinkler, Spout, Plot,

    floor = Floor, stonefloor = StoneFloor, block = Block, stoneblock = StoneBlock, wall = Wall, stonewall = StoneWall,
    low = LowWall, lowstone = LowStoneWall, beam = Beam, stonebeam = StoneBeam, roof = Roof, stoneroof = StoneRoof,
    brace = StoneBrace, brace2 = Brace, edge = Edge, stoneedge = StoneEdge, corner = Corner, stonecorner = StoneCorner,
    chest = Chest, Hopper = Chest, WoodStorageBox = Chest, firepit = Campfire, ClaimPole = Claim, notice = Sign,
    Picture = PictureFrame, Photo = PictureFrame, lantern = Lantern, lanternstone = StoneLantern,
    biscuitsmall = BiscuitSmall, campticket = CampTicket,
    Smelter = Furnace, Assembler = ElectricFurnace, Crusher = Still, Cauldron = Still, BeltFloor = Belt, BeltSplitter = Belt,
    POWER_WHEEL = Turbine, FuseBox = Battery, POWER_BATTERY = Battery, WATER_BARREL = Pipe, WATER_WHEEL = Pipe2,
    Toaster = Pump, ElectricPump = Pump, WATER_PUMP = Pump, Hydrant = Crank, HAND_PUMP = Crank, WATER_TANK = WaterTank,
    KitchenSink = Sprinkler, WATER_VALVE = Sprinkler, WaterSpout = Spout, WATER_SPRINKLER = Spout, GardenPlot = Plot, WATER_PLOT = Plot,
}

/// <summary>How a piece sits on the grid and what it is to the water.</summary>
public enum PieceShape { Cube, Post, OctStrip, Slope, WaterWheel, Spout }

/// <summary>What kind of thing an item is: Build items place a piece, and armour is worn equipment.</summary>
public enum ItemType { Material, Food, Tool, Weapon, Equip, Build, Armor = Equip }

/// <summary>Where a piece of equipment is worn; None is 0, so a slot is one less than its value.</summary>
public enum WearSlot { None, Head, Body, Legs }

/// <summary>What a resource node is.</summary>
public enum NodeKind { Tree, Outcrop, Ore, Berry }

/// <summary>The weathers, in the order of <see cref="Weathers.All"/>.</summary>
public enum WeatherKind { Clear, Cloudy, Rain, Storm }

/// <summary>How a creature takes to players. The first three match the plugins' MobTemper.</summary>
public enum Temper { Passive, Neutral, Hostile, Docile }

/// <summary>Ways to shape the ground, in the order of the words that name them.</summary>
public enum LandMode { Raise, Lower, Level, Smooth, Restore }

/// <summary>What water a spot is, as the int kind of a water spot.</summary>
public static class Water { public const int None = 0, Sea = 1, Lake = 2, River = 3, Loose = 4; }

/// <summary>Why a creature left, as sent with it: out of range, killed, or gone with the day.</summary>
public static class RemoveReason { public const int Far = 0, Death = 1, Day = 2; }

/// <summary>The player's mode, compared with an int: survival is 0 and creative 1.</summary>
public static class GameMode { public const int Survival = 0, Creative = 1; }
