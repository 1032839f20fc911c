/*
 * Checks that AppSettings keeps secrets out of the settings file yet restores them on load, and
 * that protected values which cannot be unprotected read as an empty string instead of throwing.
 * Each test runs inside a TempData scope, so Paths.SettingsFile points into a throwaway folder.
 */
using DraroNor.Core;

namespace DraroNor.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void SecretsSurviveSaveAndLoadButNotInPlainText()
    {
        using var data = new TempData();
        var s = new AppSettings { AiProvider = "openai", AiEndpoint = "https://api.example.org/v1/chat/completions" };
        s.AiKey = "sk-secret-123";
        s.ServerAdminPassword = "admin-pw-456";
        s.Save();

        // The raw file text proves the plain secrets were not written, and the round trip below
        // proves they were stored in a recoverable form.
        var file = File.ReadAllText(Paths.SettingsFile);
        Assert.DoesNotContain("sk-secret-123", file);
        Assert.DoesNotContain("admin-pw-456", file);
        var back = AppSettings.Load();
        Assert.Equal(("sk-secret-123", "admin-pw-456"), (back.AiKey, back.ServerAdminPassword));
    }

    [Fact]
    public void DamagedOrForeignProtectedKeysReadAsEmpty()
    {
        using var data = new TempData();
        var s = new AppSettings { ServerApiKeyProtected = "not base64 at all" };
        Assert.Equal("", s.ServerApiKey);
        // Well-formed base64 that never came from the protection step must also read as empty.
        s.ServerApiKeyProtected = Convert.ToBase64String(new byte[40]);
        Assert.Equal("", s.ServerApiKey);
    }
}
