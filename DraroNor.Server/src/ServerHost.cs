/*
 * Builds the web server for three kinds of session: shared page images, live votes and attendance
 * sheets, plus an admin page. Every route is a minimal-API handler registered inside Build. The
 * handlers and the local functions at the end of Build all capture the same Db, VoteBus and
 * ServerConfig instances, which are also registered as singletons. Write endpoints require the
 * X-Api-Key header, admin pages require Basic sign-in plus a per-process form token, and public
 * attendee endpoints rely on a device cookie and a per-address rate limit. Each vote change calls
 * bus.Notify, which wakes any open event stream so it sends a fresh tally.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DraroNor.Server;

/// <summary>
/// Every static field below lives for the whole process, so lockouts, rate counters and the form
/// token are shared by all requests and reset on restart.
/// </summary>
public static class ServerHost
{
    /// <summary>
    /// Share codes are exactly 8 characters drawn from A-Z and 2-9. "AB23CD45" passes, while
    /// "ab23cd45" fails on case and "AB01CD45" fails because 0 and 1 are excluded. A code is
    /// checked against this pattern before it is ever placed in a file path.
    /// </summary>
    static readonly Regex CodeRx = new("^[A-Z2-9]{8}$", RegexOptions.Compiled);
    /// <summary>
    /// Vote and attendance ids are 6 to 12 characters from the same alphabet. An 8-character share
    /// code also matches this pattern.
    /// </summary>
    static readonly Regex IdRx = new("^[A-Z2-9]{6,12}$", RegexOptions.Compiled);
    /// <summary>
    /// Generated once per start as 32 hex characters. Admin pages rendered before a restart carry
    /// the old token, so their form posts get 403 afterwards.
    /// </summary>
    static readonly string Csrf = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Maps a remote address to its count of failed sign-ins and the time its lockout ends.
    /// </summary>
    static readonly ConcurrentDictionary<string, (int n, DateTime until)> Fails = new();
    /// <summary>
    /// Maps a remote address to its request count and the start of its current one-minute window,
    /// as used by Allow.
    /// </summary>
    static readonly ConcurrentDictionary<string, (int n, DateTime win)> Rate = new();

    /// <summary>
    /// When service is true the host runs as a Windows service. The returned app is configured but
    /// not yet started.
    /// </summary>
    public static WebApplication Build(ServerConfig cfg, bool service)
    {
        // Empty Args keep the process command line out of the host configuration.
        var opts = new WebApplicationOptions { Args = [] };
        var b = WebApplication.CreateBuilder(opts);
        if (service) b.Host.UseWindowsService();
        // With all providers cleared, the framework writes no log output anywhere.
        b.Logging.ClearProviders();

        b.WebHost.ConfigureKestrel(o =>
        {
            // The form limit further down uses the same 300 MB figure. Whichever of the two limits
            // is lower is the one that takes effect.
            o.Limits.MaxRequestBodySize = 300L * 1024 * 1024; // sheets with photo pages can be large
            // Plain HTTP is served on all interfaces in every case; HTTPS is added on a second
            // port only when a certificate is available.
            o.Listen(IPAddress.Any, cfg.Port);
            // Tls.Serving returns null when no certificate is served, and then no HTTPS listener
            // is opened.
            var cert = Tls.Serving(cfg);
            if (cert != null) o.Listen(IPAddress.Any, cfg.HttpsPort,
                lo => lo.UseHttps(cert));
        });
        b.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o =>
        {
            o.MultipartBodyLengthLimit = 300L * 1024 * 1024;
            // Caps the number of form entries a single request may carry.
            o.ValueCountLimit = 2000;
        });
        // Synchronous body I/O is disallowed, which is why every handler reads bodies and forms
        // with async calls.
        b.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(o => o.AllowSynchronousIO = false);
        // One Db over the data directory serves every request. The handlers use the captured
        // instance rather than resolving it from services.
        Db db = new Db(ServerConfig.DataDir);
        VoteBus bus = new VoteBus();
        b.Services.AddSingleton(db);
        b.Services.AddSingleton(bus);
        b.Services.AddSingleton(cfg);
        var app = b.Build();

        // With TLS on, visitors of the public pages on the plain port are sent to the https address.
        if (cfg.Tls != "off") app.Use(async (ctx, next) =>
        {
            // The redirect applies only to plain-port, non-HTTPS requests from a non-loopback
            // address for /, /s, /v or /a. API and admin paths stay on plain HTTP. A missing
            // remote address counts as loopback, so it is not redirected.
            if (!ctx.Request.IsHttps && ctx.Request.Host.Port == cfg.Port && !IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress ?? IPAddress.Loopback)
                && (ctx.Request.Path.StartsWithSegments("/s") || ctx.Request.Path.StartsWithSegments("/v") || ctx.Request.Path.StartsWithSegments("/a") || ctx.Request.Path == "/"))
            {
                ctx.Response.Redirect($"https://{ctx.Request.Host.Host}:{cfg.HttpsPort}{ctx.Request.Path}{ctx.Request.QueryString}");
                return;
            }
            await next();
        });

        // The local authority, so another machine can open deployed pages without the warning.
        app.MapGet("/ca.crt", () => System.IO.File.Exists(Tls.CaCrtPath)
            ? Results.File(Tls.CaCrtPath, "application/x-x509-ca-cert", "DraroNor-CA.crt")
            : Results.NotFound());
        // Returns the same authority certificate as text in PEM form.
        app.MapGet("/ca.pem", () => System.IO.File.Exists(Tls.CaCrtPath)
            ? Results.Text(Tls.CaPem(), "application/x-pem-file")
            : Results.NotFound());

        app.MapGet("/", () => Results.Redirect("/admin"));
        // /admin/test-online looks for the name in this reply to tell this server apart from some
        // other responder.
        app.MapGet("/api/ping", () => Results.Json(new { ok = true, name = "DraroNor Server", version = "1.0.0" }));
        // Only whether a usable public URL exists is reported, never the URL itself.
        app.MapGet("/api/info", () => Results.Json(new
        {
            port = cfg.Port,
            baseUrl = cfg.BaseUrl(),
            lan = ServerConfig.LanAddresses(),
            publicUrl = cfg.UsablePublicUrl() != null,
        }));

        // ---------------------------------------------------------------- shares
        app.MapPost("/api/share", async (HttpContext ctx) =>
        {
            // Only a client holding the API key can create shares.
            if (!ApiOk(ctx.Request)) return Results.StatusCode(401);
            var form = await ctx.Request.ReadFormAsync();
            var title = form["title"].ToString();
            if (title.Length > 120) title = title[..120];
            // A missing or non-numeric expiryDays falls back to the configured default, and
            // numbers are clamped to 1..365. For example, "0" gives 1 and "1000" gives 365.
            int days = int.TryParse(form["expiryDays"], out var d) ? Math.Clamp(d, 1, 365) : cfg.ExpiryDays;
            // Pages arrive as repeated "p" file fields, and their order in the form sets the page
            // numbers.
            var pngs = form.Files.GetFiles("p");
            var pdf = form.Files.GetFile("pdf");
            // A share must have between 1 and 300 pages.
            if (pngs.Count == 0 || pngs.Count > 300) return Results.BadRequest("pages");
            string code;
            // A new random code is drawn until one is found that no existing share uses.
            do { code = Db.NewCode(8); } while (db.GetShare(code) != null);
            var dir = Path.Combine(db.SharesDir, code);
            Directory.CreateDirectory(dir);
            long bytes = 0;
            for (int i = 0; i < pngs.Count; i++)
            {
                // Any single page over 25 MB aborts the upload. The folder is deleted before the
                // database row exists, so no partial share remains.
                if (pngs[i].Length > 25L * 1024 * 1024) { Directory.Delete(dir, true); return Results.BadRequest("too large"); }
                using var ms = new MemoryStream();
                await pngs[i].CopyToAsync(ms);
                var b = ms.ToArray();
                // Only the first four bytes of the PNG signature are compared; anything shorter
                // than 8 bytes is refused outright.
                if (b.Length < 8 || b[0] != 0x89 || b[1] != 0x50 || b[2] != 0x4E || b[3] != 0x47) { Directory.Delete(dir, true); return Results.BadRequest("png only"); }
                // Files are numbered from 1 (p1.png, p2.png, ...), matching the n accepted by
                // /s/{code}/p/{n}.png.
                await File.WriteAllBytesAsync(Path.Combine(dir, $"p{i + 1}.png"), b);
                bytes += b.Length;
            }
            // The PDF is optional. An empty file, or one of 200 MB or more, is skipped silently
            // and the share is still created.
            if (pdf != null && pdf.Length > 0 && pdf.Length < 200L * 1024 * 1024)
            {
                using var ms = new MemoryStream();
                await pdf.CopyToAsync(ms);
                var b = ms.ToArray();
                // The first four bytes must read "%PDF"; any other file is dropped without an
                // error.
                if (b.Length > 4 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46)
                {
                    await File.WriteAllBytesAsync(Path.Combine(dir, "notes.pdf"), b);
                    bytes += b.Length;
                }
            }
            // The row is written only after all files are on disk. Expiry is the current time plus
            // days times 86400, so 7 days adds 604800.
            db.AddShare(new ShareRow(code, title, Db.Now(), Db.Now() + days * 86400L, pngs.Count, bytes));
            return Results.Json(new { code, url = cfg.BaseUrl() + "/s/" + code, pages = pngs.Count });
        });

        app.MapGet("/api/share/{code}", (string code) =>
        {
            // A malformed code returns 404 without touching the database.
            if (!CodeRx.IsMatch(code)) return Results.NotFound();
            var s = db.GetShare(code);
            // An Expires of 0 means the share never expires. A past expiry hides the share exactly
            // as LiveShare does.
            if (s == null || (s.Expires > 0 && s.Expires < Db.Now())) return Results.NotFound();
            return Results.Json(new { title = s.Title, pages = s.Pages, expires = s.Expires });
        });
        app.MapGet("/s/{code}", (string code) =>
        {
            if (!CodeRx.IsMatch(code)) return Results.NotFound();
            // The HTML is returned for any well-formed code with no database lookup. Whether the
            // share exists is decided by the data endpoints.
            return Results.Content(Pages.SharePage(code), "text/html; charset=utf-8");
        });
        app.MapGet("/s/{code}/p/{n}.png", (string code, int n) =>
        {
            var s = LiveShare(code);
            // LiveShare validates and checks expiry first. Then n must lie in 1..Pages, so an n of
            // 0 or one past the last page returns 404.
            if (s == null || n < 1 || n > s.Pages) return Results.NotFound();
            var path = Path.Combine(db.SharesDir, code, $"p{n}.png");
            return System.IO.File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });
        app.MapGet("/s/{code}/pdf", (string code) =>
        {
            var s = LiveShare(code);
            if (s == null) return Results.NotFound();
            var path = Path.Combine(db.SharesDir, code, "notes.pdf");
            // Safe percent-escapes the title and UnescapeDataString undoes that. The download name
            // is therefore the title with invalid file-name characters replaced, so "Q1/Q2"
            // becomes "Q1_Q2.pdf".
            return System.IO.File.Exists(path) ? Results.File(path, "application/pdf", Uri.UnescapeDataString(Safe(s.Title)) + ".pdf") : Results.NotFound();
        });
        app.MapGet("/s/{code}/images.zip", async (string code, HttpContext ctx) =>
        {
            var s = LiveShare(code);
            // This handler writes the response itself, so it sets the status code directly instead
            // of returning a result.
            if (s == null) { ctx.Response.StatusCode = 404; return; }
            ctx.Response.ContentType = "application/zip";
            // Safe's name is percent-escaped UTF-8, which browsers read back as filename*.
            ctx.Response.Headers.ContentDisposition = $"attachment; filename*=UTF-8''{Safe(s.Title)}.zip";
            // The archive streams straight into the response body. leaveOpen is true so disposing
            // the archive does not close the response stream, and the archive's closing records
            // are written when it is disposed at the end of the handler.
            using var zip = new ZipArchive(ctx.Response.BodyWriter.AsStream(), ZipArchiveMode.Create, true);
            for (int i = 1; i <= s.Pages; i++)
            {
                var path = Path.Combine(db.SharesDir, code, $"p{i}.png");
                // A page file missing from disk is skipped, so the archive can hold fewer entries
                // than Pages.
                if (!System.IO.File.Exists(path)) continue;
                // PNG data is already compressed, so entries are stored as is. Names are
                // zero-padded to two digits: page-01.png, and page 100 becomes page-100.png.
                var entry = zip.CreateEntry($"page-{i:00}.png", CompressionLevel.NoCompression);
                using var es = entry.Open();
                using var fs = System.IO.File.OpenRead(path);
                await fs.CopyToAsync(es);
            }
        });

        // ---------------------------------------------------------------- votes
        app.MapPost("/api/vote", async (HttpContext ctx) =>
        {
            // Only a client holding the API key can create votes.
            if (!ApiOk(ctx.Request)) return Results.StatusCode(401);
            using var j = await JsonDocument.ParseAsync(ctx.Request.Body);
            var question = j.RootElement.TryGetProperty("question", out var q) ? q.GetString() ?? "" : "";
            var title = j.RootElement.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
            bool multiple = j.RootElement.TryGetProperty("multiple", out var m) && m.ValueKind == JsonValueKind.True;
            bool names = j.RootElement.TryGetProperty("names", out var nm) && nm.ValueKind == JsonValueKind.True;
            // Options are trimmed, empty ones dropped and the first 12 kept. For example, [" A ",
            // "", "B"] becomes ["A", "B"].
            string[] opts = j.RootElement.TryGetProperty("options", out var o)
                ? o.EnumerateArray().Select(x => (x.GetString() ?? "").Trim()).Where(x => x.Length > 0).Take(12).ToArray()
                : [];
            // After cleanup the question must be non-blank and there must be at least two options.
            if (question.Trim().Length == 0 || opts.Length < 2) return Results.BadRequest("question/options");
            string id;
            do { id = Db.NewCode(6); } while (db.GetVote(id) != null);
            // The question is trimmed and cut to 300 characters and each option to 120. Votes
            // always use the configured expiry and always start open.
            db.AddVote(new VoteRow(id, title, question.Trim()[..Math.Min(300, question.Trim().Length)], multiple,
                opts.Select(o => o[..Math.Min(120, o.Length)]).ToArray(), Db.Now(), Db.Now() + cfg.ExpiryDays * 86400L, false, names));
            return Results.Json(new { id, url = cfg.BaseUrl() + "/v/" + id });
        });
        app.MapGet("/v/{id}", (string id) =>
        {
            // As with shares, the page itself is served without checking that the vote exists.
            if (!IdRx.IsMatch(id)) return Results.NotFound();
            return Results.Content(Pages.VotePage(id), "text/html; charset=utf-8");
        });
        // The attendee's view of the vote: question, options, whether this device already
        // answered and whether voting is closed.
        app.MapGet("/api/vote/{id}", (string id, HttpContext c) =>
        {
            if (!IdRx.IsMatch(id)) return Results.NotFound();
            var v = db.GetVote(id);
            if (v == null) return Results.NotFound();
            return Results.Json(new
            {
                question = v.Question,
                options = v.Options,
                multiple = v.Multiple,
                ended = v.Ended,
                voted = db.HasVoted(id, DeviceOf(c)) || (OnlyLan() && db.VotedFrom(id, IpOf(c))),
                names = v.Names,
                boardSaved = db.BoardImage(id) != null,
            });
        });
        app.MapPost("/api/vote/{id}/cast", async (string id, HttpContext c) =>
        {
            // Allows 60 requests per address per minute, and the counter is shared with the
            // attendance check. A malformed id also returns 429 rather than 404.
            if (!IdRx.IsMatch(id) || !Allow(c, 60)) return Results.StatusCode(429);
            var v = db.GetVote(id);
            if (v == null) return Results.NotFound();
            // Once a vote is ended, casting returns 410 Gone.
            if (v.Ended) return Results.StatusCode(410);
            using var j = await JsonDocument.ParseAsync(c.Request.Body);
            // Duplicate indexes are removed first, so [2, 2] becomes [2] and passes the
            // single-choice check.
            int[] picks = j.RootElement.GetProperty("choices").EnumerateArray().Select(x => x.GetInt32()).Distinct().ToArray();
            // With 3 options, [1] is accepted, [0, 3] is refused because 3 is out of range, and
            // [0, 1] is refused unless the vote allows multiple choices.
            if (picks.Length == 0 || (!v.Multiple && picks.Length != 1) || picks.Any(x => x < 0 || x >= v.Options.Length))
                return Results.BadRequest("choices");
            var dev = DeviceOf(c);
            // One ballot per device.
            if (db.HasVoted(id, dev)) return Results.StatusCode(409);
            // On a LAN-only server each address gets one ballot. The "ip" body lets the page tell
            // this case apart from a repeat by the same device.
            if (OnlyLan() && db.VotedFrom(id, IpOf(c))) return Results.Text("ip", "text/plain", statusCode: 409);
            // Named votes only: without a name the ballot would not say whose vote it is.
            string name = "";
            if (v.Names)
            {
                // A missing or non-string name passes null to CleanName, and a null result from
                // CleanName refuses the ballot.
                var clean = Db.CleanName(j.RootElement.TryGetProperty("name", out var nn) && nn.ValueKind == JsonValueKind.String ? nn.GetString() : null);
                if (clean == null) return Results.Text("name", "text/plain", statusCode: 400);
                name = clean;
            }
            var ip = c.Connection.RemoteIpAddress;
            if (ip != null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            // A false result from Cast is also reported as a conflict.
            if (!db.Cast(id, dev, picks, name, ip?.ToString() ?? "")) return Results.StatusCode(409);
            // Wakes every open event stream for this vote so the new tally is sent.
            bus.Notify(id);
            return Results.Ok();
        });
        // Who voted, for the admin list.
        app.MapGet("/api/vote/{id}/voters", (string id, HttpContext c) =>
        {
            if (!ApiOk(c.Request)) return Results.StatusCode(401);
            if (!IdRx.IsMatch(id) || db.GetVote(id) == null) return Results.NotFound();
            // Returns one row per ballot, including device key, name, address and choices, for
            // API-key holders only.
            return Results.Json(db.BallotRows(id).Select(b => new { device = b.Device, name = b.Name, ip = b.Ip, ts = b.Ts, choices = b.Choices }));
        });
        app.MapPost("/api/vote/{id}/remove", async (string id, HttpContext c) =>
        {
            if (!ApiOk(c.Request)) return Results.StatusCode(401);
            if (!IdRx.IsMatch(id) || db.GetVote(id) == null) return Results.NotFound();
            using var j = await JsonDocument.ParseAsync(c.Request.Body);
            // A missing device gives an empty key, and a key that removes nothing returns 404.
            var device = j.RootElement.TryGetProperty("device", out var d) ? d.GetString() ?? "" : "";
            if (!db.RemoveBallot(id, device)) return Results.NotFound();
            bus.Notify(id);
            return Results.Ok();
        });
        app.MapGet("/api/vote/{id}/result", (string id) =>
        {
            var v = IdRx.IsMatch(id) ? db.GetVote(id) : null;
            // The tally is public and needs no key.
            return v == null ? Results.NotFound() : Results.Json(VoteJson(v));
        });
        app.MapGet("/api/vote/{id}/events", async (string id, HttpContext c) =>
        {
            if (!IdRx.IsMatch(id) || db.GetVote(id) == null) { c.Response.StatusCode = 404; return; }
            c.Response.Headers.ContentType = "text/event-stream";
            c.Response.Headers.CacheControl = "no-cache";
            // Each loop sends the current tally and then waits until the bus signals this
            // subscription or 15 seconds pass. A quiet vote therefore still gets a frame every 15
            // seconds. The subscription is always released in finally, even when the client
            // disconnects.
            var sem = bus.Subscribe(id);
            try
            {
                while (!c.RequestAborted.IsCancellationRequested)
                {
                    var v = db.GetVote(id);
                    if (v == null) break;
                    // Each message follows the server-sent events format: "data: " plus the JSON,
                    // ended by a blank line.
                    await c.Response.WriteAsync("data: " + JsonSerializer.Serialize(VoteJson(v)) + "\n\n");
                    await c.Response.Body.FlushAsync();
                    await sem.WaitAsync(TimeSpan.FromSeconds(15), c.RequestAborted);
                }
            }
            catch (OperationCanceledException) { }
            finally { bus.Unsubscribe(id, sem); }
        });
        // The admin's board image, saved next to the tally so a report carries it.
        app.MapPost("/api/vote/{id}/board", async (string id, HttpContext c) =>
        {
            if (!ApiOk(c.Request)) return Results.StatusCode(401);
            if (!IdRx.IsMatch(id) || db.GetVote(id) == null) return Results.NotFound();
            using var ms = new MemoryStream();
            // The body is read in 80 KB chunks with a running total, so an oversized upload is
            // refused as soon as it passes 12 MB without reading the rest.
            var buf = new byte[81920];
            long total = 0; int n;
            while ((n = await c.Request.Body.ReadAsync(buf)) > 0)
            {
                total += n;
                if (total > 12L * 1024 * 1024) return Results.StatusCode(413);
                ms.Write(buf, 0, n);
            }
            var png = ms.ToArray();
            // Uses the same four-byte PNG check as share pages.
            if (png.Length < 8 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47) return Results.BadRequest("png");
            var dir = Path.Combine(db.VotesDir, id);
            Directory.CreateDirectory(dir);
            // A new upload replaces any earlier board image for the vote.
            await File.WriteAllBytesAsync(Path.Combine(dir, "board.png"), png);
            return Results.Ok();
        });
        // Public image URL for the board.
        app.MapGet("/v/{id}/board.png", (string id) =>
        {
            // This public address needs no key; it serves whatever BoardImage finds.
            var path = IdRx.IsMatch(id) ? db.BoardImage(id) : null;
            return path != null ? Results.File(path, "image/png") : Results.NotFound();
        });
        app.MapGet("/api/vote/{id}/board.png", (string id, HttpContext c) =>
        {
            // Either the API key or the admin sign-in is accepted.
            if (!ManageOk(c))
            {
                // iframes carry no custom headers: a plain browser visit gets the admin sign-in prompt instead.
                return c.Request.Headers.ContainsKey("X-Api-Key") ? Results.StatusCode(401) : AdminChallenge(c);
            }
            var path = IdRx.IsMatch(id) ? db.BoardImage(id) : null;
            return path != null ? Results.File(path, "image/png") : Results.NotFound();
        });
        app.MapPost("/api/vote/{id}/end", (string id, HttpContext c) =>
        {
            if (!ManageOk(c)) return Results.StatusCode(401);
            if (!IdRx.IsMatch(id) || db.GetVote(id) == null) return Results.NotFound();
            // EndVote is followed by Notify so open streams show the vote as ended.
            db.EndVote(id);
            bus.Notify(id);
            return Results.Ok();
        });
        app.MapGet("/api/vote/{id}/report.pdf", (string id, HttpContext c) =>
        {
            // A request carrying a wrong API key gets a bare 401, while a browser visit gets the
            // sign-in prompt.
            if (!ManageOk(c)) return c.Request.Headers.ContainsKey("X-Api-Key") ? Results.StatusCode(401) : AdminChallenge(c);
            var v = IdRx.IsMatch(id) ? db.GetVote(id) : null;
            return v == null ? Results.NotFound() : Results.File(Reports.Pdf(v, db), "application/pdf", "vote-" + id + ".pdf");
        });
        app.MapGet("/api/vote/{id}/report.xlsx", (string id, HttpContext c) =>
        {
            if (!ManageOk(c)) return c.Request.Headers.ContainsKey("X-Api-Key") ? Results.StatusCode(401) : AdminChallenge(c);
            var v = IdRx.IsMatch(id) ? db.GetVote(id) : null;
            // The workbook is generated on every request and not cached.
            return v == null ? Results.NotFound() : Results.File(Reports.Xlsx(v, db),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "vote-" + id + ".xlsx");
        });

        // ---------------------------------------------------------------- attendance
        app.MapPost("/api/att", async (HttpContext ctx) =>
        {
            // Only a client holding the API key can create attendance sheets.
            if (!ApiOk(ctx.Request)) return Results.StatusCode(401);
            using var j = await JsonDocument.ParseAsync(ctx.Request.Body);
            var title = (j.RootElement.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "").Trim();
            // Digits only; an empty code means the rotating code is in force.
            var code = new string((j.RootElement.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "")
                .Where(char.IsAsciiDigit).ToArray());
            // After non-digits are removed, the code must be empty (the rotating code) or 4 to 8
            // digits long. Example: "12-3" becomes "123" and is refused.
            if (code.Length is > 0 and < 4 || code.Length > 8) return Results.BadRequest("code");
            // step is used only when it is a JSON number that fits in a long, and is then clamped
            // to 5..300; otherwise Attend.Step applies. For example, 2 becomes 5 and 900 becomes
            // 300.
            long step = j.RootElement.TryGetProperty("step", out var sp) && sp.ValueKind == JsonValueKind.Number && sp.TryGetInt64(out var sl) ? Math.Clamp(sl, 5, 300) : Attend.Step;
            string id;
            // The id is checked against both attendance sheets and votes, so an attendance id
            // never equals an existing vote id.
            do { id = Db.NewCode(6); } while (db.GetAttendance(id) != null || db.GetVote(id) != null);
            // The title is cut to 120 characters. Each sheet also stores 32 fresh random bytes in
            // Base64.
            db.AddAttendance(new AttRow(id, title[..Math.Min(120, title.Length)], Db.Now(), Db.Now() + cfg.ExpiryDays * 86400L,
                false, code, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), step));
            return Results.Json(new { id, url = cfg.BaseUrl() + "/a/" + id });
        });
        app.MapGet("/a/{id}", (string id) =>
        {
            if (!IdRx.IsMatch(id)) return Results.NotFound();
            return Results.Content(Pages.AttendPage(id), "text/html; charset=utf-8");
        });
        app.MapGet("/api/att/{id}", (string id, HttpContext c) =>
        {
            var a = IdRx.IsMatch(id) ? db.GetAttendance(id) : null;
            if (a == null) return Results.NotFound();
            // Who looks up this device's row, and also the address's row when the server is
            // LAN-only.
            return Results.Json(AttJson(a, db.Who(id, DeviceOf(c), IpOf(c), OnlyLan())));
        });
        app.MapPost("/api/att/{id}/check", async (string id, HttpContext c) =>
        {
            if (!IdRx.IsMatch(id) || !Allow(c, 60)) return Results.StatusCode(429);
            if (db.GetAttendance(id) == null) return Results.NotFound();
            using var doc = await JsonDocument.ParseAsync(c.Request.Body);
            // The device key comes from the cookie, never from the request body.
            var dev = DeviceOf(c); var ip = IpOf(c);
            // Returns null for a missing or non-string property, which Check receives as is.
            string? Str(string k) => doc.RootElement.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            var result = db.Check(id, dev, ip, Str("name"), Str("code"), OnlyLan(), Db.Now());
            // Only "in" and "out" count as success; both notify listeners under the "att:" key and
            // return the updated state.
            if (result is "in" or "out")
            {
                bus.Notify("att:" + id);
                return Results.Json(AttJson(db.GetAttendance(id)!, db.Who(id, dev, ip, OnlyLan())));
            }
            // "ended" maps to 410, "code" and "name" to 400, and any other result text to 409.
            return Results.Text(result, "text/plain",
                statusCode: result == "ended" ? 410 : result is "code" or "name" ? 400 : 409);
        });
        app.MapGet("/api/att/{id}/live", (string id, HttpContext c) =>
        {
            // The live view shows the current code, so it needs the API key.
            if (!ApiOk(c.Request)) return Results.StatusCode(401);
            var a = IdRx.IsMatch(id) ? db.GetAttendance(id) : null;
            if (a == null) return Results.NotFound();
            long now = Db.Now();
            var people = db.Checks(id);
            return Results.Json(new
            {
                code = Attend.CurrentCode(a, now),
                secondsLeft = Attend.SecondsLeft(a, now),
                open = a.Code.Length == 0,
                ended = a.Ended,
                title = a.Title,
                people = people.Select(p => new { key = p.Key, name = p.Name, ip = p.Ip, inTime = p.In, outTime = p.Out, manual = p.Manual }),
            });
        });
        // End the sheet, add names by hand, or remove or check out a row by its key.
        app.MapPost("/api/att/{id}/{what}", async (string id, string what, HttpContext c) =>
        {
            if (!ApiOk(c.Request)) return Results.StatusCode(401);
            if (!IdRx.IsMatch(id) || db.GetAttendance(id) == null) return Results.NotFound();
            // An empty body is treated as {}, so "end" works with no body. A request with no
            // Content-Length is also treated as empty.
            using var j = c.Request.ContentLength > 0 ? await JsonDocument.ParseAsync(c.Request.Body) : JsonDocument.Parse("{}");
            var key = j.RootElement.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
            // Also runs EndAttendance and yields true regardless. "add" succeeds when AddNames
            // returns 0 or more, and an unknown action falls to false and returns 404.
            bool ok = what switch
            {
                "end" => Also(true, () => db.EndAttendance(id)),
                "add" => db.AddNames(id, j.RootElement.TryGetProperty("names", out var n) ? n.EnumerateArray().Select(x => x.GetString() ?? "") : []) >= 0,
                "remove" => db.RemoveCheck(id, key),
                "out" => db.CheckOut(id, key),
                _ => false,
            };
            // A failed remove or check-out, such as an unknown key, returns 404.
            return ok ? Results.Ok() : Results.NotFound();
        });
        app.MapGet("/api/att/{id}/report.pdf", (string id, HttpContext c) =>
        {
            if (!ManageOk(c)) return c.Request.Headers.ContainsKey("X-Api-Key") ? Results.StatusCode(401) : AdminChallenge(c);
            var a = IdRx.IsMatch(id) ? db.GetAttendance(id) : null;
            return a == null ? Results.NotFound() : Results.File(Reports.AttendancePdf(a, db), "application/pdf", "attendance-" + id + ".pdf");
        });
        app.MapGet("/api/att/{id}/report.xlsx", (string id, HttpContext c) =>
        {
            if (!ManageOk(c)) return c.Request.Headers.ContainsKey("X-Api-Key") ? Results.StatusCode(401) : AdminChallenge(c);
            var a = IdRx.IsMatch(id) ? db.GetAttendance(id) : null;
            return a == null ? Results.NotFound() : Results.File(Reports.AttendanceXlsx(a, db),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "attendance-" + id + ".xlsx");
        });

        // ---------------------------------------------------------------- admin
        app.MapGet("/admin", (HttpContext c) => AdminOk(c)
            ? Results.Content(Pages.Admin(cfg, db, Csrf, cfg.BaseUrl()), "text/html; charset=utf-8")
            : AdminChallenge(c));
        // Every admin form post goes through AdminAction, which checks sign-in and the form token
        // and then redirects back to /admin.
        app.MapPost("/admin/delete-share", async c =>
        {
            // An id that fails the pattern is ignored silently, and the admin still sees the
            // redirect.
            var r = await AdminAction(c, f => { var id = f["id"].ToString(); if (CodeRx.IsMatch(id)) db.DeleteShare(id); return null; });
            await r.ExecuteAsync(c);
        });
        app.MapPost("/admin/delete-vote", async c =>
        {
            var r = await AdminAction(c, f => { var id = f["id"].ToString(); if (IdRx.IsMatch(id)) db.DeleteVote(id); return null; });
            await r.ExecuteAsync(c);
        });
        app.MapPost("/admin/delete-att", async c =>
        {
            var r = await AdminAction(c, f => { var id = f["id"].ToString(); if (IdRx.IsMatch(id)) db.DeleteAttendance(id); return null; });
            await r.ExecuteAsync(c);
        });
        app.MapPost("/admin/cleanup", async c =>
        {
            var r = await AdminAction(c, f => { db.CleanupExpired(); return null; });
            await r.ExecuteAsync(c);
        });
        app.MapPost("/admin/public-url", async ctx =>
        {
            var r = await AdminAction(ctx, f =>
            {
                var url = f["url"].ToString().Trim();
                if (url.Length > 0)
                {
                    // Only absolute http or https addresses are accepted.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) return "invalid url";
                    // Localhost cannot be a public address: whoever scans the code is on a
                    // phone, and localhost on a phone is the phone itself. Nothing saved.
                    if (ServerConfig.IsLoopback(url)) return "localhost cannot be used here: phones could not open it. Leave this empty to use the Wi-Fi address shown above.";
                }
                // An empty value clears the public URL. A trailing slash is removed so paths such
                // as /api/ping can be appended directly.
                cfg.PublicUrl = url.TrimEnd('/');
                cfg.Save();
                return null;
            });
            await r.ExecuteAsync(ctx);
        });
        // probes own public URL
        app.MapGet("/admin/test-online", async (HttpContext c) =>
        {
            if (!AdminOk(c)) return AdminChallenge(c);
            // Without a usable public URL there is nothing to probe.
            if (cfg.UsablePublicUrl() == null) return Results.Content("Set a public URL first (not localhost).", "text/plain");
            try
            {
                // The 8-second timeout bounds how long the admin waits for an unreachable address.
                using var h = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var r = await h.GetStringAsync(cfg.PublicUrl + "/api/ping");
                // Checks that the ping reply contains the server's name, not just that something
                // answered.
                return Results.Content(r.Contains("DraroNor") ? "OK: the public URL reaches this server." : "Reached something, but it is not this server.", "text/plain");
            }
            catch (Exception e) { return Results.Content("FAILED: " + e.Message, "text/plain"); }
        });

        // Runs expired cleanup one minute after start and then hourly. Exceptions are swallowed so
        // a failed pass does not take down the timer thread.
        var timer = new System.Threading.Timer(_ => { try { db.CleanupExpired(); } catch { } }, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
        // The timer is disposed when the host begins stopping.
        app.Lifetime.ApplicationStopping.Register(timer.Dispose);
        return app;

        // Compares the header with the configured key in constant time. A missing header is
        // refused before any comparison, and keys of different lengths never match.
        bool ApiOk(Microsoft.AspNetCore.Http.HttpRequest r)
        {
            var k = r.Headers["X-Api-Key"].ToString();
            return k.Length > 0 && CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(k), Encoding.UTF8.GetBytes(cfg.ApiKey));
        }

        // Basic sign-in as "admin"; repeated failures from one address are locked out for a while.
        bool AdminOk(HttpContext c)
        {
            // Failures are counted per remote address string.
            var ip = c.Connection.RemoteIpAddress?.ToString() ?? "?";
            // While a lockout lasts, even the correct password is refused.
            if (Fails.TryGetValue(ip, out var f) && f.until > DateTime.UtcNow) return false;
            var h = c.Request.Headers.Authorization.ToString();
            if (h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Decodes "user:password" and splits at the first colon, so a password may
                    // contain colons. Bad Base64 throws, lands in the catch and counts as a
                    // failure.
                    var s = Encoding.UTF8.GetString(Convert.FromBase64String(h[6..])).Split(':', 2);
                    if (s.Length == 2 && s[0] == "admin" && cfg.CheckPassword(s[1]))
                    {
                        Fails.TryRemove(ip, out _);
                        return true;
                    }
                }
                catch { }
                // The first failure records (1, now), which locks nothing. Each later failure
                // locks for min(60, previous count × 5) seconds: the 2nd gives 5 s, the 3rd 10 s,
                // and the 13th and later 60 s. Requests without a Basic header are not counted.
                Fails.AddOrUpdate(ip, (1, DateTime.UtcNow), (_, o) => (o.n + 1, DateTime.UtcNow.AddSeconds(Math.Min(60, o.n * 5))));
            }
            return false;
        }

        // Management endpoints accept either the API key or the admin sign-in.
        bool ManageOk(HttpContext c) => ApiOk(c.Request) || AdminOk(c);

        // True when no usable public URL is set, so every visitor is on the local network.
        bool OnlyLan() => cfg.UsablePublicUrl() == null;

        // The result endpoint and the event stream share this JSON shape, so the two stay in step.
        object VoteJson(VoteRow v)
        {
            var counts = db.Counts(v);
            return new { question = v.Question, options = v.Options, counts, voters = db.Voters(v.Id), ended = v.Ended, multiple = v.Multiple };
        }

        // Returns null for a malformed, missing or expired code. An Expires of 0 means the share
        // never expires.
        ShareRow? LiveShare(string code)
        {
            if (!CodeRx.IsMatch(code)) return null;
            var s = db.GetShare(code);
            return s == null || (s.Expires > 0 && s.Expires < Db.Now()) ? null : s;
        }

        // Checks sign-in, reads the form, verifies the token, then runs act. A null result
        // redirects to /admin; a string is returned as 400 with that text.
        async Task<IResult> AdminAction(HttpContext c, Func<IFormCollection, string?> act)
        {
            if (!AdminOk(c)) return AdminChallenge(c);
            var form = await c.Request.ReadFormAsync();
            // A missing or stale token, for example from a page rendered before a restart, gets
            // 403 and act never runs.
            if (form["csrf"] != Csrf) return Results.StatusCode(403);
            var error = act(form);
            return error == null ? Results.Redirect("/admin") : Results.BadRequest(error);
        }
    }

    /// <summary>
    /// Lets a switch arm run a side effect and still yield a bool.
    /// </summary>
    static bool Also(this bool b, Action a)
    {
        // The action runs first, and the given value is returned only after it completes.
        a();
        return b;
    }

    // Asks the browser for the admin password.
    static IResult AdminChallenge(HttpContext c)
    {
        // This header makes the browser show its own password prompt along with the 401.
        c.Response.Headers.WWWAuthenticate = "Basic realm=\"DraroNor Admin\"";
        return Results.StatusCode(401);
    }

    /// <summary>
    /// Uses a fixed 60-second window per address, and a request after the window starts a new count
    /// at 1. Refused requests still increment the count, so with max 60 the 61st call within the
    /// window returns false.
    /// </summary>
    static bool Allow(HttpContext c, int max)
    {
        var key = c.Connection.RemoteIpAddress?.ToString() ?? "?";
        var (n, _) = Rate.AddOrUpdate(key, (1, DateTime.UtcNow),
            (_, o) => (DateTime.UtcNow - o.win).TotalSeconds > 60 ? (1, DateTime.UtcNow) : (o.n + 1, o.win));
        return n <= max;
    }

    /// The device key for a request, kept in a cookie so each browser counts as one person.
    /// A missing or odd cookie gets a fresh random key.
    static string DeviceOf(HttpContext c)
    {
        // Any existing cookie of 16 to 64 characters is accepted unchanged.
        if (c.Request.Cookies.TryGetValue("sbdev", out var d) && d.Length is >= 16 and <= 64) return d;
        // A new key is 16 random bytes as 32 hex characters, set on the response and kept for a
        // year.
        d = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        c.Response.Cookies.Append("sbdev", d, new CookieOptions { MaxAge = TimeSpan.FromDays(365), HttpOnly = true, SameSite = SameSiteMode.Lax });
        return d;
    }

    /// <summary>
    /// Maps IPv4-mapped addresses to plain IPv4 and returns an empty string when the address is
    /// unknown.
    /// </summary>
    static string IpOf(HttpContext c)
    {
        var ip = c.Connection.RemoteIpAddress;
        if (ip != null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip?.ToString() ?? "";
    }

    /// <summary>
    /// me is null when this device has no row, giving "none"; a removed row gives "removed";
    /// otherwise an Out of 0 gives "in" and any other Out gives "out". In and out times default to
    /// 0 when there is no row.
    /// </summary>
    static object AttJson(AttRow a, (CheckRow row, bool removed)? me)
    {
        var title = a.Title;
        var ended = a.Ended;
        var open = a.Code.Length == 0;
        var mode = me == null ? "none" : me.Value.removed ? "removed" : me.Value.row.Out == 0 ? "in" : "out";
        return new { title, ended, open, state = mode, name = me?.row.Name ?? "", @in = me?.row.In ?? 0L, @out = me?.row.Out ?? 0L };
    }

    /// <summary>
    /// Blank titles become "DraroNor", invalid file-name characters become '_', and the result is
    /// percent-escaped. For example, "Maths 1/2" becomes "Maths%201_2".
    /// </summary>
    static string Safe(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) s = "DraroNor";
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return Uri.EscapeDataString(s);
    }
}
