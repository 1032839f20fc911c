using System.IO;
using System.Linq;
using System.Text.Json;
using DraroNor.Core;
using DraroNor.Core.Model;

namespace DraroNor.App.Recognition;

/// <summary>
/// The smart pen's handwriting samples, queued one JSON line per word for <see cref="SamplesUpload"/>:
/// the strokes, what was read and what became of it. Kept only while Settings.CollectSamples is on.
/// </summary>
public static class Samples
{
    public static string File => Path.Combine(Paths.AppData, "smartpen-samples.jsonl");

    /// <summary>Appends one sample: strokes as [x, y] lists in page fractions (x is scaled by aspect on
    /// screen), the outcome "auto", "chosen", "unsure" or "undone". Never throws into the smart pen.</summary>
    public static void Save(string lang, IReadOnlyList<StrokeObj> strokes, double aspect, string text, RecognitionResult r, string outcome)
    {
        if (!Svc.Settings.CollectSamples) return;
        try
        {
            string line = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["lang"] = lang,
                ["text"] = text,
                ["outcome"] = outcome,
                ["confidence"] = r.Confidence,
                ["aspect"] = aspect,
                ["strokes"] = strokes.Select(s => s.Points.Select(p => new[] { Math.Round(p.X, 5), Math.Round(p.Y, 5) })),
            });
            Directory.CreateDirectory(Paths.AppData);
            System.IO.File.AppendAllText(File, line + "\n");
        }
        catch (Exception ex) { Svc.Log("samples: " + ex.GetType().Name); }
    }
}
