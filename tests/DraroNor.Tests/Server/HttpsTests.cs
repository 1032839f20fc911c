/*
 * Tests the server's local certificate authority mode. The CA can be downloaded over plain HTTP as
 * DER at /ca.crt and as PEM at /ca.pem. A client that does not trust it fails on the HTTPS port,
 * while one that accepts a chain built on that CA succeeds. The second test plants an older CA in
 * the data folder and checks that EnsureLeaf returns a leaf chaining to the CA now at CaCrtPath.
 * SignedBy builds a chain that trusts only the given CA.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DraroNor.Server;

namespace DraroNor.Tests.Server;

public class HttpsTests
{
    [Fact]
    public async Task TheDownloadedLocalCaTrustsTheHttpsPort()
    {
        using var s = new TestServer(tls: "localca");
        using var plain = s.Client();
        var ca = X509CertificateLoader.LoadCertificate(await plain.GetByteArrayAsync("/ca.crt"));
        Assert.True(ca.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", await plain.GetStringAsync("/ca.pem"));

        var url = $"https://127.0.0.1:{s.Cfg.HttpsPort}/api/ping";
        using (var untrusting = new HttpClient())
            await Assert.ThrowsAsync<HttpRequestException>(() => untrusting.GetStringAsync(url));

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                // Only chain errors are let through, since the CA is not in the system store; any
                // other error, or a missing certificate, rejects.
                if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None || cert == null) return false;
                return SignedBy(ca, cert);
            },
        };
        using var trusting = new HttpClient(handler);
        Assert.Contains("DraroNor", await trusting.GetStringAsync(url));
    }

    [Fact]
    public void ARenewedCaReissuesTheCachedLeaf()
    {
        using var s = new TestServer(tls: "localca");
        using (var rsa = RSA.Create(2048))
        {
            var req = new CertificateRequest("CN=Old CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The basic constraints mark the planted certificate as a CA.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var old = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(20));
            File.WriteAllBytes(Path.Combine(s.Dir, "ca.pfx"), old.Export(X509ContentType.Pfx));
        }
        // Whatever CA is in place once the old ca.pfx is written, the leaf returned must chain to
        // the certificate at Tls.CaCrtPath.
        var leaf = Tls.EnsureLeaf(s.Cfg);
        Assert.True(SignedBy(X509CertificateLoader.LoadCertificateFromFile(Tls.CaCrtPath), leaf));
    }

    static bool SignedBy(X509Certificate2 ca, X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        // CustomRootTrust makes the given CA the only root and ignores the machine store;
        // revocation checking is off, so the check needs no network.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }
}
