/*
 * Tests first-run server configuration in a TempData folder bound to DRARONOR_SERVER_DATA.
 * AutoSetup writes the config, a generated admin password file and client.json, which the desktop
 * app reads to reach the local server. Passwords are kept as salted hashes, checked by
 * CheckPassword.
 */
using System.Text.Json;
using DraroNor.Server;

namespace DraroNor.Tests.Server;

public class FirstRunTests
{
    [Fact]
    public void AutoSetupWritesAConfigAndTheClientFileTheAppReads()
    {
        using var d = new TempData("DRARONOR_SERVER_DATA");
        var cfg = new ServerConfig();
        Assert.False(cfg.Configured);
        cfg.AutoSetup();

        var pw = File.ReadAllText(Path.Combine(d.Dir, "admin-password.txt"));
        var loaded = ServerConfig.Load();
        Assert.True(loaded.Configured);
        Assert.True(loaded.CheckPassword(pw));
        Assert.False(loaded.CheckPassword(pw + "x"));
        Assert.Equal(cfg.ApiKey, loaded.ApiKey);
        // AutoSetup picks a port between 5080 and 5100.
        Assert.InRange(loaded.Port, 5080, 5100);

        // Read the way the app's ServerClient reads client.json (LocalClientJson, LocalCaThumbprint).
        var client = JsonDocument.Parse(File.ReadAllText(Path.Combine(d.Dir, "client.json"))).RootElement;
        Assert.Equal($"http://localhost:{cfg.Port}", client.GetProperty("url").GetString());
        Assert.Equal(cfg.ApiKey, client.GetProperty("apiKey").GetString());
        // The thumbprint lets the app pin the local CA that Tls.EnsureCa returns.
        Assert.Equal(Tls.EnsureCa().Thumbprint, client.GetProperty("caThumbprint").GetString());
    }

    [Fact]
    public void NoPasswordChecksUntilOneIsSetAndEachIsSaltedAfresh()
    {
        using var d = new TempData("DRARONOR_SERVER_DATA");
        var cfg = new ServerConfig();
        // Before a password is set, none is accepted, not even the empty one.
        Assert.False(cfg.CheckPassword(""));
        cfg.SetPassword("pa:ss word");
        var again = new ServerConfig();
        again.SetPassword("pa:ss word");
        // The same password hashes differently each time because each call draws a fresh salt.
        Assert.NotEqual(cfg.AdminHash, again.AdminHash);
    }
}
