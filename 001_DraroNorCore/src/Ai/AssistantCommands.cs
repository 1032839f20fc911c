namespace DraroNor.Core.Ai;

/// <summary>What the assistant may ask the board to do, and the rules each command keeps.</summary>
public static class AssistantCommands
{
    /// <summary>The commands MainWindow.RunCommand handles.</summary>
    public static readonly HashSet<string> Known = new()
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
}
