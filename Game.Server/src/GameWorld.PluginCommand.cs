using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.Loader;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Game.Plugins;
using Game.Shared;

namespace Game.Server;

/// <summary>The authoritative world: players, the code that runs them,
/// the terrain they see, and the rules that keep the honest ones honest.</summary>
public sealed partial class GameWorld
{
    private sealed partial record PluginCommand(string Plugin, string Name, string Usage,
        string Blurb, string Permission, Action<ICommandSender, string[]> Handler);
}
