/*
 * Holds the user's settings as one object that Load reads from the JSON settings file and Save
 * writes back through an atomic replace. Load deserialises the file and runs one-way migrations
 * keyed on ModeVersion and EraserVersion. It also moves a legacy single AI key into the per-slot
 * dictionary, saving after each change. A missing or unreadable file yields defaults seeded from a
 * legacy ini file instead. The AiKey, ServerApiKey and ServerAdminPassword properties are left out
 * of the JSON and store only what Secret.Protect returns. AI consent and key lookup are tied to
 * the current provider and endpoint, so changing either hides the earlier consent and key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Model = DraroNor.Core.Model;

namespace DraroNor.Core;

/// <summary>
/// User settings, in AppData rather than beside the binary: the app installs to
/// Program Files (read-only), so a portable layout that worked in development would
/// fail the moment a student used it. On first run, values are carried over from the
/// original Digital Board's ini file so existing boards keep their configuration.
/// </summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "en";
    public string Theme { get; set; } = "dark";
    public string NotesDir { get; set; } = Paths.DefaultNotesDir;
    public bool DefaultPath { get; set; } = true;

    public bool SingleView { get; set; }   // remembers the last view mode
    public bool DualMode { get; set; } = true;
    public bool JoinedBoards { get; set; } = true;
    /// <summary>
    /// Load compares this against its migration steps; a fresh instance starts at 4, so it needs
    /// none of them.
    /// </summary>
    public int ModeVersion { get; set; } = 4;
    public bool BoardsSwapped { get; set; } = true;
    public double AspectW { get; set; } = 1;
    public double AspectH { get; set; } = 1;
    public string AspectName { get; set; } = "1:1";
    /// <summary>
    /// Enums are written by name through the converter in Opt, so renaming a BackgroundKind member
    /// makes an existing file fail to parse, and Load then falls back to defaults.
    /// </summary>
    public Model.BackgroundKind Background { get; set; } = Model.BackgroundKind.Greenboard;
    public string PureColor { get; set; } = "#FF1E3A5F";

    public double OffsetX1 { get; set; }
    public double OffsetX2 { get; set; }
    public bool AlwaysRecord { get; set; } = true;
    public string StudentNames { get; set; } = "";
    public double ScreenInches { get; set; } = 65;   // the boards are 65"
    public bool SnapOnHold { get; set; } = true;   // hold the pen still to snap
    public bool ShowMeasure { get; set; } = true;

    // ── Smart pen ──

    public bool SmartPen { get; set; }
    public bool AutoShapes { get; set; }
    public string SmartLang { get; set; } = "en";
    public double SmartSize { get; set; } = 60;     // reference symbol height, mm
    public int SmartWait { get; set; } = 1;         // pause before reading, seconds
    public bool MathPen { get; set; } = true;
    public bool MathDegrees { get; set; } = true;   // circle superscript → °

    // ── Voting ──
    public bool VoteNames { get; set; } = true;         // off = anonymous
    public bool VoteBoardPicture { get; set; } = true;  // include the pen content
    // ── Attendance ──
    public string AttendanceCode { get; set; } = "";
    public int AttendanceEvery { get; set; } = 30;  // regenerated every N seconds
    public string AdminSalt { get; set; } = "";
    public string AdminHash { get; set; } = "";      // the salted hash, never the key

    public string ToolbarSide { get; set; } = "right";
    public bool SidebarVisible { get; set; } = true;
    /// <summary>
    /// A saved Slots list replaces these three defaults rather than adding to them, because the
    /// serializer assigns a new list through the setter.
    /// </summary>
    public List<Model.PenSlot> Slots { get; set; } = new() // three personal palettes
    {
        new() { Color = "#FFFFFFFF", Width = 4 },
        new() { Color = "#FFFF3B30", Width = 4 },
        new() { Color = "#FFFFD60A", Width = 4 },
    };
    public List<string> RecentColors { get; set; } = new();

    // ── Cloud sharing ──
    public ServerMode ServerMode { get; set; }
    public string ServerLocalUrl { get; set; } = "http://localhost:5080";
    public string ServerOnlineUrl { get; set; } = "";
    public string ServerCustomUrl { get; set; } = "";
    public string ServerAdminPasswordProtected { get; set; } = "";
    public int ShareExpiryDays { get; set; } = 7;

    [JsonIgnore]
    public string ActiveServerUrl
    {
        get
        {
            string url = ServerMode switch
            {
                ServerMode.Online => ServerOnlineUrl,
                ServerMode.Custom => ServerCustomUrl,
                _ => ServerLocalUrl,
            };
            return url.TrimEnd('/');
        }
    }

    // ── AI solving. Off until configured and consented. ──

    public string AiProvider { get; set; } = "none";
    public string AiPreset { get; set; } = "";
    public string AiConsentFor { get; set; } = "";
    public string AiEndpoint { get; set; } = "https://api.anthropic.com/v1/messages";
    public string AiModel { get; set; } = "claude-sonnet-5-5";
    public string AiKeyProtected { get; set; } = "";   // legacy single key, moved
    // into AiKeysProtected on load
    public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;

    /// <summary>Per slot (preset+host): each provider keeps its own key.</summary>
    public Dictionary<string, string> AiKeysProtected { get; set; } = new();
    public string ServerApiKeyProtected { get; set; } = "";

    /// <summary>
    /// An empty AiPreset falls back to a preset inferred from the provider and endpoint, so older
    /// files without a preset still resolve to an id.
    /// </summary>
    [JsonIgnore]
    public string AiPresetId => AiPreset.Length > 0 ? AiPreset : Ai.AiPresets.Infer(AiProvider, AiEndpoint).Id;

    [JsonIgnore]
    public string AiFingerprint => AiProvider + "|" + AiEndpoint;

    /// <summary>Consent holds only for the provider and endpoint it was given for.</summary>
    [JsonIgnore]
    public bool AiConsent
    {
        // Consent is stored as the fingerprint it was given for. Changing the provider or endpoint
        // makes the comparison fail, so AiConsent reads false until it is set again, and setting
        // it to false clears the stored value.
        get => AiConsentFor.Length > 0 && AiConsentFor == AiFingerprint;
        set => AiConsentFor = value ? AiFingerprint : "";
    }

    /// <summary>
    /// The slot is the preset id plus the lowercased host and port, and Uri fills in 443 for https
    /// when no port is written. An endpoint that does not parse as an absolute URI leaves the part
    /// after "|" empty, so every such endpoint under one preset shares a key.
    /// </summary>
    [JsonIgnore]
    public string AiKeySlot =>
        AiPresetId + "|" + (Uri.TryCreate(AiEndpoint?.Trim(), UriKind.Absolute, out var uri)
            ? uri.Host.ToLowerInvariant() + ":" + uri.Port
            : "");

    [JsonIgnore]
    public string AiKey
    {
        // With no entry for the current slot, the key reads as an empty string.
        get => AiKeysProtected.TryGetValue(AiKeySlot, out var p) ? Secret.Unprotect(p) : "";
        set
        {
            // Null or empty removes the slot's entry instead of storing a protected empty string.
            if (string.IsNullOrEmpty(value)) { AiKeysProtected.Remove(AiKeySlot); return; }
            AiKeysProtected[AiKeySlot] = Secret.Protect(value);
        }
    }

    public void MigrateAiKey()
    {
        if (AiKeyProtected.Length == 0) return;
        // The legacy key goes to the current slot only when no per-slot key exists yet, otherwise
        // it is dropped. Either way the legacy field is emptied, so the migration runs once.
        if (AiKeysProtected.Count == 0) AiKeysProtected[AiKeySlot] = AiKeyProtected;
        AiKeyProtected = "";
    }

    [JsonIgnore]
    public string ServerApiKey
    {
        get => Secret.Unprotect(ServerApiKeyProtected);
        set => ServerApiKeyProtected = Secret.Protect(value);
    }

    [JsonIgnore]
    public string ServerAdminPassword
    {
        get => Secret.Unprotect(ServerAdminPasswordProtected);
        set => ServerAdminPasswordProtected = Secret.Protect(value);
    }

    public bool FirstRunDone { get; set; }

    /// <summary>0 = not asked; 1 = consented; 2 = declined once, stop asking.</summary>
    public int UploadConsent { get; set; }
    public bool AutoCheckUpdates { get; set; }
    public bool FloatOnLeft { get; set; }
    public bool CollectSamples { get; set; }

    /// <summary>Anonymous install id.</summary>
    public string InstallId { get; set; } = "";

    public bool Bubble { get; set; } = true;
    public bool Assistant { get; set; } = true;
    public bool HandEraser { get; set; } = true;
    public double HandEraserMm { get; set; } = 40;
    public int EraserVersion { get; set; } = 1;
    public bool FilterBoardTouch { get; set; } = true;
    public List<Input.BoardCalibration> Calibration { get; set; } = new() { new(), new() };

    /// <summary>Width over height of the page; joined dual boards are twice as wide.</summary>
    [JsonIgnore]
    public double PageAspect => AspectW / AspectH * (DualMode && JoinedBoards ? 2 : 1);

    /// <summary>
    /// Shared by Load and Save, so both sides agree on enum names and formatting.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static AppSettings Load()
    {
        // Save failures are swallowed, so a locked or read-only location still returns migrated
        // values; the migration then simply repeats on the next Load.
        static void Persist(AppSettings s) { try { s.Save(); } catch { } }

        try
        {
            if (File.Exists(Paths.SettingsFile))
            {
                // A file holding JSON null becomes plain defaults here, without the legacy ini
                // import.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Paths.SettingsFile), Opt) ?? new AppSettings();
                if (s.AiKeyProtected.Length > 0)
                {
                    s.MigrateAiKey();
                    Persist(s);
                }
                // This runs on every load below version 4, before the version is raised, so
                // separate dual boards from older files become joined.
                if (s.ModeVersion < 4 && s.DualMode && !s.JoinedBoards) s.JoinedBoards = true;
                // Only version 3 is raised here. A file starting below 3 is raised to 3 by the
                // block further down, so it reaches 4 only on the following Load.
                if (s.ModeVersion == 3)
                {
                    s.ModeVersion = 4;
                    Persist(s);
                }
                if (s.EraserVersion < 1)
                {
                    // Hand-eraser sizes under 40 mm are raised to 40; larger sizes are kept.
                    if (s.HandEraserMm < 40) s.HandEraserMm = 40;
                    s.EraserVersion = 1;
                    Persist(s);
                }
                if (s.ModeVersion < 3)
                {
                    // Below version 2, boards are also forced joined; every version below 3 gets
                    // swapped boards.
                    if (s.ModeVersion < 2) s.JoinedBoards = true;
                    s.BoardsSwapped = true;
                    s.ModeVersion = 3;
                    Persist(s);
                }
                return s;
            }
        }
        catch { }   // an unreadable file falls back to defaults
        // Reached when the file is missing or reading it throws. Only these fresh settings import
        // the legacy ini, and they are not saved here.
        var fresh = new AppSettings();
        fresh.ImportLegacyIni();
        return fresh;
    }

    public void Save()
    {
        // The directory must exist first, since the temporary file is written beside the target.
        Directory.CreateDirectory(Paths.AppData);
        Paths.WriteAtomic(Paths.SettingsFile, JsonSerializer.Serialize(this, Opt));
    }

    public void ImportLegacyIni()
    {
        try
        {
            string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DigitalBoard", "DigitalBoardConfig.ini");
            if (!File.Exists(ini)) return;
            // Splitting with a limit of 2 keeps any '=' inside a value, and lines without '=' are
            // dropped. A duplicate key makes ToDictionary throw, so the catch abandons the whole
            // import before anything is assigned.
            var values = File.ReadAllLines(ini)
                .Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            if (values.TryGetValue("isDualDisplay", out var dual)) DualMode = dual == "true";
            // The flag is inverted: exactly "true" gives unswapped boards, while any other text,
            // including "True", gives swapped ones.
            if (values.TryGetValue("boardDirec", out var direction)) BoardsSwapped = direction != "true";
            if (values.TryGetValue("defaultPath", out var defaultPath)) DefaultPath = defaultPath == "true";
            // Both numbers must parse in the current culture and lie in (0, 32]. For example, 16
            // and 9 set AspectW 16 and AspectH 9 named "Custom", while 2 and 2 are named "1:1".
            if (values.TryGetValue("scaleWidth", out var sw) && values.TryGetValue("scaleHeight", out var sh)
                && double.TryParse(sw, out double w) && double.TryParse(sh, out double h)
                && w > 0 && h > 0 && w <= 32 && h <= 32)
            {
                AspectW = w;
                AspectH = h;
                AspectName = w == h ? "1:1" : "Custom";
            }
        }
        catch { }
    }
}
