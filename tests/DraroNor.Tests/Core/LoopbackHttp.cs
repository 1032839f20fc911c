/*
 * Runs an HttpListener on a free loopback port and answers requests on a background loop until
 * Dispose. Tests point a client at Url, preload Files and Status, then read Seen.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;

namespace DraroNor.Tests.Core;

/// <summary>A small HTTP server on 127.0.0.1 for tests: answers each path from <see cref="Files"/>
/// with <see cref="Status"/> (404 otherwise) and keeps the requests it received.</summary>
internal sealed class LoopbackHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<(string Method, string Path, NameValueCollection Headers, string Body)> Seen { get; } = new();
    public int Status { get; set; } = 200;
    public string Url { get; }

    public LoopbackHttp()
    {
        // Port 0 lets the OS pick a free port; the probe listener is stopped so HttpListener can
        // take that port for its prefix.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/";
        t.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            // Once Dispose closes the listener, GetContextAsync throws, and the catch ends the
            // loop quietly.
            try { c = await _listener.GetContextAsync(); } catch { return; }
            using (var r = new StreamReader(c.Request.InputStream))
                Seen.Enqueue((c.Request.HttpMethod, c.Request.Url!.AbsolutePath, c.Request.Headers, await r.ReadToEndAsync()));
            if (Files.TryGetValue(c.Request.Url!.AbsolutePath, out var body))
            {
                // Status applies only to paths found in Files; an unknown path always gets 404
                // with no body.
                c.Response.StatusCode = Status;
                c.Response.ContentLength64 = body.Length;
                await c.Response.OutputStream.WriteAsync(body);
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
