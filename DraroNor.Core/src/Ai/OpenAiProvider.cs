/*
 * Sends a system message and one user turn, optionally with a PNG as an inline data URL, to a
 * chat-completions endpoint. It returns the first choice's message text. The key travels as a
 * Bearer token only when one is set, so servers that need no key get no header. Failures become an
 * AiException with the key scrubbed from the body. Unlike AnthropicProvider, no token limit is
 * sent and the reply is not trimmed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNor.Core.Ai;

/// <summary>
/// Any OpenAI-compatible chat-completions endpoint: Ollama, LM Studio, llama.cpp, vLLM, OpenRouter,
/// Jan, LocalAI, and cloud APIs that speak the same shape.
/// </summary>
public sealed class OpenAiProvider : IAiProvider
{
    private readonly HttpClient _http;
    private readonly string _endpoint, _model, _key;

    public string Name => "openai";

    public OpenAiProvider(HttpClient http, string endpoint, string model, string key)
    { _http = http; _endpoint = endpoint; _model = model; _key = key; }

    public async Task<string> AskAsync(string system, string prompt, byte[]? png, CancellationToken ct = default)
    {
        // The text part comes first and the image is appended after it, the opposite order from
        // AnthropicProvider.
        var content = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = prompt },
        };
        // The picture is embedded as a data:image/png;base64 URL; if a server echoes it in an
        // error, AiRedact collapses it to "[image]".
        if (png != null)
            content.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) },
            });

        var body = new JsonObject
        {
            ["model"] = _model,
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject { ["role"] = "user", ["content"] = content },
            },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // An empty key sends no Authorization header at all.
        if (!string.IsNullOrEmpty(_key)) req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _key);
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode) throw new AiException($"AI service error {(int)res.StatusCode}: {AiRedact.Clean(text, _key)}");

        var obj = JsonNode.Parse(text);
        // Only the first choice is read. A missing "choices", a missing message or null content
        // yields "" rather than an error.
        return (string?)obj?["choices"]?[0]?["message"]?["content"] ?? "";
    }
}
