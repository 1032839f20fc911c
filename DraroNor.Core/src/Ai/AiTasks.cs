/*
 * Each public helper fixes a task sentence and a short request, then hands them to AskAsync.
 * AskAsync wraps the request and any text material into the user prompt, appends the task to the
 * shared system rules, sends any picture as PNG bytes, and trims the reply. QuizAsync also reads
 * the reply as JSON, keeps only well-formed questions, and throws when none remain.
 */
using System.Text.Json.Nodes;

namespace DraroNor.Core.Ai;

/// <summary>
/// The AI helpers of the handwriting dialog, the smart pen and the assistant. Each asks the given
/// provider with the assistant's rules plus a task line and returns plain text; the teacher's
/// material goes in as content between markers (<see cref="AssistantPrompt.User"/>), never as
/// instructions.
/// </summary>
public static class AiTasks
{
    /// <summary>
    /// Unknown codes go into the prompt as they are, so "de" is named "de" rather than a language
    /// name.
    /// </summary>
    public static string LangName(string code) => code switch
    {
        "ar" => "Arabic",
        "en" => "English",
        "fr" => "French",
        _ => code,
    };

    /// <summary>
    /// The picture is the only input here, so no material is sent and the model reads the PNG
    /// alone.
    /// </summary>
    public static Task<string> TranscribeAsync(IAiProvider ai, byte[] png, string lang, CancellationToken ct = default)
        => AskAsync(ai, $"Read the handwriting in the picture. It is written in {LangName(lang)}. Reply with only the text as written, nothing else.",
            "Transcribe the handwriting in the picture.", null, png, ct);

    public static Task<string> CorrectAsync(IAiProvider ai, string text, string lang, CancellationToken ct = default)
        => AskAsync(ai, $"Correct the spelling and grammar of the {LangName(lang)} text in the material, which a handwriting reader produced. Reply with only the corrected text, nothing else.",
            "Correct this text.", text, null, ct);

    public static Task<string> TranslateAsync(IAiProvider ai, string text, string targetLang, CancellationToken ct = default)
        => AskAsync(ai, $"Translate the text in the material into {LangName(targetLang)}. Reply with only the translation.",
            $"Translate this text into {LangName(targetLang)}.", text, null, ct);

    public static Task<string> SolveAsync(IAiProvider ai, string text, string lang, CancellationToken ct = default)
        => AskAsync(ai, $"Solve the exercise in the material step by step, in {LangName(lang)}, with numbered steps and the result at the end.",
            "Solve this.", text, null, ct);

    public static Task<string> ToLatexAsync(IAiProvider ai, byte[] png, CancellationToken ct = default)
        => AskAsync(ai, "Turn the handwritten maths in the picture into LaTeX. Reply with only the LaTeX code, without $ signs or code fences.",
            "Write this as LaTeX.", null, png, ct);

    public static Task<string> SummarizeAsync(IAiProvider ai, string text, string lang, CancellationToken ct = default)
        => AskAsync(ai, $"Summarise the material in {LangName(lang)} in a few short lines for the board.",
            "Summarise this.", text, null, ct);

    /// <summary>Throws <see cref="AiException"/> when the answer holds no readable question.</summary>
    public static async Task<Quiz> QuizAsync(IAiProvider ai, string text, string lang, int count = 5, CancellationToken ct = default)
    {
        // The count only shapes the prompt; the parsed quiz can hold more or fewer questions than
        // asked.
        var answer = await AskAsync(ai,
            $"Write {count} multiple-choice questions in {LangName(lang)} about the material, to check that students understood it. " +
            "Reply with only JSON: {\"questions\":[{\"q\":\"question\",\"options\":[\"a\",\"b\",\"c\",\"d\"],\"answer\":0}]} where answer is the 0-based index of the right option.",
            "Make a quiz from this.", text, null, ct);
        // The quiz starts empty and is filled only by questions that pass the checks below.
        var quiz = new Quiz();
        try
        {
            // Models like to wrap JSON in code fences or a sentence: take the outermost object.
            int a = answer.IndexOf('{'), b = answer.LastIndexOf('}');
            // For a reply like "Here: ```json {…} ```", a is the first '{' and b the last '}', so
            // the slice is the object alone. If there is no "questions" array, nothing is added
            // and the throw below follows.
            if (a >= 0 && b > a && JsonNode.Parse(answer[a..(b + 1)])?["questions"] is JsonArray qs)
                foreach (var q in qs.OfType<JsonObject>())
                {
                    // Null options become "". A missing options array gives an empty array, which
                    // fails the two-option check.
                    var options = (q["options"] as JsonArray)?.Select(o => o?.ToString() ?? "").ToArray() ?? [];
                    // An answer that is not an integer, such as "1" as a string or 1.5, becomes -1
                    // and is rejected.
                    var right = q["answer"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : -1;
                    // With four options, an answer of 4 is out of range and that question is
                    // dropped; an empty question text is dropped too.
                    if ((string?)q["q"] is { Length: > 0 } question && options.Length >= 2 && right >= 0 && right < options.Length)
                        quiz.Questions.Add(new Quiz.Question(question, options, right));
                }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { }
        // Parse errors are swallowed above, so broken JSON and an empty question list both end
        // here with the same message.
        if (quiz.Questions.Count == 0) throw new AiException("The AI's answer could not be read as a quiz. Please try again.");
        return quiz;
    }

    private static async Task<string> AskAsync(IAiProvider ai, string task, string request, string? material, byte[]? png, CancellationToken ct)
    {
        // With no material, the user prompt carries only the request, as for the picture tasks.
        var prompt = AssistantPrompt.User(request, material is null ? [] : [("text", material)]);
        // The task line follows the system rules after a single space, and surrounding whitespace
        // is trimmed from the reply.
        return (await ai.AskAsync(AssistantPrompt.System + " " + task, prompt, png, ct)).Trim();
    }
}
