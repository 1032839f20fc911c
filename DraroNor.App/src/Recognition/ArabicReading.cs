using System.Collections.Generic;

namespace DraroNor.App.Recognition;

/// <summary>
/// Single result of reading Arabic text from an image.
/// </summary>
/// <param name="Text">The recognised Arabic text.</param>
/// <param name="Confidence">Confidence of the reading.</param>
/// <param name="Alternatives">Alternative readings.</param>
public sealed record ArabicReading(
    string Text,
    double Confidence,
    IReadOnlyList<string> Alternatives);
