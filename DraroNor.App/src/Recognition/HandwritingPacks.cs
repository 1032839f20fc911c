/*
 * Asks the user to confirm, then builds one PowerShell command that adds the basic, handwriting
 * and OCR Windows capabilities for each requested language and runs it elevated. A background task
 * waits for that window to close, resets HandwritingService and raises a toast on the UI thread.
 */
using System.Diagnostics;
using System.Windows;
using DraroNor.App.Dialogs;
using DraroNor.Core;
using static DraroNor.Core.Loc;

namespace DraroNor.App.Recognition;

/// <summary>Install Windows handwriting + OCR language packs (download via elevated PowerShell).</summary>
public static class HandwritingPacks
{
    public static void Install(Window owner, params string[] langs)
    {
        if (Dlg.Ask(owner, T("installar"), T("yes"), T("no"), false) != AskResult.Yes) return;
        try
        {
            var cmds = new List<string>();
            foreach (var l in langs)
            {
                string tag = HandwritingService.Tag(l);
                cmds.Add($"Add-WindowsCapability -Online -Name 'Language.Basic~~~{tag}~0.0.1.0'");
                cmds.Add($"Add-WindowsCapability -Online -Name 'Language.Handwriting~~~{tag}~0.0.1.0'");
                cmds.Add($"Add-WindowsCapability -Online -Name 'Language.OCR~~~{tag}~0.0.1.0'");
            }
            // The trailing Read-Host keeps the elevated console open until Enter, so the results
            // stay readable and the wait below ends only then.
            string body = string.Join("; ", cmds) + "; Write-Host ''; Read-Host 'Finished. Press Enter to close'";
            // The runas verb needs UseShellExecute; declining the elevation prompt makes
            // Process.Start throw, and the catch shows the message.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"" + body + "\"") { Verb = "runas", UseShellExecute = true };
            var p = Process.Start(psi);
            if (p != null)
                Task.Run(() =>
                {
                    using (p) p.WaitForExit();
                    HandwritingService.Reset();
                    Application.Current.Dispatcher.Invoke(() => { Svc.Toast?.Invoke(T("packdone")); });
                });
        }
        catch (Exception ex) { Dlg.Info(owner, ex.Message); }
    }
    public static void InstallArabic(Window owner) => Install(owner, "ar");
}
