namespace DraroNor.Core;

public static class Paths
{
    /// <summary>
    /// Where data lives. DRARONOR_DATA overrides it — used to keep development state
    /// out of the installed copy, and a way to relocate data for one installation.
    /// </summary>
    public static string AppData
    {
        get
        {
            string? over = Environment.GetEnvironmentVariable("DRARONOR_DATA");
            // An empty variable counts as unset.
            return string.IsNullOrEmpty(over)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroNor")
                : over;
        }
    }
    public static string SettingsFile => Path.Combine(AppData, "settings.json");
    public static string ButtonMapFile => Path.Combine(AppData, "buttonmap.json");
    public static string AutosaveFile => Path.Combine(AppData, "autosave.sbnote");
    /// <summary>Write beside the target, flush, then swap — a crash or a second copy
    /// of the app mid-save otherwise leaves a torn file that every reader then drops.</summary>
    public static void WriteAtomic(string path, string text)
    {
        // The process id in the temp name stops two running copies from writing over the same temp
        // file.
        string tmp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, text);
        // The final Move with overwrite swaps the new file in at once, so readers see either the
        // old file or the new one.
        File.Move(tmp, path, true);
    }
    /// <summary>In user data so the install directory stays clean and the app can
    /// always write here.</summary>
    public static string DefaultNotesDir => Path.Combine(AppData, "Notes");
}
