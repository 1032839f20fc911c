using System.Net.Http;
using System.Windows;
using DraroNor.App.Rendering;
using DraroNor.Core.Ai;
using DraroNor.Core.Model;

namespace DraroNor.App.Recognition;

/// <summary>The "read every handwritten page of this note" action: handwriting objects go through the offline multi-style
/// pipeline, and any remaining raster images through OCR — locally by default (Windows OCR; printed text only) or through a
/// consented cloud model when Cloud AI is active. Returns the joined text plus the engine that produced it.</summary>
public static class PageText
{
    public static async Task<(string text, string engine)> ReadAsync(Note note, Page page, IReadOnlyCollection<Guid> only, string lang, Engine eng, double aspect, CancellationToken ct = default)
    {
        IAiProvider? ai = null;                         // declared up here so the cloud prong further down reuses it
        var parts = new List<string>();
        var engine = "";
        var rec = await HandwritingService.RecognizeAsync(page, only, lang, eng, aspect, ct, false, false, TimeSpan.FromSeconds(90));
        if (!string.IsNullOrWhiteSpace(rec.Text)) { parts.Add(rec.Text.Trim()); engine = rec.Engine; }
        else if (rec.Note != null) engine = rec.Note;
        var images = page.Objects.OfType<ImageObj>().Where(o => only == null || only.Contains(o.Id)).Cast<PageObject>().ToList();
        // The assignment inside the condition runs only when there are images and Cloud AI is
        // chosen; if no provider is created or consent is refused, the local OCR branch below is
        // tried instead.
        if (images.Count > 0 && eng == Engine.CloudAi
            && (ai = AiFactory.Create(Svc.Settings)) != null
            && await AiConsent.EnsureAsync())                  // re-read only the selected pictures
        {
            // Rendering a fresh page holding only the images keeps strokes and other objects out
            // of the picture sent for reading.
            var p = new Page(); p.SetNoCheckpoint(images);
            const int longEdge = 1400;
            // The render width follows the page aspect, floored at half the long edge: aspect 1.4
            // gives 1960 px, aspect 0.2 gives 700 px, so very narrow pages aren't squashed to a
            // sliver.
            var w = (int)Math.Round(longEdge * Math.Max(0.5, aspect));
            var png = PageRenderer.ToPng(PageRenderer.Render(note, p, w, longEdge));
            var t = await AiTasks.TranscribeAsync(ai!, png, lang, ct);
            if (!string.IsNullOrWhiteSpace(t)) { parts.Add(t.Trim()); engine = $"Cloud AI ({ai!.Name})"; }
        }
        else if (images.Count > 0 && HandwritingService.HasOcr(lang))
        {
            var p = new Page(); p.SetNoCheckpoint(images);
            const int longEdge = 1600;
            var w = (int)Math.Round(longEdge * Math.Max(0.5, aspect));
            // Windows OCR helps only with printed text in raster images; handwriting comes back empty.
            var t = await HandwritingService.OcrText(PageRenderer.ToPng(PageRenderer.Render(note, p, w, longEdge)), lang, ct)
                          // a hung OCR engine on a weird image must not freeze the whole page read
                          .WaitAsync(TimeSpan.FromSeconds(60), ct);
            // Windows OCR is appended to a real handwriting engine name, but replaces an empty
            // name or one starting with "Nothing".
            if (!string.IsNullOrWhiteSpace(t)) { parts.Add(t.Trim()); engine = engine.Length > 0 && !engine.StartsWith("Nothing") ? engine + " + Windows OCR" : "Windows OCR (offline)"; }
        }
        else if (images.Count > 0)
        {
            // With images but no OCR available, an earlier engine name is kept; otherwise the
            // missing-language message is reported.
            engine = engine.Length > 0 ? engine : HandwritingService.Missing(lang);
        }
        return (string.Join("\n", parts), engine);
    }
}
