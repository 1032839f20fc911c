using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using DraroNor.Core;
using DraroNor.Core.Ai;

namespace DraroNor.Tests.Core;

public class AiProviderTests
{
    /// <summary>An HTTP service on 127.0.0.1 that gives every request the same answer.</summary>
    sealed class Service : IDisposable
    {
        readonly HttpListener _l = new();
        public readonly List<(string Method, string Path, WebHeaderCollection Headers, JsonNode? Body)> Seen = new();
        public string Url { get; }

        public Service(int status, string reply)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext x;
                    try { x = await _l.GetContextAsync(); } catch { return; }
                    var body = new StreamReader(x.Request.InputStream).ReadToEnd();
                    Seen.Add((x.Request.HttpMethod, x.Request.Url!.AbsolutePath, (WebHeaderCollection)x.Request.Headers, body.Length > 0 ? JsonNode.Parse(body) : null));
                    x.Response.StatusCode = status;
                    x.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
                    x.Response.Close();
                }
            });
        }

        public IAiProvider Provider(string protocol, string path, string key = "sk-local-key")
        {
            var s = new AppSettings { AiProvider = protocol, AiEndpoint = Url + path, AiModel = "m1" };
            s.AiKey = key;
            return AiFactory.Create(s)!;
        }

        public void Dispose() => _l.Close();
    }

    [Fact]
    public async Task OpenAiCompatibleServiceAnswersWithTheBoardPicture()
    {
        using var d = new TempData();
        using var svc = new Service(200, """{ "choices": [ { "message": { "content": "x = 2" } } ] }""");
        Assert.Equal("x = 2", await svc.Provider("openai", "/v1/chat/completions").AskAsync("sys", "solve", new byte[] { 1, 2 }));

        var (method, path, headers, j) = Assert.Single(svc.Seen);
        Assert.Equal(("POST", "/v1/chat/completions", "Bearer sk-local-key"), (method, path, headers["Authorization"]));
        var user = j!["messages"]![1]!["content"]!;
        Assert.Equal(("m1", "sys", "solve", "data:image/png;base64,AQI="),
            ((string)j["model"]!, (string)j["messages"]![0]!["content"]!, (string)user[0]!["text"]!, (string)user[1]!["image_url"]!["url"]!));
    }

    [Fact]
    public async Task AnthropicServiceGetsItsHeadersAndOnlyTextBlocksAreRead()
    {
        using var d = new TempData();
        using var svc = new Service(200, """{ "content": [ { "type": "text", "text": " Hello " }, { "type": "tool_use" }, { "type": "text", "text": "there " } ] }""");
        Assert.Equal("Hello there", await svc.Provider("anthropic", "/v1/messages", "k-anthropic").AskAsync("sys", "hi", new byte[] { 1 }));

        var (_, _, headers, j) = Assert.Single(svc.Seen);
        Assert.Equal(("k-anthropic", "2023-06-01"), (headers["x-api-key"], headers["anthropic-version"]));
        var parts = j!["messages"]![0]!["content"]!.AsArray().Select(p => (string)p!["type"]!);
        Assert.Equal(("sys", 2048, "image,text"), ((string)j["system"]!, (int)j["max_tokens"]!, string.Join(",", parts)));
    }

    [Fact]
    public async Task AnErrorAnswerBecomesAReadableMessageWithoutTheKey()
    {
        using var d = new TempData();
        using var svc = new Service(401, "{\"error\":\"bad key sk-local-key\"}\n");
        foreach (var p in new[] { "openai", "anthropic" })
        {
            var e = await Assert.ThrowsAsync<AiException>(() => svc.Provider(p, "/v1/chat/completions").AskAsync("s", "p", null));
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
