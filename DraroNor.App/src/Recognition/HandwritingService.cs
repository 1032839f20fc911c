using System.IO;
using System.Linq;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using DraroNor.Core;
using DraroNor.Core.Model;
using UwpInk = Windows.UI.Input.Inking;

namespace DraroNor.App.Recognition;

public static class HandwritingService
{
    /// <summary>
    /// Windows handwriting names use BCP-47 tags, the rest of the app uses the
    /// site's two-letter codes.
    /// </summary>
    public static string Tag(string lang) => lang switch
    {
        "ar" => "ar-SA",
        "fr" => "fr-FR",
        _ => "en-US"
    };

    // A driver that never comes back leaves the recogniser's native work running.
    // Counting the ones walked away from stops a hung engine from running away.
    private static int _abandoned;

    // One container per app: recognisers are expensive to enumerate and awaits
    // can interleave, which corrupts recognition results.
    private static UwpInk.InkRecognizerContainer? _rc;

    /// <summary>
    /// Created lazily so Reset can drop a container whose engine hung and the next use gets a fresh
    /// one.
    /// </summary>
    private static UwpInk.InkRecognizerContainer Rc =>
        _rc ??= new UwpInk.InkRecognizerContainer();

    private static SemaphoreSlim Gate = new(1, 1);

    /// <summary>Forget the recogniser after a timeout so a hung engine cannot wedge later requests.</summary>
    public static void Reset() => _rc = null;

    /// <summary>Names of the recognisers this machine has. Empty means none are installed.</summary>
    public static IReadOnlyList<string> InkRecognizerNames()
    {
        try
        {
            // Enumeration can throw on machines without ink support; that is reported as an empty
            // list like having no recognisers.
            return Rc.GetRecognizers().Select(r => r.Name).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Match a recogniser by name: the first one whose name contains any of the
    /// language's keys.
    /// </summary>
    private static UwpInk.InkRecognizer? FindInk(string lang)
    {
        try
        {
            string[] keys = lang switch
            {
                "ar" => ["Arabic", "العربية"],
                "fr" => ["French", "Fran"],
                _ => ["English"]
            };
            // First match in enumeration order wins, so with several packs of one language the
            // choice depends on the order Windows reports them.
            return Rc.GetRecognizers()
                .FirstOrDefault(r => keys.Any(k => r.Name.Contains(k, StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return null;
        }
    }

    public static bool HasInk(string lang) => FindInk(lang) is not null;

    /// <summary>
    /// A recognition path that can read this language is out of the box: the
    /// Windows handwriting recogniser for any of the site's languages, or the
    /// bundled Arabic reader. Windows OCR and cloud AI do not count as ready.
    /// </summary>
    public static bool PackMissing(string lang) =>
        !HasInk(lang) && !(lang == "ar" && ArabicHtr.Available);

    public static bool HasOcr(string lang)
    {
        try
        {
            return Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(Tag(lang))) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when an AI provider is configured in Settings.</summary>
    public static bool HasAi => Core.Ai.AiFactory.Create(Svc.Settings) is not null;

    public static string Missing(string lang) =>
        $"No recogniser is available for {Core.Ai.AiTasks.LangName(lang)}. " +
        $"Install the {Core.Ai.AiTasks.LangName(lang)} handwriting pack (Windows Settings → Time & language → " +
        $"Language & region → {Core.Ai.AiTasks.LangName(lang)} → Language options → Handwriting), " +
        "or set up an AI provider in DraroNor Settings → AI.";

    /// <summary>Render the strokes to a PNG cropped to their bounds (for OCR or the cloud).</summary>
    public static byte[]? RenderInk(IEnumerable<PageObject> objects, double aspect, int maxW = 1600)
    {
        var strokes = objects.Where(o => o is StrokeObj or TextObj).ToList();
        if (strokes.Count == 0) return null;
        // Bounds are in page fractions; inflating by 0.02 leaves a margin so edge strokes are not
        // clipped.
        Box b = strokes.Select(o => o.Bounds).Aggregate((a, c) => a.Union(c)).Inflate(0.02, 0.02);

        const double H = 1000;
        double W = H * aspect;
        // Each side is at least 40 pixels before scaling so a single dot still yields a readable
        // image.
        double w = Math.Max(40, b.W * W), h = Math.Max(40, b.H * H);
        // Scale fits the width into maxW but never enlarges beyond 2.5×. A 400-pixel-wide crop
        // with maxW 1600 renders at 2.5×, i.e. 1000 wide.
        double sc = Math.Min(2.5, maxW / w);
        int cw = (int)Math.Ceiling(w * sc), ch = (int)Math.Ceiling(h * sc);

        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, cw, ch));
            // Shifts the crop's top-left to the origin; the page rect below is drawn at full
            // scaled size so strokes keep their page coordinates.
            dc.PushTransform(new System.Windows.Media.TranslateTransform(-b.X * W * sc, -b.Y * H * sc));
            var page = new System.Windows.Rect(0, 0, W * sc, H * sc);
            foreach (var o in strokes)
            {
                switch (o)
                {
                    case StrokeObj s:
                        // Everything is drawn black on white with a minimum width of 3 so coloured
                        // or hairline ink still reads for OCR and the cloud.
                        Rendering.PageRenderer.DrawStroke(dc, s with { Color = "#FF000000", Width = Math.Max(3, s.Width * 0.9) }, page);
                        break;
                    case TextObj t:
                        Rendering.PageRenderer.DrawText(dc, t with { Color = "#FF000000", Sticky = false }, page);
                        break;
                }
            }
            dc.Pop();
        }
        var rb = new System.Windows.Media.Imaging.RenderTargetBitmap(cw, ch, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rb.Render(dv);
        var pe = new PngBitmapEncoder();
        pe.Frames.Add(BitmapFrame.Create(rb));
        using var ms = new MemoryStream();
        pe.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Windows handwriting recognition, no network. Reads every stroke in one
    /// pass and joins the lines top to bottom, the words of each line in reading
    /// order (right to left for Arabic).
    /// </summary>
    private static async Task<string> InkText(IEnumerable<StrokeObj> strokes, double aspect, string lang,
        CancellationToken ct, bool symbols = false)
    {
        var rec = FindInk(lang) ?? throw new InvalidOperationException(Missing(lang));

        var container = new UwpInk.InkStrokeContainer();
        var builder = new UwpInk.InkStrokeBuilder();
        foreach (var s in strokes.Where(s => s.Points.Length > 1))
            container.AddStroke(builder.CreateStroke(
                s.Points.Select(p => new Windows.Foundation.Point(p.X * aspect * 1000, p.Y * 1000)).ToList()));

        // The default recogniser is set on the shared container just before recognising; callers
        // are expected to hold the gate so another language cannot switch it in between.
        Rc.SetDefaultRecognizer(rec);
        var words = (await Rc.RecognizeAsync(container, UwpInk.InkRecognitionTarget.All).AsTask(ct))
            .Select(r => (r.BoundingRect, Text: PickCandidate(r.GetTextCandidates(), symbols)))
            .Where(w => w.Text.Length > 0)
            .ToList();
        if (words.Count == 0) return "";

        // Line height is the median word height, floored at 10 units, so one tall word or a stray
        // dot does not skew grouping. For heights 20, 30, 90 the median is 30.
        double lineH = Math.Max(10, words.Select(w => w.BoundingRect.Height).OrderBy(x => x).ElementAt(words.Count / 2));
        var lines = new List<List<(Windows.Foundation.Rect, string)>>();
        // Words are visited top to bottom by centre so lines are created in reading order and
        // string.Join emits them top first.
        foreach (var w in words.OrderBy(w => w.BoundingRect.Y + w.BoundingRect.Height / 2))
        {
            double cy = w.BoundingRect.Y + w.BoundingRect.Height / 2;
            // A word joins the first line whose average centre lies within 0.7 line heights of its
            // own centre; with lineH 30, centres 100 and 120 share a line but 100 and 125 do not.
            var line = lines.FirstOrDefault(l => Math.Abs(l.Average(x => x.Item1.Y + x.Item1.Height / 2) - cy) < lineH * 0.7);
            if (line is null) lines.Add(line = new List<(Windows.Foundation.Rect, string)>());
            line.Add((w.BoundingRect, w.Text));
        }
        bool rtl = lang == "ar";
        return string.Join("\n", lines.Select(l => string.Join(" ", (rtl
            ? l.OrderByDescending(x => x.Item1.X) : l.OrderBy(x => x.Item1.X)).Select(x => x.Item2))));
    }

    /// <summary>
    /// Several readings of the same strokes, best first, for offering alternatives
    /// and checking a plain word against the dictionary. Each candidate column of
    /// the recogniser is walked from the highest-scoring one; a single ambiguity
    /// ("co" for "cos") yields two strings instead of one.
    /// </summary>
    public static async Task<IReadOnlyList<string>> InkCandidatesAsync(
        IReadOnlyList<StrokeObj> strokes, double aspect, string lang, CancellationToken ct = default)
    {
        var rec = FindInk(lang);
        if (rec is null) return Array.Empty<string>();

        // Same gate as RecognizeAsync, read once so the release reaches this semaphore even if a
        // timeout replaces Gate meanwhile.
        var gate = Gate;
        await gate.WaitAsync(ct);
        try
        {
            var container = new UwpInk.InkStrokeContainer();
            var builder = new UwpInk.InkStrokeBuilder();
            foreach (var s in strokes.Where(s => s.Points.Length > 0))
            {
                var pts = s.Points.Select(p => new Windows.Foundation.Point(p.X * aspect * 1000, p.Y * 1000)).ToList();
                // A single-point stroke (a dot) gets a second point one unit away so the stroke
                // builder has a segment to build; InkText instead drops such strokes.
                if (pts.Count == 1) pts.Add(new Windows.Foundation.Point(pts[0].X + 1, pts[0].Y + 1));
                container.AddStroke(builder.CreateStroke(pts));
            }
            Rc.SetDefaultRecognizer(rec);
            // Left to right, because the candidate list is indexed per recognised word.
            var words = (await Rc.RecognizeAsync(container, UwpInk.InkRecognitionTarget.All).AsTask(ct))
                .OrderBy(r => r.BoundingRect.X)
                .Select(r => r.GetTextCandidates().ToList())
                .Where(c => c.Count > 0)
                .ToList();
            if (words.Count == 0) return Array.Empty<string>();

            // The first string takes each word's top candidate; every further string swaps exactly
            // one word for one of its next three candidates, so three words with four candidates
            // each give at most 1 + 3×3 = 10 readings before duplicates are removed.
            var readings = new List<string> { string.Concat(words.Select(c => c[0])) };
            for (int k = 0; k < words.Count; k++)
                foreach (var alt in words[k].Skip(1).Take(3))
                    readings.Add(string.Concat(words.Select((c, j) => j == k ? alt : c[0])));
            return readings.Distinct().ToList();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Which of the recogniser's candidates to take: an address if one reads as such;
    /// in math mode, a reading the math repair accepts, then one holding a symbol;
    /// otherwise the recogniser's first choice.
    /// </summary>
    private static string PickCandidate(IReadOnlyList<string> cands, bool symbols)
    {
        if (cands.Count == 0) return "";
        if (WebText.PreferAddress(cands) is string address) return address;
        // A candidate that the math repair accepts wins over one that merely holds a symbol.
        if (symbols && cands.FirstOrDefault(c => MathText.Repair(c) is not null) is { } repaired) return repaired;
        // U+FFFD is excluded so a replacement character does not count as a symbol.
        if (symbols && cands.FirstOrDefault(c => c.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch) && ch != '\uFFFD')) is { } sym)
            return sym;
        return cands[0];
    }

    /// <summary>OCR fallback: a PNG in, the recognised text out.</summary>
    public static async Task<string> OcrText(byte[] png, string lang, CancellationToken ct = default)
    {
        var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(
            new Windows.Globalization.Language(Tag(lang)));
        if (engine is null) throw new InvalidOperationException(Missing(lang));

        using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var w = new Windows.Storage.Streams.DataWriter(ms))
        {
            w.WriteBytes(png);
            await w.StoreAsync();
            // The writer is detached before disposal so disposing it does not close the stream the
            // decoder reads next.
            w.DetachStream();
        }
        // Writing leaves the position at the end; the decoder needs it back at the start.
        ms.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms).AsTask(ct);
        var bmp = await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        using var _ = bmp;
        var result = await engine.RecognizeAsync(bmp).AsTask(ct);
        // A line is reversed word by word only when every word holds an Arabic-block character;
        // mixed lines keep the engine's own text.
        return string.Join("\n", result.Lines.Select(l =>
            lang != "ar" || !l.Words.All(w => w.Text.Any(ch => ch >= '\u0600' && ch <= '\u06FF'))
                ? l.Text
                : string.Join(" ", l.Words.Select(w => w.Text).Reverse())));
    }

    /// <summary>
    /// Recognise the handwriting strokes on a page into text, giving up with a
    /// <see cref="TimeoutException"/> when the optional deadline passes.
    /// </summary>
    public static async Task<RecognitionResult> RecognizeAsync(
        Page page, IReadOnlyCollection<Guid>? only, string lang, Engine pref, double aspect,
        CancellationToken ct = default, bool singleLine = false, bool symbols = false,
        TimeSpan? deadline = null)
    {
        // Consent is asked before any deadline starts, so time spent in the consent prompt never
        // counts against the recognition limit.
        if (pref == Engine.CloudAi && HasAi && !await AiConsent.EnsureAsync())
            return new RecognitionResult("", "-", "Cloud recognition was not allowed.");

        // The recognition's own limit arrives as a cancellation the caller did not ask
        // for, so it is wired in here rather than left for every caller to remember to do.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (deadline is { } t) limit.CancelAfter(t);
        var tk = limit.Token;

        // After three abandoned recognitions still running natively, new requests fail at once
        // instead of queueing behind a hung engine; the count falls as each abandoned call finally
        // returns.
        if (Volatile.Read(ref _abandoned) >= 3)
            throw new TimeoutException(
                "Handwriting recognition is not answering. Restart DraroNor if this continues.");

        // The gate is read once into a local so that the release, even a late one after a timeout,
        // goes to the semaphore this call waited on, not to a replacement installed since.
        var gate = Gate;
        try
        {
            await gate.WaitAsync(tk);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The deadline ran out while waiting for the recognition ahead of this one.
            throw new TimeoutException("Another recognition is still running.");
        }

        // The step that would otherwise outlive the caller is the native ink recogniser,
        // and that is what gets walked away from when the deadline passes.
        bool setAside = false;
        // The work gets the linked token too, but the native call may ignore it, which is why the
        // wait below is bounded separately with WaitAsync.
        var work = RecognizeCore(page, only, lang, pref, aspect, tk, singleLine, symbols);
        try
        {
            return await work.WaitAsync(tk);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested || !work.IsCompleted)
        {
            // A timeout, or the caller's own cancel while the work still runs, sets the work aside.
            setAside = true;
            // Only the first caller to give up on this gate swaps it and drops the container; a
            // later one that waited on the same old gate leaves the newer gate alone.
            if (Gate == gate)
            {
                // The engine behind that gate is still inside the native call, so the
                // gate is replaced rather than released. Releasing it now would let a second
                // caller into the same recogniser while it is still busy.
                Gate = new SemaphoreSlim(1, 1);
                _rc = null;
            }
            Interlocked.Increment(ref _abandoned);
            // Released only once the work has really returned.
            _ = work.ContinueWith(_ =>
            {
                gate.Release();
                Interlocked.Decrement(ref _abandoned);
            }, TaskScheduler.Default);
            if (ct.IsCancellationRequested) throw;
            Svc.Log($"recognition timed out ({pref}, {lang})");
            throw new TimeoutException("The recogniser did not answer in time.");
        }
        finally
        {
            // After a timeout or cancel the release is left to the continuation on the abandoned work, so
            // the old gate stays taken until the native call returns.
            if (!setAside) gate.Release();
        }
    }

    private static async Task<RecognitionResult> RecognizeCore(Page page,
        IReadOnlyCollection<Guid>? only, string lang, Engine pref, double aspect, CancellationToken ct,
        bool singleLine = false, bool symbols = false)
    {
        var objects = page.Objects.Where(o => only is null || only.Contains(o.Id)).ToList();
        // Typed text boxes are kept in top-to-bottom order and placed ahead of recognised ink in
        // every result.
        string typed = string.Join("\n", objects.OfType<TextObj>().OrderBy(t => t.Y).Select(t => t.Text));
        var strokes = objects.OfType<StrokeObj>()
            .Where(s => s.Shape is null && s.Tool == ToolKind.Pen).ToList();

        if (strokes.Count == 0)
            return new RecognitionResult(typed, typed.Length > 0 ? "typed text" : "-",
                typed.Length == 0 ? "Nothing to recognise on this page." : null);

        Engine[] order = pref switch
        {
            Engine.WindowsInk => [Engine.WindowsInk],
            Engine.CloudAi => [Engine.CloudAi],
            Engine.WindowsOcr => [Engine.WindowsOcr],
            Engine.BuiltIn => [Engine.BuiltIn],
            // Handwriting packs first, then DraroNor's bundled Arabic reader, which
            // needs no pack and no service, then Windows OCR. Cloud AI is only used
            // when the user chooses it.
            _ => lang == "ar" ? [Engine.WindowsInk, Engine.BuiltIn, Engine.WindowsOcr]
                              : [Engine.WindowsInk, Engine.WindowsOcr]
        };
        string? note = null;

        foreach (var eng in order)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                double? conf = null;
                IReadOnlyList<string>? alts = null;
                string text;
                string label;
                switch (eng)
                {
                    case Engine.WindowsInk:
                        if (!HasInk(lang)) { note ??= Missing(lang); continue; }
                        text = await InkText(strokes, aspect, lang, ct, symbols);
                        label = "Windows handwriting (offline)";
                        break;
                    case Engine.BuiltIn:
                        if (lang != "ar" || !ArabicHtr.Available)
                        { note ??= lang == "ar" ? "The built-in Arabic recogniser is missing from this install."
                                                : "The built-in recogniser reads Arabic only."; continue; }
                        var r = await ArabicHtr.ReadAsync(strokes, aspect, ct, singleLine);
                        text = r.Text;
                        conf = r.Confidence;
                        alts = r.Alternatives;
                        label = "Built-in Arabic handwriting (offline)";
                        break;
                    case Engine.CloudAi:
                        var ai = Core.Ai.AiFactory.Create(Svc.Settings);
                        if (ai is null) { note ??= "No AI provider is configured (Settings → AI)."; continue; }
                        // Plain assignment, not ??=, so a refusal replaces any earlier note as the
                        // reason shown.
                        if (!await AiConsent.EnsureAsync()) { note = "Cloud recognition was not allowed."; continue; }
                        byte[] png = RenderInk(strokes, aspect) ?? throw new InvalidOperationException("Nothing to send.");
                        text = await Core.Ai.AiTasks.TranscribeAsync(ai, png, lang, ct);
                        label = "Cloud AI (" + ai.Name + ")";
                        break;
                    default:
                        if (!HasOcr(lang)) { note ??= Missing(lang); continue; }
                        byte[] img = RenderInk(strokes, aspect) ?? throw new InvalidOperationException("Nothing to read.");
                        text = await OcrText(img, lang, ct);
                        label = "Windows OCR (offline, best for neat or printed text)";
                        break;
                }
                // In Auto an empty reading moves on to the next engine, except from the last one,
                // whose empty result is returned as is.
                if (text.Trim().Length == 0 && pref == Engine.Auto && eng != order[^1])
                { note ??= "The first engine could not read it."; continue; }
                if (typed.Length > 0) text = typed + (text.Length > 0 ? "\n" : "") + text;
                return new RecognitionResult(text, label, note, conf, alts);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (pref == Engine.Auto) { note = ex.Message; continue; }
        }
        return new RecognitionResult(typed, "-",
            (note ?? Missing(lang)) + (pref == Engine.Auto && HasAi ? "  (Cloud AI is configured: choose it explicitly to use it.)" : ""));
    }
}
