/*
 * Checks AiTasks on top of a provider. CorrectAsync runs through a real OpenAI-style client aimed
 * at LoopbackHttp. QuizAsync runs through the Answers stub, which returns one fixed string
 * whatever it is asked.
 */
using System.Text;
using System.Text.Json.Nodes;
using DraroNor.Core;
using DraroNor.Core.Ai;

namespace DraroNor.Tests.Core;

public class AiTasksTests
{
    private sealed class Answers(string answer) : IAiProvider
    {
        public string Name => "test";
        public Task<string> AskAsync(string system, string prompt, byte[]? png = null, CancellationToken ct = default) => Task.FromResult(answer);
    }

    [Fact]
    public async Task ATextTaskGoesThroughTheConfiguredProviderWithTheMaterialMarked()
    {
        using var d = new TempData();
        using var server = new LoopbackHttp();
        server.Files["/v1/chat/completions"] = Encoding.UTF8.GetBytes("{\"choices\":[{\"message\":{\"content\":\"  hello world\\n\"}}]}");
        var ai = AiFactory.Create(new AppSettings { AiProvider = "openai", AiEndpoint = server.Url + "v1/chat/completions", AiModel = "m" });

        // The reply "  hello world\n" comes back trimmed.
        Assert.Equal("hello world", await AiTasks.CorrectAsync(ai!, "helo wrld", "en"));
        var sent = JsonNode.Parse(Assert.Single(server.Seen).Body)!["messages"]!;
        // The "en" code appears as the language name English in the system message.
        Assert.Contains("English", (string?)sent[0]!["content"]);
        // The user text is read from the first content part, with line endings normalised so the
        // check holds for either line-ending style.
        Assert.Contains("<material source=\"text\">\nhelo wrld\n</material>", ((string?)sent[1]!["content"]![0]!["text"])!.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task AQuizIsReadFromTheAnswerAndAnUnreadableOneIsReported()
    {
        // The JSON sits inside a ```json fence. The second question has no options and is dropped,
        // which leaves one.
        var quiz = await AiTasks.QuizAsync(new Answers("```json\n{\"questions\":[{\"q\":\"2+2?\",\"options\":[\"3\",\"4\"],\"answer\":1}," +
            "{\"q\":\"no options\",\"options\":[],\"answer\":0}]}\n```"), "2+2=4", "en");
        var q = Assert.Single(quiz.Questions);
        Assert.Equal("2+2?", q.Q);
        Assert.Equal(new[] { "3", "4" }, q.Options);
        Assert.Equal(1, q.Answer);

        // An answer with no JSON raises AiException, and its message mentions the quiz.
        var ex = await Assert.ThrowsAsync<AiException>(() => AiTasks.QuizAsync(new Answers("Sorry, I cannot."), "x", "en"));
        Assert.Contains("quiz", ex.Message);
    }
}
