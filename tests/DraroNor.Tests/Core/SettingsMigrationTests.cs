/*
 * Checks how AppSettings.Load migrates older settings. It reads the older board app's ini on first
 * start, upgrades older settings files by version, and moves a single AI key into per-endpoint
 * slots with their own consent. Each test isolates its folders with TempData.
 */
using DraroNor.Core;

namespace DraroNor.Tests.Core;

public class SettingsMigrationTests
{
    [Fact]
    public void FirstStartTakesTheOldBoardsIniAndSavedSettingsWinAfterwards()
    {
        using var d = new TempData();
        using var xdg = new TempData("XDG_DATA_HOME");
        var ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DigitalBoard");
        Directory.CreateDirectory(ini);
        File.WriteAllLines(Path.Combine(ini, "DigitalBoardConfig.ini"),
            new[] { "isDualDisplay=false", "boardDirec=true", "defaultPath=false", "scaleWidth=16", "scaleHeight=9", "junk" });
        var s = AppSettings.Load();
        // isDualDisplay and boardDirec give DualMode and BoardsSwapped, 16:9 from the ini is named
        // "Custom", and the unknown "junk" line is ignored.
        Assert.Equal((false, false, false, 16.0, 9.0, "Custom"), (s.DualMode, s.BoardsSwapped, s.DefaultPath, s.AspectW, s.AspectH, s.AspectName));

        // A saved settings file takes precedence over the ini on the next Load.
        new AppSettings { AspectW = 4, AspectH = 3 }.Save();
        Assert.Equal(4, AppSettings.Load().AspectW);
        File.WriteAllText(Paths.SettingsFile, "{ damaged");
        Assert.Equal(16, AppSettings.Load().AspectW);    // unreadable settings fall back to the ini

        File.Delete(Paths.SettingsFile);
        // A scaleWidth of 0 gives AspectW 1.0 with the name "1:1".
        File.WriteAllLines(Path.Combine(ini, "DigitalBoardConfig.ini"), new[] { "isDualDisplay=true", "scaleWidth=0", "scaleHeight=9" });
        Assert.Equal((true, 1.0, "1:1"), (AppSettings.Load().DualMode, AppSettings.Load().AspectW, AppSettings.Load().AspectName));
    }

    [Fact]
    public void OldFilesAreJoinedOnceThenTheTeachersChoiceHolds()
    {
        using var d = new TempData();
        Directory.CreateDirectory(d.Dir);
        // A ModeVersion 2 file loads joined and swapped, at ModeVersion 3 with the hand eraser
        // raised from 20 to 40; the next Load reads ModeVersion 4.
        File.WriteAllText(Paths.SettingsFile, """{ "ModeVersion": 2, "DualMode": true, "JoinedBoards": false, "BoardsSwapped": false, "EraserVersion": 0, "HandEraserMm": 20 }""");
        var s = AppSettings.Load();
        Assert.Equal((true, true, 3, 40.0), (s.JoinedBoards, s.BoardsSwapped, s.ModeVersion, s.HandEraserMm));
        Assert.Equal(4, AppSettings.Load().ModeVersion);

        s = AppSettings.Load();
        // After the migration, an explicit JoinedBoards false is saved and stays false.
        s.JoinedBoards = false;
        s.Save();
        Assert.False(AppSettings.Load().JoinedBoards);
    }

    [Fact]
    public void OldSingleAiKeyMovesIntoItsSlotAndEachHostKeepsItsOwnKeyAndConsent()
    {
        using var d = new TempData();
        var old = new AppSettings { AiProvider = "openai", AiEndpoint = "https://a.example/v1/chat/completions", AiKeyProtected = Secret.Protect("sk-old") };
        old.Save();
        var s = AppSettings.Load();
        // The old protected key is read into AiKey and AiKeyProtected is cleared, and it stays
        // cleared after another Load.
        Assert.Equal(("sk-old", ""), (s.AiKey, s.AiKeyProtected));
        Assert.Equal("", AppSettings.Load().AiKeyProtected);

        s.AiConsent = true;
        // Changing AiEndpoint shows that endpoint's own empty key and no consent; changing it back
        // restores the first key and its consent.
        s.AiEndpoint = "https://b.example/v1/chat/completions";
        Assert.Equal(("", false), (s.AiKey, s.AiConsent));
        s.AiKey = "sk-b";
        s.AiEndpoint = "https://a.example/v1/chat/completions";
        Assert.Equal(("sk-old", true), (s.AiKey, s.AiConsent));
    }
}
