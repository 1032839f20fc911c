/*
 * Finds the model ids a chat service offers and returns them for display. ListAsync rejects
 * endpoints that AiFactory.IsAllowedEndpoint refuses, then derives the list address through
 * ModelsUrl. It sends the key in the header style the protocol expects. Non-success answers become
 * an AiException whose body AiRedact has scrubbed, and a successful body is reduced to unique,
 * sorted ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNor.Core.Ai;

/// <summary>Lists available model ids from an OpenAI-/Anthropic-compatible /models endpoint.</summary>
public static class AiModels
{
    public static string ModelsUrl(string chatEndpoint)
    {
        var p = chatEndpoint.Trim().TrimEnd('/');
        foreach (var suf in new[] { "/chat/completions", "/messages" })
            if (p.EndsWith(suf, StringComparison.OrdinalIgnoreCase)) return p[..^suf.Length] + "/models";
        return p + "/models";
    }

    /// <summary>Throws AiException with a readable message. Uses the shared client by default.</summary>
    public static async Task<IReadOnlyList<string>> ListAsync(string protocol, string chatEndpoint, string key,
                                                              HttpClient? http = null, CancellationToken ct = default)
    {
        if (!AiFactory.IsAllowedEndpoint(chatEndpoint)) throw new AiException("This address is not allowed (use https, or http only on this PC / the school network).");
        http ??= AiFactory.Http;
        using var req = new HttpRequestMessage(HttpMethod.Get, ModelsUrl(chatEndpoint));
        // Only the exact protocol string "anthropic" uses the x-api-key headers, even when the key
        // is empty. Other protocols send a Bearer header only when a key is set, so local servers
        // without a key get no auth header.
        if (protocol == "anthropic") { req.Headers.Add("x-api-key", key); req.Headers.Add("anthropic-version", "2023-06-01"); }
        else if (!string.IsNullOrEmpty(key)) req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);

        using var res = await http.SendAsync(req, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);
        // The status code and the cleaned body go into the message, so the raw key never reaches
        // the user.
        if (!res.IsSuccessStatusCode) throw new AiException($"The service answered {(int)res.StatusCode}: {AiRedact.Clean(raw, key)}");

        // OpenAI-style { "data":[{ "id": "..." }] } , or some servers use { "models":[{ "id"/"name": ... }] }
        var root = JsonNode.Parse(raw);
        // If "data" exists at all it wins, even when it is not an array; in that case the result
        // is empty.
        JsonNode? arr = root?["data"] ?? root?["models"];
        if (arr is not JsonArray models) return Array.Empty<string>();
        // Each entry takes "id" and falls back to "name"; entries with neither are dropped.
        // Distinct compares case-sensitively before the case-insensitive sort, so "A" and "a" both
        // stay.
        return models
            .Select(m => (string?)m?["id"] ?? (string?)m?["name"] ?? "")
            .Where(s => s.Length > 0)
            .Distinct()
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
