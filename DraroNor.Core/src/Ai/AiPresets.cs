/*
 * Holds the fixed table of services the user can pick from, and maps an id or stored settings back
 * to a table entry. Find and Infer both fall back to entries in the table, so callers get a preset
 * rather than null. Infer matches on the endpoint address first and uses the provider string only
 * when nothing matches. AiCaps separately guesses, from preset id and model name, whether a model
 * accepts images.
 */
using System;
using System.Linq;

namespace DraroNor.Core.Ai;

/// <summary>
/// Protocol selects the request shape: "openai", "anthropic", or "none" for Off. Endpoint and Model
/// may be empty, as for Off and Other, and Note defaults to empty hint text.
/// </summary>
public sealed record AiPreset(string Id, string Name, string Protocol, string Endpoint, string Model, bool Local, bool NeedsKey, string Note = "");

public static class AiPresets
{
    /// <summary>
    /// All[0] must stay the Off entry because Find and Infer fall back to it. Ids are unique, so a
    /// lookup by id is unambiguous.
    /// </summary>
    public static readonly AiPreset[] All =
    {
        new("none", "Off", "none", "", "", true, false),
        new("ollama", "Ollama (this PC)", "openai", "http://127.0.0.1:11434/v1/chat/completions", "", true, false, "Install Ollama, then e.g. 'ollama pull qwen2.5:3b'. Press Refresh models."),
        new("lmstudio", "LM Studio (this PC)", "openai", "http://127.0.0.1:1234/v1/chat/completions", "", true, false, "Start the LM Studio server, load a model, press Refresh models."),
        new("llamacpp", "llama.cpp server (this PC)", "openai", "http://127.0.0.1:8080/v1/chat/completions", "", true, false),
        new("vllm", "vLLM / school server", "openai", "http://127.0.0.1:8000/v1/chat/completions", "", true, false, "Change the address to the school server, e.g. http://192.168.1.20:8000/v1/chat/completions"),
        new("deepseek", "DeepSeek", "openai", "https://api.deepseek.com/v1/chat/completions", "deepseek-chat", false, true, "Text only (no pictures)."),
        new("qwen-intl", "Qwen (Alibaba Cloud, international)", "openai", "https://dashscope-intl.aliyuncs.com/compatible-mode/v1/chat/completions", "qwen-plus", false, true, "For pictures choose a 'vl' model, e.g. qwen-vl-plus."),
        new("qwen-cn", "Qwen (Alibaba Cloud, China)", "openai", "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions", "qwen-plus", false, true),
        new("openai", "OpenAI (ChatGPT)", "openai", "https://api.openai.com/v1/chat/completions", "gpt-5-mini", false, true),
        new("anthropic", "Anthropic (Claude)", "anthropic", "https://api.anthropic.com/v1/messages", "claude-sonnet-5-5", false, true),
        new("gemini", "Google Gemini", "openai", "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions", "gemini-2.5-flash", false, true),
        new("mistral", "Mistral", "openai", "https://api.mistral.ai/v1/chat/completions", "mistral-small-latest", false, true),
        new("groq", "Groq", "openai", "https://api.groq.com/openai/v1/chat/completions", "llama-3.3-70b-versatile", false, true),
        new("openrouter", "OpenRouter (many models)", "openai", "https://openrouter.ai/api/v1/chat/completions", "", false, true, "Press Refresh models and pick one."),
        new("xai", "xAI (Grok)", "openai", "https://api.x.ai/v1/chat/completions", "", false, true, "Press Refresh models and pick one."),
        new("together", "Together AI", "openai", "https://api.together.xyz/v1/chat/completions", "", false, true, "Press Refresh models and pick one."),
        new("custom", "Other (OpenAI-compatible)", "openai", "", "", false, false, "Any service with an OpenAI-compatible /v1/chat/completions address."),
    };

    /// <summary>
    /// The id match is ordinal and case-sensitive, so an unknown id or one in the wrong case, such
    /// as "Groq", yields Off.
    /// </summary>
    public static AiPreset Find(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];

    /// <summary>Best-effort reverse mapping from a stored (provider, endpoint) to its preset.</summary>
    public static AiPreset Infer(string provider, string endpoint)
    {
        // Provider "none" wins even when the endpoint matches a preset.
        if (provider == "none") return All[0];
        return All.FirstOrDefault(p => p.Id != "none" && p.Endpoint.Length > 0
                && string.Equals(p.Endpoint, endpoint?.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? (provider == "anthropic" ? Find("anthropic") : Find("custom"));
    }
}

/// <summary>Best-effort capability hint so a vision request doesn't 400 on a text-only model.</summary>
public static class AiCaps
{
    /// <summary>
    /// DeepSeek is always text-only and Anthropic always counts as vision, whatever the model.
    /// Other presets depend only on the model name.
    /// </summary>
    public static bool LikelyVision(string presetId, string model)
    {
        // A null model becomes empty, which matches no fragment and so gives false.
        var m = (model ?? "").ToLowerInvariant();
        if (presetId == "deepseek") return false;
        if (presetId == "anthropic") return true;
        // Plain substring test on the lowercased name. For example, "Qwen/Qwen2.5-VL-7B" becomes
        // "qwen/qwen2.5-vl-7b", which contains "vl" and gives true.
        return new[] { "vl", "vision", "llava", "gpt-4o", "gpt-4.1", "gpt-5", "o3", "o4", "claude",
            "gemini", "pixtral", "grok-4", "grok-2-vision", "qwen-vl", "qwen2.5-vl", "qwen3-vl",
            "minicpm-v", "moondream", "gemma3", "llama-4", "llama4" }.Any(v => m.Contains(v));
    }
}
