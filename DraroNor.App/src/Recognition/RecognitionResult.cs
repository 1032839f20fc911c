namespace DraroNor.App.Recognition;

/// <summary>Outcome of a recognition pass: the text, the engine that produced it, an optional note, a confidence and
/// alternative readings.</summary>
public sealed record RecognitionResult(string Text, string Engine, string? Note = null, double? Confidence = null, IReadOnlyList<string>? Alternatives = null);
