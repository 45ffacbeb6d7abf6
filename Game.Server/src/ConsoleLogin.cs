using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Game.Server;

/// <summary>
/// Who may open the web console. The account is kept in console.json next to the server.
/// </summary>
public static partial class ConsoleLogin
{
    /// <summary>
    /// Anchored at both ends, so the whole name must match. Inside the class the dot and the
    /// trailing dash are literal characters.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.-]{3,32}$")]
    private static partial Regex UserRule();

    private static string FileIn(string home) => Path.Combine(home, "console.json");

    public static bool Exists(string home) => File.Exists(FileIn(home));

    /// Says why a chosen username or password will not do, or returns null when both are acceptable.
    public static string? Problem(string user, string password)
    {
        // Only the first problem is reported. A bad username hides a bad password.
        if (!UserRule().IsMatch(user))
            return "The username must be 3-32 letters, digits, dots, dashes or underscores.";
        if (password.Length < 8)
            return "The password must be at least 8 characters.";
        if (password.Length > 128)
            return "The password is too long.";
        return null;
    }

    /// Writes the account, hashed; the password itself is not kept.
    public static void Save(string home, string user, string password)
    {
        var text = JsonSerializer.Serialize(
            new { user, hash = Game.Shared.Passwords.Hash(password) }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FileIn(home), text);
        if (!OperatingSystem.IsWindows())
        {
            // Limits the file to owner read and write (0600). If this fails, the account is still
            // saved with the default mode.
            try { File.SetUnixFileMode(FileIn(home), UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch (Exception) { /* best effort */ }
        }
    }

    /// The saved account, if there is one that can be used.
    public static (string User, string Hash)? Load(string home)
    {
        try
        {
            // A missing file, unreadable text or invalid JSON all end in the catch and give null,
            // the same as no account.
            var node = JsonNode.Parse(File.ReadAllText(FileIn(home)));
            var user = (string?)node?["user"];
            var hash = (string?)node?["hash"];
            // Both fields must be present. An account missing either one is treated as absent.
            return (user != null && hash != null) ? (user, hash) : null;
        }
        catch (Exception) { return null; }
    }

    /// A fresh random password: 16 characters from an alphabet without the letters that are easy to
    /// misread in a terminal client (0/O, 1/l/I).
    public static string RandomPassword()
    {
        // 23 lowercase, 24 uppercase and 8 digits make 55 symbols. GetInt32's bound is exclusive,
        // so each one is equally likely. 16 picks give about 92 bits.
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < 16; i++)
            sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
        return sb.ToString();
    }
}
