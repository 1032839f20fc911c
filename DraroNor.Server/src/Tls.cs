using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DraroNor.Server;

// HTTPS trust. The DraroNor server runs its own LOCAL certificate authority
// (a genuine CA cert — X.509 basic constraints CA=true with cert-sign/crl-sign).
// The CA key never leaves the server's data folder; its PUBLIC half (ca.crt) is
// what devices add to their trusted store. A leaf certificate for THIS server
// (SANs: all LAN IPs, hostname, localhost, the configured address) is minted
// from the CA and cached, recreated only when the addresses or the CA change or it nears expiry.
public static class Tls
{
    static string CaFile => Path.Combine(ServerConfig.DataDir, "ca.pfx");
    static string LeafFile => Path.Combine(ServerConfig.DataDir, "server.pfx");
    static string SanFile => Path.Combine(ServerConfig.DataDir, "server.sans");
    /// <summary>Public CA certificate (DER) — distributed to devices for trust.</summary>
    public static string CaCrtPath => Path.Combine(ServerConfig.DataDir, "ca.crt");

    static X509Certificate2 Load(byte[] pfx) =>
        new(pfx, (string?)null, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);

    /// <summary>Reuse (or create) the local root CA. The key stays on this server.</summary>
    public static X509Certificate2 EnsureCa()
    {
        if (File.Exists(CaFile))
        {
            try
            {
                var old = Load(File.ReadAllBytes(CaFile));
                // A CA with 60 days or less left is replaced. Devices then have to install the new
                // ca.crt, and leaves signed by the old CA are no longer trusted.
                if (old.NotAfter > DateTime.Now.AddDays(60)) { WriteCaPublic(old); return old; }
            }
            catch { /* recreate */ }
        }

        using var rsa = RSA.Create(3072);
        var req = new CertificateRequest("CN=DraroNor Local CA, O=DrabeTra", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = cert.Export(X509ContentType.Pfx);
        File.WriteAllBytes(CaFile, pfx);
        // The certificate is reloaded from the PFX bytes because the self-signed instance is
        // disposed at the end of this method.
        var exported = Load(pfx);
        WriteCaPublic(exported);
        return exported;
    }

    static void WriteCaPublic(X509Certificate2 ca) =>
        File.WriteAllBytes(CaCrtPath, ca.Export(X509ContentType.Cert));   // DER public cert

    /// <summary>CA certificate as PEM.</summary>
    public static string CaPem()
    {
        var der = File.ReadAllBytes(CaCrtPath);
        return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks)
             + "\n-----END CERTIFICATE-----\n";
    }

    // SAN fingerprint: any of these changing should reissue the leaf cert.
    static string SanKey(ServerConfig cfg)
    {
        string host = Uri.TryCreate(cfg.PublicUrl, UriKind.Absolute, out var u) ? u.Host : "";
        // Addresses are sorted so that a change in enumeration order alone does not trigger a
        // reissue.
        return string.Join("|", ServerConfig.LanAddresses().OrderBy(x => x))
             + "#" + Environment.MachineName + "#" + host;
    }

    /// <summary>Reuse the cached leaf if its SANs and CA still match and it's not near expiry;
    /// otherwise (re)mint one signed by this server's CA.</summary>
    public static X509Certificate2 EnsureLeaf(ServerConfig cfg)
    {
        var ca = EnsureCa();

        // The CA's thumbprint goes with the SANs, so a replaced CA reissues the leaf as well.
        string key = SanKey(cfg) + "#" + ca.Thumbprint;
        if (File.Exists(LeafFile) && File.Exists(SanFile) && File.ReadAllText(SanFile) == key)
        {
            try
            {
                var old = Load(File.ReadAllBytes(LeafFile));
                // A cached leaf with 30 days or less left is reissued, so it never expires while
                // the server runs between restarts.
                if (old.NotAfter > DateTime.Now.AddDays(30)) return old;
            }
            catch { /* recreate */ }
        }

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=DraroNor Server, O=DrabeTra", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") } /* serverAuth */, false));

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        // An empty or invalid machine name is skipped and the remaining SANs are still issued.
        try { san.AddDnsName(Environment.MachineName); } catch { }
        foreach (var ip in ServerConfig.LanAddresses())
            if (IPAddress.TryParse(ip, out var a)) san.AddIpAddress(a);
        if (Uri.TryCreate(cfg.PublicUrl, UriKind.Absolute, out var self))
        {
            // An IP host must go in as an IP SAN, because clients do not match IP literals against
            // DNS names.
            if (IPAddress.TryParse(self.Host, out var a)) san.AddIpAddress(a); else san.AddDnsName(self.Host);
        }
        req.CertificateExtensions.Add(san.Build(false));

        var serial = RandomNumberGenerator.GetBytes(12);
        // Serial numbers are positive DER integers, so the top bit is cleared; a nonzero first
        // byte keeps the full 12 bytes from encoding as a shorter integer.
        serial[0] &= 0x7F; if (serial[0] == 0) serial[0] = 1;

        using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(397), serial);
        // The issued certificate carries no private key until it is paired with the RSA key that
        // made the request, and Kestrel needs that key to serve.
        using var keyed = cert.CopyWithPrivateKey(rsa);
        var pfx = keyed.Export(X509ContentType.Pfx);
        File.WriteAllBytes(LeafFile, pfx);
        // The SAN fingerprint is written only after the PFX is saved, so a failure between the two
        // writes leads to a reissue and never to reuse.
        File.WriteAllText(SanFile, key);
        return Load(pfx);
    }

    /// <summary>The certificate Kestrel serves, per Tls mode.</summary>
    public static X509Certificate2? Serving(ServerConfig cfg)
    {
        if (cfg.Tls == "off") return null;
        // If the configured PFX file is missing or fails to load, the server falls back to a leaf
        // from the local CA and does not run without TLS.
        if (cfg.Tls == "pfx" && File.Exists(cfg.PfxPath))
        {
            try { return new X509Certificate2(cfg.PfxPath, cfg.PfxPassword,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable); }
            catch { /* fall through to local CA */ }
        }
        return EnsureLeaf(cfg);
    }
}
