namespace Game.Server;

/// <summary>At most so many tries from one address in a minute; the count starts over each minute.</summary>
public sealed class Throttle(int most)
{
    private readonly Dictionary<string, int> _tries = new();
    private long _since = Environment.TickCount64;

    /// <summary>Counts a try from the source, and says whether it may go ahead.</summary>
    public bool Allow(string source)
    {
        lock (_tries)
        {
            // A new minute forgets every address at once, so the table never grows past one minute's callers.
            if (Environment.TickCount64 - _since > 60_000) { _tries.Clear(); _since = Environment.TickCount64; }
            int n = _tries.GetValueOrDefault(source) + 1;
            _tries[source] = n;
            return n <= most;
        }
    }
}
