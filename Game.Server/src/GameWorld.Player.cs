using System.Numerics;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    /// <summary>Someone in the world: who they are (their <see cref="Conn"/>), what is kept of them
    /// between visits (the fields <see cref="PlayerDoc"/> holds) and what the world keeps track of
    /// while they play. A new one is made at every join.</summary>
    private sealed class Player
    {
        /// <summary>How many stacks a bag holds.</summary>
        public const int BagSlots = 36;

        public Conn Conn;
        public int Pid;                         // the number the clients know this player by
        public PlayerHandle Handle;             // the face plugins see, made once
        public bool Dirty;                      // changed since the last save

        // What is saved (PlayerDoc).
        public Vector3 Pos;
        public float Yaw, Pitch;
        public float Health = 100, Hunger = 100, Air = 100;
        public int Coins;
        public long Xp;
        public int Level;
        public int Mode;                        // 0 survival, 1 creative
        public Dictionary<string, int> Inv = new();
        public string[] Hotbar = Slots(9);
        public string[] Worn = Slots(3);        // head, body, feet
        public List<string> Bag = new();        // the order the client keeps the bag in
        public int Sel;
        public Dictionary<string, float> Wear = new();   // how worn down each piece of armour is
        public Dictionary<string, int> Tasks = new(), Tiers = new();
        public HashSet<string> Abilities = new();
        public Dictionary<string, string>? Meta;        // a plugin's notes on the player
        public Dictionary<string, Lasting>? Fx;         // effects running on them

        // What the world keeps while they are here.
        public string? Display;                 // a name shown instead of the account's
        public List<CosmeticInfo>? Cosmetics;
        public bool CosmeticsBusy, CosmeticsAgain;
        public double CosmeticsAt;
        public Mob? Riding;
        public int Seat;
        public Menu? Menu;
        public string? OpenBox;                 // the id of the container they have open
        public Dictionary<string, bool>? Hud;   // their own choices of what the screen shows
        public string? SentGear;
        public readonly HashSet<int> MobsSeen = new();
        public readonly HashSet<string> Bars = new(), Regions = new();
        public readonly HashSet<long> Chunks = new();
        public int Ccx, Ccz;                    // the chunk they stand in
        public readonly HashSet<string> Fresh = new();  // just gained, for the hotbar
        public readonly Dictionary<string, int> Spill = new();  // what did not fit in the bag
        public readonly Dictionary<string, double> UsedAt = new();  // when each ability was last used
        public Vector2? Corner1, Corner2;       // region corners marked
        public Vector3? TickPos;
        public bool Under;                      // underground
        public int Anim;
        public double Allow;                    // how far they may still move
        public float GroundY, Peak, AirCheckY, WalkAcc;
        public double AirSince, AirCheckAt;
        public double Pace = 1, PaceHold;
        public int SpringWas;
        public double SpringHold;
        public int NightSecs;
        public double CombatUntil;
        public string? CombatWith;
        public bool Dead;
        public double DeadAt, DeadFor;
        public string? DeadCause, Slayer;
        public string DeadTold = "";
        public double LastMove, LastHit, LastAttack, LastUse, LastEat, LastChat, LastMend, LastHint, LastRaid,
            LastDash, LastMenu, LastMobUse, LastSpawn, WearSent, ClickStopped;

        static string[] Slots(int n) { var a = new string[n]; Array.Fill(a, ""); return a; }

        /// <summary>How many of <paramref name="id"/> they carry.</summary>
        public int Get(string id) => id != null && Inv.TryGetValue(id, out var n) ? n : 0;

        /// <summary>How many of <paramref name="id"/> the bag could hold in all.</summary>
        public int Room(string id) => Items.RoomFor(Inv, id, BagSlots);

        /// <summary>Whether they have bought this ability.</summary>
        public bool Has(string ability) => Abilities.Contains(ability);

        /// <summary>Gives (or with a negative count takes) some of an item. What the bag has no room
        /// for goes to <see cref="Spill"/>, to be dropped at their feet.</summary>
        public void Add(string id, int n)
        {
            int had = Get(id);
            if (n > 0)
            {
                int fits = Math.Max(0, Math.Min(n, Room(id) - had));
                if (fits < n) Spill[id] = Spill.GetValueOrDefault(id) + n - fits;
                n = fits;
                if (had == 0 && n > 0) Fresh.Add(id);
            }
            if (had + n > 0) Inv[id] = had + n; else Inv.Remove(id);
            Dirty = true;
        }
    }
}
