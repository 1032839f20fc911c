/*
 * Tests the update feed. CheckAsync fetches a manifest and its detached signature from the address
 * in DRARONOR_UPDATE_URL, served here by LoopbackHttp, checks them with an ECDSA P-256 public key,
 * and reports failures as short reason strings. IsNewer compares dotted versions by their numbers.
 * DownloadAsync keeps a file only when its SHA-256 matches. Manifest builds the JSON with the
 * installer size and hash filled in.
 */
using System.Security.Cryptography;
using System.Text;
using DraroNor.Core.Update;

namespace DraroNor.Tests.Core;

public class UpdateTests
{
    private static readonly byte[] Setup = Encoding.UTF8.GetBytes("installer bytes");

    private static string Manifest(string sha) =>
        "{\"version\":\"1.10.0\",\"notes\":{\"en\":\"Faster pen\",\"fr\":\"Stylo plus rapide\"}," +
        $"\"installer\":{{\"url\":\"files/DraroNor-setup.exe\",\"size\":{Setup.Length},\"sha256\":\"{sha}\"}}," +
        "\"model\":{\"version\":\"3\",\"files\":[{\"name\":\"ar_online.onnx\",\"url\":\"m/a.onnx\",\"size\":1,\"sha256\":\"00\"}]}}";

    [Fact]
    public async Task ASignedManifestIsReadAndAChangedByteIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // CheckAsync receives the key as base64 SubjectPublicKeyInfo.
        var pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        using var server = new LoopbackHttp();
        var manifest = Encoding.UTF8.GetBytes(Manifest("ab"));
        server.Files["/update/manifest.json"] = manifest;
        // The .sig file holds the base64 text of an SHA-256 ECDSA signature over the exact
        // manifest bytes.
        server.Files["/update/manifest.json.sig"] = Encoding.UTF8.GetBytes(Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)));
        using var http = new HttpClient();
        // The variable points the feed at the loopback server; the finally block clears it so
        // later tests are not redirected.
        Environment.SetEnvironmentVariable("DRARONOR_UPDATE_URL", server.Url + "update");
        try
        {
            var (info, why) = await UpdateFeed.CheckAsync(http, publicKey: pub);
            Assert.Null(why);
            Assert.Equal("1.10.0", info!.Version);
            Assert.Equal("Stylo plus rapide", info.NotesFor("fr"));
            // There are no Arabic notes, so the English ones are returned.
            Assert.Equal("Faster pen", info.NotesFor("ar"));
            // Relative URLs resolve against the feed folder, and the name is the last path
            // segment.
            Assert.Equal(new UpdateFile("DraroNor-setup.exe", server.Url + "update/files/DraroNor-setup.exe", Setup.Length, "ab"), info.Installer);
            Assert.Equal(("3", "ar_online.onnx"), (info.ModelVersion, Assert.Single(info.ModelFiles).Name));

            // Files holds this same array, so flipping one bit alters the served manifest after
            // signing, and verification must fail.
            manifest[^3] ^= 1;
            Assert.Equal((null, "badsig"), await UpdateFeed.CheckAsync(http, publicKey: pub));
            server.Files.Clear();
            // With nothing served, the failure is reported as "offline", not as a bad signature.
            Assert.Equal((null, "offline"), await UpdateFeed.CheckAsync(http, publicKey: pub));
        }
        finally { Environment.SetEnvironmentVariable("DRARONOR_UPDATE_URL", null); }
    }

    /// <summary>
    /// 1.10.0 beats 1.9.9 because parts compare as numbers, not text; 1.2 and 1.2.0 count as equal;
    /// any version is newer than an empty one.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("3", "", true)]
    public void VersionsCompareByTheirNumbers(string candidate, string current, bool newer)
        => Assert.Equal(newer, UpdateFeed.IsNewer(candidate, current));

    [Fact]
    public async Task ADownloadIsKeptOnlyWhenItsHashMatches()
    {
        using var d = new TempData();
        using var server = new LoopbackHttp();
        server.Files["/setup.exe"] = Setup;
        using var http = new HttpClient();
        var path = Path.Combine(d.Dir, "models", "setup.exe");
        var good = new UpdateFile("setup.exe", server.Url + "setup.exe", Setup.Length, Convert.ToHexString(SHA256.HashData(Setup)));
        double last = 0;

        await UpdateFeed.DownloadAsync(http, good, path, new SyncProgress(p => last = p));
        Assert.Equal(Setup, File.ReadAllBytes(path));
        // SyncProgress reports on the calling thread, so last holds the final value, exactly 1,
        // once the await returns.
        Assert.Equal(1, last);

        File.Delete(path);
        // A hash that cannot match makes DownloadAsync throw InvalidDataException naming SHA-256
        // and leave no file, partial or final, in the folder.
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.DownloadAsync(http, good with { Sha256 = new string('0', 64) }, path));
        Assert.Contains("SHA-256", ex.Message);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
