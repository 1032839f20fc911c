using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DraroNor.Core.Ai;

/// <summary>What the assistant may ask the board to do, and the rules each command keeps.</summary>
public static class AssistantCommands
{
    /// <summary>The commands MainWindow.RunCommand handles.</summary>
    private static readonly HashSet<string> Known = new()
    {
        "smartpen_on", "smartpen_off", "calculator", "ruler", "protractor", "setsquare", "compass",
        "timer", "picker", "spotlight", "curtain", "periodic", "new_page", "next_page", "prev_page",
        "pen", "eraser", "highlighter", "laser", "select", "write", "vote",
    };

    /// <summary>The command when it is known and keeps its rules, else null.</summary>
    public static BoardCommand? Validate(BoardCommand? c)
    {
        if (c is null || !Known.Contains(c.Do)) return null;
        return c.Do switch
        {
            "smartpen_on" when c.Lang is not (null or "ar" or "en" or "fr" or "math") => null,
            "write" when string.IsNullOrWhiteSpace(c.Text) => null,
            "vote" when string.IsNullOrWhiteSpace(c.Text) || c.Options is not { Length: >= 2 } => null,
            _ => c,
        };
    }

    /// <summary>The typed command forms ("calc", "smart ar"), run before any AI.</summary>
    public static List<BoardCommand> FromWords(string message) => Shortcuts.Commands(message);

    /// <summary>The message asks for a vote, in any of the three languages.</summary>
    public static bool LooksLikeVote(string message)
        => Regex.IsMatch(message ?? "", @"\bvotes?\b|تصويت", RegexOptions.IgnoreCase);

    /// <summary>
    /// Splits the model's answer into what it says and the actions of its one ACTIONS line. A
    /// broken line gives no actions; at most 5 are kept, each one validated.
    /// </summary>
    public static (string Spoken, List<BoardCommand> Proposed) FromAnswer(string answer)
    {
        var lines = (answer ?? "").Split('\n').ToList();
        var proposed = new List<BoardCommand>();
        var i = lines.FindLastIndex(l => l.TrimStart().StartsWith("ACTIONS:", StringComparison.OrdinalIgnoreCase));
        if (i >= 0)
        {
            var json = lines[i].Trim()["ACTIONS:".Length..];
            lines.RemoveAt(i);
            try
            {
                if (JsonNode.Parse(json) is JsonArray arr)
                    foreach (var o in arr.OfType<JsonObject>())
                    {
                        var c = Validate(new BoardCommand(
                            (string?)o["do"] ?? "",
                            (string?)o["lang"],
                            (string?)o["question"] ?? (string?)o["text"],
                            (o["options"] as JsonArray)?.Select(x => x?.ToString() ?? "").Where(x => x.Trim().Length > 0).ToArray(),
                            o["multiple"]?.GetValueKind() == System.Text.Json.JsonValueKind.True));
                        if (c != null && proposed.Count < 5) proposed.Add(c);
                    }
            }
            // A wrong value type inside the line counts as broken too.
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException) { proposed.Clear(); }
        }
        return (string.Join("\n", lines).Trim(), proposed);
    }

    /// <summary>
    /// The command ids the teacher's own words ask for (a shortcut alias, a write or vote
    /// wording), so the model cannot run what was not asked.
    /// </summary>
    public static HashSet<string> Authorised(string message)
    {
        var m = " " + Regex.Replace(Shortcuts.Norm(message), @"[^\w\s]", " ") + " ";
        var ids = new HashSet<string>();
        foreach (var e in Shortcuts.All)
            foreach (var a in e.Aliases.Select(Shortcuts.Norm))
                // Whole words, or the start of a word for longer aliases ("calc" in "calculator").
                if (m.Contains(" " + a + " ") || (a.Length >= 4 && m.Contains(" " + a)))
                    ids.Add(e.Id);
        if (ids.Contains("smartpen_on") && Regex.IsMatch(m, @" (off|stop|disable|اقفل|وقف|اوقف|arr[eê]te|d[ée]sactive)"))
            ids.Add("smartpen_off");
        if (Regex.IsMatch(m, @"\bwrit|\b[ée]cri|اكتب|كتابه")) ids.Add("write");
        if (LooksLikeVote(message)) ids.Add("vote");
        return ids;
    }

    /// <summary>The vote as written on the board: the question, then one numbered line per option.</summary>
    public static string VoteText(BoardCommand vote)
        => string.Join("\n", new[] { vote.Text ?? "" }.Concat((vote.Options ?? []).Select((o, i) => $"{i + 1}. {o}")));
}
