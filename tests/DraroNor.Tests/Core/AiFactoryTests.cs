/*
 * Checks how AiFactory turns settings into a provider. The protocol name picks the Anthropic or
 * OpenAI-style client. An endpoint is accepted only where IsAllowedEndpoint agrees, and Create
 * returns null otherwise.
 */
using DraroNor.Core;
using DraroNor.Core.Ai;

namespace DraroNor.Tests.Core;

public class AiFactoryTests
{
    [Fact]
    public void CreatePicksTheProviderByProtocolAndRefusesPublicHttp()
    {
        using var data = new TempData();
        Assert.IsType<AnthropicProvider>(AiFactory.Create(new AppSettings { AiProvider = "anthropic" }));
        Assert.IsType<OpenAiProvider>(AiFactory.Create(new AppSettings
            { AiProvider = "openai", AiEndpoint = "http://192.168.1.20:8000/v1/chat/completions" }));
        // Plain http to a public host makes Create return null, just as the none protocol does.
        Assert.Null(AiFactory.Create(new AppSettings { AiProvider = "openai", AiEndpoint = "http://example.org/v1" }));
        Assert.Null(AiFactory.Create(new AppSettings { AiProvider = "none" }));
    }

    [Theory]
    [InlineData("http://127.0.0.1:11434/v1", true)]
    [InlineData("http://172.32.0.1/v1", false)]
    [InlineData("ftp://10.0.0.5/v1", false)]
    [InlineData("", false)]
    public void AllowedEndpoints(string url, bool allowed) => Assert.Equal(allowed, AiFactory.IsAllowedEndpoint(url));
}
