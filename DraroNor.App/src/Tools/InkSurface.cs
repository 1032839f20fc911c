/*
 * Draws ink from mouse and touch and keeps finished strokes in `_inks`, each shown by its own
 * DrawingVisual, while strokes in progress live in `_live`, keyed 0 for the mouse and 100 plus the
 * device id for touch. Down, Move and Up drive a live stroke: a drawing stroke redraws its visual
 * on each move, while an erasing stroke calls Rub, which removes or splits the strokes it hits and
 * rebuilds the visuals. Before each change, a copy of the whole stroke list is pushed for Undo.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DraroNor.App.Tools;

/// <summary>
/// Lightweight ink overlay: pen, marker and eraser strokes from mouse and touch, with undo.
/// A large touch contact can act as a hand eraser.
/// </summary>
public sealed class InkSurface : FrameworkElement
{
    public LiveTool Tool = LiveTool.Pen;
    public Color Colour = Theme.Parse("#FFE53935");
    public bool PartErase;

    /// <summary>
    /// Finished strokes in draw order; after Rebuild, visual i draws `_inks[i]`.
    /// </summary>
    private readonly List<LiveInk> _inks = new();
    /// <summary>
    /// Each entry is a full copy of `_inks` taken before one change, so Undo restores it whole.
    /// </summary>
    private readonly Stack<List<LiveInk>> _undo = new();
    private readonly VisualCollection _visuals;

    public InkSurface()
    {
        _visuals = new VisualCollection(this);
    }

    public IReadOnlyList<LiveInk> Inks => _inks;

    protected override int VisualChildrenCount => _visuals.Count;
    protected override Visual GetVisualChild(int i) => _visuals[i];
    protected override HitTestResult? HitTestCore(PointHitTestParameters p) => new PointHitTestResult(this, p.HitPoint);

    /// <summary>
    /// Replaces all strokes and drops the undo history, so Undo cannot step back past a load.
    /// </summary>
    public void Load(List<LiveInk> inks)
    {
        Cancel();
        _undo.Clear();
        _inks.Clear();
        _inks.AddRange(inks);
        Rebuild();
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        Cancel();
        var prev = _undo.Pop();
        _inks.Clear();
        _inks.AddRange(prev);
        Rebuild();
    }

    public void Clear()
    {
        if (_inks.Count == 0) return;
        Cancel();
        // The snapshot is pushed before clearing, so Undo brings the strokes back.
        _undo.Push(_inks.ToList());
        _inks.Clear();
        Rebuild();
    }

    /// <summary>
    /// Cut marks that this erase gesture has already pushed its one undo snapshot.
    /// </summary>
    private sealed class Live
    {
        public List<Point> Pts = new();
        public DrawingVisual V = new();
        public bool Erase;
        public double Radius;
        public bool Cut;
    }

    private readonly Dictionary<int, Live> _live = new();

    private void Cancel() => _live.Clear();

    /// <summary>
    /// Finished strokes are added first and live drawing strokes last, so ink in progress stays on
    /// top.
    /// </summary>
    private void Rebuild()
    {
        _visuals.Clear();
        foreach (var k in _inks)
        {
            var d = new DrawingVisual();
            Draw(d, k.Points, k.Colour, k.Width, k.Marker);
            _visuals.Add(d);
        }
        foreach (var l in _live.Values)
            if (!l.Erase) _visuals.Add(l.V);
    }

    private static void Draw(DrawingVisual v, IReadOnlyList<Point> pts, Color c, double width, bool marker)
    {
        using var dc = v.RenderOpen();
        if (pts.Count == 0) return;
        // Marker ink is redrawn with alpha 112 of 255, so strokes under it show through.
        if (marker) c = Color.FromArgb(112, c.R, c.G, c.B);
        var b = new SolidColorBrush(c);
        b.Freeze();
        if (pts.Count == 1)
        {
            // A single point becomes a dot whose diameter is the stroke width.
            dc.DrawEllipse(b, null, pts[0], width / 2, width / 2);
            return;
        }
        var cap = marker ? PenLineCap.Flat : PenLineCap.Round;
        var pen = new Pen(b, width) { StartLineCap = cap, EndLineCap = cap, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        var g = new StreamGeometry();
        using (var sc = g.Open())
        {
            // The figure is neither filled nor closed, so only the pen outline is drawn.
            sc.BeginFigure(pts[0], false, false);
            sc.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private double PenWidth => Tool == LiveTool.Marker ? 22 : 4;

    internal void Down(int id, Point p, double eraseRadius)
    {
        if (_live.ContainsKey(id)) return;
        // A touch that passes a radius above zero is a hand eraser; the Eraser tool uses radius
        // 18.
        var l = new Live { Erase = eraseRadius > 0 || Tool == LiveTool.Eraser, Radius = eraseRadius > 0 ? eraseRadius : 18 };
        _live[id] = l;
        l.Pts.Add(p);
        if (l.Erase)
        {
            Rub(l, p);
            return;
        }
        _visuals.Add(l.V);
        Draw(l.V, l.Pts, Colour, PenWidth, Tool == LiveTool.Marker);
    }

    internal void Move(int id, Point p)
    {
        if (!_live.TryGetValue(id, out var l)) return;
        // Moves shorter than about 0.77 px (the square root of 0.6) add no point.
        if ((p - l.Pts[^1]).LengthSquared < 0.6) return;
        l.Pts.Add(p);
        if (l.Erase)
        {
            Rub(l, p);
            return;
        }
        Draw(l.V, l.Pts, Colour, PenWidth, Tool == LiveTool.Marker);
    }

    internal void Up(int id)
    {
        // An erase gesture leaves no ink, because Rub has already made its changes.
        if (!_live.Remove(id, out var l)) return;
        if (l.Erase) return;
        _undo.Push(_inks.ToList());
        _inks.Add(new LiveInk(l.Pts.ToArray(), Colour, PenWidth, Tool == LiveTool.Marker));
        // the visual already shows the stroke; keep it as a child
        if (_visuals.IndexOf(l.V) != _inks.Count - 1) Rebuild();
    }

    private void Rub(Live l, Point p)
    {
        bool hit = false;
        // The loop walks backwards, so RemoveAt and InsertRange at i never shift strokes not yet
        // checked.
        for (int i = _inks.Count - 1; i >= 0; --i)
        {
            var k = _inks[i];
            // The reach includes half the stroke width: radius 18 and width 4 give r = 20, r2 =
            // 400.
            double r = l.Radius + k.Width / 2, r2 = r * r;
            bool h = false;
            if (k.Points.Length == 1) h = (k.Points[0] - p).LengthSquared <= r2;
            for (int j = 1; j < k.Points.Length && !h; ++j) h = Dist2(p, k.Points[j - 1], k.Points[j]) <= r2;
            if (!h) continue;
            if (!hit && !l.Cut)
            {
                _undo.Push(_inks.ToList());
                l.Cut = true;
            }
            hit = true;
            _inks.RemoveAt(i);
            // Any pieces go back at the same index, so the stroke's place in the drawing order is
            // kept.
            if (PartErase) _inks.InsertRange(i, Cut(k, p, r));
        }
        if (hit) Rebuild();
    }

    // remove the part under the eraser, keeping the runs of the stroke outside it
    private static List<LiveInk> Cut(LiveInk k, Point p, double r)
    {
        var left = new List<LiveInk>();
        if (k.Points.Length < 2) return left;
        // Each segment gains evenly spaced points: with r = 20 the step is 6.67, so a 20 px
        // segment gets n = 2 points, at 1/3 and 2/3.
        double step = Math.Max(1.5, r / 3);
        var pts = new List<Point> { k.Points[0] };
        for (int i = 1; i < k.Points.Length; ++i)
        {
            var a = k.Points[i - 1];
            var b = k.Points[i];
            int n = (int)((b - a).Length / step);
            for (int s = 1; s <= n; ++s) pts.Add(a + (b - a) * (s / (double)(n + 1)));
            pts.Add(b);
        }
        var run = new List<Point>();
        void End()
        {
            if (run.Count >= 2) left.Add(new LiveInk(run.ToArray(), k.Colour, k.Width, k.Marker));
            run = new List<Point>();
        }
        double r2 = r * r;
        foreach (var q in pts)
        {
            // A point inside the eraser circle ends the current run; End drops runs of fewer than
            // two points.
            if ((q - p).LengthSquared <= r2) End();
            else run.Add(q);
        }
        End();
        return left;
    }

    /// <summary>
    /// Returns the squared distance from p to segment ab, or to a when the segment has almost no
    /// length.
    /// </summary>
    private static double Dist2(Point p, Point a, Point b)
    {
        var ab = b - a;
        double l2 = ab.LengthSquared;
        if (l2 < 1e-9) return (p - a).LengthSquared;
        // Vector.Multiply gives the dot product; clamping t to 0..1 keeps the nearest point on the
        // segment.
        double t = Math.Clamp(Vector.Multiply(p - a, ab) / l2, 0, 1);
        return (p - (a + ab * t)).LengthSquared;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Mouse events raised from a touch are skipped, and so is mouse input within 500 ms of any
        // touch event.
        if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch) return; // Touch handler owns it
        if (_live.Keys.Any(k => k != 0) || Environment.TickCount64 - _lastTouch < 500) return; // a touch stroke is live / just ended
        CaptureMouse();
        Down(0, e.GetPosition(this), 0);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) Move(0, e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        Move(0, e.GetPosition(this));
        Up(0);
        ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture commits the mouse stroke as if the button were released.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) => Up(0);

    long _lastTouch;

    protected override void OnTouchDown(TouchEventArgs e)
    {
        e.Handled = true;
        _lastTouch = Environment.TickCount64;
        // a touch drops any live mouse stroke; the touch handler owns the input from here
        if (_live.Remove(0, out var l))
        {
            _visuals.Remove(l.V);
            ReleaseMouseCapture();
        }
        var t = e.GetTouchPoint(this);
        // The pixels-per-centimetre value is held at 1 or more, so the division below cannot be by
        // zero.
        double pxPerCm = Math.Max(1, InstrumentLayer.PxPerCm);
        // The contact's larger side in millimetres: 300 px at 40 px/cm gives 75 mm.
        double mm = Math.Max(t.Bounds.Width, t.Bounds.Height) / pxPerCm * 10;
        double r = 0;
        // Contacts over 200 mm are ignored outright.
        if (mm > 200) return;
        // The eraser radius is half the contact plus 3 mm, turned into pixels: 60 mm at 40 px/cm
        // gives (30 + 3) / 10 × 40 = 132 px.
        if (Svc.Settings.HandEraser && mm >= Svc.Settings.HandEraserMm) r = (mm / 2 + 3) / 10 * pxPerCm;
        else if (!Svc.Settings.HandEraser && mm > 45) return;
        e.TouchDevice.Capture(this);
        // The 100 offset keeps touch keys apart from the mouse key 0 for device ids above -100.
        Down(100 + e.TouchDevice.Id, t.Position, r);
    }

    protected override void OnTouchMove(TouchEventArgs e)
    {
        e.Handled = true;
        _lastTouch = Environment.TickCount64;
        Move(100 + e.TouchDevice.Id, e.GetTouchPoint(this).Position);
    }

    protected override void OnTouchUp(TouchEventArgs e)
    {
        e.Handled = true;
        _lastTouch = Environment.TickCount64;
        Up(100 + e.TouchDevice.Id);
        // Capture is released after Up, so the stroke is already committed when OnLostTouchCapture
        // calls Up and finds nothing.
        e.TouchDevice.Capture(null);
    }

    /// <summary>
    /// A lost capture commits the touch stroke the same way a lift does.
    /// </summary>
    protected override void OnLostTouchCapture(TouchEventArgs e) => Up(100 + e.TouchDevice.Id);
}
