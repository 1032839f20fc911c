using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DraroNor.Core.Update;

/// <summary>
/// The update site: a manifest (<see cref="UpdateInfo"/>) and its detached signature, checked
/// against the public key carried here before anything in it is used, and downloads checked
/// against the manifest's size and SHA-256. The app's updater calls these.
/// </summary>
public static class UpdateFeed
{
    /// <summary>The site the settings texts name.</summary>
    private const string Site = "https://board.thedrabetra.com/update/";

    /// <summary>ECDSA P-256 public key (SubjectPublicKeyInfo, base64). The update site signs with the
    /// matching private key, which is not in this repository.</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhOE05Qv4c4Q4ijlL94Vq6mG9ethEU6gQKIl9SqcjvEfMlV+lFQHmxko7OTyVpIvUuAvTLe4LqgkAGv4ea8b4Xg==";

    /// <summary>Beside <see cref="Manifest"/>: base64 of the ECDSA/SHA-256 signature of its exact
    /// bytes (64-byte r|s, or DER as <c>openssl dgst -sha256 -sign</c> writes it).</summary>
    private const string Manifest = "manifest.json", Signature = "manifest.json.sig";

    /// <summary>The feed's address; DRARONOR_UPDATE_URL overrides it (a run or test points it at
    /// this PC), the way DRARONOR_DATA moves the data folder.</summary>
    public static string Url
    {
        get
        {
            var over = Environment.GetEnvironmentVariable("DRARONOR_UPDATE_URL");
            var url = string.IsNullOrEmpty(over) ? Site : over;
            return url.EndsWith('/') ? url : url + "/";
        }
    }

    /// <summary>The manifest when the signature verifies against the key, else null. Throws
    /// FormatException (or a JSON error) when a verified manifest cannot be read.</summary>
    private static UpdateInfo? Verify(byte[] manifest, string signature, Uri feed, string publicKey = PublicKey)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        byte[] sig;
        try { sig = Convert.FromBase64String(signature.Trim()); } catch (FormatException) { return null; }
        var format = sig.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;
        bool ok;
        try { ok = key.VerifyData(manifest, sig, HashAlgorithmName.SHA256, format); } catch (CryptographicException) { ok = false; }
        return ok ? UpdateInfo.Parse(manifest, feed) : null;
    }

    /// <summary>
    /// Fetches and checks the manifest. Never throws: (info, null), or (null, why) with why
    /// "badsig" (the signature does not verify), "offline" (the site cannot be reached or
    /// refuses) or "badmanifest" (a signed manifest that cannot be read).
    /// </summary>
    public static async Task<(UpdateInfo? Info, string? Why)> CheckAsync(HttpClient http, string? feedUrl = null,
        string publicKey = PublicKey, CancellationToken ct = default)
    {
        byte[] manifest;
        string sig;
        Uri feed;
        try
        {
            feed = new Uri(feedUrl ?? Url);
            manifest = await http.GetByteArrayAsync(new Uri(feed, Manifest), ct);
            sig = await http.GetStringAsync(new Uri(feed, Signature), ct);
        }
        catch (Exception) { return (null, "offline"); }
        try { return Verify(manifest, sig, feed, publicKey) is { } info ? (info, null) : (null, "badsig"); }
        catch (Exception) { return (null, "badmanifest"); }
    }

    /// <summary>The candidate version is newer, comparing the numeric parts in order ("1.10" after
    /// "1.9"; a missing part counts 0, so "" or "none" is older than any real version).</summary>
    public static bool IsNewer(string candidate, string current)
    {
        static long[] Parts(string v) => Regex.Matches(v ?? "", @"\d+").Select(m => long.TryParse(m.Value, out var n) ? n : long.MaxValue).ToArray();
        long[] a = Parts(candidate), b = Parts(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>
    /// Downloads the file to <paramref name="path"/>, reporting progress 0..1, and keeps it only
    /// when its size and SHA-256 match the manifest; otherwise nothing is left at the path and
    /// InvalidDataException says why in words the teacher can read.
    /// </summary>
    public static async Task DownloadAsync(HttpClient http, UpdateFile file, string path,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var part = path + ".part";
        long got = 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            using (var res = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                await using var src = await res.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(part);
                var buf = new byte[81920];
                int n;
                // Reading stops once the file outgrows its size: it cannot be the right one.
                while (got <= file.Size && (n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    sha.AppendData(buf, 0, n);
                    got += n;
                    progress?.Report(file.Size > 0 ? Math.Min(1, (double)got / file.Size) : 1);
                }
            }
            if (got != file.Size)
                throw new InvalidDataException($"The download of {file.Name} did not have the expected size, so it was not used. Please try again.");
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(file.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The download of {file.Name} did not pass its check (SHA-256), so it was not used. Please try again.");
            File.Move(part, path, true);
        }
        finally { File.Delete(part); }
    }
}
