using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Game.Shared;

namespace Game.Server;

// What `mcs market` installed, one record per file. This makes the listing,
// the update and the removal possible, and makes sure the other commands
// leave plugins alone.
public sealed class MarketRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string File { get; set; } = "";     // "mcs-chat.dll" — where it lives
    public DateTime Installed { get; set; }
}

public sealed class MarketFile
{
    public List<MarketRecord> Plugins { get; set; } = [];
}

// Installing, updating and removing plugins in plugins/ off the market.
//
// Two rules sit on top of "put the file in the folder":
//   - A plugin arrives only as the market says it is: a file name this server
//     will write, and the same checksum on the wire and after the download.
//   - Installing and removing are one at a time: a second one waits instead
//     of racing the first.
public static partial class Market
{
    // The record, in plugins/ beside the files.
    public const string RecordName = "market.json";

    // The largest plugin taken from the market.
    private const int MaxPlugin = 32 * 1024 * 1024;

    // The plugin ids a market can carry: lower case letters, digits, dashes
    // and underscores, 2 to 64 long, starting with a letter or a digit.
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{1,63}$")]
    private static partial Regex IdRule();

    // The delivered file: one .dll, no path, starting with a letter or a digit.
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,75}\.dll$", RegexOptions.IgnoreCase)]
    private static partial Regex FileRule();

    // The delivered checksum: 64 hex characters and nothing else.
    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex ShaRule();

    /// <summary>
    /// Web defaults write camelCase names and read property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private static readonly string[] OwnLibraries = ["Game.PluginApi.dll", "Game.Shared.dll", "Game.Server.dll"];
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };
    /// <summary>
    /// One slot: Files, Install and Remove run one after another, never side by side.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string _api = "";
    private static string _key = "";
    private static string _dir = "";

    // What the market said about each id, and when. A plugin the market
    // never had is remembered as such (null), so a list of ids does not ask
    // about it again within the minute.
    private static readonly ConcurrentDictionary<string, (DateTime At, MarketPlugin? Info)> Seen = new();

    // The cosmetics an account wears; null when this server is not set up or
    // the answer could not be had.
    public static async Task<List<CosmeticInfo>?> Wearing(string account)
    {
        // When the server is not set up, this returns null without touching the network.
        if (_api.Length == 0 || _key.Length == 0)
        {
            return null;
        }
        try
        {
            var r = await Link.Send(
                _api,
                HttpMethod.Get,
                "/api/server/cosmetics?account=" + Uri.EscapeDataString(account),
                _key,
                timeoutSeconds: 10);
            // A successful answer with no body gives an empty list. A failed answer gives null.
            return r.Ok ? r.Json<List<CosmeticInfo>>() ?? [] : null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException)
        {
            return null;
        }
    }

    public static void Setup(string api, string key, string home)
    {
        _api = api;
        _key = key;
        _dir = Path.Combine(home, "plugins");
    }

    public static bool Ready => _api.Length > 0 && _key.Length > 0;
    public static string Folder => _dir;
    public static string Site => Central.SiteOf(_api) + "/market";
    public static bool ValidId(string? id) => id != null && IdRule().IsMatch(id);

    /// <summary>
    /// The regex already permits dots, so ".." is ruled out separately. The GetFileName comparison
    /// rejects any name that has a directory part. OwnLibraries keeps the server's own assemblies
    /// from being overwritten.
    /// </summary>
    public static bool ValidFile(string? name) =>
        name != null
        && FileRule().IsMatch(name)
        && !name.Contains("..", StringComparison.Ordinal)
        && name == Path.GetFileName(name)
        && !OwnLibraries.Contains(name, StringComparer.OrdinalIgnoreCase)
        // Windows calls e:\plugin\CON a device, CON.dll included
        && !name.StartsWith("con.", StringComparison.OrdinalIgnoreCase)
        && !name.StartsWith("nul.", StringComparison.OrdinalIgnoreCase)
        && !name.StartsWith("aux.", StringComparison.OrdinalIgnoreCase)
        && !name.StartsWith("prn.", StringComparison.OrdinalIgnoreCase);

    // The listing's word for what a plugin costs: cents and a three letter
    // code, split and upper-cased. Zero is "free".
    public static string Price(MarketPlugin p) =>
        p.Price > 0 ? (p.Price / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " " + (p.Currency ?? "usd").ToUpperInvariant() : "free";

    // The page a search result links to: the market's own address when it
    // sent one, else the home market at the same place the server talks to.
    // Always http(s).
    private static string PageOf(MarketPlugin? p, string id)
    {
        var u = p?.Url;
        if (u is { Length: > 0 } && Uri.TryCreate(u, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            return u;
        }
        // The scheme follows _api, so a server that talks plain http links plain http pages. An id
        // such as "chat" gives <scheme>://<Site>/chat.
        return (_api.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "http://" : "https://") + Site + "/" + id;
    }

    private static string RecordPath => Path.Combine(_dir, RecordName);

    private static List<MarketRecord> Read()
    {
        try
        {
            // Entries with a bad id or file name are dropped here. Because of that, every later
            // Path.Combine(_dir, r.File) gets a bare file name and stays in plugins/.
            return !File.Exists(RecordPath)
                ? []
                : (JsonSerializer.Deserialize<MarketFile>(File.ReadAllText(RecordPath), FileJson)?.Plugins ?? [])
                    .Where(r => r is not null && ValidId(r.Id) && ValidFile(r.File))
                    .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // A record file that cannot be read counts as empty, so listing and matching go on as
            // if nothing came from the market.
            return [];
        }
    }

    // Atomic: a crash between the dll and its record must not leave a json
    // half-written for the next command to throw on.
    private static void Write(List<MarketRecord> records)
    {
        Directory.CreateDirectory(_dir);
        var tmp = RecordPath + ".tmp";
        // Sorting by id in ordinal order means the same set of records always produces the same
        // file.
        File.WriteAllText(tmp, JsonSerializer.Serialize(new MarketFile { Plugins = records.OrderBy(r => r.Id, StringComparer.Ordinal).ToList() }, FileJson));
        File.Move(tmp, RecordPath, overwrite: true);
    }

    public static List<MarketRecord> Records() => Read();

    // Everything in plugins/ that is a .dll, with its assembly name and its
    // record where there is one. Records whose files are gone are dropped
    // from the record file while the list is read.
    public static async Task<List<PluginFile>> Files()
    {
        // Files takes Gate because it may rewrite the record file while an install or removal is
        // running.
        await Gate.WaitAsync();
        try
        {
            var files = new List<PluginFile>();
            if (!Directory.Exists(_dir))
            {
                return files;
            }
            var records = Read();
            foreach (var path in Directory.GetFiles(_dir, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(path);
                string? assembly = null;
                try
                {
                    // The value stored is the assembly's simple name. It stays null for any file
                    // that GetAssemblyName cannot read.
                    assembly = AssemblyName.GetAssemblyName(path).Name;
                }
                catch (Exception)
                {
                    // not something .NET describes: left as it is
                }
                files.Add(new PluginFile(
                    info.Name,
                    info.Length,
                    info.LastWriteTimeUtc,
                    assembly,
                    records.FirstOrDefault(r => r.File.Equals(info.Name, StringComparison.OrdinalIgnoreCase))));
            }

            // Stale records are dropped only after every file has been listed. If writing fails,
            // the list is still returned and the cleanup is tried again on the next call.
            if (records.RemoveAll(r => !File.Exists(Path.Combine(_dir, r.File))) > 0)
            {
                try
                {
                    Write(records);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // next time
                }
            }
            return files;
        }
        finally
        {
            Gate.Release();
        }
    }

    private sealed class Problem
    {
        public string? Error { get; set; }
    }

    // a problem sent back, as the server wrote it; null if there was no reason to be had
    private static string? Why(Reply reply) => reply.Json<Problem>()?.Error;

    // Search the market. "sort" is passed on as given (left out when empty),
    // page is 1 based.
    public static async Task<MarketPage> Search(string? words, int page = 1, string? sort = null)
    {
        // The page is raised to at least 1. A failed answer throws InvalidOperationException with
        // the market's own reason when it gave one.
        var r = await Link.Send(_api, HttpMethod.Get,
            "/api/market/plugins?words=" + Uri.EscapeDataString(words ?? "") + "&page=" + Math.Max(1, page)
            + (sort is "" or null ? "" : "&sort=" + Uri.EscapeDataString(sort)),
            _key, timeoutSeconds: 15);
        return r.Ok
            ? r.Json<MarketPage>() ?? new MarketPage()
            : throw new InvalidOperationException(Why(r) ?? $"The market answered {r.Status}.");
    }

    // The exact plugin id, or an explanation the caller can print as it is.
    public static async Task<(MarketPlugin? Plugin, string? Problem, int Status)> One(string id)
    {
        if (!Ready)
        {
            return (null, "This server is not set up yet.", 400);
        }
        if (!ValidId(id))
        {
            return (null, "\"" + id + "\" is not a plugin's name on the market (lower case letters, digits and dashes).", 400);
        }
        try
        {
            var r = await Link.Send(_api, HttpMethod.Get, "/api/market/plugins/" + id, _key, timeoutSeconds: 15);
            // A 404 keeps its own status so that Latest can remember the plugin as absent.
            if (r.Status == 404)
            {
                return (null, "There is no plugin called " + id + " on the market.", 404);
            }
            if (!r.Ok)
            {
                return (null, Why(r) ?? $"The market answered {r.Status}.", 502);
            }
            var info = r.Json<MarketPlugin>();
            if (info is null || string.IsNullOrEmpty(info.Id))
            {
                return (null, "The market's answer could not be read.", 502);
            }
            // Only readable answers go into Seen, keyed by the id the market returned.
            Seen[info.Id] = (DateTime.UtcNow, info);
            return (info, null, 200);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return (null, "Can't reach " + Central.Display(_api) + " right now.", 502);
        }
    }

    // The market's listing of these ids only (at most 64 of them). An id
    // asked about within the last minute is not asked again; ids the market
    // does not know drop out.
    public static async Task<Dictionary<string, MarketPlugin>> Latest(IEnumerable<string> ids)
    {
        var now = DateTime.UtcNow;
        // Distinct comes before Take, so 64 different ids are asked about. Any id past the 64th is
        // missing from the result.
        var asked = ids.Distinct().Take(64).ToList();
        // The lookups run at the same time, and each one that succeeds fills Seen through One. An
        // entry 61 seconds old is fetched again; one 59 seconds old is served from Seen.
        await Task.WhenAll(asked.Where(id =>
            !Seen.TryGetValue(id, out var at) || (now - at.At).TotalSeconds > 60).Select(async id =>
        {
            var (info, problem, status) = await One(id);
            if (info is null && status == 404)
            {
                // Only a 404 is remembered as "no such plugin". Network errors and other statuses
                // leave Seen unchanged, so those ids are asked about again on the next call.
                Seen[id] = (DateTime.UtcNow, null);
            }
        }));
        var known = new Dictionary<string, MarketPlugin>();
        foreach (var id in asked)
        {
            if (Seen.TryGetValue(id, out var seen) && seen.Info is not null)
            {
                known[id] = seen.Info;
            }
        }
        return known;
    }

    // Newer than what is here: by checksum when the market sent one, by
    // version string otherwise.
    public static bool Newer(MarketRecord have, MarketPlugin now)
    {
        // Any difference counts as newer, including a version string that is lower than the
        // installed one. Checksums are compared without case.
        return string.IsNullOrEmpty(now.Sha256) ? !string.Equals(now.Version, have.Version, StringComparison.Ordinal) : !now.Sha256.Equals(have.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    // The plugin's file off the market, with the version, checksum and file
    // name it sends along (over a TCP link, in the answer's head). A file bigger
    // than MaxPlugin comes back as 413 and is not read to the end.
    private static async Task<(int Status, byte[] Body, string? Version, string? Sha, string? File)> Fetch(string id)
    {
        // Inside this method, Path is this string and hides System.IO.Path.
        const string Path = "/api/server/market/";
        if (ServerAddress.IsTcp(_api))
        {
            // This 120-second limit is the same as the Timeout of the shared HttpClient.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var viaTcp = await Link.Send(_api, HttpMethod.Get, Path + id + "/file", _key, abort: cts.Token);
            return (viaTcp.Status, viaTcp.Body, Sent("X-Plugin-Version"), Sent("X-Plugin-Sha256"), Sent("X-Plugin-File"));

            string? Sent(string name) => viaTcp.Headers?.GetValueOrDefault(name)?.Trim();
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, _api + Path + id + "/file");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        // ResponseHeadersRead returns before the body is read, so an oversized file is refused
        // without being buffered first.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        if (resp.Content.Headers.ContentLength is > MaxPlugin)
        {
            return (413, [], null, null, null);
        }
        var stream = await resp.Content.ReadAsStreamAsync();
        await using (stream)
        using (var mem = new MemoryStream())
        {
            var buf = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(buf)) > 0)
            {
                // This check also covers answers that carry no Content-Length, such as chunked
                // ones, which the check above lets through. A file of exactly MaxPlugin bytes
                // (33,554,432) is still taken.
                if (mem.Length + n > MaxPlugin)
                {
                    return (413, [], null, null, null);
                }
                mem.Write(buf, 0, n);
            }
            return ((int)resp.StatusCode, mem.ToArray(), Header("X-Plugin-Version"), Header("X-Plugin-Sha256"), Header("X-Plugin-File"));

            string? Header(string name) => resp.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault()?.Trim() : null;
        }
    }

    // Install one plugin by its market id, one install at a time. Refused
    // when the market names a file this server will not write, when the file
    // does not match the delivered checksum, or when it would overwrite
    // another plugin's file.
    public static async Task<MarketResult> Install(string id)
    {
        id = (id ?? "").Trim().ToLowerInvariant();
        await Gate.WaitAsync();
        try
        {
            return await InstallLocked(id);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return new MarketResult(false, "Can't reach " + Central.Display(_api) + " right now.", 502, null, null, false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new MarketResult(false, "The plugins folder could not be written to: " + e.Message, 500, null, null, false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<MarketResult> InstallLocked(string id)
    {
        var (info, problem, status) = await One(id);
        if (info is null)
        {
            return new MarketResult(false, problem ?? "The market did not answer.", status, null, null, false);
        }

        var (got, body, version, sha, file) = await Fetch(id);
        switch (got)
        {
            case 413:
                return new MarketResult(false, "The market sent a file bigger than a plugin is ever meant to be: not taken.", 502, null, null, false);
            case 403 or 429:
                // A refusal (not bought) or a rate limit is the market's answer, with the page to buy it on.
                return new MarketResult(false, Why(new Reply(got, body, null)) ?? $"The market refused ({got}).", got, null, PageOf(info, id), false);
            case not 200:
                return new MarketResult(false, Why(new Reply(got, body, null)) ?? $"The market answered {got}.", 502, null, null, false);
        }
        if (!ValidFile(file))
        {
            return new MarketResult(false, "The market named a file this server will not write: not installed.", 502, null, null, false);
        }
        // A missing header becomes "", which fails the 64-hex rule.
        if (!ShaRule().IsMatch(sha ?? ""))
        {
            return new MarketResult(false, "The market sent no checksum for " + (file ?? "its file") + ": not installed.", 502, null, null, false);
        }
        // The hash is computed in lower case, but ShaRule also accepts upper case, so the
        // comparison ignores case. The record keeps the checksum exactly as the market sent it.
        var theirs = Convert.ToHexStringLower(SHA256.HashData(body));
        if (!theirs.Equals(sha, StringComparison.OrdinalIgnoreCase))
        {
            return new MarketResult(false, "The file the market sent does not match its own checksum (got sha256 " + theirs + "): not installed.", 502, null, null, false);
        }

        Directory.CreateDirectory(_dir);
        var records = Read();
        // This runs after the download, under Gate, so the ownership check and the write see the
        // same record file.
        var owner = records.FirstOrDefault(r => r.File.Equals(file, StringComparison.OrdinalIgnoreCase));
        // The same id may overwrite its own file, which is how an update works. Another id's file
        // under the same name (compared without case) is refused.
        if (owner is not null && !owner.Id.Equals(info.Id, StringComparison.OrdinalIgnoreCase))
        {
            return new MarketResult(false, file + " belongs to " + owner.Name + " (" + owner.Id + ") and is not " + info.Name + ": installing would overwrite it. Remove it first.", 409, null, null, false);
        }
        // A dll put there by hand has no record, and is no more ours to overwrite.
        if (owner is null && File.Exists(Path.Combine(_dir, file!)))
        {
            return new MarketResult(false, file + " is already in the plugins folder and did not come from the market: installing would overwrite it. Remove it first.", 409, null, null, false);
        }

        // through a temporary name and a move: nothing reading plugins/ ever
        // sees half a file
        var path = Path.Combine(_dir, file!);
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, body);
        // The temporary file sits in the same folder as the target, so this move replaces the old
        // dll in one step.
        File.Move(tmp, path, overwrite: true);

        // Dropping the old record first keeps exactly one record per id; its file goes with it when the
        // market now delivers the plugin under another name.
        foreach (var old in records.Where(r => r.Id == info.Id && !r.File.Equals(file, StringComparison.OrdinalIgnoreCase))) File.Delete(Path.Combine(_dir, old.File));
        records.RemoveAll(r => r.Id == info.Id);
        var record = new MarketRecord
        {
            Id = info.Id,
            Name = info.Name,
            Version = version ?? info.Version,
            Sha256 = sha!,
            File = file!,
            Installed = DateTime.UtcNow,
        };
        records.Add(record);
        Write(records);
        return new MarketResult(true, info.Name + " " + record.Version + " is installed as " + file, 200, record, null, true);
    }

    // What was typed, fit to be printed back: no control characters, at most 60 of the rest.
    private static string Shown(string? text) =>
        new((text ?? "").Where(ch => ch >= ' ' && ch != '\x7f').Take(60).ToArray());

    // Update one plugin (by id, file or name) or, with nothing or "all",
    // every one the market installed: one result for each.
    public static async Task<List<MarketResult>> Update(string? id)
    {
        // The records are read without Gate; each Install re-reads them under Gate before writing.
        id = (id ?? "").Trim().ToLowerInvariant();
        var records = Read();
        var results = new List<MarketResult>();
        if (id.Length > 0 && id != "all")
        {
            var one = Match(records, id);
            if (one is null)
            {
                return [new MarketResult(false, id + " was not installed from the market (market list shows what was).", 404, null, null, false)];
            }
            // From here on, only the one matched record is checked and updated.
            records = [one];
        }
        else if (records.Count == 0)
        {
            return [new MarketResult(true, "Nothing here came from the market, so there is nothing to update.", 200, null, null, false)];
        }
        foreach (var r in records)
        {
            var (info, problem, status) = await One(r.Id);
            if (info is null)
            {
                results.Add(new MarketResult(false, r.Name + ": " + problem, status, null, null, false));
            }
            else if (!Newer(r, info))
            {
                results.Add(new MarketResult(true, r.Name + " " + r.Version + " is the newest there is.", 200, null, null, false));
            }
            else
            {
                // Update never holds Gate itself, so each Install can take it here. SemaphoreSlim
                // is not reentrant, so taking Gate around this loop would make every update wait
                // on itself forever.
                results.Add(await Install(r.Id));
            }
        }
        return results;
    }

    // Exact id, else the file (with or without ".dll"), else the name; the
    // last two case-insensitive.
    private static MarketRecord? Match(List<MarketRecord> records, string what) =>
        records.FirstOrDefault(r => r.Id == what)
        ?? records.FirstOrDefault(r => r.File.Equals(what, StringComparison.OrdinalIgnoreCase) || r.File.Equals(what + ".dll", StringComparison.OrdinalIgnoreCase))
        ?? records.FirstOrDefault(r => r.Name.Equals(what, StringComparison.OrdinalIgnoreCase));

    // Remove a plugin: one the market installed (by id, file or name), or a
    // .dll in plugins/ by its file name. Its settings folder stays.
    public static async Task<MarketResult> Remove(string? what)
    {
        what = (what ?? "").Trim();
        if (what.Length == 0)
        {
            return new MarketResult(false, "Which plugin?", 400, null, null, false);
        }
        await Gate.WaitAsync();
        try
        {
            var records = Read();
            // Match receives the lower-cased text first because ids are lower case; the file and
            // name comparisons in Match ignore case anyway.
            var record = Match(records, what.ToLowerInvariant()) ?? Match(records, what);
            var file = record?.File;
            if (file is null)
            {
                // The name is checked before the disk is touched. The file actually used then
                // comes from the directory listing, with its casing on disk, not from what was
                // typed.
                var named = what.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? what : what + ".dll";
                if (!ValidFile(named))
                {
                    // Shown is used because what is echoed here is unchecked input.
                    return new MarketResult(false, "There is no plugin called " + Shown(what) + " here.", 404, null, null, false);
                }
                file = Directory.Exists(_dir)
                    ? Directory.GetFiles(_dir, "*.dll").Select(f => Path.GetFileName(f)).FirstOrDefault(f => named.Equals(f, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (file is null)
                {
                    return new MarketResult(false, "There is no plugin called " + Shown(what) + " here.", 404, null, null, false);
                }
            }

            var path = Path.Combine(_dir, file);
            // A record whose file is already gone is still removed from the list. That case gets
            // the second message below, with false as the last field.
            var deleted = File.Exists(path);
            if (deleted)
            {
                File.Delete(path);
            }
            if (record is not null)
            {
                records.RemoveAll(r => r.Id == record.Id);
                Write(records);
            }
            var name = record?.Name ?? file;
            return deleted
                ? new MarketResult(true, name + " is removed (plugins/" + file + " deleted; its settings folder stays).", 200, record, null, true)
                : new MarketResult(true, name + " was already gone from the plugins folder; it is off the list now.", 200, record, null, false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new MarketResult(false, "The file could not be deleted: " + e.Message, 500, null, null, false);
        }
        finally
        {
            Gate.Release();
        }
    }
}
