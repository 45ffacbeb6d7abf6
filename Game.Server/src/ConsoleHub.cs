using System.Threading.Channels;

namespace Game.Server;

/// <summary>
/// Every console line - from the server itself and the logger - goes through here so that it
/// can also reach the web admin console. The recent lines are kept, and every browser that is
/// watching gets the new ones.
/// </summary>
public static class ConsoleHub {
    /// <summary>
    /// At most 400 lines are replayed to a browser that joins.
    /// </summary>
    private const int Keep = 400;
    private static readonly object Gate = new();
    private static readonly Queue<string> Recent = new();
    private static readonly List<Channel<string>> Watchers = [];

    // Messages for the panel ride the lines with a one-character flag in front. A real console
    // user is not going to type one - and no game message contains an ASCII control character.
    public const char PlayersMark = '\x01';
    public const char RolesMark = '\x02';
    public const char StateMark = '\x03';

    /// <summary>True while a panel is collecting our queries - then the answers leave as lines.</summary>
    public static bool Panel;
    /// <summary>
    /// Decided once: redirected output gets plain text with no colour changes.
    /// </summary>
    private static readonly bool Color = !Console.IsOutputRedirected;
    private static string[] _players = [];
    private static string[] _roles = [];
    private static string _state = "starting";

    /// <summary>Writes one line - to the console (coloured, for warnings) and to whoever is watching.</summary>
    public static void Write(LogLevel level, string text, string? tag = null) {
        // A tag replaces the level name; Debug and Trace show as INFO.
        string prefix = tag ?? (level == LogLevel.Critical ? "FATAL" : level == LogLevel.Error ? "ERROR"
            : level == LogLevel.Warning ? "WARN" : "INFO");
        string line = $"[{DateTime.Now:HH:mm:ss} {prefix}] {text}";
        // One lock keeps the colour change, the write and the reset together, and gives the
        // console, Recent and every watcher the same line order.
        lock (Gate) {
            try { 
                if (Color && level >= LogLevel.Warning) {
                    // ERROR red, WARN yellow - colour only a real console gets.
                    Console.ForegroundColor = level == LogLevel.Warning ? ConsoleColor.Yellow : ConsoleColor.Red;
                    Console.Out.WriteLine(line);
                    Console.ResetColor();
                }
                else {
                    Console.Out.WriteLine(line);
                }
            }
            catch (IOException) { } // Console is closed

            Recent.Enqueue(line);
            while (Recent.Count > Keep) {
                Recent.Dequeue();
            }
            foreach (Channel<string> feed in Watchers) {
                // The channel is bounded with DropOldest, so TryWrite never waits; a slow browser
                // loses its oldest unread lines instead of holding the lock.
                feed.Writer.TryWrite(line);
            }
        }
    }

    /// <summary>Where the run is - "starting" at first. The panel watches this.</summary>
    public static string State {
        get { lock (Gate) return _state; }
    }

    /// <summary>Records where the run is, and tells every panel.</summary>
    public static void SetState(string state) {
        lock (Gate) {
            _state = state;
            foreach (Channel<string> feed in Watchers) {
                feed.Writer.TryWrite(StateMark + state);
            }
            if (Panel) {
                try { Console.Out.WriteLine("@state " + state); } catch (IOException) { }
            }
        }
    }

    /// <summary>Records the roles in this game, and tells every panel.</summary>
    public static void SetRoles(string[] roles) {
        lock (Gate) {
            _roles = roles;
            string message = RolesMark + string.Join(',', roles);
            foreach (Channel<string> feed in Watchers) {
                feed.Writer.TryWrite(message);
            }
            if (Panel) {
                try { Console.Out.WriteLine("@roles " + string.Join(',', roles)); } catch (IOException) { }
            }
        }
    }

    /// <summary>Records who is connected now, sorted by name, and tells every panel.</summary>
    public static void SetPlayers(string[] names) {
        // Sorted in place, before taking the lock, so the lock is held only for the store and
        // sends.
        Array.Sort(names, StringComparer.OrdinalIgnoreCase);
        lock (Gate) {
            _players = names;
            string message = PlayersMark + string.Join(',', names);
            foreach (Channel<string> feed in Watchers) {
                feed.Writer.TryWrite(message);
            }
            if (Panel) {
                try { Console.Out.WriteLine("@players " + string.Join(',', names)); } catch (IOException) { }
            }
        }
    }

    /// <summary>Joins the stream: the lines already kept, who is connected, the roles, then every new line until the caller leaves. Call Unwatch to leave.</summary>
    public static (string[] Recent, string[] Players, string[] Roles, Channel<string> Feed) Watch() {
        // Each browser reads its own feed, hence SingleReader; at 2000 unread items the oldest are
        // dropped.
        Channel<string> feed = Channel.CreateBounded<string>(new BoundedChannelOptions(2000) {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        lock (Gate) {
            Watchers.Add(feed);
            // Adding the feed and copying Recent under one lock means a new watcher neither misses
            // nor repeats a line between the snapshot and the live feed.
            return ([.. Recent], _players, _roles, feed);
        }
    }

    /// <summary>Leaves the stream.</summary>
    public static void Unwatch(Channel<string> feed) {
        lock (Gate) {
            Watchers.Remove(feed);
        }
        // Completed outside the lock: once removed, no writer reaches this feed, and the reader
        // ends after draining what is left.
        feed.Writer.TryComplete();
    }
}
