using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DraroNor.App.Rendering;
using DraroNor.App.Tools;
using DraroNor.Core;
using DraroNor.Core.Model;
using DraroNor.Core.Input;

namespace DraroNor.App.Controls;

public sealed class BoardView : FrameworkElement
{
    public int Board { get; }
    public bool ReadOnly { get; set; }
    public Action? Touched;

    private readonly VisualCollection _children;
    private readonly DrawingVisual _bg = new();
    private readonly DrawingVisual _live = new();
    private readonly BoardController _c;

    // multi-touch: each active pointer id has its own in-flight stroke
    private readonly HashSet<int> _touches = [];
    private readonly Dictionary<int, long> _touchStart = [];

    // laser feedback
    private Point? _laser;
    // hand-eraser footprint {centre, radius}
    private (Point at, double r)? _hand;

    public double Zoom { get; private set; } = 1.0;
    public static bool NavMode { get; set; }
    public event Action? ViewChanged;
    private readonly Dictionary<int, Point> _navTouch = [];
    private (Rect r, bool ball)? _footprint;

    // press-and-hold → shape
    private readonly Dictionary<int, DispatcherTimer> _holds = [];
    private readonly Dictionary<int, Point> _holdPt = [];
    private readonly Dictionary<int, (Point a, Point b)> _edges = [];   // per-pointer physical edge while tracking
    private long _mouseStart;
    private long _lastTouch;

    // measurement labels linger after the stroke, then vanish
    private IReadOnlyList<MeasureLabel>? _linger;
    private long _lingerUntil;
    private readonly DispatcherTimer _lingerTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    // while two labels show, a committed stroke does not replace them
    private long _splitUntil;
    private double _moveContact;

    private readonly Dictionary<int, BoardView> _route = [];
    private static readonly List<BoardView> Views = [];

    private void ShowLinger(IReadOnlyList<MeasureLabel> labels, double seconds)
    {
        _linger = labels;
        _lingerUntil = Environment.TickCount64 + (long)(seconds * 1000);
        // A multi-label measurement blocks single-label replacement for 800 ms from now:
        // _lingerUntil minus the full duration is the current tick, so the guard ends at now + 800
        // rather than at the end of the linger.
        if (labels.Count > 1) _splitUntil = _lingerUntil - (long)(seconds * 1000) + 800;
        _lingerTimer.Start();
        RedrawLive();
    }

    // page size in cm at the current zoom/pan, for the measurements.
    public (double wcm, double hcm) PageCm()
    {
        // PxPerCm is floored at 1 so the division can never go through zero.
        double px = Math.Max(1, InstrumentLayer.PxPerCm);
        return (ActualWidth * Zoom / px, ActualHeight * Zoom / px);
    }

    // pills for the live pen stroke + lingering label
    private void DrawMeasure(DrawingContext dc)
    {
        if (!Svc.Settings.ShowMeasure) return;
        var (wcm, hcm) = PageCm();

        // live: still drawing with the pen
        foreach (var st in _c.LiveStrokes(Board))
        {
            if (st.Tool != ToolKind.Pen || st.Points.Count < 2) continue;
            // A shape that is neither set nor straight gives null and is skipped on the next line.
            string? shape = st.Shape ?? (ShapeMeasure.IsStraight(st.Points, _c.BoardAspect) ? "line" : null);
            if (shape == null) continue;
            MeasureLabel? m = null;
            // A measurement failure is logged and skipped, so one bad stroke cannot break the live
            // redraw.
            try { m = ShapeMeasure.For(shape, st.Points, wcm, hcm); }
            catch (Exception ex) { Svc.Log($"measure: {ex.GetType().Name}"); }
            if (m != null) DrawPill(dc, m, false);
        }

        // linger: after the pen lifted
        if (_linger != null) foreach (var m in _linger) DrawPill(dc, m, _linger.Count > 1);
    }

    private void DrawPill(DrawingContext dc, MeasureLabel m, bool centred)
    {
        var ft = new FormattedText(m.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"), Math.Clamp(ActualHeight / 38.0, 20, 34),
            Brushes.White, 1.0);
        double x = m.At.X * ActualWidth - ft.Width / 2;
        // Centred labels, used when two or more show, sit on their point. A single label floats 22
        // px above it.
        double y = m.At.Y * ActualHeight + (centred ? -ft.Height / 2 : -ft.Height - 22);
        // The Math.Max keeps the upper bound at least 8, so Clamp does not throw when the text is
        // wider than the view.
        x = Math.Clamp(x, 8, Math.Max(8, ActualWidth - ft.Width - 24));
        y = Math.Clamp(y, 8, Math.Max(8, ActualHeight - ft.Height - 16));
        // dark fill so the white type reads on the board's light background too
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(230, 17, 24, 39)),
            new Pen(Theme.Accent, 2),
            new Rect(x - 12, y - 6, ft.Width + 24, ft.Height + 12), 12, 12);
        dc.DrawText(ft, new Point(x, y));
    }

    // the board under a view point — this one, or another visible,
    // writable board in the same window.
    private BoardView? ViewAt(Point p)
    {
        // Only the x range is tested, so any point within this view's width counts as this board,
        // whatever its y.
        if (p.X >= 0 && p.X <= ActualWidth) return this;
        var win = Window.GetWindow(this);
        foreach (var v in Views)
        {
            if (ReferenceEquals(v, this) || v.ReadOnly || !v.IsVisible || Window.GetWindow(v) != win) continue;
            var pv = TranslatePoint(p, v);
            if (pv.X >= 0 && pv.X <= v.ActualWidth) return v;
        }
        return null;
    }

    private void SendMove(int pointer, Point p)
    {
        // once a stroke is open on the other monitor, it keeps it.
        BoardView tracked = _route.TryGetValue(pointer, out var r) ? r : this;

        // Cross-board hand-off needs exactly two boards, unzoomed views on both sides, and a
        // non-eraser tool. Otherwise the stroke stays on its own board.
        if (_c.BoardCount == 2 && _c.Tool != ToolKind.Eraser && Zoom == 1.0)
        {
            var to = ViewAt(p);
            if (to != null && to.Zoom == 1.0 && !ReferenceEquals(to, tracked))
            {
                // The hand-off closes the stroke on the old board, then opens a new one on the
                // target. Hold and edge state are dropped so snapping does not carry across.
                var a1 = TranslatePoint(p, tracked);
                (double ax1, double ay1) = tracked.Norm(a1);
                Svc.Pointer.Up(tracked.Board, ax1, ay1, pointer);
                StopHold(pointer);
                _edges.Remove(pointer);
                var o = TranslatePoint(p, to);
                double oy = to.Norm(o).Item2;
                // The aspect is switched to the target board before Down so the new stroke is
                // shaped for that board's proportions.
                _c.BoardAspect = to.ActualWidth / Math.Max(1, to.ActualHeight);
                // The x on the new board is pinned to its near edge, 0 or 1, by which half the
                // point lands in, so the continued stroke starts at the border it crossed.
                Svc.Pointer.Down(to.Board, o.X < to.ActualWidth / 2 ? 0 : 1, oy, pointer);
                // The route is remembered, so later moves and the Up go to the target board even
                // if the pointer drifts back.
                _route[pointer] = tracked = to;
            }
        }

        if (ReferenceEquals(tracked, this))
        {
            (double ax, double ay) = Norm(SnapEdge(p, false, pointer));
            Svc.Pointer.Move(Board, ax, ay, pointer, _moveContact);
            ArmHold(pointer, p);
        }
        else
        {
            (double cx, double cy) = tracked.Norm(TranslatePoint(p, tracked));
            Svc.Pointer.Move(tracked.Board, cx, cy, pointer, _moveContact);
        }
    }

    private void SendUp(int pointer, Point p)
    {
        BoardView tracked = _route.TryGetValue(pointer, out var r) ? r : this;
        _route.Remove(pointer);
        StopHold(pointer);
        if (ReferenceEquals(tracked, this))
        {
            (double ax, double ay) = Norm(SnapEdge(p, false, pointer));
            Svc.Pointer.Up(Board, ax, ay, pointer);
        }
        else
        {
            (double cx, double cy) = tracked.Norm(TranslatePoint(p, tracked));
            Svc.Pointer.Up(tracked.Board, cx, cy, pointer);
        }
        _edges.Remove(pointer);
    }

    // a palm contact arrives as a *native* touch first; ours is dropped
    // by the touch filter instead of being treated as a second pen (which joined strokes)
    private void DropDuplicateContact()
    {
        if (ReadOnly || !Svc.Settings.FilterBoardTouch) return;
        long now = Environment.TickCount64;
        // Only contacts that began under 160 ms ago count as the duplicate of the native contact.
        // Older ones are real strokes and stay open.
        foreach (int id in _touchStart.Where(k => now - k.Value < 160).Select(k => k.Key).ToList())
        {
            _touchStart.Remove(id);
            if (_touches.Remove(id))
            {
                // Touch pointers are offset by 100 so they never collide with the mouse (0) or its
                // 50 + Board key.
                StopHold(100 + id);
                _edges.Remove(100 + id);
                _c.CancelPointer(100 + id);
            }
        }
        if (IsMouseCaptured && now - _mouseStart < 160)
        {
            StopHold(0);
            _edges.Remove(0);
            // The mouse stroke is cancelled under 50 + Board, the key KeyOf gives pointer 0, so
            // this matches what the controller holds for the mouse.
            _c.CancelPointer(50 + Board);
            ReleaseMouseCapture();
        }
        RedrawLive();
    }

    public BoardView(int board, BoardController c)
    {
        Board = board;
        _c = c;
        _children = new VisualCollection(this) { _bg, _live };
        ClipToBounds = true;
        Cursor = Cursors.Pen;
        SnapsToDevicePixels = true;
        IsManipulationEnabled = false;     // we read raw touch ourselves
        c.Laser += OnLaser;
        c.EraserFootprint += (int b, double x, double y, double hx, double hy) =>
        {
            if (b != Board) return;
            // The extents come as half-sizes in page fractions. Example: hx 0.05 on a 1000 px view
            // gives a 100 px wide box centred at x.
            _footprint = hx > 0 && hy > 0 ? (new Rect((x - hx) * ActualWidth, (y - hy) * ActualHeight,
                2 * hx * ActualWidth, 2 * hy * ActualHeight), true) : null;
            if (_footprint.HasValue)
            {
                _hand = null;                   // mutually exclusive indicators
            }
            RedrawLive();
        };
        c.HandErasing += (int b, double x, double y, double r) =>
        {
            if (b != Board) return;
            _hand = r > 0 ? (new Point(x * ActualWidth, y * ActualHeight), r * ActualHeight) : null;
            RedrawLive();
        };
        // pills as the stroke is drawn
        c.Measured += (int b, IReadOnlyList<MeasureLabel> labels) =>
        { if (b != Board) return; ShowLinger(labels, 6); };
        // enough for the lingering fade once the stroke is committed
        c.StrokeCommitted += (int b, StrokeObj st) =>
        {
            // A commit inside the split window is dropped, so the two labels from Measured stay up
            // instead of being replaced by one pill for the committed shape.
            if (b != Board || !Svc.Settings.ShowMeasure || st.Shape == null || Environment.TickCount64 < _splitUntil) return;
            var (wcm, hcm) = PageCm();
            var m = ShapeMeasure.For(st.Shape, st.Points, wcm, hcm);
            if (m != null) ShowLinger(new[] { m }, 4);
        };
        _lingerTimer.Tick += (_, _) =>
        {
            if (Environment.TickCount64 >= _lingerUntil)
            {
                _lingerTimer.Stop();
                _linger = null;
                RedrawLive();
            }
        };
        // The static service event is held only while the view is loaded, so a closed window's
        // views are released and no longer called.
        Loaded += (_, _) => { if (!Views.Contains(this)) { Views.Add(this); Svc.BoardContactStarted += DropDuplicateContact; } };
        Unloaded += (_, _) => { Views.Remove(this); Svc.BoardContactStarted -= DropDuplicateContact; };
    }

    private void OnLaser(int board, InkEvent e)
    {
        if (board != Board) return;
        _laser = e.Kind == InkKind.Up ? null : new Point(e.X * ActualWidth, e.Y * ActualHeight);
        RedrawLive();
    }

    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];

    protected override void OnRenderSizeChanged(SizeChangedInfo i)
    {
        base.OnRenderSizeChanged(i);
        // Board (HID) pens never pass through the view's own Down, so the page shape is handed on here too.
        if (ActualWidth >= 1 && ActualHeight >= 1) _c.BoardAspect = ActualWidth / ActualHeight;
        if (Zoom > 1) ApplyView();      // recompute the pivot for the new size
        Redraw();
    }

    private Rect R => new(0, 0, ActualWidth, ActualHeight);

    // ---- Zoom & pan (nav mode) ------------------------------------------------
    // Zoom/pan is a view transform over the live page — the stroke model stays
    // untouched. _pan is the page fraction at the view's top-left (page pixels are
    // 0..1 in every object). Page mode (NavMode off) leaves all input unchanged.

    private Point _pan;                       // top-left corner, page fractions
    private Point _navLast;
    private bool _navMouse;

    private void ApplyView()
    {
        Zoom = Math.Clamp(Zoom, 1.0, 4.0);
        // The pan is clamped so the visible window, 1/Zoom of the page, stays inside 0..1.
        // Example: at Zoom 2 the pan stays within 0..0.5.
        _pan = new Point(Math.Clamp(_pan.X, 0, 1 - 1 / Zoom), Math.Clamp(_pan.Y, 0, 1 - 1 / Zoom));
        // Near-1 zoom snaps to exactly 1 with no transform, so floating drift cannot leave a tiny
        // residual scale or offset.
        if (Zoom <= 1.0001)
        {
            Zoom = 1; _pan = new Point(0, 0);
            _bg.Transform = null; _live.Transform = null;
        }
        else
        {
            var t = new TransformGroup();
            t.Children.Add(new ScaleTransform(Zoom, Zoom));
            // The translation is in zoomed pixels because it is applied after the scale. Example:
            // pan 0.25 at zoom 2 on a 1000 px width gives -500.
            t.Children.Add(new TranslateTransform(-_pan.X * ActualWidth * Zoom, -_pan.Y * ActualHeight * Zoom));
            _bg.Transform = t; _live.Transform = t;
        }
        ViewChanged?.Invoke();
    }

    public void ResetView() { Zoom = 1; _pan = new Point(0, 0); ApplyView(); }

    // step-zoom about a view point (keeps that point fixed on screen)
    public void ZoomAt(Point at, double factor)
    {
        double w = Math.Max(1, ActualWidth), h = Math.Max(1, ActualHeight);
        // This is the page fraction under the cursor before zooming. The pan is then solved so the
        // same fraction stays under the cursor after zooming.
        double pageX = _pan.X + at.X / w / Zoom, pageY = _pan.Y + at.Y / h / Zoom;
        Zoom = Math.Clamp(Zoom * factor, 1.0, 4.0);
        _pan = new Point(pageX - at.X / w / Zoom, pageY - at.Y / h / Zoom);
        ApplyView();
    }

    public void ZoomStep(double factor) => ZoomAt(new Point(ActualWidth / 2, ActualHeight / 2), factor);
    public void PanBy(Vector d)
    {
        if (Zoom <= 1) return;
        // The drag is converted from view pixels to page fractions. Dragging right moves the pan
        // left, so the content follows the finger.
        _pan = new Point(_pan.X - d.X / Math.Max(1, ActualWidth) / Zoom, _pan.Y - d.Y / Math.Max(1, ActualHeight) / Zoom);
        ApplyView();
    }

    // a page fraction / view point, in this board's pixels
    public (double px, double py) PageToView(double px, double py)
        => ((px - _pan.X) * Zoom * ActualWidth, (py - _pan.Y) * Zoom * ActualHeight);

    public (double fx, double fy) FracToPage(double fx, double fy)
        => (Math.Clamp(_pan.X + fx / Zoom, 0, 1), Math.Clamp(_pan.Y + fy / Zoom, 0, 1));

    // scroll zooms in nav mode, Ctrl+scroll zooms otherwise
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!ReadOnly && (NavMode || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
        {
            ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.15 : 1 / 1.15);
            e.Handled = true;
        }
    }

    // view point (view pixels) -> page fraction, accounting for zoom/pan
    private (double, double) Norm(Point p)
        => (Math.Clamp(_pan.X + p.X / Math.Max(1, ActualWidth) / Zoom, 0, 1),
            Math.Clamp(_pan.Y + p.Y / Math.Max(1, ActualHeight) / Zoom, 0, 1));

    public void Redraw()
    {
        if (ActualWidth < 1) return;
        using (var dc = _bg.RenderOpen())
        {
            // in split mode board 1 shows both halves side by side, with a divider.
            if (Board == 1 && _c.Split)
                for (int s = 0; s < 2; s++)
                {
                    var half = _c.HalfPage(s);
                    dc.PushClip(new RectangleGeometry(new Rect(s * R.Width / 2, 0, R.Width / 2, R.Height)));
                    PageRenderer.DrawBackground(dc, _c.Note, half, R);
                    PageRenderer.DrawContent(dc, half, R, _c.Note);
                    dc.Pop();
                }
            else
            {
                var page = _c.CurrentPage(Board);
                PageRenderer.DrawBackground(dc, _c.Note, page, R);
                PageRenderer.DrawContent(dc, page, R, _c.Note);
            }
            if (Board == 1 && _c.Split) dc.DrawLine(new Pen(Theme.Outline, 2), new Point(R.Width / 2, 0), new Point(R.Width / 2, R.Height));
        }
        RedrawLive();
    }

    public void RedrawLive()
    {
        PageMath.Aspect = _c.BoardAspect;
        using var dc = _live.RenderOpen();
        foreach (var s in _c.LiveStrokes(Board)) PageRenderer.DrawStroke(dc, s, R);
        DrawMeasure(dc);
        DrawSelection(dc);

        if (_laser is Point lp)
        {
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0x00, 0x00)), null, lp, 22, 22);
            dc.DrawEllipse(Brushes.Red, null, lp, 9, 9);
        }
        // eraser footprint: the tool's size while erasing
        if (_footprint is var (fr, _))
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)), 2) { DashStyle = DashStyles.Dash },
                fr, 6, 6);
        }
        // the hand eraser shows its footprint while touching
        if (_hand is var (hp, hr))
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)), 2) { DashStyle = DashStyles.Dash },
                hp, hr, hr);
    }

    // editor affordances, on the page the selection lives on only.
    // lasso loop + dashed frame + corner handles + rotate handle
    private void DrawSelection(DrawingContext dc)
    {
        if (_c.SelBoard != Board) return;
        var accent = Theme.Accent;

        // freehand selection shows the loop as it is drawn
        var loop = _c.LassoPoints;
        if (loop is { Count: > 1 })
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(loop[0].X * ActualWidth, loop[0].Y * ActualHeight), true, true);
                for (int i = 1; i < loop.Count; i++) ctx.LineTo(new Point(loop[i].X * ActualWidth, loop[i].Y * ActualHeight), true, false);
            }
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x22, 0x3B, 0x82, 0xF6)),
                new Pen(accent, 2) { DashStyle = DashStyles.Dash }, g);
        }

        if (!_c.HasSelection || _c.SelectionBounds is not Box b) return;
        var r = new Rect(b.X * ActualWidth, b.Y * ActualHeight,
                         Math.Max(b.W * ActualWidth, 2), Math.Max(b.H * ActualHeight, 2));
        r.Inflate(6, 6);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x14, 0x3B, 0x82, 0xF6)),
            new Pen(accent, 2) { DashStyle = DashStyles.Dash }, r);

        // an all-locked selection gets the frame but no handles
        if (_c.SelectedObjects(null).All(o => o.Locked)) return;

        // drag corners to resize (explicit affordance, no pinching)
        if (_c.CanResizeSelection)
            foreach (var corner in new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft })
                dc.DrawEllipse(Brushes.White, new Pen(accent, 3), corner, 12, 12);

        // the rotate handle, off the top edge (below it when near the canvas top),
        // joined to the frame by a stem.
        if (_c.RotateHandle() is Pt rh)
        {
            var h = new Point(rh.X * ActualWidth, rh.Y * ActualHeight);
            var joint = h.Y < r.Top ? new Point(r.Left + r.Width / 2, r.Top) : new Point(r.Left + r.Width / 2, r.Bottom);
            dc.DrawLine(new Pen(accent, 3), joint, h);
            dc.DrawEllipse(accent, new Pen(Brushes.White, 3), h, 17, 17);
            var ic = new FormattedText("\uE7AD", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe MDL2 Assets"), 17, Brushes.White, 1.0);
            dc.DrawText(ic, new Point(h.X - ic.Width / 2, h.Y - ic.Height / 2));
        }
    }

    // ---- pointer input --------------------------------------------------------

    // In nav mode, left-drag pans the view instead of drawing.
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (ReadOnly) return;
        if (NavMode)
        {
            Touched?.Invoke();
            if (e.StylusDevice == null) { _navMouse = true; _navLast = e.GetPosition(this); CaptureMouse(); }
            e.Handled = true;
            return;
        }
        // A touch also arrives as a promoted mouse press. Touch is
        // handled in OnTouchDown, so a press from a touch device, or shortly after a
        // touch, is swallowed here instead of opening a stroke that never closes.
        if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch
            || _touches.Count > 0 || Environment.TickCount64 - _lastTouch < 500) { e.Handled = true; return; }
        // The board's own touch may still be reporting this contact (Svc.BoardBusy). Do not
        // start a second stroke on top of it; that read as connected strokes.
        if (Svc.BoardBusy) { e.Handled = true; return; }
        _mouseStart = Environment.TickCount64;
        Touched?.Invoke();
        CaptureMouse();
        _c.BoardAspect = ActualWidth / Math.Max(1, ActualHeight);
        var p = e.GetPosition(this);
        (double x, double y) = Norm(SnapEdge(p, starting: true, pointer: 0));
        Svc.Pointer.Down(Board, x, y, 0);
        ArmHold(0, p);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (ReadOnly) return;
        if (_navMouse)
        {
            if (IsMouseCaptured) { var p = e.GetPosition(this); PanBy(p - _navLast); _navLast = p; }
            return;
        }
        if (!IsMouseCaptured) return;
        SendMove(0, e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (ReadOnly) return;
        if (_navMouse) { _navMouse = false; ReleaseMouseCapture(); e.Handled = true; return; }
        if (!IsMouseCaptured) return;
        SendUp(0, e.GetPosition(this));
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture lost while the button is still down (another window or dialog took the mouse):
        // the stroke is still closed so it does not stay open. After a normal up the button is
        // already released and the pen-up was sent.
        if (!_navMouse && e.LeftButton == MouseButtonState.Pressed) SendUp(0, e.GetPosition(this));
        _navMouse = false;
    }

    // multi-touch: every contact is its own pen
    protected override void OnTouchDown(TouchEventArgs e)
    {
        if (ReadOnly) return;
        e.Handled = true;
        Touched?.Invoke();
        _lastTouch = Environment.TickCount64;
        if (NavMode)
        {
            _navTouch[e.TouchDevice.Id] = e.GetTouchPoint(this).Position;
            e.TouchDevice.Capture(this);
            return;
        }
        // the contact upgraded from a held mouse press to genuine touch — the mouse's
        // down is already a stroke, so cancel it and take the touch
        if (IsMouseCaptured && Environment.TickCount64 - _mouseStart < 500)
        {
            StopHold(0); _edges.Remove(0);
            // Same cancel as in DropDuplicateContact: the mouse stroke lives under 50 + Board, not
            // 0. It applies only within 500 ms of the press, so an older mouse stroke stays.
            _c.CancelPointer(50 + Board); ReleaseMouseCapture();
        }
        var tp = e.GetTouchPoint(this);
        double px = Math.Max(1, InstrumentLayer.PxPerCm);
        // the contact size in mm: a large contact is the bare-hand eraser
        double mm = Math.Max(tp.Bounds.Width, tp.Bounds.Height) / px * 10;
        double contact = 0;
        // The contact size is taken in mm from the larger side of the bounds. Example: 80 px at 40
        // px/cm is 20 mm.
        if (mm > 200) return;                 // a sleeve / arm, not a contact
        if (Svc.Settings.HandEraser && mm >= Svc.Settings.HandEraserMm)
            contact = Math.Clamp((mm / 2 + 3) / 10 * px / Math.Max(1, ActualHeight), 0.015, 0.14);
        else if (!Svc.Settings.HandEraser && mm > 45) return;   // palm rejection
        if (Svc.BoardBusy) return;             // see mouse down: the board's own contact
        // The start time is stored before the eraser check, so DropDuplicateContact can still see
        // a contact that was never added to _touches.
        _touchStart[e.TouchDevice.Id] = Environment.TickCount64;
        // while the eraser is set, only the first contact erases
        if (_c.Tool == ToolKind.Eraser && _touches.Count > 0) return;
        _touches.Add(e.TouchDevice.Id);
        e.TouchDevice.Capture(this);
        _c.BoardAspect = ActualWidth / Math.Max(1, ActualHeight);
        (double x, double y) = Norm(SnapEdge(tp.Position, starting: true, pointer: 100 + e.TouchDevice.Id));
        Svc.Pointer.Down(Board, x, y, 100 + e.TouchDevice.Id, contact);
        // Hand-eraser contacts never arm shape-on-hold.
        if (contact == 0) ArmHold(100 + e.TouchDevice.Id, tp.Position);
    }

    protected override void OnTouchMove(TouchEventArgs e)
    {
        if (ReadOnly) return;
        e.Handled = true;
        _lastTouch = Environment.TickCount64;
        if (_navTouch.ContainsKey(e.TouchDevice.Id))
        {
            var p = e.GetTouchPoint(this).Position;
            var last = _navTouch[e.TouchDevice.Id];
            if (_navTouch.Count >= 2)            // two fingers: pinch-zoom about the midpoint
            {
                var other = _navTouch.First(k => k.Key != e.TouchDevice.Id).Value;
                double d0 = (last - other).Length, d1 = (p - other).Length;
                var mid0 = new Point((last.X + other.X) / 2, (last.Y + other.Y) / 2);
                var mid1 = new Point((p.X + other.X) / 2, (p.Y + other.Y) / 2);
                // Zoom is applied only when both finger spans exceed 20 px, so near-coincident
                // fingers cannot produce huge ratios. Panning by the midpoint shift still applies.
                if (d0 > 20 && d1 > 20) ZoomAt(mid1, d1 / d0);
                PanBy(mid1 - mid0);
            }
            else PanBy(p - last);                // one finger pans
            _navTouch[e.TouchDevice.Id] = p;
            return;
        }
        if (!_touches.Contains(e.TouchDevice.Id)) return;
        var tp = e.GetTouchPoint(this);
        double px = Math.Max(1, InstrumentLayer.PxPerCm);
        double mm = Math.Max(tp.Bounds.Width, tp.Bounds.Height) / px * 10;
        // The contact size is recomputed on every move so a finger can become, or stop being, the
        // eraser mid-stroke. _moveContact is read by SendMove and reset right after.
        _moveContact = Svc.Settings.HandEraser && mm >= Svc.Settings.HandEraserMm && mm <= 200
            ? Math.Clamp((mm / 2 + 3) / 10 * px / Math.Max(1, ActualHeight), 0.015, 0.14) : 0;
        SendMove(100 + e.TouchDevice.Id, tp.Position);
        _moveContact = 0;
    }

    protected override void OnTouchUp(TouchEventArgs e)
    {
        if (ReadOnly) return;
        e.Handled = true;
        _lastTouch = Environment.TickCount64;
        if (_navTouch.Remove(e.TouchDevice.Id)) { e.TouchDevice.Capture(null); return; }
        if (!_touches.Remove(e.TouchDevice.Id)) return;
        SendUp(100 + e.TouchDevice.Id, e.GetTouchPoint(this).Position);
        e.TouchDevice.Capture(null);
    }

    protected override void OnLostTouchCapture(TouchEventArgs e)
    {
        _navTouch.Remove(e.TouchDevice.Id);
        // If capture is lost without a TouchUp, the stroke is still closed so it does not stay
        // open.
        if (_touches.Remove(e.TouchDevice.Id))
            SendUp(100 + e.TouchDevice.Id, e.GetTouchPoint(this).Position);
    }

    // ---- helpers --------------------------------------------------------------

    // per-pointer key for holds: the mouse maps to 50 + board, touches are 100+id
    private int KeyOf(int pointer) => pointer == 0 ? 50 + Board : pointer;

    // arm/refresh the hand-hold on this contact; fires after 520 ms of no movement
    private void ArmHold(int pointer, Point p)
    {
        if (!Svc.Settings.SnapOnHold || _c.Tool != ToolKind.Pen) return;
        int key = KeyOf(pointer);
        // Contacts arrive as move events with tiny jitter even when the
        // pen is still — the hold was reset so often it never fired. A move only counts
        // when it is real.
        if (_holdPt.TryGetValue(key, out var hp) && Math.Abs(hp.X - p.X) + Math.Abs(hp.Y - p.Y) < 6
            && _holds.TryGetValue(key, out var held) && held.IsEnabled) return;
        _holdPt[key] = p;
        if (!_holds.TryGetValue(key, out var t))
        {
            t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };
            // The timer is reused per key and stops itself, so each hold fires at most once until
            // it is re-armed.
            t.Tick += (_, _) => { t.Stop(); if (_c.SnapLive(key)) RedrawLive(); };
            _holds[key] = t;
        }
        t.Stop();
        t.Start();
    }
    private void StopHold(int pointer) { if (_holds.TryGetValue(KeyOf(pointer), out var t)) t.Stop(); _holdPt.Remove(KeyOf(pointer)); }

    // glues a stroke to an instrument edge within reach of its start point; the edge
    // stays cached per pointer until the stroke ends.
    private Point SnapEdge(Point p, bool starting, int pointer = 0)
    {
        // Edges are keyed by the raw pointer, unlike holds, which go through KeyOf.
        int key = pointer;
        var win = Window.GetWindow(this);
        if (win == null) return p;

        if (starting)
        {
            _edges.Remove(key);
            // find the nearest instrument edge and keep it for the following moves
            double nearPx = 46;
            (Point a, Point b)? best = null;
            GeneralTransform toBoard;
            try { toBoard = win.TransformToDescendant(this); }
            catch { return p; }   // window not in this tree: fall back to natural placement
            foreach (var (a0, a1) in InstrumentLayer.EdgeSegments(win))
            {
                var a = toBoard.Transform(a0);
                var b = toBoard.Transform(a1);
                double d = DistSeg(p, a, b);
                if (d < nearPx) { nearPx = d; best = (a, b); }
            }
            if (best != null) _edges[key] = best.Value;
        }

        if (!_edges.TryGetValue(key, out var e)) return p;
        double dx = e.b.X - e.a.X, dy = e.b.Y - e.a.Y, len = dx * dx + dy * dy;
        // The point is projected onto the segment and clamped to its ends. A zero-length edge
        // collapses to its start point.
        double u = len == 0 ? 0 : Math.Clamp(((p.X - e.a.X) * dx + (p.Y - e.a.Y) * dy) / len, 0, 1);
        return new Point(e.a.X + u * dx, e.a.Y + u * dy);   // glued to the edge while it lasts
    }

    private static double DistSeg(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
        double u = len == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len, 0, 1);
        double x = a.X + u * dx, y = a.Y + u * dy;
        return Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
    }
}
