using System.Reflection;
using System.Text.Json;

namespace Game.Shared;

/// <summary>
/// The game's central service, where player accounts, server keys and the plugin market are. Its
/// routes: POST /api/server/register (name, user, password: a new server key), POST /api/server/beat
/// (the server key as bearer, a ServerBeat: whether the key still holds), GET
/// /api/server/account?token= (the server key as bearer: who a joining player's token belongs to), and
/// the cosmetics and market routes their callers name.
/// </summary>
public static class Central
{
    /// <summary>Where the service is when nothing says otherwise.</summary>
    public const string Fallback = "http://localhost:5090";

    /// <summary>The address to use, trimmed and without a trailing slash (https:// when no scheme is
    /// given); null when it is empty or not an http, https or tcp address.</summary>
    public static string? Normalize(string? api)
    {
        var a = (api ?? "").Trim().TrimEnd('/');
        if (a.Length == 0) return null;
        if (!a.Contains("://")) a = "https://" + a;
        return Uri.TryCreate(a, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" or "tcp"
            && u.Host.Length > 0 && u.Query.Length == 0 && u.Fragment.Length == 0 ? a : null;
    }

    /// <summary>The configured address, else the one built into the program (AssemblyMetadata
    /// "GameApi"), else the fallback.</summary>
    public static string Find(string? configured, Assembly program) =>
        Normalize(configured)
        ?? Normalize(program.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "GameApi")?.Value)
        ?? Fallback;

    /// <summary>The service's name in a sentence: its host, with the port when there is one.</summary>
    public static string Display(string api) => Uri.TryCreate(api, UriKind.Absolute, out var u) ? u.Authority : api;

    /// <summary>The game's website beside the service, without a scheme: the host without "api.".</summary>
    public static string SiteOf(string api)
    {
        var host = Display(api);
        return host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
    }

    /// <summary>Whether this has the shape of a server key: sk_ and 20 to 125 letters and digits.</summary>
    public static bool LooksLikeKey(string? key) =>
        key is { Length: >= 23 and <= 128 } && key.StartsWith("sk_", StringComparison.Ordinal)
        && key.Skip(3).All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9');

    /// <summary>Registers a new server under a player's account: Key, Name and Owner come back, or Error.</summary>
    public static async Task<ServerReg> Register(string api, string name, string user, string password)
    {
        try
        {
            var r = await Link.Send(api, HttpMethod.Post, "/api/server/register", null, 30, default,
                JsonSerializer.Serialize(new { name, user, password }, Link.Json));
            var reg = r.Json<ServerReg>();
            return r.Ok && reg != null ? reg : new ServerReg { Error = reg?.Error ?? $"{Display(api)} answered {r.Status}." };
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return new ServerReg { Error = $"Can't reach {Display(api)} right now." };
        }
    }

    /// <summary>Tells the service the server is up; its answer says whether the key still holds.
    /// Null when it could not be reached or answered nothing readable.</summary>
    public static async Task<ServerReg?> Beat(string api, string key, ServerBeat beat)
    {
        try
        {
            var r = await Link.Send(api, HttpMethod.Post, "/api/server/beat", key, 15, default,
                JsonSerializer.Serialize(beat, Link.Json));
            if (r.Status >= 500) return null;
            var reg = r.Json<ServerReg>();
            return r.Ok || reg?.Error != null ? reg : new ServerReg { Error = $"{Display(api)} answered {r.Status}." };
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Whose token a joining player holds: Id, Name and Avatar, or Error when the service
    /// says no. Null when it could not be reached.</summary>
    public static async Task<PlayerAccount?> Account(string api, string key, string token)
    {
        try
        {
            var r = await Link.Send(api, HttpMethod.Get, "/api/server/account?token=" + Uri.EscapeDataString(token), key, 15);
            if (r.Status >= 500) return null;
            var who = r.Json<PlayerAccount>();
            return r.Ok && who is { Id.Length: > 0 } ? who
                : new PlayerAccount { Error = who?.Error ?? "Your account could not be checked." };
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }
}

/// <summary>What the service says about a server: the key it registered (Key, Name, Owner), or on a
/// beat the server's Id and Name and whether it is Blocked (and why). Error when it refuses.</summary>
public sealed class ServerReg
{
    public string? Error { get; set; }
    public string? Key { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Owner { get; set; }
    public bool Blocked { get; set; }
    public string? Reason { get; set; }
}

/// <summary>A server's beat: who is on, how to reach it, and whether it is on the public list.</summary>
public sealed class ServerBeat
{
    public int Online { get; set; }
    public int Port { get; set; }
    public string? Motd { get; set; }
    public bool Listed { get; set; }
    public int Max { get; set; }
    public string? Address { get; set; }
    public List<BeatPlayer>? Players { get; set; }
}

/// <summary>What one player did since the last beat; Gone once they have left.</summary>
public sealed class BeatPlayer
{
    public string Id { get; set; } = "";
    public int Secs { get; set; }
    public int Deaths { get; set; }
    public int Kills { get; set; }
    public int Gathered { get; set; }
    public int Built { get; set; }
    public int Walked { get; set; }
    public bool Gone { get; set; }
}

/// <summary>A player's account as the service vouches for it.</summary>
public sealed class PlayerAccount
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public Avatar? Avatar { get; set; }
    public string? Error { get; set; }
}

/// <summary>How a player looks, as chosen on their account.</summary>
public sealed class Avatar
{
    public string? Skin { get; set; }
    public uint Color { get; set; }
}
