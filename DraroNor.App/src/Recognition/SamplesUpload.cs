using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DraroNor.Core;

namespace DraroNor.App.Recognition;

/// <summary>
/// Sends the queued anonymous handwriting samples with the outcome the software reached,
/// only once the user has given consent (version 1).
/// </summary>
public static class SamplesUpload
{
    public const string Endpoint = "https://samples.example/upload/";
    public const int ConsentVersion = 1;

    /// <summary>Number of queued, not yet sent samples.</summary>
    public static int PendingCount()
    {
        // Blank lines are not counted; a read error counts as no samples.
        try { return File.Exists(Samples.File) ? File.ReadLines(Samples.File).Count(l => l.Trim().Length > 0) : 0; }
        catch { return 0; }
    }

    /// <summary>Anonymous random install id (created once, kept in settings).</summary>
    public static string InstallId
    {
        get
        {
            var s = Svc.Settings;
            // Any id that is not 32 characters, empty included, is replaced by a new GUID without
            // dashes and saved.
            if (s.InstallId.Length != 32) { s.InstallId = Guid.NewGuid().ToString("N"); s.Save(); }
            return s.InstallId;
        }
    }

    /// <summary>
    /// Uploads the queued lines (if any) as gzipped JSON, then renames the queue file as sent.
    /// Returns how many samples were sent. Throws on network/server errors (callers decide UI).
    /// </summary>
    public static async Task<int> UploadAsync(CancellationToken ct = default)
    {
        // Consent given under an older version than ConsentVersion does not allow upload.
        if (Svc.Settings.UploadConsent < ConsentVersion) throw new InvalidOperationException("No consent");
        if (!File.Exists(Samples.File)) return 0;
        // read lenient (a half-written last line from a crash is skipped, not fatal)
        var samples = new List<JsonElement>();
        foreach (var line in File.ReadLines(Samples.File))
        {
            if (line.Trim().Length == 0) continue;
            // Clone keeps the element valid after its JsonDocument is disposed.
            try { using var doc = JsonDocument.Parse(line); samples.Add(doc.RootElement.Clone()); } catch { }
        }
        if (samples.Count == 0) return 0;

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DraroNor/" + Updater.Version);
        http.DefaultRequestHeaders.Add("X-DraroNor-App", "draronor-samples-1");
        int sent = 0;
        // Samples go in batches of 60; a failure throws and leaves the queue file where it is, so
        // batches already sent go again on the next upload.
        foreach (var batch in samples.Chunk(60))
        {
            // each sample row: lang, text, outcome, confidence, aspect, strokes
            var rows = batch.Select(r => new Dictionary<string, object?>
            {
                ["lang"] = Get(r, "lang"),
                ["text"] = Get(r, "text"),
                ["outcome"] = Get(r, "outcome"),
                ["confidence"] = r.TryGetProperty("confidence", out var cf) && cf.ValueKind == JsonValueKind.Number ? cf.GetDouble() : null,
                ["aspect"] = r.TryGetProperty("aspect", out var asp) && asp.ValueKind == JsonValueKind.Number ? asp.GetDouble() : 1.0,
                ["strokes"] = r.GetProperty("strokes"),
            }).ToList();
            var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["install"] = InstallId,
                ["app"] = Updater.Version,
                ["model"] = "ar-" + Updater.InstalledModelVersion,
                ["samples"] = rows,
            });
            using var ms = new MemoryStream();
            // leaveOpen keeps ms open, and the inner using flushes the gzip footer before ToArray
            // reads it.
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(body);
            using var content = new ByteArrayContent(ms.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");
            using var resp = await http.PostAsync(Endpoint, content, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var txt = await resp.Content.ReadAsStringAsync(ct);
                string msg = txt;
                // A JSON error field is preferred as the message; otherwise the raw body is used.
                try { using var d = JsonDocument.Parse(txt); if (d.RootElement.TryGetProperty("error", out var e)) msg = e.GetString() ?? txt; } catch { }
                throw new InvalidOperationException($"{(int)resp.StatusCode}: {msg}");
            }
            sent += batch.Length;
        }
        // The queue is renamed with a timestamp only after every batch succeeded, so a new queue
        // starts empty.
        File.Move(Samples.File, Path.Combine(Path.GetDirectoryName(Samples.File)!, $"smartpen-samples.sent-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl"));
        return sent;
    }

    /// <summary>
    /// Absent or non-string fields become an empty string.
    /// </summary>
    static string Get(JsonElement r, string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
