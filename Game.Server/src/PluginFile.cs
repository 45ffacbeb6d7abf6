/*
 * Plain data about one file: its name, size, modification time, assembly and optional market
 * record.
 */
namespace Game.Server;

public sealed record PluginFile(string File, long Size, DateTime Modified, string Assembly, MarketRecord? Market);
