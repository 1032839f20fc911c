namespace DraroNor.Core.Ai;

/// <summary>A generated multiple-choice quiz.</summary>
public sealed class Quiz
{
    public List<Question> Questions { get; } = new();

    /// <summary>One question; <see cref="Answer"/> is the 0-based index of the right option.</summary>
    public sealed record Question(string Q, string[] Options, int Answer);
}
