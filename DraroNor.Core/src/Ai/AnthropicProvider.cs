/*
 * Sends one user turn, optionally with a PNG, to a messages-style endpoint and returns the joined
 * text of the reply. The system prompt goes in its own top-level field. The key goes in an
 * x-api-key header next to a fixed API-version header. Non-success answers become an AiException
 * with the key scrubbed from the body. Endpoint, model and key are fixed at construction, so one
 * instance serves one service and model.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNor.Core.Ai;

/// <summary>Anthropic Messages API (different auth + endpoint shape).</summary>
public sealed class AnthropicProvider : IAiProvider
{
    private readonly HttpClient _http;
    private readonly string _endpoint, _model, _key;

    public string Name => "anthropic";

    public AnthropicProvider(HttpClient http, string endpoint, string model, string key)
    { _http = http; _endpoint = endpoint; _model = model; _key = key; }

    public async Task<string> AskAsync(string system, string prompt, byte[]? png, CancellationToken ct = default)
    {
        // The image block is added before the text block, so the picture comes ahead of the
        // question in the user content.
        var content = new JsonArray();
        if (png != null)
            content.Add(new JsonObject { ["type"] = "image",
                ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = "image/png", ["data"] = Convert.ToBase64String(png) } });
        content.Add(new JsonObject { ["type"] = "text", ["text"] = prompt });

        // max_tokens caps each reply at 2048 tokens.
        var body = new JsonObject
        {
            ["model"] = _model,
            ["max_tokens"] = 2048,
            ["system"] = system,
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = content } },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("x-api-key", _key);
        req.Headers.Add("anthropic-version", "2023-06-01");
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode) throw new AiException($"AI service error {(int)res.StatusCode}: {AiRedact.Clean(text, _key)}");

        var doc = JsonNode.Parse(text);
        // The reply content is a list of blocks, and only blocks typed "text" are kept. A missing
        // "content" leaves parts null, which becomes an empty result.
        var parts = doc?["content"]?.AsArray().Where(p => (string?)p?["type"] == "text").Select(p => (string?)p?["text"] ?? "");
        // For example, blocks "Hi " and "there\n" join to "Hi there\n" and trim to "Hi there".
        return string.Concat(parts ?? Enumerable.Empty<string>()).Trim();
    }

    private static string Trim(string s) => s.Length <= 300 ? s : s[..300];
}
