/*
 * Runs the share upload over HTTP against a live TestServer. A client with the API key posts a
 * multipart form of PNG pages and an optional PDF, and a client without the key then reads the
 * share back by the returned code. The first test follows that code through the page, the info
 * JSON, a single page image, the PDF and the zip routes. The second checks that a wrong key and a
 * non-PNG page are refused and that no share folder is left behind, and the last compares the info
 * endpoint's "lan" list with ServerConfig.LanAddresses.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace DraroNor.Tests.Server;

public class ShareTests
{
    /// <summary>
    /// Builds the upload form: a title of "Fractions" and expiryDays of 3, then one "p" part per
    /// page named p1.png, p2.png and so on, each holding the same PNG bytes, and, when pdf is set,
    /// a minimal PDF under "pdf". Upload(2, true) gives two pages and a PDF, which is why the first
    /// test expects 2 pages and a 404 for page 3.
    /// </summary>
    static MultipartFormDataContent Upload(int pages, bool pdf)
    {
        var f = new MultipartFormDataContent { { new StringContent("Fractions"), "title" }, { new StringContent("3"), "expiryDays" } };
        for (int i = 0; i < pages; i++) f.Add(new ByteArrayContent(TestServer.Png), "p", $"p{i + 1}.png");
        if (pdf) f.Add(new ByteArrayContent("%PDF-1.4\n%%EOF\n"u8.ToArray()), "pdf", "notes.pdf");
        return f;
    }

    [Fact]
    public async Task SharedPagesOpenOnAPhone()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        var r = await app.PostAsync("/api/share", Upload(2, true));
        r.EnsureSuccessStatusCode();
        var j = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
        var code = j.GetProperty("code").GetString()!;
        // The returned url must end in /s/ plus the code, so the code doubles as the share's path
        // segment.
        Assert.EndsWith("/s/" + code, j.GetProperty("url").GetString());

        using var phone = s.Client();
        // The share page embeds the code as a script constant, and the phone client carries no API
        // key, so reading a share needs none.
        Assert.Contains("const code='" + code + "'", await phone.GetStringAsync("/s/" + code));
        var info = JsonDocument.Parse(await phone.GetStringAsync("/api/share/" + code)).RootElement;
        Assert.Equal("Fractions", info.GetProperty("title").GetString());
        Assert.Equal(2, info.GetProperty("pages").GetInt32());
        Assert.Equal(TestServer.Png, await phone.GetByteArrayAsync($"/s/{code}/p/2.png"));
        // Page numbers start at 1, so with two pages uploaded page 3 is past the end and must give
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await phone.GetAsync($"/s/{code}/p/3.png")).StatusCode);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await phone.GetByteArrayAsync($"/s/{code}/pdf")));
        using var zip = new ZipArchive(new MemoryStream(await phone.GetByteArrayAsync($"/s/{code}/images.zip")));
        // Zip entries are named with two-digit, zero-padded page numbers in upload order, and the
        // sequence is compared element by element.
        Assert.Equal(["page-01.png", "page-02.png"], zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public async Task UploadsWithoutTheKeyOrWithoutPngPagesAreRefused()
    {
        using var s = new TestServer();
        using var stranger = s.Client();
        // A wrong key, not only a missing one, must be refused with 401.
        stranger.DefaultRequestHeaders.Add("X-Api-Key", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.PostAsync("/api/share", Upload(1, false))).StatusCode);

        using var app = s.Client(apiKey: true);
        // The page part is named a.png but its bytes begin with a GIF header, so the PNG check has
        // to look at the content rather than the file name.
        var notPng = new MultipartFormDataContent { { new StringContent("x"), "title" }, { new ByteArrayContent("GIF89a.."u8.ToArray()), "p", "a.png" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await app.PostAsync("/api/share", notPng)).StatusCode);
        // After both refusals the shares folder must exist and hold no subfolders, because
        // Directory.GetDirectories throws on a missing folder; a refused upload therefore leaves
        // nothing on disk.
        Assert.Empty(Directory.GetDirectories(Path.Combine(s.Dir, "shares")));
    }

    /// <summary>The app rewrites localhost phone links with the first address in "lan" (ServerClient.FixLinkAsync).</summary>
    [Fact]
    public async Task InfoListsTheLanAddressesUnderTheNameTheAppReads()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        var e = JsonDocument.Parse(await app.GetStringAsync("/api/info")).RootElement;
        Assert.True(e.TryGetProperty("lan", out var lan));
        // Assert.Equal compares the sequences in order, so the JSON array must list the addresses
        // in the same order LanAddresses returns them.
        Assert.Equal(DraroNor.Server.ServerConfig.LanAddresses(), lan.EnumerateArray().Select(x => x.GetString()));
    }
}
