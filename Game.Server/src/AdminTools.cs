namespace Game.Server;

/// <summary>Command-line arguments split at spaces: arguments that contain spaces can be quoted.</summary>
public static class AdminTools {
    /// <summary>Splits one line into its arguments. Quoted text stays in one argument; the quotes themselves disappear - a quoted empty string is an empty argument.</summary>
    public static string[] Split(string line) {
        List<string> args = [];
        System.Text.StringBuilder current = new();
        // started records that a quote was seen, so a quoted empty string still yields an empty
        // argument while runs of spaces yield none.
        bool quoted = false, started = false;

        foreach (char c in line) {
            if (c == '"') {
                // A quote mid-word only toggles quoting, so a"b c"d becomes the single argument ab
                // cd.
                quoted = !quoted;
                started = true;
            }
            else if (c == ' ' && !quoted) {
                if (current.Length > 0 || started) {
                    args.Add(current.ToString());
                }
                current.Clear();
                started = false;
            }
            else {
                current.Append(c);
            }
        }
        // An unclosed quote keeps the rest of the line, spaces included, in the last argument.
        if (current.Length > 0 || started) {
            args.Add(current.ToString());
        }
        return [.. args];
    }

    /// <summary>How a command sent from the web console or the control panel is echoed to the log. For console-login
    /// only the word is shown, so the password never lands there.</summary>
    public static string Echo(string text) =>
        Split(text.Trim().TrimStart('/')).FirstOrDefault()?.ToLowerInvariant() == "console-login" ? "> console-login ..." : "> " + text;
}
