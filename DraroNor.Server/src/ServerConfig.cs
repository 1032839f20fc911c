using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraroNor.Server;

// Inside ServerConfig its own Tls property hides the Tls class, so ServerConfig reaches the local
// CA through this class.
internal static class LocalCa
{
    public static string? CaThumbprint() => Tls.EnsureCa().Thumbprint;
}

// 설정 파일(config.json). 관리자 비밀번호는 PBKDF2-SHA256 해시로 저장한다.
public sealed class ServerConfig
{
    public bool Configured => AdminHash.Length > 0 && ApiKey.Length > 0;
    public int Port { get; set; } = 5080;
    public string AdminSalt { get; set; } = "";
    public string AdminHash { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string PublicUrl { get; set; } = "";
    public int ExpiryDays { get; set; } = 7;
    // TLS. "off" 꺼짐, "localca" 자체 CA로 만든 서버 인증서, "pfx" 수동 PFX.
    public string Tls { get; set; } = "localca";
    public int HttpsPort { get; set; } = 5443;
    public string PfxPath { get; set; } = "";
    public string PfxPassword { get; set; } = "";
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static string DataDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("DRARONOR_SERVER_DATA");
            var dir = !string.IsNullOrEmpty(env)
                ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroNorServer");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string ConfigPath => Path.Combine(DataDir, "config.json");

    public static ServerConfig Load()
    {
        // A missing or unreadable file gives a default config whose Configured is false, which
        // leaves first-time setup to run.
        try { if (System.IO.File.Exists(ConfigPath)) return JsonSerializer.Deserialize<ServerConfig>(System.IO.File.ReadAllText(ConfigPath)) ?? new(); }
        catch { }
        return new();
    }

    public void Save()
    {
        // The file is written to a temp file and then moved over config.json, so a crash mid-write
        // never leaves a half-written config.
        var tmp = ConfigPath + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opt));
        System.IO.File.Move(tmp, ConfigPath, true);
        // 클라이언트용 설정 파일(client.json). TLS가 켜져 있으면 CA 지문도 함께 넣는다.
        var ca = "";
        // Any failure while getting the CA thumbprint leaves caThumbprint empty, so saving the main
        // config still completes.
        try { if (Tls != "off") ca = LocalCa.CaThumbprint(); } catch { }
        System.IO.File.WriteAllText(Path.Combine(DataDir, "client.json"), JsonSerializer.Serialize(new
        {
            url      = $"http://localhost:{Port}",
            apiKey   = ApiKey,
            caThumbprint = ca,
        }, Opt));
    }

    public void SetPassword(string pw)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        AdminSalt = Convert.ToBase64String(salt);
        // CheckPassword must use the same iteration count (100,000), algorithm and 32-byte length,
        // or every stored hash stops matching.
        AdminHash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    public bool CheckPassword(string pw)
    {
        // An empty hash means no password has been set yet, so every login is refused.
        if (AdminHash.Length == 0) return false;
        var got = Rfc2898DeriveBytes.Pbkdf2(pw, Convert.FromBase64String(AdminSalt), 100_000, HashAlgorithmName.SHA256, 32);
        // A fixed-time comparison keeps the compare time the same however many leading bytes
        // match.
        return CryptographicOperations.FixedTimeEquals(got, Convert.FromBase64String(AdminHash));
    }

    // 처음 실행 때의 자동 설정 — 포트, 관리자 비밀번호, API 키를 정하고 저장한다.
    public void AutoSetup()
    {
        // HTTP 포트는 5080부터 빈 것을 찾는다(5100까지).
        var p = 5080;
        while (!PortFree(p) && p < 5100) p++;
        // If 5080..5099 are all busy, the loop stops at 5100 and uses it without checking it.
        Port = p; Tls = "localca"; HttpsPort = 5443;
        // HTTPS 포트도 5443부터 빈 것을 찾는다(5480까지).
        while (!PortFree(HttpsPort) && HttpsPort < 5480) HttpsPort++;
        // The alphabet has no i, l, o, 0 or 1, so the password is easier to read and type by hand.
        var pw = new string(Enumerable.Range(0, 10).Select(_ => "abcdefghjkmnpqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32("abcdefghjkmnpqrstuvwxyz23456789".Length)]).ToArray());
        SetPassword(pw);
        ApiKey = NewApiKey();
        Save();
        // The plain password is written only after Save succeeds, so the file never holds a
        // password whose hash was not stored.
        System.IO.File.WriteAllText(Path.Combine(DataDir, "admin-password.txt"), pw);
    }

    public static string NewApiKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static bool PortFree(int port)
    {
        // A listener is briefly bound on all interfaces. Any bind failure, including access
        // denied, counts as not free.
        try { var t = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port); t.Start(); t.Stop(); return true; }
        catch { return false; }
    }

    /// <summary>이 PC의 IPv4 주소들 — 가상 어댑터를 뒤로, 게이트웨이가 있는 실제 네트워크를 앞으로.</summary>
    public static List<string> LanAddresses()
    {
        var found = new List<(string ip, int score)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var name = (ni.Name + ni.Description).ToLowerInvariant();
            var virt = name.Contains("virtual") || name.Contains("vmware") || name.Contains("vbox")
                    || name.Contains("hyper-v") || name.Contains("docker") || name.Contains("wsl");
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var ip = ua.Address.ToString();
                if (ip.StartsWith("169.254.")) continue;               // APIPA(링크 로컬)
                // Example: a 192.168 address on a real adapter with a gateway scores 3+4=7, while
                // the same range on a virtual adapter without a gateway scores 3-5=-2.
                var score = (ip.StartsWith("192.168.") ? 3 : ip.StartsWith("10.") ? 2 : ip.StartsWith("172.") ? 1 : 0)
                          - (virt ? 5 : 0)
                          + (ni.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                             && !g.Address.Equals(System.Net.IPAddress.Any)) ? 4 : 0);
                found.Add((ip, score));
            }
        }
        // Distinct runs after sorting, so an address seen twice keeps its highest-scored position.
        return found.OrderByDescending(x => x.score).Select(x => x.ip).Distinct().ToList();
    }

    // 루프백 주소인가(localhost·127.x 포함).
    public static bool IsLoopback(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || u.Host.StartsWith("127."));

    /// <summary>설정에서 지정한 주소(PublicUrl)가 쓸 만한 경우에만 — 루프백·빈 값은 쓰이지 않는다.</summary>
    public string? UsablePublicUrl()
        => string.IsNullOrWhiteSpace(PublicUrl) || IsLoopback(PublicUrl) ? null : PublicUrl.TrimEnd('/');

    /// <summary>서버 주소 — 쓸 만한 공개 주소가 있으면 그것, 없으면 이 기기의 LAN 주소.</summary>
        public string BaseUrl() => UsablePublicUrl() ?? LanBaseUrl();

        // 이 기기 주소(IPv4) / https가 켜지면 https:
        public string LanBaseUrl()
    {
        // With no usable IPv4 address the URL falls back to localhost, which other machines cannot
        // reach.
        var host = LanAddresses().FirstOrDefault() ?? "localhost";
        return Tls != "off" ? $"https://{host}:{HttpsPort}" : $"http://{host}:{Port}";
    }
}
