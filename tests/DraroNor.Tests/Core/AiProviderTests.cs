/*
 * Runs both AI clients against a LoopbackHttp service and checks the requests they send and how
 * they read replies. Service plants one canned reply at several paths. Provider builds AppSettings
 * that point at that service and asks AiFactory for the client. Each test then inspects svc.Seen,
 * which records the method, path, headers and body of every request. Error replies, key masking
 * and model listing through AiModels.ListAsync are covered as well.
 */
using System.Text;
using System.Text.Json.Nodes;
using DraroNor.Core;
using DraroNor.Core.Ai;

namespace DraroNor.Tests.Core;

public class AiProviderTests
{
    /// <summary>A loopback service that gives the same answer at each of the paths.</summary>
    static LoopbackHttp Service(int status, string reply, params string[] paths)
    {
        // Status applies to every path, so one service can fail on both the chat path and the
        // models path in the error test.
        var svc = new LoopbackHttp { Status = status };
        foreach (var p in paths) svc.Files[p] = Encoding.UTF8.GetBytes(reply);
        return svc;
    }

    static IAiProvider Provider(LoopbackHttp svc, string protocol, string path, string key = "sk-local-key")
    {
        var s = new AppSettings { AiProvider = protocol, AiEndpoint = svc.Url + path, AiModel = "m1" };
        s.AiKey = key;
        // Loopback URLs pass the endpoint check, so Create returns a client here; a public address
        // would give null.
        return AiFactory.Create(s)!;
    }

    [Fact]
    public async Task OpenAiCompatibleServiceAnswersWithTheBoardPicture()
    {
        using var d = new TempData();
        using var svc = Service(200, """{ "choices": [ { "message": { "content": "x = 2" } } ] }""", "/v1/chat/completions");
        // The two PNG bytes travel as a base64 data URL in the second user content part.
        Assert.Equal("x = 2", await Provider(svc, "openai", "v1/chat/completions").AskAsync("sys", "solve", new byte[] { 1, 2 }));

        // Assert.Single also proves the client made exactly one request.
        var (method, path, headers, body) = Assert.Single(svc.Seen);
        Assert.Equal(("POST", "/v1/chat/completions", "Bearer sk-local-key"), (method, path, headers["Authorization"]));
        var j = JsonNode.Parse(body)!;
        // messages[0] carries the system text and messages[1] the user turn, whose content is an
        // array with the text first and the image_url second.
        var user = j!["messages"]![1]!["content"]!;
        Assert.Equal(("m1", "sys", "solve", "data:image/png;base64,AQI="),
            ((string)j["model"]!, (string)j["messages"]![0]!["content"]!, (string)user[0]!["text"]!, (string)user[1]!["image_url"]!["url"]!));
    }

    [Fact]
    public async Task AnthropicServiceGetsItsHeadersAndOnlyTextBlocksAreRead()
    {
        using var d = new TempData();
        using var svc = Service(200, """{ "content": [ { "type": "text", "text": " Hello " }, { "type": "tool_use" }, { "type": "text", "text": "there " } ] }""", "/v1/messages");
        // The tool_use block is skipped, and the text blocks " Hello " and "there " come back as
        // "Hello there", so outer spaces are trimmed.
        Assert.Equal("Hello there", await Provider(svc, "anthropic", "v1/messages", "k-anthropic").AskAsync("sys", "hi", new byte[] { 1 }));

        var (_, _, headers, body) = Assert.Single(svc.Seen);
        var j = JsonNode.Parse(body);
        Assert.Equal(("k-anthropic", "2023-06-01"), (headers["x-api-key"], headers["anthropic-version"]));
        var parts = j!["messages"]![0]!["content"]!.AsArray().Select(p => (string)p!["type"]!);
        // Anthropic puts the system text in its own field and sends max_tokens 2048. It orders the
        // user parts image before text, the reverse of the OpenAI form.
        Assert.Equal(("sys", 2048, "image,text"), ((string)j["system"]!, (int)j["max_tokens"]!, string.Join(",", parts)));
    }

    [Fact]
    public async Task AnErrorAnswerBecomesAReadableMessageWithoutTheKey()
    {
        using var d = new TempData();
        // The body echoes the key and ends in a newline. The models path is planted too, so the
        // later ListAsync call also gets the 401.
        using var svc = Service(401, "{\"error\":\"bad key sk-local-key\"}\n", "/v1/chat/completions", "/v1/models");
        foreach (var p in new[] { "openai", "anthropic" })
        {
            var e = await Assert.ThrowsAsync<AiException>(() => Provider(svc, p, "v1/chat/completions").AskAsync("s", "p", null));
            // Both protocols give the same message: the key in the body is masked as *** and the
            // trailing newline turns into a space.
            Assert.Equal("AI service error 401: {\"error\":\"bad key ***\"} ", e.Message);
        }
        var m = await Assert.ThrowsAsync<AiException>(() => AiModels.ListAsync("openai", svc.Url + "v1/chat/completions", "sk-local-key"));
        Assert.StartsWith("The service answered 401: ", m.Message);
    }

    [Fact]
    public async Task ModelListIsReadSortedWithoutRepeatsAndNeverAskedOfABlockedAddress()
    {
        using var d = new TempData();
        using var svc = Service(200, """{ "data": [ { "id": "b" }, { "id": "A" }, { "id": "b" }, { "x": 1 } ] }""", "/v1/models");
        // The trailing slash after chat/completions still leads to /v1/models. The duplicate "b"
        // and the entry without an id are dropped, and "A" sorts before "b".
        Assert.Equal(new[] { "A", "b" }, await AiModels.ListAsync("openai", svc.Url + "v1/chat/completions/", ""));
        var (method, path, headers, _) = Assert.Single(svc.Seen);
        // An empty key sends no Authorization header, which the recorded headers report as null.
        Assert.Equal(("GET", "/v1/models", null), (method, path, headers["Authorization"]));

        using var other = Service(200, """{ "models": [ { "name": "llama" } ] }""", "/v1/models");
        // The anthropic path reads a models array of name fields instead of data and id, and it
        // sends the key as x-api-key.
        Assert.Equal(new[] { "llama" }, await AiModels.ListAsync("anthropic", other.Url + "v1/messages", "k"));
        Assert.Equal("k", Assert.Single(other.Seen).Headers["x-api-key"]);

        // A public http address makes ListAsync throw AiException, matching Create returning null
        // for it.
        await Assert.ThrowsAsync<AiException>(() => AiModels.ListAsync("openai", "http://example.org/v1/chat/completions", "k"));
    }
}
