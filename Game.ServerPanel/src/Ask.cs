/*
 * Each method builds a fixed-size modal form styled through Look, with a question label, one input
 * control and an OK button. The button's DialogResult closes the form, and AcceptButton lets Enter
 * do the same. ShowDialog blocks until the form closes, and the input is read only after that.
 * Closing any other way than OK gives null, and the using declaration disposes the form when the
 * method returns.
 */
namespace Game.ServerPanel;

/// <summary>
/// Small modal dialogs that ask for a single answer.
/// </summary>
internal static class Ask
{
    /// <summary>
    /// Gives the chosen whole number, or null when the dialog is closed without OK.
    /// </summary>
    public static int? Number(IWin32Window owner, string question, string title)
    {
        using var ask = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(300, 118),
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = Look.Cream,
            Font = Look.Body,
            ShowInTaskbar = false,
        };
        Look.Brand(ask);
        var q = new Label { Text = question, Location = new Point(16, 14), AutoSize = true, ForeColor = Look.Ink };
        // The range 0 to 100000000 keeps every value inside int, so the later cast cannot
        // overflow; the separator only changes how the number is shown.
        var box = new NumericUpDown { Location = new Point(16, 40), Width = 268, Maximum = 100000000, Minimum = 0, ThousandsSeparator = true };
        var ok = Look.Button("SET", true);
        ok.SetBounds(196, 76, 88, 30);
        // Without this the button would not end ShowDialog, and the OK check below could not pass.
        ok.DialogResult = DialogResult.OK;
        ask.Controls.AddRange([q, box, ok]);
        ask.AcceptButton = ok;
        return ask.ShowDialog(owner) == DialogResult.OK ? (int)box.Value : null;
    }

    /// <summary>
    /// A name, optionally followed by a whole-number count; a name alone counts
    /// as 1. Any other answer gives null.
    /// </summary>
    public static string? Text(IWin32Window owner, string question, string title)
    {
        using var ask = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(380, 118),
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = Look.Cream,
            Font = Look.Body,
            ShowInTaskbar = false,
        };
        Look.Brand(ask);
        var q = new Label { Text = question, Location = new Point(16, 14), AutoSize = true, ForeColor = Look.Ink };
        var box = new TextBox { Location = new Point(16, 40), Width = 348, MaxLength = 60 };
        var ok = Look.Button("OK", true);
        ok.SetBounds(276, 76, 88, 30);
        ok.DialogResult = DialogResult.OK;
        ask.Controls.AddRange([q, box, ok]);
        ask.AcceptButton = ok;
        if (ask.ShowDialog(owner) != DialogResult.OK) return null;
        // Splitting on spaces with empty entries removed collapses runs of spaces: "  Sword   3 "
        // becomes "Sword 3", "Sword" becomes "Sword 1", and "Iron Sword 2" (three words), "Sword
        // x" and a blank answer all give null. Only spaces split words.
        var words = box.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            1 => words[0] + " 1",
            2 when int.TryParse(words[1], out _) => words[0] + " " + words[1],
            _ => null,
        };
    }

    /// <summary>
    /// One of the given options, picked from a drop-down list; null when there
    /// are no options or the dialog is closed.
    /// </summary>
    public static string? Choice(IWin32Window owner, string question, string title, string[] options)
    {
        // Returns before any form is built, so an empty list is never shown.
        if (options.Length == 0) return null;
        using var ask = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(300, 118),
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = Look.Cream,
            Font = Look.Body,
            ShowInTaskbar = false,
        };
        Look.Brand(ask);
        var q = new Label { Text = question, Location = new Point(16, 14), AutoSize = true, ForeColor = Look.Ink };
        var box = new ComboBox { Location = new Point(16, 40), Width = 268, DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(options);
        // Preselects the last option, so pressing Enter at once returns it; for options a, b, c
        // that is "c".
        box.SelectedIndex = options.Length - 1;
        var ok = Look.Button("OK", true);
        ok.SetBounds(196, 76, 88, 30);
        ok.DialogResult = DialogResult.OK;
        ask.Controls.AddRange([q, box, ok]);
        ask.AcceptButton = ok;
        // DropDownList style allows only listed items, so a non-null answer is always one of the
        // options.
        return ask.ShowDialog(owner) == DialogResult.OK ? box.SelectedItem as string : null;
    }
}
