using System.Security.Cryptography;
using System.Text;

namespace DraroNor.Core;

/// <summary>
/// Keeps the stored AI and server keys unreadable outside this user's data: AES-GCM
/// with a random key created once in the user's data folder. Damaged or foreign data
/// reads as "" — the UI reads the getters directly, so nothing here throws.
/// </summary>
public static class Secret
{
    private static string KeyFile => Path.Combine(Paths.AppData, "secret.key");

    private static byte[] Key()
    {
        if (File.Exists(KeyFile))
        {
            var k = File.ReadAllBytes(KeyFile);
            if (k.Length == 32) return k;
        }
        var fresh = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Paths.AppData);
        File.WriteAllBytes(KeyFile, fresh);
        return fresh;
    }

    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var data = Encoding.UTF8.GetBytes(plain);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(Key(), 16)) aes.Encrypt(nonce, data, cipher, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public static string Unprotect(string stored)
    {
        try
        {
            if (string.IsNullOrEmpty(stored)) return "";
            var all = Convert.FromBase64String(stored);
            if (all.Length < 28) return "";
            var plain = new byte[all.Length - 28];
            using (var aes = new AesGcm(Key(), 16)) aes.Decrypt(all.AsSpan(0, 12), all.AsSpan(28), all.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }
}
