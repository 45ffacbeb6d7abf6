using System.Security.Cryptography;
using System.Text.Json;
using Game.Server;
using Game.Shared;

public partial class Program
{
    /// <summary>
    /// What a join needs from Main: the join key and its public half, the central service and this
    /// server's key, the roles, and the world and its files while they are open.
    /// </summary>
    private static (RSA Key, string Public, string Api, string ServerKey, RoleBook Roles, Func<GameWorld?> World, Func<Store?> Files) _join;

    /// <summary>
    /// One player's visit over any link. The server sends its public join key ("key"); the client
    /// answers "hello" with a secret sealed to it, and from then on every message is sealed with
    /// that secret. The first sealed message, "login", carries the account token central vouches
    /// for. Then the ban, the player limit, and the world's Join; every message after that is
    /// posted to the world until the link ends. Returns why the player was turned away, or null.
    /// </summary>
    private static async Task<string?> Play(IPlayerLink raw)
    {
        var (key, pub, api, serverKey, roles, worldOf, filesOf) = _join;
        var buf = new byte[64 * 1024];
        byte[] secret;
        string token;
        using var hello = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await raw.Send(Wire.Encode(new NetMsg { T = "key", Text = pub }), hello.Token);
            if (await Next(raw) is not { T: "hello", Text: { } sealedSecret }) return "The game did not say hello.";
            secret = key.Decrypt(Convert.FromBase64String(sealedSecret), RSAEncryptionPadding.OaepSHA256);
        }
        catch (Exception) { return "The game did not finish saying hello."; }

        using var link = new SealedLink(raw, secret);
        try
        {
            if (await Next(link) is not { T: "login", Text: { Length: > 0 } t }) return "The game did not sign in.";
            token = t;
        }
        catch (Exception) { return "The game did not finish signing in."; }

        if (worldOf() is not { } world || filesOf() is not { } files) return "The world is stopped. Try again in a moment.";
        var who = await Central.Account(api, serverKey, token);
        if (who == null) return $"Can't reach {Central.Display(api)} to check your account. Try again in a moment.";
        if (who.Error != null) return who.Error;
        // The id names the player's file, so only one of the store's own shape is let in.
        if (!Store.IsId(who.Id)) return "Your account could not be checked.";
        var file = files.Player(who.Id);
        if (file is { Banned: true }) return file.BanText;
        if (world.Online >= world.MaxPlayers && !roles.Can(file?.Roles ?? roles.Initial(false), "server.joinfull"))
            return $"The server is full ({world.MaxPlayers} players). Try again later.";

        var conn = new Conn(link, who.Id, who.Name, who.Avatar ?? new Avatar(), file?.State ?? new PlayerDoc());
        var sending = conn.RunSender();
        world.Post(new Ev(EvKind.Join, conn, null!));
        bool ended = false;
        try
        {
            while (true)
            {
                int n = await link.Receive(buf, conn.Token);
                if (n < 0) { ended = true; break; }
                // A message that is not one is skipped, not taken as the end.
                NetMsg m;
                try { m = Wire.Decode(buf.AsSpan(0, n)); }
                catch (JsonException) { continue; }
                world.Post(new Ev(EvKind.Msg, conn, m));
            }
        }
        // A link that breaks, or a kick that cuts it off, ends the visit the same way as a goodbye.
        catch (Exception) { }
        world.Post(new Ev(EvKind.Leave, conn, null!));
        // A player who ended the link gets what is queued and the close answered, as a kicked one does.
        if (ended) conn.End(); else conn.Close();
        await sending;
        return null;

        async Task<NetMsg?> Next(IPlayerLink from)
        {
            int n = await from.Receive(buf, hello.Token);
            return n < 0 ? null : Wire.Decode(buf.AsSpan(0, n));
        }
    }
}
