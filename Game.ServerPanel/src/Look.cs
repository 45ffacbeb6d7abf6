namespace Game.ServerPanel;

/// <summary>The panel's colours, fonts and buttons, so every window looks the same.</summary>
internal static class Look
{
    public static readonly Color Ink = Color.FromArgb(21, 22, 27);
    public static readonly Color Ink2 = Color.FromArgb(31, 33, 40);
    public static readonly Color Cream = Color.FromArgb(243, 236, 222);
    public static readonly Color Ember = Color.FromArgb(226, 104, 46);
    public static readonly Color Dim = Color.FromArgb(128, 128, 136);
    public static readonly Color Green = Color.FromArgb(96, 190, 110);
    public static readonly Color Gold = Color.FromArgb(222, 178, 72);
    public static readonly Color Red = Color.FromArgb(222, 76, 68);
    public static readonly Color Line = Color.FromArgb(58, 60, 70);
    public static readonly Color Text = Color.FromArgb(214, 212, 204);
    public static readonly Color Time = Color.FromArgb(104, 106, 116);

    // DejaVu is on every Debian desktop; where it is missing, WinForms falls back to its default face.
    public static readonly Font Body = new("DejaVu Sans", 9.5f);
    public static readonly Font Heavy = new("DejaVu Sans", 16f, FontStyle.Bold);
    public static readonly Font Small = new("DejaVu Sans", 7.5f, FontStyle.Bold);
    public static readonly Font Mono = new("DejaVu Sans Mono", 9.5f);

    /// <summary>What every window of the panel shares: no stock icon in its title bar.</summary>
    public static void Brand(Form form) => form.ShowIcon = false;

    /// <summary>A flat button in capitals; the primary one is filled with the accent colour.</summary>
    public static Button Button(string text, bool primary = false)
    {
        var b = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Font = Small,
            Size = new Size(110, 30),
            BackColor = primary ? Ember : Ink2,
            ForeColor = primary ? Ink : Cream,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        b.FlatAppearance.BorderColor = primary ? Ember : Line;
        return b;
    }
}
