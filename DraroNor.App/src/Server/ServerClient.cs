/*
 * Wraps every HTTP call the app makes to its own presentation server: shares, votes, attendance
 * sessions and reports. Each request goes through the one shared client with certificate pinning,
 * and `Req` adds the base URL and API key. In local mode that URL and key come from the server's
 * client.json unless settings override them. `EnsureServerAsync` starts the bundled server and
 * polls the ping endpoint until it answers, and `FixLinkAsync` rewrites loopback links to a LAN
 * address so phones can open them. Small WPF helpers build QR codes and the share dialog.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using DraroNor.App.Dialogs;
using DraroNor.App.Rendering;
using DraroNor.Core;

namespace DraroNor.App.Server;

/// <summary>Talks to the self-hosted HTTPS server. Bases the URL on the mode and adapts it for phones.</summary>
public static class ServerClient
{
    /// <summary>
    /// One client shared by all calls, so every request uses the same certificate callback and
    /// connection pool.
    /// </summary>
    private static readonly HttpClient Http;

    static ServerClient()
    {
        // The callback accepts a certificate with no policy errors and otherwise falls back to
        // `PinnedCa`, which also re-reads client.json on each such handshake.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, chain, errors) => errors == SslPolicyErrors.None || PinnedCa(cert, chain)
        };
        // The 90-second timeout applies to every call, including large share uploads; `PingAsync`
        // cuts its own wait shorter with a cancellation token.
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
    }

    /// <summary>CA pinning: a certificate with policy errors is still accepted when its chain ends at the
    /// local server's CA, identified by the thumbprint published in client.json, and validates against it.</summary>
    private static bool PinnedCa(X509Certificate2? cert, X509Chain? chain)
    {
        // An empty thumbprint means client.json is missing, unreadable or has no caThumbprint, and
        // then the certificate with errors is rejected.
        var want = LocalCaThumbprint();
        if (string.IsNullOrEmpty(want) || cert == null || chain == null || chain.ChainElements.Count == 0)
            return false;
        // The last chain element is the root; its thumbprint is compared, case-insensitively,
        // against the published hex value.
        var root = chain.ChainElements[^1].Certificate;
        if (!string.Equals(root.Thumbprint, want, StringComparison.OrdinalIgnoreCase)) return false;
        // The certificate must also chain to that root with valid signatures, trusting it alone.
        using var pinned = new X509Chain();
        // Only the pinned root is trusted, so the system store plays no part in this second build.
        pinned.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        pinned.ChainPolicy.CustomTrustStore.Add(root);
        // Revocation is skipped, so the result depends only on the signatures up to the pinned
        // root.
        pinned.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return pinned.Build(cert);
    }

    /// <summary>CA thumbprint published by the local server's client.json.</summary>
    private static string LocalCaThumbprint()
    {
        // Any failure to read or parse the file yields "", which `PinnedCa` treats as "nothing
        // pinned".
        try
        {
            var dir = Environment.GetEnvironmentVariable("DRARONOR_SERVER_DATA");
            // `DRARONOR_SERVER_DATA` overrides the folder; when it is unset or empty, the file is
            // looked up under the local application data folder.
            var f = Path.Combine(!string.IsNullOrEmpty(dir) ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroNorServer"), "client.json");
            if (!File.Exists(f)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            // A missing property or a JSON null both come back as "".
            return doc.RootElement.TryGetProperty("caThumbprint", out var c) ? c.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>The local server publishes client.json with its URL and API key; this is how the app finds it
    /// without a configured port or API key.</summary>
    private static (string url, string key)? LocalClientJson()
    {
        try
        {
            var dir = Environment.GetEnvironmentVariable("DRARONOR_SERVER_DATA");
            var f = Path.Combine(!string.IsNullOrEmpty(dir) ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroNorServer"), "client.json");
            if (!File.Exists(f)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            // `GetProperty` throws when url or apiKey is absent, and the catch then returns null,
            // so both fields are needed to count as found.
            return (doc.RootElement.GetProperty("url").GetString()!, doc.RootElement.GetProperty("apiKey").GetString()!);
        }
        catch { return null; }
    }

    /// <summary>
    /// Read afresh for every request, so in local mode client.json is re-parsed each time and a
    /// restarted server on a new port is picked up.
    /// </summary>
    public static string BaseUrl
    {
        get
        {
            // local mode with the default local URL: the address comes from the server's client.json
            if (Svc.Settings.ServerMode == ServerMode.Local)
            {
                var local = LocalClientJson();
                if (local != null && Svc.Settings.ServerLocalUrl == "http://localhost:5080") return local.Value.url;
            }
            return Svc.Settings.ActiveServerUrl;
        }
    }
    public static string ApiKey
    {
        get
        {
            // An explicit key in settings always wins. Without one, local mode takes the key from
            // client.json, while remote mode sends an empty header.
            if (string.IsNullOrEmpty(Svc.Settings.ServerApiKey))
            {
                if (Svc.Settings.ServerMode != ServerMode.Local) return "";
                return LocalClientJson()?.key ?? "";
            }
            return Svc.Settings.ServerApiKey;
        }
    }

    private static HttpRequestMessage Req(HttpMethod m, string path, HttpContent? content = null)
    {
        var r = new HttpRequestMessage(m, BaseUrl.TrimEnd('/') + path);
        r.Content = content;
        // The header is added even when the key is empty.
        r.Headers.Add("X-Api-Key", ApiKey);
        return r;
    }

    /// <summary>If the URL points to loopback, swaps the host for the server's first LAN address so it loads on other devices in the network.</summary>
    public static async Task<string> FixLinkAsync(string url)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (!u.IsLoopback && !u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))) return url;
            using var r = await Http.SendAsync(Req(HttpMethod.Get, "/api/info"));
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // Takes the first non-empty string in the "lan" array. If the array is absent or
            // empty, ip stays null and the link is unchanged. A body that is not JSON throws and
            // is caught below.
            var ip = doc.RootElement.TryGetProperty("lan", out var lan) ? lan.EnumerateArray().Select(x => x.GetString()).FirstOrDefault(x => !string.IsNullOrEmpty(x)) : null;
            return ip == null ? url : new UriBuilder(u) { Host = ip }.Uri.ToString();
        }
        catch { return url; }
    }

    public static async Task<bool> PingAsync()
    {
        // The 2.5-second token cancels a hung request. Cancellation, connection failures and TLS
        // rejection all end in the catch as false.
        try { using var cts = new CancellationTokenSource(2500); return (await Http.GetAsync(BaseUrl.TrimEnd('/') + "/api/ping", cts.Token)).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>Starts the server (headless) in local mode if not reachable; true when up and running.</summary>
    public static async Task<bool> EnsureServerAsync()
    {
        if (await PingAsync()) return true;
        // A remote server that does not answer cannot be started from here.
        if (Svc.Settings.ServerMode != ServerMode.Local) return false;
        var exe = Path.Combine(AppContext.BaseDirectory, "server", "DraroNor.Server.exe");
        if (!File.Exists(exe)) return false;
        // A process with this name that exists but does not answer is not started again; the loop
        // below just waits for it.
        if (Process.GetProcessesByName("DraroNor.Server").Length == 0)
        {
            try
            {
                // The server runs headless with `--auto`, no console window, and its own folder as
                // the working directory so relative paths resolve next to the executable.
                Process.Start(new ProcessStartInfo(exe, "--auto") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
            }
            catch { return false; }
        }
        // 60 rounds of 500 ms plus each ping, which can take up to 2.5 s. That is at least 30 s
        // and up to about 3 minutes before giving up.
        for (int i = 0; i < 60; i++)
        {
            await Task.Delay(500);
            // The window is raised only when the server had to be waited for, not when the first
            // ping already succeeded.
            if (await PingAsync()) { BringToFront(); return true; }
        }
        return false;
    }

    /// <summary>Briefly forces the main window to the foreground.</summary>
    private static void BringToFront()
    {
        try
        {
            var w = System.Windows.Application.Current.MainWindow; if (w == null) return;
            // Setting `Topmost` on and then off lifts the window above others once and leaves
            // normal stacking afterwards.
            w.Topmost = true; w.Activate(); w.Topmost = false;
        }
        catch { }
    }

    /// <summary>The admin password for the management page, read from the server's data folder.</summary>
    public static string AdminPassword()
    {
        // Uses the same folder lookup as client.json. `Trim` drops a trailing newline, and a
        // missing or unreadable file gives "".
        try { var dir = Environment.GetEnvironmentVariable("DRARONOR_SERVER_DATA"); var f = Path.Combine(!string.IsNullOrEmpty(dir) ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroNorServer"), "admin-password.txt"); return File.Exists(f) ? File.ReadAllText(f).Trim() : ""; } catch { return ""; }
    }

    /// <summary>Opens the firewall for the server's HTTP+HTTPS ports (Private/Domain) - one UAC prompt. Returns true if applied.</summary>
    public static async Task<bool> AllowPhonesAsync()
    {
        // Fallback ports, used when /api/info cannot be reached or parsed.
        int http = 5080, https = 5443;
        // The HTTP port comes from "port". The HTTPS port replaces the fallback only when baseUrl
        // parses as https. If "port" throws first, both fallbacks stay; if only baseUrl fails, the
        // new HTTP port is kept.
        try { using var r = await Http.SendAsync(Req(HttpMethod.Get, "/api/info")); using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync()); http = doc.RootElement.GetProperty("port").GetInt32(); if (Uri.TryCreate(doc.RootElement.GetProperty("baseUrl").GetString(), UriKind.Absolute, out var u) && u.Scheme == "https") https = u.Port; } catch { }
        // Run on the thread pool because `WaitForExit` blocks for up to 40 s.
        return await Task.Run(() =>
        {
            try
            {
                // Deleting the rule by name first keeps repeated clicks from piling up duplicate
                // rules. Its output and failure are discarded, and `&` runs the add regardless, so
                // cmd's exit code is that of the add. Example: localport=5080,5443.
                var args = $"/c netsh advfirewall firewall delete rule name=\"DraroNor Server\" >nul 2>&1 & netsh advfirewall firewall add rule name=\"DraroNor Server\" dir=in action=allow protocol=TCP localport={http},{https} profile=private,domain";
                // The runas verb with shell execute raises the UAC prompt. Declining it throws,
                // and the catch returns false.
                var psi = new ProcessStartInfo("cmd.exe", args) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                // If cmd has not exited within 40 s, reading `ExitCode` throws and the result is
                // false.
                using var p = Process.Start(psi)!; p.WaitForExit(40000); return p.ExitCode == 0;
            }
            catch { return false; }
        });
    }

    /// <summary>
    /// Uploads the rendered pages as multipart parts named "p" (p1.png, p2.png, …) with an optional
    /// PDF part. On a non-success status it throws, adding an API-key hint for 401. The returned
    /// link goes through `FixLinkAsync`.
    /// </summary>
    public static async Task<(string id, string url)> ShareAsync(string title, List<byte[]> pngs, byte[]? pdf, int days)
    {
        var mp = new MultipartFormDataContent();
        mp.Add(new StringContent(title), "title");
        mp.Add(new StringContent(days.ToString()), "expiryDays");
        for (int i = 0; i < pngs.Count; i++) mp.Add(new ByteArrayContent(pngs[i]), "p", $"p{i + 1}.png");
        if (pdf != null) mp.Add(new ByteArrayContent(pdf), "pdf", "notes.pdf");
        using var r = await Http.SendAsync(Req(HttpMethod.Post, "/api/share", mp));
        // Example message for a 500: "Server: 500 " with the hint left empty.
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"Server: {(int)r.StatusCode} {(r.StatusCode == HttpStatusCode.Unauthorized ? "(wrong API key - see Settings → Server)" : "")}");
        var json = await r.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        // The share id is read from "code", while the vote and attendance calls read "id".
        var id = doc.RootElement.GetProperty("code").GetString()!;
        var url = await FixLinkAsync(doc.RootElement.GetProperty("url").GetString()!);
        return (id, url);
    }

    /// <summary>
    /// Posts the poll as JSON whose keys are the anonymous-type property names, with pdfPath always
    /// empty. It throws on a non-success status, and the returned link is rewritten for phones.
    /// </summary>
    public static async Task<(string id, string url)> CreateVoteAsync(string question, bool multiple, string[] options, bool names = false)
    {
        var body = JsonSerializer.Serialize(new { question, multiple, options, pdfPath = "", names });
        using var r = await Http.SendAsync(Req(HttpMethod.Post, "/api/vote", new StringContent(body, Encoding.UTF8, "application/json")));
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"Server: {(int)r.StatusCode}");
        var json = await r.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var id = doc.RootElement.GetProperty("id").GetString()!;
        var url = await FixLinkAsync(doc.RootElement.GetProperty("url").GetString()!);
        return (id, url);
    }

    /// <summary>
    /// Returns null for any failure: status, network, or a missing or mistyped property. The
    /// options and counts arrays are read independently, with no length check between them.
    /// </summary>
    public static async Task<VoteResult?> ResultAsync(string id)
    {
        try
        {
            // Like the ping and unlike the other calls, this request carries no API key header.
            using var r = await Http.GetAsync(BaseUrl.TrimEnd('/') + "/api/vote/" + id + "/result");
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            var e = doc.RootElement;
            return new VoteResult(e.GetProperty("question").GetString()!,
                e.GetProperty("options").EnumerateArray().Select(x => x.GetString()!).ToArray(),
                e.GetProperty("counts").EnumerateArray().Select(x => x.GetInt32()).ToArray(),
                e.GetProperty("voters").GetInt32(), e.GetProperty("ended").GetBoolean(), e.GetProperty("multiple").GetBoolean());
        }
        catch { return null; }
    }

    /// <summary>
    /// Posts the raw PNG bytes as the board image of the vote; failures are reported as false, not
    /// thrown.
    /// </summary>
    public static async Task<bool> UploadVoteBoardAsync(string id, byte[] png)
    {
        try { using var r = await Http.SendAsync(Req(HttpMethod.Post, "/api/vote/" + id + "/board", new ByteArrayContent(png))); return r.IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>
    /// An empty list comes back both on error and when nobody voted, so callers cannot tell the two
    /// apart.
    /// </summary>
    public static async Task<List<Voter>> VotersAsync(string id)
    {
        try
        {
            using var r = await Http.SendAsync(Req(HttpMethod.Get, "/api/vote/" + id + "/voters"));
            if (!r.IsSuccessStatusCode) return new List<Voter>();
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            return doc.RootElement.EnumerateArray().Select(e => new Voter(e.GetProperty("device").GetString()!, e.GetProperty("name").GetString()!, e.GetProperty("ip").GetString()!, e.GetProperty("ts").GetInt64(), e.GetProperty("choices").EnumerateArray().Select(x => x.GetInt32()).ToArray())).ToList();
        }
        catch { return new List<Voter>(); }
    }

    /// <summary>
    /// Removes the ballot of one device. Unlike the vote queries, a failure here throws.
    /// </summary>
    public static async Task RemoveVoteAsync(string id, string device)
    {
        using var r = await Http.SendAsync(Req(HttpMethod.Post, "/api/vote/" + id + "/remove", new StringContent(JsonSerializer.Serialize(new { device }), Encoding.UTF8, "application/json")));
        r.EnsureSuccessStatusCode();
    }

    // ---------- attendance ----------
    public static async Task<(string id, string url)> CreateAttendanceAsync(string title, string code, int step = 30)
    {
        // The three values are sent exactly as given; step defaults to 30.
        var body = new { title, code, step };
        using var r = await Http.SendAsync(Req(HttpMethod.Post, "/api/att", new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")));
        r.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        // Unlike share and vote links, this URL is returned without passing through
        // `FixLinkAsync`.
        return (doc.RootElement.GetProperty("id").GetString()!, doc.RootElement.GetProperty("url").GetString()!);
    }

    /// <summary>
    /// Polls the live state of a session and maps each person to an `Attendee`. Null means the
    /// request or the parsing failed.
    /// </summary>
    public static async Task<AttLive?> AttendanceAsync(string id)
    {
        try
        {
            using var r = await Http.SendAsync(Req(HttpMethod.Get, "/api/att/" + id + "/live"));
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            var e = doc.RootElement;
            return new AttLive(e.GetProperty("code").GetString()!, e.GetProperty("secondsLeft").GetInt32(), e.GetProperty("open").GetBoolean(),
                e.GetProperty("ended").GetBoolean(), e.GetProperty("title").GetString()!,
                e.GetProperty("people").EnumerateArray().Select(p => new Attendee(p.GetProperty("key").GetString()!, p.GetProperty("name").GetString()!, p.GetProperty("ip").GetString()!,
                    p.GetProperty("inTime").GetInt64(), p.GetProperty("outTime").GetInt64(), p.GetProperty("manual").GetBoolean())).ToList());
        }
        catch { return null; }
    }

    /// <summary>
    /// A generic action call: `what` becomes the last path segment, and a null body is sent as
    /// "{}". A non-success status throws.
    /// </summary>
    public static async Task AttendanceDoAsync(string id, string what, object? body = null)
    {
        using var r = await Http.SendAsync(Req(HttpMethod.Post, $"/api/att/{id}/{what}",
            new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json")));
        r.EnsureSuccessStatusCode();
    }

    /// <summary>Report file of an attendance session from the server, by file extension.</summary>
    public static async Task<byte[]> AttendanceReportAsync(string id, string ext)
    {
        // The extension is appended verbatim. Example: id "a1" with ext "pdf" requests
        // /api/att/a1/report.pdf.
        using var r = await Http.SendAsync(Req(HttpMethod.Get, $"/api/att/{id}/report.{ext}"));
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Closes the vote on the server and throws if that fails.
    /// </summary>
    public static async Task EndVoteAsync(string id)
    {
        using var r = await Http.SendAsync(Req(HttpMethod.Post, "/api/vote/" + id + "/end"));
        r.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Like `AttendanceReportAsync`, but for a vote; the extension picks the report path.
    /// </summary>
    public static async Task<byte[]> ReportAsync(string id, string ext)
    {
        using var r = await Http.SendAsync(Req(HttpMethod.Get, "/api/vote/" + id + "/report." + ext));
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsByteArrayAsync();
    }

    /// <summary>Renders the note's pages as PNGs plus a PDF.</summary>
    public static (List<byte[]> pngs, byte[] pdf) RenderNote(DraroNor.Core.BoardController c)
    {
        // Height is fixed at 1080 and width follows the page aspect: 16/9 gives round(1080 ×
        // 1.7778) = 1920.
        int w = (int)Math.Round(1080 * Svc.Settings.PageAspect), h = 1080;
        // Each collected tuple's second item is rendered at 96 dpi and encoded as one PNG, so
        // pages keep the order `Collect` returns.
        var pngs = Exporter.Collect(c, true).Select(t => PageRenderer.ToPng(PageRenderer.Render(c.Note, t.Item2, w, h, 96))).ToList();
        return (pngs, Exporter.PdfBytes(c, true));
    }
}

/// <summary>QR code as bitmap.</summary>
public static class Qr
{
    /// <summary>
    /// Error correction is level M, and `ppm` is pixels per module, so a larger value gives a
    /// bigger bitmap. The PNG is decoded back into a WPF image source.
    /// </summary>
    public static System.Windows.Media.ImageSource Make(string text, int ppm = 12)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        var bytes = new QRCoder.PngByteQRCode(data).GetGraphic(ppm);
        return Rendering.PageRenderer.Decode(bytes);
    }
}

/// <summary>Dialog: QR code + link for participants.</summary>
public static class ShareDialog
{
    /// <summary>Help for phones on the network: normally a firewall issue -> button to open it for the private profile.</summary>
    public static System.Windows.UIElement PhoneHelp(System.Windows.Window win)
    {
        var msg = new System.Windows.Controls.TextBlock { Foreground = Dlg.Muted, FontSize = 14, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0),
            Text = DraroNor.Core.Loc.T("phonehelp") };
        // The button first shows "…", then awaits the elevated firewall call and reports success
        // or failure in the same text block.
        var fix = Dlg.Btn(DraroNor.Core.Loc.T("phonefix"), async () => { msg.Text = "…"; var ok = await ServerClient.AllowPhonesAsync(); msg.Text = ok ? DraroNor.Core.Loc.T("phonefixed") : DraroNor.Core.Loc.T("phonenotfixed"); }, 260);
        fix.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var box = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 14, 0, 0) };
        box.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = Theme.Outline, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
        box.Children.Add(msg); box.Children.Add(fix);
        return box;
    }
    /// <summary>
    /// Builds a modal window with the QR code, a read-only link box, the title, copy and close
    /// buttons, and the phone help.
    /// </summary>
    public static void Show(System.Windows.Window owner, string url, string title)
    {
        var win = Dlg.Make(DraroNor.Core.Loc.T("share"), 560, 760, owner);
        var p = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        p.Children.Add(new System.Windows.Controls.TextBlock { Text = DraroNor.Core.Loc.T("scanqr"), FontSize = 22, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center, Foreground = Dlg.Ink, Margin = new System.Windows.Thickness(0, 0, 0, 14) });
        var box = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.White, BorderBrush = Theme.Frozen(0x33, 0, 0, 0), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(14), Padding = new System.Windows.Thickness(14), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // The QR bitmap is scaled to 380×380. `SnapsToDevicePixels` keeps module edges crisp.
        box.Child = new System.Windows.Controls.Image { Source = Qr.Make(url, ppm: 12), Width = 380, Height = 380, SnapsToDevicePixels = true };
        p.Children.Add(box);
        p.Children.Add(new System.Windows.Controls.TextBox { Text = url, IsReadOnly = true, FontSize = 16, Margin = new System.Windows.Thickness(0, 16, 0, 0), Width = 440, MinHeight = 40, VerticalContentAlignment = System.Windows.VerticalAlignment.Center });
        p.Children.Add(new System.Windows.Controls.TextBlock { Text = title, Foreground = Dlg.Muted, Margin = new System.Windows.Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 16, 0, 0) };
        // Clipboard errors are swallowed, because `SetText` can throw when another process holds
        // the clipboard.
        row.Children.Add(Dlg.Primary(DraroNor.Core.Loc.T("copylink"), () => { try { System.Windows.Clipboard.SetText(url); } catch { } }, 150));
        row.Children.Add(Dlg.Btn(DraroNor.Core.Loc.T("close"), () => win.Close(), 120));
        p.Children.Add(row);
        p.Children.Add(PhoneHelp(win));
        // A scroll viewer keeps the lower buttons reachable when the window is shorter than its
        // content.
        win.Content = new System.Windows.Controls.ScrollViewer { Content = p, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        // `ShowDialog` blocks until the window closes.
        win.ShowDialog();
    }
}
