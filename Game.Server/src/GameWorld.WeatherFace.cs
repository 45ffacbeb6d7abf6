using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    // IWeather for plugins.
    private sealed class WeatherFace : Game.Plugins.IWeather
    {
        private readonly GameWorld _w;
        public WeatherFace(GameWorld w) => _w = w;

        public bool Enabled => _w.WeatherOn;
        public string Kind => Weathers.Of(_w._weather).Id;
        /// <summary>
        /// Built once per instance from the weather table.
        /// </summary>
        public IReadOnlyList<string> Kinds { get; } = Weathers.All.Select(d => d.Id).ToArray();

        public float Cloud => _w._sky.Cloud;
        public float Rain => _w._sky.Rain;
        public float Wind => _w._sky.Wind;
        public float Sunlight => _w.Sunlight;
        /// <summary>
        /// This is clamped so lapsed weather reads 0 and not a negative value. It is in minutes, so
        /// 90 s left reads 1.5.
        /// </summary>
        public double MinutesLeft => Math.Max(0d, _w._weatherUntil - _w.Now) / 60d;

        public bool Locked { get => _w._weatherLocked; set => _w._weatherLocked = value; }

        public bool RainingAt(float x, float z) => _w.RainingAt(x, z);
        /// <summary>
        /// Non-finite coordinates answer false without asking the world.
        /// </summary>
        public bool RainingAt(float x, float y, float z) => float.IsFinite(x + y + z) && _w.RainingAt(x, y, z);

        // A bad kind is refused with a false anyway, but a NaN duration is the one
        // number that arrives valid in form, so it is turned away before it is asked.
        public bool Set(string kind, double minutes = 0d)
        {
            if (!_w.WeatherOn || Weathers.Find(kind) == null || !double.IsFinite(minutes)) return false;
            // Negative minutes become 0. Weather being off, or an unknown kind, has already
            // returned false.
            return _w.SetWeather(Weathers.Find(kind)!.Kind, Math.Max(0d, minutes), "plugin", out _);
        }

        public bool Strike(float x, float z, bool damage = true)
            => float.IsFinite(x + z) && _w.Lightning(x, z, damage, "plugin").HasValue;
    }
}
