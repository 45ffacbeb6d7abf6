/*
 * Declares two private data holders for GameWorld. Plan lists the pieces of a layout on a W by D
 * grid. Shot carries the state of one projectile: position, velocity, owner, damage and fuse.
 */
using System.Numerics;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    private sealed class Plan
    {
        public int W, D;
        public string Kind = "";
        public float Flat = 1.6f;
        /// <summary>
        /// The sixth tuple slot records which helper added the part. Add stores 0, Corner stores 1,
        /// or 3 when ground is true, and Ground stores 2. Only Ground sets lines, and it may be
        /// null.
        /// </summary>
        public readonly List<(Piece p, int i, int j, int up, int rot, int ground, bool chest, string[] lines)> Parts = new();
        public void Add(Piece p, int i, int j, int up = 0, int rot = 0, bool chest = false)
            => Parts.Add((p, i, j, up, rot, 0, chest, null!));
        public void Corner(Piece p, int i, int j, int up = 0, bool ground = false)
            => Parts.Add((p, i, j, up, 0, ground ? 3 : 1, false, null!));
        public void Ground(Piece p, int i, int j, int rot = 0, bool chest = false, string[]? lines = null)
            => Parts.Add((p, i, j, 0, rot, 2, chest, lines!));
    }

    private sealed class Shot
    {
        public int Id;
        public Vector3 Pos, Vel;
        public Player? By;
        public float Damage;
        public double Born;
        public bool Sticks, Wet, Spent, NoWarp;
        public float WetLeft;
        public double FuseAt;
        public bool Thrown;
        public string Item = "";
    }
}
