/*
 * RulesFace and RegionsFace let plugins read and change the world's rules and regions. Rule
 * setters write the value and save the rule file right away. Region edits call RegionsChanged only
 * after the book accepts the change. A rejected region define or an unknown region in SetFlag
 * throws ArgumentException, while a failed delete returns false.
 */
using Game.Plugins;

namespace Game.Server;

public sealed partial class GameWorld
{
    // Plugin-facing wrappers over the book members added for them. Every setter saves,
    // so a plugin's change is still standing after a restart.

    private sealed class RulesFace : Game.Plugins.IRules
    {
        private readonly GameWorld _w;
        public RulesFace(GameWorld w) => _w = w;
        private RuleFile D => _w._rules.Data;
        /// <summary>
        /// Values are stored as given with no range check here. Each set saves the whole file, so
        /// setting five rules saves five times.
        /// </summary>
        public bool Pvp { get => D.Pvp; set { D.Pvp = value; _w._rules.Save(); } }
        public int CombatSeconds { get => D.CombatSeconds; set { D.CombatSeconds = value; _w._rules.Save(); } }
        public string DeathDrop { get => D.DeathDrop; set { D.DeathDrop = value; _w._rules.Save(); } }
        public int ItemDespawnSeconds { get => D.ItemDespawnSeconds; set { D.ItemDespawnSeconds = value; _w._rules.Save(); } }
        public bool FallDamage { get => D.FallDamage; set { D.FallDamage = value; _w._rules.Save(); } }
    }

    private sealed class RegionsFace : Game.Plugins.IRegions
    {
        private readonly GameWorld _w;
        public RegionsFace(GameWorld w) => _w = w;
        private RegionBook B => _w._regions;

        public IReadOnlyList<string> Names => B.All.Select(r => r.Name).ToList();
        /// <summary>
        /// Lists every region that contains the point, in the book's order, so overlapping regions
        /// are all named.
        /// </summary>
        public IReadOnlyList<string> At(float x, float z) => B.All.Where(r => r.Contains(x, z)).Select(r => r.Name).ToList();

        public bool Flag(float x, float z, string flag, bool fallback = true)
            => B.Flag(x, z, flag.ToLowerInvariant()) ?? fallback;

        private void Define(string name, float x1, float z1, float x2, float z2, float radius)
        {
            name = (name ?? "").Trim().ToLowerInvariant();
            if (!RegionBook.ValidName(name)) throw new ArgumentException(
                "Region names are 2 to 24 of a-z, 0-9, - and _.");
            if (!B.Define(name, x1, z1, x2, z2, radius)) throw new ArgumentException("That region would have no size.");
            _w.RegionsChanged();
        }

        /// <summary>
        /// A circle passes its centre as the first corner, zeros for the second and the radius
        /// floored at 1, so 0.2 becomes 1. Box passes radius 0.
        /// </summary>
        public void Circle(string name, float x, float z, float radius) => Define(name, x, z, 0, 0, MathF.Max(1f, radius));
        public void Box(string name, float x1, float z1, float x2, float z2) => Define(name, x1, z1, x2, z2, 0);

        public bool Delete(string name)
        {
            // RegionsChanged runs only when a region was actually removed.
            if (!B.Delete(name)) return false;
            _w.RegionsChanged();
            return true;
        }

        public void SetFlag(string name, string flag, bool? value)
        {
            if (!B.SetFlag(name, flag, value)) throw new ArgumentException($"There is no region called {name}.");
            _w.RegionsChanged();
        }

        public bool? GetFlag(string name, string flag)
            => B.Get(name) is { } r && r.Flags.TryGetValue(flag.ToLowerInvariant(), out bool v) ? v : null;
    }
}
