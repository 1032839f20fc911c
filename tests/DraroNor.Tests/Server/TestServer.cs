/*
 * Hosts the real server in-process for one test and tears it down afterwards. It picks two free
 * loopback ports, creates a fresh API key, sets the admin password, and builds and starts the app
 * through ServerHost.Build. Meanwhile TempData points DRARONOR_SERVER_DATA at a temp folder. Tests
 * then make clients with Client and use the static helpers for Basic auth headers, JSON bodies and
 * a one-pixel PNG. Dispose stops the host before the folder is deleted.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using DraroNor.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace DraroNor.Tests.Server;

/// <summary>The server's web host on free loopback ports, its data folder in a temp folder.</summary>
public sealed class TestServer : IDisposable
{
    public const string Password = "teacher-pw";
    /// <summary>
    /// Field initializers run before the constructor body, so the process-wide variable already
    /// names the temp folder when ServerHost.Build runs.
    /// </summary>
    readonly TempData _data = new("DRARONOR_SERVER_DATA");
    public ServerConfig Cfg { get; }
    public WebApplication App { get; }
    /// <summary>
    /// The temp folder the data variable points at; ShareTests inspects its "shares" subfolder.
    /// </summary>
    public string Dir => _data.Dir;

    public TestServer(string tls = "off")
    {
        // Each FreePort call asks the OS for its own port, one for plain HTTP and one for HTTPS.
        // Tls defaults to "off", and any other value is passed straight into the config.
        Cfg = new ServerConfig { Port = FreePort(), HttpsPort = FreePort(), Tls = tls, ApiKey = ServerConfig.NewApiKey() };
        Cfg.SetPassword(Password);
        App = ServerHost.Build(Cfg, false);
        // Start blocks until the host has started, so the ports are listening before the
        // constructor returns.
        App.Start();
    }

    /// <summary>A browser-like client (keeps its cookie) on the plain port; with the API key when asked.</summary>
    public HttpClient Client(bool apiKey = false)
    {
        // Every client gets its own CookieContainer, so two clients act as two separate devices;
        // the vote tests rely on this for the one-ballot-per-device rule. Redirects are not
        // followed, which lets tests see redirect statuses directly, and the base address uses the
        // plain Port, not HttpsPort.
        var h = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            { BaseAddress = new Uri($"http://127.0.0.1:{Cfg.Port}") };
        if (apiKey) h.DefaultRequestHeaders.Add("X-Api-Key", Cfg.ApiKey);
        return h;
    }

    /// <summary>
    /// Encodes "admin:" plus the password as UTF-8 and then base64, so the Basic user name is
    /// always "admin".
    /// </summary>
    public static AuthenticationHeaderValue Basic(string pw) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + pw)));

    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>The smallest PNG: one white pixel.</summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port. The listener is stopped at once
    /// to release that port for the host.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public void Dispose()
    {
        // Waits up to three seconds for a graceful stop; Wait returns false on timeout rather than
        // throwing, and disposal goes ahead either way. The data folder is removed last, once the
        // host has been disposed.
        App.StopAsync().Wait(3000);
        ((IDisposable)App).Dispose();
        _data.Dispose();
    }
}
