using Game.Plugins;

namespace Game.Server;

/// <summary>The authoritative world: players, the code that runs them,
/// the terrain they see, and the rules that keep the honest ones honest.</summary>
public sealed partial class GameWorld
{
    private sealed partial record PluginCommand(string Plugin, string Name, string Usage,
        string Blurb, string Permission, Action<ICommandSender, string[]> Handler);
}
