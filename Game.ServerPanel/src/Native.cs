using System.Runtime.InteropServices;

namespace Game.ServerPanel;

/// <summary>
/// Dark title bar and dark scroll bars, through native imports.
/// DwmSetWindowAttribute takes 20 for immersive dark mode; older Windows 10
/// builds took 19, so 19 is tried when 20 fails.
/// </summary>
internal static class Native
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(nint hwnd, string app, string? ids);

    /// <summary>
    /// Reading Handle creates the window if it does not exist yet. Any failure is swallowed, so the
    /// form just keeps the default light look.
    /// </summary>
    public static void Dark(Form form, params Control[] scrolling)
    {
        try
        {
            var one = 1;
            if (DwmSetWindowAttribute(form.Handle, 20, ref one, 4) != 0) DwmSetWindowAttribute(form.Handle, 19, ref one, 4);
            foreach (var c in scrolling) SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
        }
        catch
        {
        }
    }
}
