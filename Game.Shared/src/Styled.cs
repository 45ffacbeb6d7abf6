using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Game.Shared;

/// <summary>
/// Styled text: tags colour what follows (&lt;gold&gt;, &lt;#E8562A&gt;) or move it (&lt;rainbow&gt;,
/// &lt;wave&gt;, &lt;frames:0.5&gt;a|b&lt;/frames&gt;), &lt;/tag&gt; ends one, and \&lt; is a plain
/// "&lt;" (\\ a plain backslash). Anything else in angle brackets is plain text.
/// </summary>
public static class Styled
{
    private static readonly Dictionary<string, uint> Colours = new()
    {
        ["white"] = 0xFFFFFF, ["gray"] = 0x9A9A9A, ["grey"] = 0x9A9A9A, ["black"] = 0x1A1A1A,
        ["red"] = 0xE53935, ["ember"] = 0xE8562A, ["orange"] = 0xFB8C00, ["gold"] = 0xF2B632,
        ["yellow"] = 0xFFE14D, ["green"] = 0x5FBF4A, ["aqua"] = 0x3FD0D8, ["blue"] = 0x6FB7E9,
        ["purple"] = 0x9C5FD6, ["pink"] = 0xEE7AB0,
    };

    private static readonly string[] Moves = { "rainbow", "wave", "shake", "pulse", "frames", "still" };

    private static readonly Regex Mark = new(@"\\[\\<]|</?(#[0-9A-Fa-f]{6}|[a-z]+)(:[^<>]*)?>");

    /// <summary>A tag (not a plain "&lt;word&gt;") or an escape, starting right at i.</summary>
    private static Match? MarkAt(string text, int i)
    {
        var m = Mark.Match(text, i);
        if (!m.Success || m.Index != i) return null;
        var word = m.Groups[1].Value;
        return m.Value[0] == '\\' || word[0] == '#' || Colours.ContainsKey(word) || Array.IndexOf(Moves, word) >= 0 ? m : null;
    }

    /// <summary>The text as it reads, without its tags.</summary>
    public static string Strip(this string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length;)
        {
            var m = MarkAt(text, i);
            if (m == null) sb.Append(text[i++]);
            else
            {
                if (m.Value[0] == '\\') sb.Append(m.Value[1]);
                i += m.Length;
            }
        }
        return sb.ToString();
    }

    /// <summary>How many characters the text shows.</summary>
    public static int Length(string text) => Strip(text).Length;

    /// <summary>The text cut to at most this many shown characters, its tags kept.</summary>
    public static string Limit(string? text, int shown)
    {
        if (text is null or "") return "";
        var sb = new StringBuilder(text.Length);
        int n = 0;
        for (int i = 0; i < text.Length;)
        {
            var m = MarkAt(text, i);
            var plain = m == null || m.Value[0] == '\\';
            if (plain && n++ == shown) break;
            var len = m?.Length ?? 1;
            sb.Append(text, i, len);
            i += len;
        }
        return sb.ToString();
    }

    /// <summary>The text shown just as it was typed: no tag in it works.</summary>
    public static string Escape(string text) => text.Replace("\\", "\\\\").Replace("<", "\\<");

    /// <summary>A line as a sign shows it: styled, but nothing in it moves.</summary>
    public static string Still(string line) => line.Length == 0 ? "" : "<still>" + line;

    /// <summary>A colour by name (gold, ember...) or as hex (#RRGGBB), as 0xRRGGBB.</summary>
    public static bool TryColour(string text, out uint colour)
    {
        var t = text.Trim().ToLowerInvariant();
        if (Colours.TryGetValue(t, out colour)) return true;
        if (t.StartsWith("#")) t = t.Substring(1);
        return t.Length == 6 && uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out colour);
    }
}
