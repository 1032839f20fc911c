using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using DraroNor.Core;
using DraroNor.Core.Ai;

namespace DraroNor.Tests.Core;

public class AiProviderTests
{
    /// <summary>A one-route HTTP service on 127.0.0.1 that answers every request with a fixed reply.</summary>
    sealed class Service : IDisposable
    {
        readonly HttpListener _l = new();
        public readonly List<(string Method, string Path, WebHeaderCollection Headers, string Body)> Seen = new();
        public string Url { get; }

        public Service(int status, string reply)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            _ = Task.Run(async () =>
            {
                while (_l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _l.GetContextAsync(); } catch { return; }
                    using (var r = new StreamReader(ctx.Request.InputStream))
                        lock (Seen) Seen.Add((ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, (WebHeaderCollection)ctx.Request.Headers, r.ReadToEnd()));
                    var b = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(b);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _l.Close();
    }

    static AppSettings Settings(string provider, string endpoint, string key)
    {
        var s = new AppSettings { AiProvider = provider, AiEndpoint = endpoint, AiModel = "m1" };
        s.AiKey = key;
        return s;
    }

    [Fact]
    public async Task OpenAiCompatibleServiceAnswersWithTheBoardPicture()
    {
        using var d = new TempData();
        using var svc = new Service(200, """{ "choices": [ { "message": { "content": "x = 2" } } ] }""");
        var ai = AiFactory.Create(Settings("openai", svc.Url + "/v1/chat/completions", "sk-local-key"))!;
        Assert.Equal("x = 2", await ai.AskAsync("sys", "solve", new byte[] { 1, 2 }));

        var (method, path, headers, body) = Assert.Single(svc.Seen);
        Assert.Equal(("POST", "/v1/chat/completions", "Bearer sk-local-key"), (method, path, headers["Authorization"]));
        var j = JsonNode.Parse(body)!;
        Assert.Equal(("m1", "sys", "solve"), ((string)j["model"]!, (string)j["messages"]![0]!["content"]!, (string)j["messages"]![1]!["content"]![0]!["text"]!));
        Assert.Equal("data:image/png;base64,AQI=", (string)j["messages"]![1]!["content"]![1]!["image_url"]!["url"]!);
    }

    [Fact]
    public async Task AnthropicServiceGetsItsHeadersAndOnlyTextBlocksAreRead()
    {
        using var d = new TempData();
        using var svc = new Service(200, """{ "content": [ { "type": "text", "text": " Hello " }, { "type": "tool_use" }, { "type": "text", "text": "there " } ] }""");
        var ai = AiFactory.Create(Settings("anthropic", svc.Url + "/v1/messages", "k-anthropic"))!;
        Assert.Equal("Hello there", await ai.AskAsync("sys", "hi", new byte[] { 1 }));

        var (_, _, headers, body) = Assert.Single(svc.Seen);
        Assert.Equal(("k-anthropic", "2023-06-01"), (headers["x-api-key"], headers["anthropic-version"]));
        var j = JsonNode.Parse(body)!;
        Assert.Equal(("sys", 2048, "image", "text"), ((string)j["system"]!, (int)j["max_tokens"]!,
            (string)j["messages"]![0]!["content"]![0]!["type"]!, (string)j["messages"]![0]!["content"]![1]!["type"]!));
    }

    [Fact]
    public async Task AnErrorAnswerBecomesAReadableMessageWithoutTheKey()
    {
        using var d = new TempData();
        using var svc = new Service(401, "{\"error\":\"bad key sk-local-key\"}\n");
        foreach (var p in new[] { "openai", "anthropic" })
        {
            var ai = AiFactory.Create(Settings(p, svc.Url + "/v1/chat/completions", "sk-local-key"))!;
            var e = await Assert.ThrowsAsync<AiException>(() => ai.AskAsync("s", "p", null));
            Assert.Equal("AI service error 401: {\"error\":\"bad key ***\"} ", e.Message);
        }
        var m = await Assert.ThrowsAsync<AiException>(() => AiModels.ListAsync("openai", svc.Url + "/v1/chat/completions", "sk-local-key"));
        Assert.StartsWith("The service answered 401: ", m.Message);
    }

    [Fact]
    public async Task ModelListIsReadSortedWithoutRepeatsAndNeverAskedOfABlockedAddress()
    {
        using var d = new TempData();
        using var svc = new Service(200, """{ "data": [ { "id": "b" }, { "id": "A" }, { "id": "b" }, { "x": 1 } ] }""");
        Assert.Equal(new[] { "A", "b" }, await AiModels.ListAsync("openai", svc.Url + "/v1/chat/completions/", ""));
        var (method, path, headers, _) = Assert.Single(svc.Seen);
        Assert.Equal(("GET", "/v1/models", null), (method, path, headers["Authorization"]));

        using var other = new Service(200, """{ "models": [ { "name": "llama" } ] }""");
        Assert.Equal(new[] { "llama" }, await AiModels.ListAsync("anthropic", other.Url + "/v1/messages", "k"));
        Assert.Equal("k", Assert.Single(other.Seen).Headers["x-api-key"]);

        await Assert.ThrowsAsync<AiException>(() => AiModels.ListAsync("openai", "http://example.org/v1/chat/completions", "k"));
    }
}
