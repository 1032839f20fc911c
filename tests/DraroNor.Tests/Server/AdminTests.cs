/*
 * Walks the server admin page end to end on a TestServer. An anonymous GET gets a Basic challenge,
 * and the password opens a page listing shares. Each form POST must carry the csrf token scraped
 * from that page. The app client, using the API key, creates a share, a vote and an attendance
 * roll to delete. An expired share goes straight into Db for cleanup. The test also sets the
 * public URL and checks that wrong passwords lock an address out.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraroNor.Server;
using Microsoft.Extensions.DependencyInjection;

namespace DraroNor.Tests.Server;

public class AdminTests
{
    [Fact]
    public async Task TheAdminSignsInDeletesCleansUpSetsThePublicUrlAndIsLockedOutAfterBadPasswords()
    {
        using var s = new TestServer();
        // Taking Db from the app's services lets the test insert a row directly and look it up
        // after cleanup.
        var db = s.App.Services.GetRequiredService<Db>();
        using var app = s.Client(apiKey: true);
        using var admin = s.Client();
        var challenge = await admin.GetAsync("/admin");
        Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
        Assert.StartsWith("Basic", challenge.Headers.WwwAuthenticate.ToString());

        admin.DefaultRequestHeaders.Authorization = TestServer.Basic(TestServer.Password);
        var share = new MultipartFormDataContent { { new StringContent("Old notes"), "title" }, { new ByteArrayContent(TestServer.Png), "p", "p1.png" } };
        var code = JsonDocument.Parse(await (await app.PostAsync("/api/share", share)).Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString()!;
        var vote = JsonDocument.Parse(await (await app.PostAsync("/api/vote", TestServer.Json("""{"question":"Q?","options":["A","B"]}"""))).Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        var att = JsonDocument.Parse(await (await app.PostAsync("/api/att", TestServer.Json("""{"title":"Lab"}"""))).Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        db.AddShare(new ShareRow("EXPRD234", "expired", 1, 2, 1, 10));

        var html = await admin.GetStringAsync("/admin");
        Assert.Contains(code, html);
        Assert.Contains("Old notes", html);
        // The token is read as upper-case hex from the hidden csrf input of the page.
        var csrf = Regex.Match(html, "name='csrf' value='([0-9A-F]+)'").Groups[1].Value;

        Task<HttpResponseMessage> Post(string path, params (string k, string v)[] f) =>
            admin.PostAsync(path, new FormUrlEncodedContent(f.Select(x => new KeyValuePair<string, string>(x.k, x.v))));
        // A wrong token is refused with 403 before anything is deleted, so the next request with
        // the real token still finds the share.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/admin/delete-share", ("csrf", "00"), ("id", code))).StatusCode);
        // Each successful admin action answers with a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await Post("/admin/delete-share", ("csrf", csrf), ("id", code))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/share/" + code)).StatusCode);
        // Deleting a share also removes its folder under the server data directory.
        Assert.False(Directory.Exists(Path.Combine(s.Dir, "shares", code)));
        Assert.Equal(HttpStatusCode.Redirect, (await Post("/admin/delete-vote", ("csrf", csrf), ("id", vote))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/vote/" + vote)).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await Post("/admin/delete-att", ("csrf", csrf), ("id", att))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/att/" + att)).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await Post("/admin/cleanup", ("csrf", csrf))).StatusCode);
        // Cleanup has removed the expired row added straight to Db.
        Assert.Null(db.GetShare("EXPRD234"));

        // A localhost address is refused as the public URL with 400 and a readable message.
        var local = await Post("/admin/public-url", ("csrf", csrf), ("url", "http://localhost:9000"));
        Assert.Equal(HttpStatusCode.BadRequest, local.StatusCode);
        Assert.Contains("localhost cannot be used", await local.Content.ReadAsStringAsync());
        // The trailing slash is trimmed, and the saved value reaches both ServerConfig and
        // /api/info's baseUrl.
        Assert.Equal(HttpStatusCode.Redirect, (await Post("/admin/public-url", ("csrf", csrf), ("url", "https://board.example.org/"))).StatusCode);
        Assert.Equal("https://board.example.org", ServerConfig.Load().PublicUrl);
        Assert.Equal("https://board.example.org", JsonDocument.Parse(await app.GetStringAsync("/api/info")).RootElement.GetProperty("baseUrl").GetString());

        // Two bad passwords lock this address: then even the right one is refused for a while.
        using var guesser = s.Client();
        // All test clients share one address, so after these two failures even the admin client
        // with the right password gets 401.
        foreach (var pw in new[] { "guess1", "guess2" })
        {
            guesser.DefaultRequestHeaders.Authorization = TestServer.Basic(pw);
            Assert.Equal(HttpStatusCode.Unauthorized, (await guesser.GetAsync("/admin")).StatusCode);
        }
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.GetAsync("/admin")).StatusCode);
    }
}
