namespace Game.Shared;

/// <summary>Addresses as people type them.</summary>
public static class ServerAddress
{
    /// <summary>The port a game server listens on when its address names none.</summary>
    public const int DefaultPort = 5080;

    /// <summary>A server's public address as players type it (a host name or IP, with :port when it
    /// is not 5080), lower case; null when it is not one.</summary>
    public static string? Normalize(string? address)
    {
        var a = (address ?? "").Trim().ToLowerInvariant();
        if (a.Length == 0 || a.Length > 260 || a.Contains("://") || a.Contains('/') || a.Contains('@')
            || !Uri.TryCreate("tcp://" + a, UriKind.Absolute, out var u)
            || u.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
            return null;
        return u.Port is -1 or DefaultPort ? u.Host : u.Authority;
    }

    /// <summary>Whether an address is spoken to over the frame wire rather than HTTP.</summary>
    public static bool IsTcp(string address) => address.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase);
}
