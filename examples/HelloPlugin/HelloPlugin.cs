using Game.Plugins;

namespace HelloPlugin;

/// <summary>
/// The plugin API's one example: a command, a listener and a timer. The attribute names it; without it the
/// plugin would be called after its class, version "1.0".
/// </summary>
[Plugin("Hello", "1.0", Author = "The game's makers", Description = "Says hello: the plugin API's example")]
public sealed class HelloPlugin : Plugin
{
    /// <summary>Name, DataFolder and Server are set by now; whatever is added here is this plugin's, and goes on a reload.</summary>
    public override void OnEnable()
    {
        // A null permission lets anyone use it. The reply goes to whoever typed it: the console or the player's chat.
        Server.Command("hello", "/hello [name]", "Says hello, to show the plugin runs", null, (sender, args) =>
            sender.Reply($"Hello, {(args.Length > 0 ? string.Join(' ', args) : sender.Name)}! {Name}'s timer has ticked {_beats} times; {Server.Players.Count} online."));

        Server.On<ServerReadyEvent>(_ => Server.Log(Name, "The server is ready, and Hello heard it."));

        // Every half minute, the first time half a minute from now; the timer is handed to itself, so it could Cancel() itself.
        Server.Every(30, t => { _beats = t.Count; Server.Log(Name, $"Still here ({t.Count}), up {Server.Uptime:0} s."); });

        Server.Log(Name, "Hello is on; its own files would go in " + DataFolder);
    }

    public override void OnDisable() => Server.Log(Name, "Hello is off.");

    private int _beats;
}
