using System.Windows.Threading;
using DraroNor.App.Rendering;
using DraroNor.Core;
using DraroNor.Core.Ai;
using DraroNor.Core.Model;
using DraroNor.Core.TextTools;

namespace DraroNor.App.Recognition;

/// <summary>Smart Pen: after a word is written and you pause, the ink becomes typed text (undo from the notice).  
/// Groups strokes by position, recognizes when the writing goes idle, replaces the ink.  Words written while  
/// recognition is busy queue instead of racing each other.</summary>  
public sealed class SmartInk
{  
    private readonly BoardController _c;  
    private readonly DispatcherTimer _idle = new();  
    private readonly List<Guid> _ids = [];  
    private Page? _page;  
    private int _board = 1;  
    private string _lang = "en";  
    private readonly Queue<Batch> _queue = [];  
    private bool _running;

    private sealed record Batch(Page Page, int Board, List<Guid> Ids, string Lang);

    public SmartInk(BoardController c)  
    {  
        _c = c;  
        c.StrokeCommitted += OnStroke;  
        c.InkStarted += () => _idle.Stop();  
        // Restarts the wait once live ink ends, because the tick may have been skipped while the
        // pen was down.
        c.LiveChanged += () => { if (_ids.Count > 0 && !_idle.IsEnabled && !_c.HasLiveInk) _idle.Start(); };  
        // A page switch on the collecting board sends the pending word off, so strokes from two
        // pages never share a batch.
        c.Changed += () => { if (_page != null && _page != _c.CurrentPage(_board)) Flush(); };  
        // The timer fires while a stroke may still be in progress; it re-arms instead of flushing
        // so a word is never cut mid-stroke.
        _idle.Tick += (_, _) => { _idle.Stop(); if (_c.HasLiveInk) { _idle.Start(); return; } Flush(); };  
    }

    private static double Diag(Box b, double aspect) => Math.Sqrt(b.W * aspect * b.W * aspect + b.H * b.H);

    private void OnStroke(int board, StrokeObj s)  
    {  
        // Shapes, non-pen tools or a disabled smart pen drop the collected word without
        // recognizing it.
        if (!Svc.Settings.SmartPen || s.Shape != null || s.Tool != ToolKind.Pen) { _ids.Clear(); _page = null; return; }  
        Page page = _c.CurrentPage(board);  
        // A stroke on another board or page, or too far from the word, closes the current word
        // before this one starts a new one.
        if (_ids.Count > 0 && (board != _board || page != _page || !BelongsToWord(s, page))) Flush();  
        // The language is fixed when a word starts, so changing the setting mid-word affects only
        // the next word.
        if (_ids.Count == 0) _lang = Svc.Settings.SmartLang;  
        _board = board; _page = page;  
        _ids.Add(s.Id);  
        // Wait for the pause: longer for Arabic, shorter for math, scaled by the chosen wait setting.  
        double baseMs = _lang == "ar" ? 2000 : _lang == "math" ? 800 : 1300;  
        // Wait multipliers: setting 0 gives 0.6x, setting 2 gives 1.6x, anything else 1.0x, so
        // Arabic at setting 2 waits 2000 * 1.6 = 3200 ms.
        _idle.Interval = TimeSpan.FromMilliseconds(baseMs * Svc.Settings.SmartWait switch { 0 => 0.6, 2 => 1.6, _ => 1.0 });  
        // Stop then Start restarts the countdown, so every new stroke pushes recognition back by a
        // full interval.
        _idle.Stop(); _idle.Start();  
    }

    // Whether a new stroke continues the word being collected, measured against the word's strokes on the page.  
    // Small marks may sit within about one body height above or below the word; other strokes must be on the  
    // same line and close beside it.  
    private bool BelongsToWord(StrokeObj s, Page page)  
    {  
        List<PageObject> group = page.Objects.Where(o => _ids.Contains(o.Id)).ToList();  
        if (group.Count == 0) return false;  
        // Aspect is clamped to at least 0.5 so widths scaled by it never shrink toward zero.
        double aspect = Math.Max(0.5, _c.BoardAspect);  
        Box g = group.Select(o => o.Bounds).Aggregate((a, b) => a.Union(b));  
        Box b = s.Bounds;  
        double body = BodyHeight(group, aspect, g.H);  
        // Horizontal gap between the stroke and the word, in screen proportions.  
        double gap = Math.Max(Math.Max(b.X - g.Right, g.X - b.Right), 0) * aspect;  
        // A mark counts as small when its diagonal is under 40% of the body height (at least
        // 0.02), e.g. body 0.05 allows diagonals below 0.02.
        if (Diag(b, aspect) < 0.4 * Math.Max(body, 0.02))  
        {  
            // Small marks may stick out sideways by 0.3 body heights, divided by aspect because X
            // is in page units.
            bool overX = b.Right >= g.X - 0.3 * body / aspect && b.X <= g.Right + 0.3 * body / aspect;  
            bool runs = b.Y < g.Bottom + 1.2 * body && b.Bottom > g.Y - 1.2 * body;  
            if (overX && runs) return true;  
        }  
        // Same line means overlapping the word's height extended by 60% above and below; the gap
        // may be up to 0.9 body heights, never less than 0.025.
        return b.Y < g.Bottom + g.H * 0.6 && b.Bottom > g.Y - g.H * 0.6 && gap < Math.Max(0.025, body * 0.9);  
    }

    /// <summary>Height of the writing itself: dots and small marks aren't.  
    /// Falls back to the given height when the group is all marks.</summary>  
    private static double BodyHeight(IEnumerable<PageObject> group, double aspect, double fallback)  
    {  
        // Boxes no taller than 0.02 and no wider than 0.03 after aspect are treated as dots and
        // excluded.
        List<Box> real = [.. group.Select(o => o.Bounds).Where(b => b.H > 0.02 || b.W * aspect > 0.03)];  
        // The result is never below 0.02, so a flat word still gives usable thresholds.
        return real.Count == 0 ? fallback : Math.Max(real.Aggregate((a, b) => a.Union(b)).H, 0.02);  
    }

    internal static bool IsArabic(string s) => s.Any(ch => ch >= '\u0600' && ch <= '\u06FF');

    private void Flush()  
    {  
        _idle.Stop();  
        // A copy of the ids is queued because _ids is cleared right after.
        if (_ids.Count > 0 && _page != null && Svc.Settings.SmartPen) _queue.Enqueue(new Batch(_page, _board, [.. _ids], _lang));  
        while (_queue.Count > 20) _queue.Dequeue();  
        _ids.Clear(); _page = null;  
        // Only one runner drains the queue, so conversions run one at a time in order.
        if (!_running) _ = RunQueue();  
    }

    private async Task RunQueue()  
    {  
        _running = true;  
        try { while (_queue.Count > 0) await ConvertAsync(_queue.Dequeue()); }  
        finally { _running = false; }
    }

    private async Task ConvertAsync(Batch b)  
    {  
        // The page may no longer be on the board by the time the batch runs.  
        if (!Svc.Settings.SmartPen || !_c.OwnsPage(b.Page)) return;  
        MainWindow? main = System.Windows.Application.Current.MainWindow as MainWindow;  
        var set = b.Ids.ToHashSet();  
        var strokes = b.Page.Objects.OfType<StrokeObj>().Where(s => set.Contains(s.Id)).ToList();  
        if (strokes.Count == 0) return;  
        string lang = b.Lang;  
        double aspect = Math.Max(0.5, _c.BoardAspect);  
        bool maths = lang == "math";  
        bool syms = lang == "sym";  
        // Math and symbol words are recognized as English text.
        string recLang = maths || syms ? "en" : lang;  
        try  
        {  
            // Arrows are detected offline; everything else goes to the recognizer.  
            string? sym = (maths || syms) ? SymbolDetector.Arrow(strokes.Select(s => s.Points).ToList(), aspect) : null;  
            RecognitionResult r = sym != null ? new RecognitionResult(sym, "Arrow detector (offline)")  
                : await HandwritingService.RecognizeAsync(b.Page, set, recLang, Engine.Auto,  
                    aspect, symbols: syms, deadline: TimeSpan.FromSeconds(recLang == "ar" ? 15 : 8));
  
            // Line breaks become single spaces so the result fits on one text line.
            string text = string.Join(" ", (r.Text ?? "").Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())).Trim();  
            if (!maths && !syms && recLang != "ar") text = WebText.Phone(text) ?? WebText.Tidy(text);  
            // The offline model sometimes returns Arabic glyphs in isolated form, which won't join at the renderer.  
            if (recLang == "ar") text = ArabicJoin.Fix(text);
  
            if (maths && sym == null)  
            {  
                string? expr = MathText.Repair(text);  
                // Keep plausible text with symbols in it even when it can't be repaired.  
                if (expr == null && MathText.Plausible(text, true) && text.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch)))  
                    expr = WebText.Tidy(text).Trim();  
                if (expr == null) { main?.Toast(Loc.T("smartnomath")); return; }  
                text = expr;  
            }  
            // Reject implausible text, and Windows OCR reads shorter than two characters.  
            bool ocr = r.Engine.StartsWith("Windows OCR");  
            if (!MathText.Plausible(text, syms) || (ocr && text.Replace(" ", "").Length < 2))  
            { Svc.Toast?.Invoke(HandwritingService.PackMissing(recLang) ? Loc.T("smartneedpack") : Loc.T("smartnoread")); return; }  
            var originals = b.Page.Objects.Where(o => set.Contains(o.Id)).ToList();  
            // Low confidence: say what was read and let the user accept it or have the AI read it again.  
            if (r.Confidence is double c && c < 0.55)  
            {  
                Samples.Save(b.Lang, strokes, aspect, text, r, "unsure");  
                Action? ai = HandwritingService.HasAi ? new Action(ConvertWithAi) : null;  
                main?.Toast(Loc.T("smartunsure") + "  " + text, Loc.T("smartuse"), () => Commit(text, false), ai != null ? Loc.T("smartai") : null, ai);  
                return;  
            }  
            Commit(text, true);

            // Replaces the ink with a text object placed where the word was written.  
            void Commit(string txt, bool sure)  
            {  
                // If any stroke was erased or already replaced meanwhile, nothing is committed.
                if (!b.Ids.All(id => b.Page.Objects.Any(o => o.Id == id))) return;  
                Box body = strokes.Where(s => s.Bounds.H > 0.02 || s.Bounds.W * aspect > 0.03).Select(s => s.Bounds)  
                    .DefaultIfEmpty(strokes[0].Bounds).Aggregate((x, y) => x.Union(y));  
                Box all = strokes.Select(s => s.Bounds).Aggregate((x, y) => x.Union(y));  
                var t = new TextObj  
                {  
                    Text = txt,  
                    Color = strokes[0].Color,  
                    FontSize = Svc.Settings.SmartSize > 0 ? Svc.Settings.SmartSize : Math.Clamp(body.H * 1080 / 0.85, 22, 140)  
                };  
                // Only plain single-line, unrotated, non-sticky text counts as a neighbouring line
                // for placement.
                List<TextPlace.Line> lines = b.Page.Objects.OfType<TextObj>()  
                    .Where(o => !o.Sticky && o.Rotation == 0 && !string.IsNullOrWhiteSpace(o.Text) && !o.Text.Contains('\n'))  
                    .Select(o => new TextPlace.Line(o.X, o.Y, o.W, o.H, o.FontSize, IsArabic(o.Text))).ToList();  
                TextPlace.Placed placed = TextPlace.Place((all.X, all.Y, all.W, all.H), (body.X, body.Y, body.W, body.H), t.FontSize, IsArabic(txt), aspect, lines,  
                    size => PageRenderer.MeasureLine(t with { FontSize = size }, aspect), 16 / (1080 * aspect), Svc.Settings.SmartSize > 0);  
                (double w, double h) = PageRenderer.MeasureLine(t with { FontSize = placed.Size }, aspect);  
                t = t with { FontSize = placed.Size, W = w, H = h, X = placed.X, Y = placed.Y };  
                // When the replace fails, no sample is saved and no undo notice is shown.
                if (!_c.ReplaceStrokes(b.Board, b.Page, b.Ids, t)) return;  
                Samples.Save(lang, strokes, aspect, txt, r, sure ? "auto" : "chosen");  
                main?.Toast(Loc.T("smartconverted") + ": " + txt, Loc.T("undo"), () =>  
                {  
                    // Undo restores the strokes captured before the replace.
                    _c.RestoreInk(b.Board, b.Page, t.Id, originals);  
                    Samples.Save(lang, strokes, aspect, txt, r, "undone");  
                });  
            }

            // --- AI layer (when the recognizer wasn't sure) ------------------------------------------  
            // Re-read the ink with the configured model: the picture for vision models, otherwise a correction of the reading.  
            async void ConvertWithAi()  
            {  
                try  
                {  
                    var ai = AiFactory.Create(Svc.Settings);  
                    if (ai == null) return;  
                    if (!await AiConsent.EnsureAsync()) return;  
                    main?.Toast(Loc.T("smartaiwait"));  
                    // The AI read is abandoned after 25 seconds.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));  
                    string read;  
                    byte[]? png = HandwritingService.RenderInk(strokes, aspect, 1600);  
                    if (png != null && AiCaps.LikelyVision(Svc.Settings.AiPresetId, Svc.Settings.AiModel))  
                        read = await AiTasks.TranscribeAsync(ai, png, recLang, cts.Token);  
                    else  
                        read = await AiTasks.CorrectAsync(ai, text, recLang, cts.Token);  
                    read = string.Join(" ", read.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries)).Trim();  
                    // Empty readings or readings over 200 characters are rejected as unusable.
                    if (read.Length == 0 || read.Length > 200) { main?.Toast(Loc.T("smartnoread")); return; }  
                    if (!maths && !syms && recLang != "ar") read = WebText.Tidy(read);  
                    Commit(read, false);  
                }  
                catch (Exception ex) { Svc.Log($"smartpen ai: {ex.GetType().Name}"); main?.Toast(Loc.T("smartnoread")); }  
            }  
        }  
        catch (TimeoutException) { Svc.Log("smartpen: timed out"); Svc.Toast?.Invoke(Loc.T("smarttimeout")); }  
        catch (Exception ex) { Svc.Log($"smartpen: {ex.GetType().Name}"); Svc.Toast?.Invoke(ex.Message); }  
    }
}  
