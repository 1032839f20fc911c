/*
 * Runs the server's notification-area icon. Its context menu opens the admin page on localhost,
 * copies the phone address, asks FirewallRule to add the inbound rule and reports the result in a
 * message box, and toggles launch at sign-in through a per-user Run registry value. Unless quiet,
 * a balloon shows the address at startup, and a background check warns when no firewall rule with
 * the expected name exists.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace DraroNor.Server;

/// <summary>System-tray UI: visible status, one-click firewall fix, admin/browser shortcuts, and
/// "Start with Windows".</summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public TrayContext(ServerConfig cfg, bool quiet = false)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Digital Panel Server — port " + cfg.Port) { Enabled = false });
        menu.Items.Add("Open admin page", null, (_, _) => Open($"http://localhost:{cfg.Port}/admin"));
        menu.Items.Add("Copy address for phones", null, (_, _) => Clipboard.SetText(cfg.BaseUrl()));
        menu.Items.Add("Allow phones through Windows Firewall", null, (_, _) =>
            MessageBox.Show(FirewallRule.Allow(cfg) ? "Done: phones on this network can now open the links." :
                            "The firewall was not changed (permission was not given).", "DraroNor Server"));
        var auto = new ToolStripMenuItem("Start with Windows") { Checked = IsAuto(), CheckOnClick = true };
        auto.CheckedChanged += (_, _) => SetAuto(auto.Checked);
        menu.Items.Add(auto);
        menu.Items.Add(new ToolStripSeparator());
        // The lambda reads _icon only when clicked, after the constructor has assigned it; the
        // icon is hidden before ExitThread so it leaves the tray before the message loop ends.
        menu.Items.Add("Exit", null, (_, _) => { _icon.Visible = false; ExitThread(); });

        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Digital Panel Server", Visible = true, ContextMenuStrip = menu };
        _icon.DoubleClick += (_, _) => Open($"http://localhost:{cfg.Port}/admin");
        if (!quiet) _icon.ShowBalloonTip(3000, "Digital Panel Server", "Running at " + cfg.BaseUrl(), ToolTipIcon.Info);
        // Exists waits up to 8 seconds for netsh, so the check runs on a worker thread; its task
        // is discarded and only the warning balloon reports the result.
        if (!quiet) _ = Task.Run(() =>
        {
            if (!FirewallRule.Exists())
                _icon.ShowBalloonTip(8000, "Digital Panel Server", "Phones may be blocked by Windows Firewall. Right-click this icon and choose 'Allow phones through Windows Firewall'.", ToolTipIcon.Warning);
        });
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell so the default browser opens it; any failure is
    /// ignored.
    /// </summary>
    private static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

    private static bool IsAuto()
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        // Start with Windows counts as on whenever the value exists, whatever path it holds.
        return k?.GetValue("DraroNorServer") != null;
    }

    private static void SetAuto(bool on)
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey, true)!;
        // The path is quoted so an executable under a folder with spaces still launches;
        // DeleteValue with false does nothing when the value is already absent.
        if (on) k.SetValue("DraroNorServer", "\"" + Environment.ProcessPath + "\"");
        else k.DeleteValue("DraroNorServer", false);
    }
}
