using System.Windows;
using DraroNor.App.Dialogs;
using DraroNor.Core;
using DraroNor.Core.Ai;
using static DraroNor.Core.Loc;

namespace DraroNor.App.Recognition;

public static class AiConsent
{
    /// <summary>Cloud engine ⇒ a small image of the writing leaves the device, only once the user agreed.</summary>
    public static Task<bool> EnsureAsync()
    {
        var s = Svc.Settings;
        // No dialog is shown if consent was already given or the endpoint is on this PC.
        if (s.AiConsent || AiFactory.IsThisPc(s.AiEndpoint)) return Task.FromResult(true);
        string name = AiPresets.Find(s.AiPresetId).Name;
        var r = Dlg.Ask(Application.Current.MainWindow, string.Format(T("aiconsent"), name), T("yes"), T("no"), false);
        // Only Yes is stored; a No asks again the next time.
        if (r == AskResult.Yes) { s.AiConsent = true; s.Save(); return Task.FromResult(true); }
        return Task.FromResult(false);
    }
}
