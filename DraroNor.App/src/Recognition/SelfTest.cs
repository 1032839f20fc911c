/*
 * Runs a fixed series of recognition checks on input built in code and collects one text line per
 * result, written at the end to selftest.txt in the app data folder. The inputs are printed text
 * rendered for OCR, glyph outlines turned into stroke pages, hand-plotted strokes for English,
 * Arabic and arithmetic, and a check on the live ink window. Each section has its own try/catch,
 * so a failure becomes a report line and later sections still run.
 */
using System.Windows;
using System.Windows.Media;
using DraroNor.App.Tools;
using DraroNor.Core;
using DraroNor.Core.Model;

namespace DraroNor.App.Recognition;

/// <summary>Checks the recognition engines and writes the results to selftest.txt.</summary>
public static class SelfTest
{
    public static async Task RunAsync()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            sb.AppendLine("ink recognizers: " + string.Join(" | ", HandwritingService.InkRecognizerNames()));
            foreach (var lang in new[] { "ar", "en", "fr" })
                sb.AppendLine($"{lang}: ink={HandwritingService.HasInk(lang)} ocr={HandwritingService.HasOcr(lang)}");
            foreach (var (lang, text) in new[] { ("ar", "مرحبا بكم في الصف"), ("en", "Hello class, today we learn fractions"), ("fr", "Bonjour la classe") })
            {
                var png = HandwritingService.RenderInk(new PageObject[] { new TextObj { Text = text, FontSize = 64, X = 0.05, Y = .2, W = .9, H = .2 } }, 1, 1600);
                string ocr;
                // Caught per language so one failing OCR call leaves the other languages' lines in
                // the report.
                try { ocr = await HandwritingService.OcrText(png, lang); }
                catch (Exception ex) { ocr = "ERR " + ex.Message; }
                sb.AppendLine($"OCR[{lang}] '{text}' -> '{ocr.Replace("\n", " / ")}'");
            }
        }
        catch (Exception ex) { sb.AppendLine("FAILED " + ex); }

        // ── stroke path on real pen strokes (outlines of printed text → normalized strokes like ink) ──
        try
        {
            foreach (var (lang, text) in new[] { ("ar", "مرحبا بكم في الصف"), ("en", "Hello class") })
            {
                // A first character above 'z', as in the Arabic sample, selects right-to-left
                // layout.
                var outline = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                    text[0] > 'z' ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 100, Brushes.Black, 1)
                    .BuildGeometry(new Point(0, 0)).GetFlattenedPathGeometry();
                // One scale for both axes keeps the aspect ratio while fitting the text width to
                // 0.8 of the page: with bounds 500 wide, sc is 0.0016, so the left edge lands at x
                // 0.1, the right at 0.9, and the top at y 0.3.
                var b = outline.Bounds; var sc = 0.8 / b.Width;
                var page = new Page(); var objs = new List<PageObject>();
                foreach (var f in outline.Figures)
                {
                    var pts = new List<Pt> { new((f.StartPoint.X - b.X) * sc + 0.1, (f.StartPoint.Y - b.Y) * sc + 0.3) };
                    foreach (var seg in f.Segments)
                        if (seg is PolyLineSegment ls) pts.AddRange(ls.Points.Select(q => new Pt((q.X - b.X) * sc + 0.1, (q.Y - b.Y) * sc + 0.3)));
                    if (pts.Count > 1) objs.Add(new StrokeObj { Color = "#FF000000", Width = 6, Points = pts.ToArray() });
                }
                page.SetNoCheckpoint(objs);
                // The same page is read twice, forced through Windows OCR and then with
                // Engine.Auto, so the report shows which engine Auto picks and its note.
                var r = await HandwritingService.RecognizeAsync(page, null, lang, Engine.WindowsOcr, 1);
                sb.AppendLine($"STROKES->OCR[{lang}] ({objs.Count} strokes) -> '{r.Text}' via {r.Engine}");
                var r2 = await HandwritingService.RecognizeAsync(page, null, lang, Engine.Auto, 1);
                sb.AppendLine($"STROKES->AUTO[{lang}] -> '{r2.Text}' via {r2.Engine} {r2.Note}");
            }
        }
        catch (Exception ex) { sb.AppendLine("STROKE TEST FAILED " + ex.Message); }

        // ── "hello" written as strokes → Windows ink ──
        try
        {
            // P pairs a flat list into points: P(0,0,0,.5,0,1) gives (0,0), (0,.5), (0,1); an odd
            // trailing value is dropped.
            static Pt[] P(params double[] v) => Enumerable.Range(0, v.Length / 2).Select(i => new Pt(v[2 * i], v[2 * i + 1])).ToArray();
            var hStem = P(0, 0, 0, .5, 0, 1);
            var hArch = P(0, .6, .08, .45, .25, .42, .38, .55, .4, 1.0);
            var e = P(.02, .72, .4, .72, .4, .58, .3, .45, .12, .43, 0, .58, 0, .88, .1, .99, .3, 1.0, .4, .92);
            var l1 = P(0, 0, 0, .5, 0, 1);
            var l2 = P(0, 0, 0, .5, 0, 1);
            // With i running 0 to 24 the last point equals the first, closing the ellipse; centre
            // (.2,.72), radii .2 and .27.
            var o = Enumerable.Range(0, 25).Select(i => new Pt(.2 + .2 * Math.Cos(2 * Math.PI * i / 24), .72 + .27 * Math.Sin(2 * Math.PI * i / 24))).ToArray();
            var objs = new List<PageObject>();
            void add(Pt[] pts, double ox)
            {
                // Letter units map to the page as x = .2 + (ox + p.X) * .05 and y = .3 + p.Y *
                // .12, so the o's rightmost point (.4 at ox 3) lands at x .37.
                objs.Add(new StrokeObj { Color = "#FF000000", Width = 6,
                    Points = pts.Select(p => new Pt(.2 + (ox + p.X) * .05, .3 + p.Y * .12)).ToArray() });
            }
            add(hStem, 0); add(hArch, 0); add(e, 1); add(l1, 1.8); add(l2, 2.4); add(o, 3);
            var pageH = new Page(); pageH.SetNoCheckpoint(objs);
            var rH = await HandwritingService.RecognizeAsync(pageH, null, "en", Engine.WindowsInk, 1);
            sb.AppendLine($"HELLO-STROKES -> '{rH.Text}' via {rH.Engine}");
        }
        catch (Exception ex) { sb.AppendLine("HELLO TEST FAILED " + ex.Message); }

        // ── Arabic built-in: letter models on printed words ──
        try
        {
            foreach (var w in new[] { "مرحبا", "السلام عليكم", "مدرسة", "كتاب جميل" })
                sb.AppendLine($"AR-BUILTIN printed '{w}' -> '{ArabicHtr.TestPrinted(w)}'");
        }
        catch (Exception ex) { sb.AppendLine("AR-BUILTIN FAILED " + ex.Message); }

        // ── Arabic from strokes: ba (dot below) vs nun (dot above) ──
        static StrokeObj St(IEnumerable<Pt> pts) => new() { Color = "#FF000000", Width = 6, Points = pts.ToArray() };
        // Dot draws a 31-point sagging arc from (.6,.38) to (.4,.38); its lowest point is at y .42
        // + depth, so .05 gives .47 and .1 gives .52.
        static IEnumerable<Pt> Dot(double depth) => Enumerable.Range(0, 31).Select(i =>
        {
            var t = i / 30.0;
            return new Pt(0.6 - 0.2 * t, 0.4 + depth * Math.Sin(Math.PI * t) - 0.02 * Math.Cos(2 * Math.PI * t));
        });
        static StrokeObj Tooth(double x, double y) => St(new[] { new Pt(x, y), new Pt(x + .004, y + .004), new Pt(x, y + .006) });
        try
        {
            // For ba the mark at y .5 sits under the arc's bottom at .47; for nun the mark at .37
            // sits over the arc's ends at .38.
            var ba = new List<StrokeObj> { St(Dot(.05)), Tooth(.5, .5) };
            var nun = new List<StrokeObj> { St(Dot(.1)), Tooth(.5, .37) };
            sb.AppendLine("AR-STROKES ba  (dot below): " + ArabicHtr.DebugStrokes(ba, 1) + "  => '" +
                          await ArabicHtr.RecognizeAsync(ba, 1, default, true) + "'");
            sb.AppendLine("AR-STROKES nun (dot above): " + ArabicHtr.DebugStrokes(nun, 1) + "  => '" +
                          await ArabicHtr.RecognizeAsync(nun, 1, default, true) + "'");
            var swAr = System.Diagnostics.Stopwatch.StartNew();
            await ArabicHtr.ReadAsync(ba, 1, default, true);
            sb.AppendLine($"AR-TIME one word: {swAr.ElapsedMilliseconds} ms");
            sb.AppendLine("AR-STROKES ba, lines split : '" + await ArabicHtr.RecognizeAsync(ba, 1) + "'");
        }
        catch (Exception ex) { sb.AppendLine("AR-STROKES FAILED " + ex.Message); }

        // ── MathPen: '12+35', '15×3' written as strokes → read and evaluated ──
        try
        {
            // Each character maps to its strokes, each a flat x,y list in a unit box; + and × take
            // two strokes.
            var glyph = new Dictionary<char, double[][]>
            {
                ['1'] = new[] { new[] { 0.15, .2, .35, 0.0, .35, 1.0 } },
                ['2'] = new[] { new[] { 0.0, .25, .15, .05, .4, 0.0, .6, .2, .55, .45, 0.0, 1.0, .65, 1.0 } },
                ['3'] = new[] { new[] { 0.0, .1, .3, 0.0, .55, .15, .5, .4, .25, .5, .55, .6, .6, .85, .3, 1.0, 0.0, .9 } },
                ['5'] = new[] { new[] { .55, 0.0, .05, 0.0, 0.0, .45, .35, .4, .6, .6, .55, .9, .3, 1.0, 0.0, .9 } },
                ['+'] = new[] { new[] { 0.0, .5, .6, .5 }, new[] { .3, .2, .3, .8 } },
                ['×'] = new[] { new[] { .05, .25, .55, .75 }, new[] { .55, .25, .05, .75 } },
            };
            foreach (var text in new[] { "12+35", "15×3" })
            {
                var glyphs = new List<StrokeObj>();
                var x = .1;
                foreach (var ch in text)
                {
                    foreach (var s in glyph[ch])
                        glyphs.Add(new StrokeObj { Color = "#FF000000", Width = 6, Points = Enumerable.Range(0, s.Length / 2).Select(k => new Pt(x + s[2 * k] * .08, .3 + s[2 * k + 1] * .08)).ToArray() });
                    x += .07;
                }
                var cands = await HandwritingService.InkCandidatesAsync(glyphs, 1, "en");
                // Takes the first candidate that, after MathPen.Norm, passes MathPen.Works; null
                // when none does, printed as '-'.
                var best = cands.Select(MathPen.Norm).FirstOrDefault(MathPen.Works);
                sb.AppendLine($"MATH '{text}' read [{string.Join(" | ", cands)}] -> {(best == null ? "-" : best + " = " + MathPen.Fmt(CalcEngine.Evaluate(best, true)))}");
            }
        }
        catch (Exception ex) { sb.AppendLine("MATH FAILED " + ex.Message); }

        // ── InkWindow: check on the live canvas ──
        try
        {
            // SelfCheck is invoked through the dispatcher so it executes on the UI thread.
            sb.AppendLine(await Application.Current.Dispatcher.InvokeAsync<string>(InkWindow.SelfCheck));
        }
        catch (Exception ex) { sb.AppendLine("LIVE FAILED " + ex.Message); }

        // Written outside any try, so a write failure leaves RunAsync faulted; UTF8Encoding(true)
        // emits a byte order mark and each run overwrites the file.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.AppData, "selftest.txt"), sb.ToString(), new System.Text.UTF8Encoding(true));

    }
}
