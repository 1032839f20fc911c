/*
 * Draws note pages with WPF. A page gets a background colour, an optional custom image and a ruled
 * template, and then its image, text and stroke objects, whose positions are fractions of the
 * target rectangle. Render draws DrawBackground and then DrawContent into a DrawingVisual and
 * rasterizes it to a bitmap, which ToPng can encode. The text helpers lay text out on a page 1080
 * units high and 1080 × aspect wide, to turn text into pen strokes or size its box. Decoded images
 * live in static state shared by every caller: a cache keyed by asset id, plus a one-entry cache
 * for the custom background.
 */
using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging; using DraroNor.Core.Model;
namespace DraroNor.App.Rendering;

public static class PageRenderer
{
    /// <summary>
    /// Only images that decode are stored here, so a missing asset or a failed decode is tried
    /// again on every draw.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> ImgCache = new();
    /// <summary>
    /// _bgSrc holds the array last decoded, compared by reference: the same array instance is not
    /// decoded again, but a different array with equal bytes is.
    /// </summary>
    private static BitmapSource? _bgImg; private static byte[]? _bgSrc;

    public static BitmapSource? Decode(byte[] data)
    {
        // OnLoad reads the whole stream inside EndInit, so the bitmap does not depend on the
        // stream afterwards, and Freeze lets other threads use it. Any exception gives null, which
        // callers treat as nothing to draw.
        try { var b = new BitmapImage(); b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.StreamSource = new System.IO.MemoryStream(data); b.EndInit(); b.Freeze(); return b; }
        catch { return null; }
    }
    /// <summary>
    /// Custom falls into the default dark grey, which shows wherever the custom image does not
    /// cover the page.
    /// </summary>
    public static Color BackgroundColor(Note n) => n.Background switch
    {
        BackgroundKind.Blackboard => Color.FromRgb(42, 42, 42),
        BackgroundKind.Greenboard => Color.FromRgb(13, 51, 17),
        BackgroundKind.Pure       => Theme.Parse(n.PureColor),
        BackgroundKind.Whiteboard => Color.FromRgb(250, 250, 247),
        _                         => Color.FromRgb(32, 32, 32)
    };

    /// <summary>
    /// Weighted brightness: whiteboard (250,250,247) scores about 249.7, so it is light and gets
    /// dark template lines, while blackboard scores 42 and gets light ones.
    /// </summary>
    private static bool IsLight(Color c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 150;

    public static void DrawBackground(DrawingContext dc, Note n, Page p, Rect r)
    {
        var background = BackgroundColor(n);
        dc.DrawRectangle(new SolidColorBrush(background), null, r);
        if (n.Background == BackgroundKind.Custom && n.CustomBackground != null)
        {
            if (_bgSrc != n.CustomBackground) { _bgImg = Decode(n.CustomBackground); _bgSrc = n.CustomBackground; }
            if (_bgImg != null)
                dc.DrawImage(_bgImg, FillRect(_bgImg, r));
        }
        // Lightness comes from the background colour even when a custom image covers it.
        DrawTemplate(dc, p.Template, r, IsLight(background));
    }
    private static Rect FillRect(BitmapSource img, Rect r)
    {
        // Cover scaling: the larger ratio makes the image fill the rectangle and overflow it on
        // one axis, and the result is centred. For a 100×50 image in a 200×200 rect, s = max(2, 4)
        // = 4, giving 400×200 at x = -100.
        double s = Math.Max(r.Width / img.Width, r.Height / img.Height);
        double w = img.Width * s, h = img.Height * s;
        return new Rect(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }

    // ---------- templates ----------
    private static void DrawTemplate(DrawingContext dc, string t, Rect r, bool light)
    {
        // Names not matched by the switch also draw nothing.
        if (t == "blank" || string.IsNullOrEmpty(t)) return;
        var line = light ? Color.FromArgb(64, 0, 0, 0) : Color.FromArgb(64, 255, 255, 255);
        var p = new Pen(new SolidColorBrush(line), 1); p.Freeze();
        var sb = new SolidColorBrush(line);
        // Every pattern scales with page height: at height 1080, step is 54.
        double step = r.Height / 20;
        switch (t)
        {
            case "grid": // square, 20 heights
                // Grid lines start on the left and top edges, and the <= also allows lines on the
                // right and bottom edges.
                for (double x = r.X; x <= r.Right; x += step) dc.DrawLine(p, new Point(x, r.Y), new Point(x, r.Bottom));
                for (double y = r.Y; y <= r.Bottom; y += step) dc.DrawLine(p, new Point(r.X, y), new Point(r.Right, y));
                break;
            case "dots":
                // Dots start one step in and use strict bounds, so none sit on an edge.
                for (double x = r.X + step; x < r.Right; x += step)
                    for (double y = r.Y + step; y < r.Bottom; y += step)
                        dc.DrawEllipse(sb, null, new Point(x, y), 1.6, 1.6);
                break;
            case "lined": // wide ruled, 1.5× grid spacing
                // At height 1080, rules are 81 apart, with the first one 81 below the top.
                for (double y = r.Y + step * 1.5; y < r.Bottom; y += step * 1.5)
                    dc.DrawLine(p, new Point(r.X, y), new Point(r.Right, y));
                break;
            case "music":
                for (double top = r.Y + step * 2; top < r.Bottom - step * 3; top += step * 3)
                    for (int i = 0; i < 5; i++)
                        dc.DrawLine(p, new Point(r.X + step, top + i * step * 0.4), new Point(r.Right - step, top + i * step * 0.4));
                break;
            case "arabic": // solid baseline with dashed guide lines above and below
                var dash = new Pen(new SolidColorBrush(line), 1) { DashStyle = DashStyles.Dash };
                // Baselines repeat every three steps, with a dashed guide one step above and one
                // 0.8 step below. A baseline starts only if it lies more than one step above the
                // bottom.
                for (double y = r.Y + step * 3; y < r.Bottom - step; y += step * 3)
                { dc.DrawLine(dash, new Point(r.X, y - step), new Point(r.Right, y - step));
                  dc.DrawLine(p, new Point(r.X, y), new Point(r.Right, y));
                  dc.DrawLine(dash, new Point(r.X, y + step * 0.8), new Point(r.Right, y + step * 0.8)); }
                break;
            case "graph": // faint half-step grid + heavier axes through the centre
                // This case keeps the template's colour but uses its own alphas, 34 for the fine
                // grid and 160 for the axes, instead of 64.
                var f = new Pen(new SolidColorBrush(Color.FromArgb(34, line.R, line.G, line.B)), 1);
                for (double x = r.X; x <= r.Right; x += step / 2) dc.DrawLine(f, new Point(x, r.Y), new Point(x, r.Bottom));
                for (double y = r.Y; y <= r.Bottom; y += step / 2) dc.DrawLine(f, new Point(r.X, y), new Point(r.Right, y));
                var b = new Pen(new SolidColorBrush(Color.FromArgb(160, line.R, line.G, line.B)), 2);
                dc.DrawLine(b, new Point(r.X + r.Width / 2, r.Y), new Point(r.X + r.Width / 2, r.Bottom));
                dc.DrawLine(b, new Point(r.X, r.Y + r.Height / 2), new Point(r.Right, r.Y + r.Height / 2));
                break;
        }
    }

    // ---------- content ----------
    /// <summary>r is the full screen/export area in device pixels; objects are fractions inside.</summary>
    public static void DrawContent(DrawingContext dc, Page p, Rect r, Note note)
    {
        // background images behind everything
        foreach (var o in p.Objects.Where(o => o is ImageObj io && io.IsBackground))
            DrawObject(dc, o, r, note);
        // This pass takes exactly the objects the first pass skipped, so each object is drawn
        // once. List order is kept in each pass, so later objects paint over earlier ones.
        foreach (var o in p.Objects.Where(o => !(o is ImageObj io && io.IsBackground)))
            DrawObject(dc, o, r, note);
    }

    private static void DrawObject(DrawingContext dc, PageObject o, Rect r, Note note)
    {
        switch (o)
        {
            case ImageObj io:
                if (!ImgCache.TryGetValue(io.AssetId, out var bmp))
                {
                    var a = note.GetAsset(io.AssetId);
                    bmp = a == null ? null : Decode(a.Data);
                    if (bmp != null) ImgCache[io.AssetId] = bmp;
                }
                if (bmp == null) break;
                // Fractions become absolute: X = 0.25 in a rect 1920 wide starting at 0 gives 480.
                var rr = new Rect(r.X + io.X * r.Width, r.Y + io.Y * r.Height, io.W * r.Width, io.H * r.Height);
                // Rotation is in degrees about the image centre, and the Pop below undoes the Push
                // only when one was made.
                if (io.Rotation != 0)
                    dc.PushTransform(new RotateTransform(io.Rotation, rr.X + rr.Width/2, rr.Y + rr.Height/2));
                dc.DrawImage(bmp, rr);
                if (io.Rotation != 0) dc.Pop();
                break;
            case TextObj tx: DrawText(dc, tx, r); break;
            case StrokeObj s: DrawStroke(dc, s, r); break;
        }
    }

    /// <summary>Pixels per DIP used for text layout; set by the host.</summary>
    public static double Ppd = 1.0;
    /// <summary>Draws a text object, applying its rotation.</summary>
    public static void DrawText(DrawingContext dc, TextObj t, Rect r)
    {
        var rect = new Rect(r.X + t.X*r.Width, r.Y + t.Y*r.Height, t.W*r.Width, t.H*r.Height);
        if (t.Rotation != 0)
            dc.PushTransform(new RotateTransform(t.Rotation, rect.X + rect.Width/2, rect.Y + rect.Height/2));
        // The finally keeps Push and Pop balanced even if drawing throws.
        try { DrawTextBody(dc, t, rect, r); }
        finally { if (t.Rotation != 0) dc.Pop(); }
    }

    /// <summary>Body of text drawing (no rotation handling).</summary>
    private static void DrawTextBody(DrawingContext dc, TextObj t, Rect box, Rect r)
    {
        if (t.Sticky)
        {
            // sticky note: rounded card behind dark text.
            dc.DrawRoundedRectangle(Theme.BrushOf(t.Fill), null, box, 6, 6);
            // Rect is a struct, so the inset (8 each side, 6 top and bottom) changes only this
            // local copy, moving the text inside the card.
            box.Inflate(-8, -6);
        }
        if (string.IsNullOrEmpty(t.Text)) return;
        // Any character in U+0600–U+06FF makes the whole text flow right-to-left.
        bool rtl = t.Text.Any(c => c >= 0x0600 && c <= 0x06FF);
        // The font size is given per 1080 of page height: size 40 on a page 540 high draws at 20.
        // Only sticky text is held to the box height.
        var ft = new FormattedText(t.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new Typeface(Theme.Ui, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), t.FontSize * r.Height / 1080.0, Theme.BrushOf(t.Sticky ? "#FF222222" : t.Color),
            Ppd)
        { MaxTextWidth = Math.Max(10, box.Width), MaxTextHeight = t.Sticky ? Math.Max(10, box.Height) : 100000, Trimming = TextTrimming.None };
        dc.DrawText(ft, new Point(box.X, box.Y));
    }

    /// <summary>Turns a text object into pen strokes: one closed stroke per glyph outline
    /// plus horizontal scanline strokes filling the glyphs. Sticky notes give no strokes.</summary>
    public static List<StrokeObj> TextToStrokes(TextObj t, double aspect)
    {
        // Sticky notes and blank text give an empty list.
        var res = new List<StrokeObj>();
        if (string.IsNullOrWhiteSpace(t.Text) || t.Sticky) return res;
        // Aspect is clamped to at least 0.2. FontSize is used unscaled because this page is
        // already 1080 high, matching DrawText at that height.
        const double PH = 1080; double PW = PH * Math.Max(0.2, aspect);
        var box = new Rect(t.X * PW, t.Y * PH, t.W * PW, t.H * PH);
        bool rtl = t.Text.Any(c => c >= 0x0600 && c <= 0x06FF);
        Geometry g = new FormattedText(t.Text, System.Globalization.CultureInfo.CurrentUICulture,
            rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, new Typeface(Theme.Ui, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            t.FontSize, Brushes.Black, Ppd) { MaxTextWidth = Math.Max(10, box.Width), MaxTextHeight = 100000, Trimming = TextTrimming.None }
            .BuildGeometry(new Point(box.X, box.Y));
        // The rotation goes on a clone, about the box centre, matching how DrawText rotates.
        if (t.Rotation != 0) { g = g.Clone(); g.Transform = new RotateTransform(t.Rotation, box.X + box.Width/2, box.Y + box.Height/2); }
        // Flattening to 0.2 units leaves only straight pieces, and the loop below collects just
        // PolyLine and Line segments.
        var pg = g.GetFlattenedPathGeometry(0.2, ToleranceType.Absolute);
        var seg = new List<(Point A, Point B)>();           // edges for the scanline fill
        var rings = new List<List<Point>>();                // closed glyph outlines
        foreach (var fig in pg.Figures)
        {
            var pts = new List<Point> { fig.StartPoint };
            foreach (var s in fig.Segments)
                if (s is PolyLineSegment pl) pts.AddRange(pl.Points);
                else if (s is LineSegment ls) pts.Add(ls.Point);
            for (int j = 0; j < pts.Count; j++)
            {
                // The modulo adds the closing edge from the last point back to the first.
                var a = pts[j]; var b = pts[(j + 1) % pts.Count];
                // Horizontal edges never cross a scanline, and keeping them would divide by zero
                // in the intersection below.
                if (Math.Abs(a.Y - b.Y) > 1e-9) seg.Add((a, b));
            }
            rings.Add(pts);
        }
        // With no sloped edges, the method returns an empty list before any outline strokes are
        // made.
        if (seg.Count == 0) return res;

        // For FontSize 60: spacing 1, fill width 1.6 (so neighbouring scanlines overlap) and
        // outline width max(0.8, 1.33) = 1.33.
        double traceW = Math.Max(0.6, t.FontSize / 60.0);        // scanline spacing
        double glyphW = traceW * 1.6;                            // scanline stroke width
        double outlineW = Math.Max(0.8, t.FontSize / 45.0);      // outline stroke width

        // outlined glyph rings → each closed ring is one stroke
        foreach (var ring in rings)
        {
            if (ring.Count < 2) continue;
            // Points go back to page fractions, and repeating the first point closes the ring.
            var pts = ring.Select(q => new Pt(q.X / PW, q.Y / PH)).ToList();
            pts.Add(pts[0]);
            res.Add(new StrokeObj { Color = t.Color, Width = outlineW, Tool = ToolKind.Pen, Points = pts.ToArray() });
        }

        // scanline fill inside the glyphs
        double miny = seg.Min(e => Math.Min(e.A.Y, e.B.Y)), maxy = seg.Max(e => Math.Max(e.A.Y, e.B.Y));
        double step = Math.Max(0.6, t.FontSize / 60.0);
        var xs = new List<(double x, int dir)>();
        // Offsetting by half a step keeps the first scanline off the topmost vertex.
        for (double y = miny + step / 2; y < maxy; y += step)
        {
            xs.Clear();
            foreach (var (a, b) in seg)
            {
                double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
                // The half-open range [y0, y1) counts a vertex shared by two edges only once.
                if (y < y0 || y >= y1) continue;
                // Linear interpolation gives the crossing x. Direction is +1 for an edge going
                // down the page (y rising) and -1 going up.
                xs.Add((a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y), b.Y > a.Y ? 1 : -1));
            }
            if (xs.Count < 2) continue;
            xs.Sort((p, q) => p.x.CompareTo(q.x));
            // Nonzero winding: a run opens when coverage leaves zero and closes when it returns to
            // zero, so overlapping contours merge into one run and counter-wound holes stay empty.
            int cover = 0; double runStart = 0;
            foreach (var (cx, dir) in xs)
            {
                int before = cover; cover += dir;
                if (before == 0 && cover != 0) runStart = cx;
                else if (before != 0 && cover == 0)
                {
                    // Insetting by half the stroke width keeps the round caps inside the run: a
                    // run from 10 to 20 with width 1.6 becomes 10.8 to 19.2. Narrow runs collapse
                    // to x0, which DrawStroke draws as a dot.
                    double x0 = runStart + glyphW * 0.5;
                    double x1 = Math.Max(x0, cx - glyphW * 0.5);
                    res.Add(new StrokeObj { Color = t.Color, Width = glyphW, Tool = ToolKind.Pen,
                        Points = new[] { new Pt(x0 / PW, y / PH), new Pt(x1 / PW, y / PH) } });
                }
            }
        }
        return res;
    }

    /// <summary>Size of the text laid out on a single line, with padding, as fractions of
    /// the page width and height.</summary>
    public static (double W, double H) MeasureLine(TextObj t, double aspect)
    {
        bool rtl = t.Text.Any(c => c >= 0x0600 && c <= 0x06FF);
        var ft = new FormattedText(string.IsNullOrEmpty(t.Text) ? " " : t.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, new Typeface(Theme.Ui, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            t.FontSize, Brushes.Black, Ppd);
        // No MaxTextWidth is set, so the text stays on one line. Adding 16 wide and 6 high of
        // padding, a width of 200 at aspect 16/9 gives 216 / 1920 = 0.1125. Empty text is measured
        // as a space, so the height is never zero.
        return ((ft.WidthIncludingTrailingWhitespace + 16) / (1080 * aspect), (ft.Height + 6) / 1080);
    }

    public static TextObj FitText(TextObj t, double aspect)
    {
        const double PH = 1080; double PW = PH * aspect;
        double padH = t.Sticky ? 16 : 0;
        bool rtl = t.Text.Any(c => c >= 0x0600 && c <= 0x06FF);
        var ft = new FormattedText(string.IsNullOrEmpty(t.Text) ? " " : t.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new Typeface(Theme.Ui, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), t.FontSize, Brushes.Black, Ppd)
        { MaxTextWidth = Math.Max(20, t.W * PW - padH) };
        double need = (ft.Height + padH + 12) / PH;
        // A sticky note never shrinks below its current height, while other text may shrink to
        // 0.05 of the page. The with expression returns a copy.
        return t with { H = Math.Max(t.Sticky ? t.H : 0.05, need) };
    }

    // ---------- strokes ----------
    public static void DrawStroke(DrawingContext dc, IStrokeLike s, Rect r)
    {
        if (s.Points.Count == 0) return;
        // Width is given per 1080 of page height and is never less than one unit.
        double w = Math.Max(1, s.Width * r.Height / 1080.0);
        var col = Theme.Parse(s.Color);
        // Highlighters are drawn at alpha 112 with flat caps.
        if (s.Tool == ToolKind.Highlighter) col = Color.FromArgb(112, col.R, col.G, col.B);
        var brush = new SolidColorBrush(col);
        Point P(int i) => new(r.X + s.Points[i].X * r.Width, r.Y + s.Points[i].Y * r.Height);
        // A single point, or points all within 0.0008 of the first, draws a dot whose diameter is
        // the stroke width.
        if (s.Points.Count < 2 || s.Points.All(p => Math.Abs(p.X - s.Points[0].X) < 0.0008 && Math.Abs(p.Y - s.Points[0].Y) < 0.0008))
        { dc.DrawEllipse(brush, null, P(0), w / 2, w / 2); return; }
        var pen = new Pen(brush, w)
        {
            StartLineCap = s.Tool == ToolKind.Highlighter ? PenLineCap.Flat : PenLineCap.Round,
            EndLineCap = s.Tool == ToolKind.Highlighter ? PenLineCap.Flat : PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            c.BeginFigure(P(0), false, false);
            int n = s.Points.Count;
            // Two-point strokes and shapes are drawn as straight segments. Otherwise each inner
            // point becomes a curve control point, with the curve ending at the midpoint to the
            // next point. The line passes through the first and last points but only near the
            // inner ones.
            if (n == 2 || s.Shape != null) { for (int i = 1; i < n; i++) c.LineTo(P(i), true, true); }
            else
            {
                // quadratic mid-point smoothing
                for (int i = 1; i < n - 1; i++)
                {
                    var mid = new Point((P(i).X + P(i + 1).X) / 2, (P(i).Y + P(i + 1).Y) / 2);
                    c.QuadraticBezierTo(P(i), mid, true, true);
                }
                c.LineTo(P(n - 1), true, true);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    /// <summary>Render one page into a bitmap of the given pixel size (screen or export).</summary>
    public static RenderTargetBitmap Render(Note n, Page p, int pxW, int pxH, double dpi = 96)
    {
        // For 1920 px at 192 dpi, the page is 960 units wide and is drawn at twice that scale,
        // filling all 1920 px.
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            // The bitmap scales what is drawn by dpi/96, so the page is drawn that much smaller.
            var rect = new Rect(0, 0, pxW * 96 / dpi, pxH * 96 / dpi);
            // The background comes first so that the content paints over it.
            DrawBackground(dc, n, p, rect);
            DrawContent(dc, p, rect, n);
        }
        // The bitmap is pxW by pxH pixels whatever the dpi, and the page fills it.
        var rtb = new RenderTargetBitmap(pxW, pxH, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(vis);
        rtb.Freeze();
        return rtb;
    }

    public static byte[] ToPng(BitmapSource bmp)
    {
        var enc = new PngBitmapEncoder();
        // Writes a single-frame PNG, and ToArray returns the encoded bytes.
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
