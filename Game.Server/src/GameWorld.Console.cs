/*
 * Queues each console line as a job; if plugins listen, a ConsoleCommandEvent with the lowercased
 * first word and remaining words fires first, and cancelling it stops the line, replying with any
 * non-blank reason. Otherwise Command runs with a null sender.
 */
using Game.Shared;
using Game.Plugins;

namespace Game.Server;

public sealed partial class GameWorld
{
    public void RunConsole(string line, Action<string> reply)
    {
        _jobs.Enqueue(() =>
        {
            if (_plugins.Listens<ConsoleCommandEvent>())
            {
                var parts = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A blank line ends here without reaching Command, but only when a listener
                // exists.
                if (parts.Length == 0) return;
                var before = Fire(new ConsoleCommandEvent { Command = parts[0].ToLowerInvariant(), Args = parts[1..] });
                if (before.Cancelled) { if (!string.IsNullOrWhiteSpace(before.Reason)) reply(before.Reason); return; }
            }
            Command(null, line, reply);
        });
    }

    Player? Find(string name)
    {
        Player? partial = null; var matches = 0;
        foreach (var p in _players.Values)
        {
            if (p.Conn.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return p;
            if (p.Conn.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)) { partial = p; matches++; }
        }
        // An exact name wins at once; otherwise a prefix counts only if unique, so "al" matching
        // both "Alice" and "Alan" gives null.
        return matches == 1 ? partial : null;
    }

    Player? Exact(string name) =>
        _players.Values.FirstOrDefault(o => o.Conn.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    static string Usage(string cmd, bool console)
    {
        var usage = Array.Find(Economy.Commands, c => c.Name == cmd)?.Usage ?? $"/{cmd}";
        // Console replies drop the leading slash.
        return $"Usage: {(console ? usage.TrimStart('/') : usage)}";
    }
}
