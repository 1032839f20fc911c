using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace DraroNor.Core.Ai;

/// <summary>Builds the configured AI provider and decides which addresses may receive a key.</summary>
public static class AiFactory
{
    /// <summary>One client for every AI call, so connections are reused.</summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>https anywhere; plain http only to this PC or the school network.</summary>
    public static bool IsAllowedEndpoint(string endpoint)
    {
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var u)) return false;
        if (u.Scheme == Uri.UriSchemeHttps) return true;
        if (u.Scheme != Uri.UriSchemeHttp) return false;
        if (IsThisPc(endpoint!)) return true;
        return IPAddress.TryParse(u.Host, out var ip) && IsPrivate(ip);
    }

    /// <summary>The address is this PC (loopback).</summary>
    public static bool IsThisPc(string endpoint)
    {
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var u)) return false;
        return u.IsLoopback;
    }

    private static bool IsPrivate(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>Null when the AI is off or its address is not allowed.</summary>
    public static IAiProvider? Create(AppSettings s)
    {
        if (s.AiProvider == "none" || !IsAllowedEndpoint(s.AiEndpoint)) return null;
        return s.AiProvider == "anthropic"
            ? new AnthropicProvider(Http, s.AiEndpoint, s.AiModel, s.AiKey)
            : new OpenAiProvider(Http, s.AiEndpoint, s.AiModel, s.AiKey);
    }
}
