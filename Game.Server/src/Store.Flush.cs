using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Game.Server;

public sealed partial class Store
{
    /// <summary>Writes down whatever is due: the players, the regions, the level and the nodes, the herd
    /// and the land. A file whose content is gone is deleted. One save writes at a time, in the order
    /// the saves were taken, so an older one never lands on top of a newer.</summary>
    public void Flush()
    {
        lock (_disk)
        {
            var files = new List<(string File, string? Json)>();
            lock (_gate)
            {
                foreach (var id in _duePlayers)
                    if (_players.TryGetValue(id, out var p)) files.Add((Path.Combine(PlayerDir, id + ".json"), JsonSerializer.Serialize(p, Pretty)));
                foreach (var id in _gonePlayers) files.Add((Path.Combine(PlayerDir, id + ".json"), null));
                _duePlayers.Clear(); _gonePlayers.Clear();
                foreach (var r in _dueRegions)
                {
                    var here = Ids(r).Select(Structure).ToList();
                    files.Add((Path.Combine(RegionDir, $"r.{r.Item1}.{r.Item2}.json"), here.Count == 0 ? null : JsonSerializer.Serialize(here, Dense)));
                }
                _dueRegions.Clear();
                if (_dueMeta) { _dueMeta = false; files.Add((LevelFile, JsonSerializer.Serialize(Meta, Pretty))); }
                if (_dueNodes) { _dueNodes = false; files.Add((NodesFile, JsonSerializer.Serialize(_nodes.Values.ToList(), Dense))); }
                FlushHerd(files);
                FlushLand(files);
            }
            foreach (var (file, json) in files)
            {
                // Written beside the old file and moved over it, so a cut-off write never leaves half a file.
                try
                {
                    if (json == null) File.Delete(file);
                    else { File.WriteAllText(file + ".tmp", json); File.Move(file + ".tmp", file, true); }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { _log?.LogError("Could not write {File}: {Message}", file, ex.Message); }
            }
        }
    }
}
