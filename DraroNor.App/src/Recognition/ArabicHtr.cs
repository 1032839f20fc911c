using System.Linq;
using DraroNor.App.Rendering;
using DraroNor.Core.Model;

namespace DraroNor.App.Recognition;

/// <summary>DraroNor's built-in Arabic reader, which needs no pack and no service: the strokes are
/// split into lines and each line is read by <see cref="ArabicOnline"/>. Without its model files
/// (the Arabic pack the updater installs) it is not available.</summary>
public static class ArabicHtr
{
    public static bool Available => ArabicOnline.Available;

    /// <summary>Reads the strokes line by line, top to bottom, joined with "\n". The confidence is the
    /// least sure line's; alternatives are given for a single line only.</summary>
    public static async Task<ArabicReading> ReadAsync(IReadOnlyList<StrokeObj> strokes, double aspect,
        CancellationToken ct = default, bool singleLine = false)
    {
        var lines = singleLine ? new List<List<StrokeObj>> { strokes.ToList() } : Lines(strokes, aspect);
        var reads = new List<ArabicReading>();
        foreach (var line in lines) reads.Add(await ArabicOnline.ReadAsync(line, aspect, ct));
        if (reads.Count == 0) return new ArabicReading("", 0, Array.Empty<string>());
        return new ArabicReading(string.Join("\n", reads.Select(r => r.Text)), reads.Min(r => r.Confidence),
            reads.Count == 1 ? reads[0].Alternatives : Array.Empty<string>());
    }

    public static async Task<string> RecognizeAsync(IReadOnlyList<StrokeObj> strokes, double aspect,
        CancellationToken ct = default, bool singleLine = false)
        => (await ReadAsync(strokes, aspect, ct, singleLine)).Text;

    // Dots and small marks (no taller than 0.02, no wider than 0.03 after aspect, as the smart pen
    // counts them) do not set lines.
    static bool IsMark(StrokeObj s, double aspect) => s.Bounds.H <= 0.02 && s.Bounds.W * aspect <= 0.03;

    static double Mid(StrokeObj s) => s.Bounds.Y + s.Bounds.H / 2;

    /// <summary>
    /// Groups the strokes into lines, top to bottom, as the Windows reader's words are grouped, but
    /// by height range rather than centre: a stroke's centre moves with its letter (an alef against
    /// a flat ba), so a stroke joins the first line whose range it shares by at least half the
    /// smaller height. Each line keeps the writing order, which the model reads.
    /// </summary>
    static List<List<StrokeObj>> Lines(IReadOnlyList<StrokeObj> strokes, double aspect)
    {
        var bodies = strokes.Where(s => !IsMark(s, aspect)).ToList();
        if (bodies.Count == 0) return strokes.Count == 0 ? new() : new() { strokes.ToList() };
        var lines = new List<(Box Band, List<StrokeObj> Strokes)>();
        foreach (var s in bodies.OrderBy(Mid))
        {
            Box b = s.Bounds;
            int i = lines.FindIndex(l => Math.Min(l.Band.Bottom, b.Bottom) - Math.Max(l.Band.Y, b.Y) >= 0.5 * Math.Min(l.Band.H, b.H));
            if (i < 0) lines.Add((b, new List<StrokeObj> { s }));
            else { lines[i].Strokes.Add(s); lines[i] = (lines[i].Band.Union(b), lines[i].Strokes); }
        }
        // A mark joins the line whose range is nearest to its centre.
        foreach (var m in strokes.Where(s => IsMark(s, aspect)))
            lines.MinBy(l => Math.Max(0, Math.Max(l.Band.Y - Mid(m), Mid(m) - l.Band.Bottom))).Strokes.Add(m);
        return lines.Select(l => strokes.Where(l.Strokes.Contains).ToList()).ToList();
    }

    /// <summary>One line telling what the reader sees: strokes, lines, and the marks
    /// above and below the body of their line (the dots that tell letters apart).</summary>
    public static string DebugStrokes(IReadOnlyList<StrokeObj> strokes, double aspect)
    {
        var lines = Lines(strokes, aspect);
        int above = 0, below = 0;
        foreach (var l in lines.Where(l => l.Any(s => !IsMark(s, aspect))))
        {
            var body = l.Where(s => !IsMark(s, aspect)).Select(s => s.Bounds).Aggregate((a, b) => a.Union(b));
            foreach (var m in l.Where(s => IsMark(s, aspect)))
                if (Mid(m) < body.Y + body.H / 2) above++; else below++;
        }
        return $"{strokes.Count} strokes, {lines.Count} line(s), marks above {above} below {below}, " +
               $"model {(Available ? "installed" : "missing")}";
    }

    /// <summary>The printed word turned into pen strokes and read back as one line (self test).</summary>
    public static string TestPrinted(string word)
    {
        var strokes = PageRenderer.TextToStrokes(new TextObj { Text = word, Color = "#FF000000", FontSize = 64, X = 0.1, Y = 0.3, W = 0.8, H = 0.2 }, 1);
        // ArabicOnline reads on the thread pool, so waiting here cannot block on the caller's thread.
        return ArabicOnline.ReadAsync(strokes, 1).GetAwaiter().GetResult().Text;
    }
}
