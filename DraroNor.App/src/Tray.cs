using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DraroNor.Core;

namespace DraroNor.App;

/// <summary>Tray icon: the main window stays off the taskbar, so this is the way back to the board
/// from the desktop. A click shows or hides it; the menu also exits.</summary>
public static class Tray
{
    private static NotifyIcon? _icon;

    public static void Start(Action toggle, Action exit)
    {
        Stop();
        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.T("trayopen"), null, (_, _) => toggle());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("exit"), null, (_, _) => exit());

        // The app's logo when it sits beside the exe; a damaged file falls back to the default icon.
        Icon icon = SystemIcons.Application;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "logo.ico");
            if (File.Exists(path)) icon = new Icon(path);
        }
        catch { }
        _icon = new NotifyIcon { Icon = icon, Text = "Digital Panel", Visible = true, ContextMenuStrip = menu };
        // The right button opens the menu, so only a left click toggles.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) toggle(); };
    }

    /// <summary>The icon is hidden first so it does not linger in the tray after exit.</summary>
    public static void Stop()
    {
        if (_icon == null) return;
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
    }
}
