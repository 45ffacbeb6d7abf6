using System.Diagnostics;

namespace Game.ServerPanel;

/// <summary>The few newer framework members the panel's code calls, for .NET Framework 4.8 under Mono.</summary>
internal static class Compat
{
    /// <summary>StringSplitOptions.TrimEntries, which .NET Framework's enum lacks.</summary>
    public const StringSplitOptions TrimEntries = (StringSplitOptions)2;

    public static string[] Split(this string s, char separator, StringSplitOptions options)
    {
        var parts = s.Split(new[] { separator });
        if ((options & TrimEntries) != 0) parts = parts.Select(p => p.Trim()).ToArray();
        return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(p => p.Length > 0).ToArray() : parts;
    }

    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

    public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;

    /// <summary>Ends the process; .NET Framework cannot end its children too.</summary>
    public static void Kill(this Process p, bool entireProcessTree) => p.Kill();

    extension(char)
    {
        public static bool IsAsciiLetterOrDigit(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';
    }

    extension(TextBox box)
    {
        /// <summary>Neither .NET Framework nor Mono draws a hint in an empty box: it is shown as the box's tooltip.</summary>
        public string PlaceholderText { get => ""; set => new ToolTip().SetToolTip(box, value); }
    }
}
