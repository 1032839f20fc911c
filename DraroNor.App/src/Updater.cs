using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using DraroNor.App.Recognition;
using DraroNor.Core;
using DraroNor.Core.Update;

namespace DraroNor.App;

/// <summary>
/// Updates from the update site (<see cref="UpdateFeed.Url"/>): asked only when the teacher presses
/// Check or has turned on the daily check. Every manifest is signed and every download checked
/// (size and SHA-256) before it is used. Also brings newer Arabic handwriting packs into
/// AppData/models.
/// </summary>
public static class Updater
{
    public static string Version => typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    static string ModelDir => Path.Combine(Paths.AppData, "models");
    // The pack's version is written beside its files when it is installed.
    static string ModelVersionFile => Path.Combine(ModelDir, "ar_online.version");

    /// <summary>The Arabic pack's version, "none" when there is no pack or it came without a version.</summary>
    public static string InstalledModelVersion
    {
        get
        {
            try { return ArabicOnline.Available && File.Exists(ModelVersionFile) ? File.ReadAllText(ModelVersionFile).Trim() : "none"; }
            catch (IOException) { return "none"; }
        }
    }

    static readonly HttpClient Http = Client();
    static HttpClient Client()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DraroNor/" + Version);
        return http;
    }

    /// <summary>The signed manifest, or why not ("badsig", "offline", "badmanifest"). Never throws.</summary>
    public static async Task<(UpdateInfo? Info, string? Why)> CheckAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await UpdateFeed.CheckAsync(Http, ct: cts.Token);
    }

    public static bool IsNewer(UpdateInfo info) => UpdateFeed.IsNewer(info.Version, Version);

    public static bool ModelIsNewer(UpdateInfo info)
        => info.ModelFiles.Count > 0 && UpdateFeed.IsNewer(info.ModelVersion, InstalledModelVersion);

    /// <summary>Downloads and checks the installer, starts it and closes the app (asking to save, as
    /// the tray's exit does) so it can replace the files. A failed check throws a readable message.</summary>
    public static async Task DownloadAndRunInstallerAsync(UpdateInfo info, IProgress<double> progress)
    {
        var path = Path.Combine(Path.GetTempPath(), "DraroNor-update", Path.GetFileName(info.Installer.Name));
        await UpdateFeed.DownloadAsync(Http, info.Installer, path, progress);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        Application.Current.MainWindow?.Close();
    }

    /// <summary>
    /// Downloads the pack's files beside their places, all checked before any replaces the pack in
    /// use, then moves them in and unloads the reader so the next reading uses them.
    /// </summary>
    public static async Task InstallModelAsync(UpdateInfo info, IProgress<double> progress)
    {
        var files = info.ModelFiles.Select(f => (File: f, Path: Path.Combine(ModelDir, Path.GetFileName(f.Name)))).ToList();
        for (int i = 0; i < files.Count; i++)
        {
            int k = i;
            await UpdateFeed.DownloadAsync(Http, files[i].File, files[i].Path + ".new",
                new Progress<double>(p => progress.Report((k + p) / files.Count)));
        }
        foreach (var f in files) File.Move(f.Path + ".new", f.Path, true);
        File.WriteAllText(ModelVersionFile, info.ModelVersion);
        ArabicOnline.Unload();
    }

    /// <summary>
    /// At start, when the daily check is on and the last one is a day old: checks in the background,
    /// records when, and says so in a toast when a newer version is there. Never throws, never blocks.
    /// </summary>
    public static async void StartupCheck()
    {
        try
        {
            var s = Svc.Settings;
            if (!s.AutoCheckUpdates || DateTime.Now - s.LastUpdateCheck < TimeSpan.FromDays(1)) return;
            var (info, why) = await Task.Run(CheckAsync);
            s.LastUpdateCheck = DateTime.Now;
            s.Save();
            if (info != null && IsNewer(info)) Svc.Toast?.Invoke(Loc.T("updateavail") + ": " + info.Version);
            else if (why != null) Svc.Log("update check: " + why);
        }
        catch (Exception ex) { Svc.Log("update check: " + ex.Message); }
    }
}
