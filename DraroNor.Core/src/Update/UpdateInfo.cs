using System.Text.Json.Nodes;

namespace DraroNor.Core.Update;

/// <summary>One file the update site offers: its name, full address, size in bytes and SHA-256 (hex).</summary>
public sealed record UpdateFile(string Name, string Url, long Size, string Sha256);

/// <summary>
/// What the update site's signed manifest says:
/// <code>
/// { "version": "1.5.0", "notes": { "en": "…", "ar": "…", "fr": "…" },
///   "installer": { "url": "DraroNor-1.5.0-setup.exe", "size": 123, "sha256": "…" },
///   "model": { "version": "2", "files": [ { "name": "ar_online.onnx", "url": "…", "size": 1, "sha256": "…" } ] } }
/// </code>
/// Addresses may be relative to the feed; "name" defaults to the address's last part; "model" is optional.
/// </summary>
public sealed class UpdateInfo
{
    public required string Version { get; init; }
    public Dictionary<string, string> Notes { get; init; } = new();
    public required UpdateFile Installer { get; init; }
    /// <summary>The Arabic handwriting pack's version, "" when the manifest offers none.</summary>
    public string ModelVersion { get; init; } = "";
    public List<UpdateFile> ModelFiles { get; init; } = new();

    /// <summary>The notes in the language asked for, else in English, else any.</summary>
    public string NotesFor(string lang)
        => Notes.TryGetValue(lang, out var n) || Notes.TryGetValue("en", out n) ? n : Notes.Values.FirstOrDefault() ?? "";

    /// <summary>Throws FormatException (or a JSON error) when the manifest is not one.</summary>
    internal static UpdateInfo Parse(byte[] json, Uri feed)
    {
        var root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("not an object");
        UpdateFile File(JsonNode? f)
        {
            var o = f as JsonObject ?? throw new FormatException("a file entry is missing");
            var url = new Uri(feed, (string?)o["url"] ?? throw new FormatException("a file without address"));
            return new UpdateFile((string?)o["name"] ?? Path.GetFileName(url.LocalPath), url.AbsoluteUri,
                (long?)o["size"] ?? throw new FormatException("a file without size"),
                (string?)o["sha256"] ?? throw new FormatException("a file without hash"));
        }
        return new UpdateInfo
        {
            Version = (string?)root["version"] ?? throw new FormatException("no version"),
            Notes = (root["notes"] as JsonObject)?.ToDictionary(p => p.Key, p => (string?)p.Value ?? "") ?? new(),
            Installer = File(root["installer"]),
            ModelVersion = (string?)root["model"]?["version"] ?? "",
            ModelFiles = (root["model"]?["files"] as JsonArray)?.Select(File).ToList() ?? new(),
        };
    }
}
