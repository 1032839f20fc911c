/*
 * Draws a ruler, protractor, set square or compass on a canvas layer at a fixed
 * pixels-per-centimetre scale, and lets mouse and touch move it, rotate it, resize the compass or
 * draw an arc with it. The mouse and touch handlers all feed PointerDown, PointerMove and
 * PointerUp, which share the pointer dictionary, the current mode and the rotation transform.
 * PointerDown chooses the mode. PointerMove applies it to Canvas.Left/Top, the rotation angle or
 * the compass points. PointerUp hands a finished compass arc to the layer's CommitArc callback.
 * Hit tests and drawing use unrotated local coordinates, while pointer positions are kept in layer
 * coordinates; after moves and rotations KeepCloseVisible keeps the close button inside the layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DraroNor.App.Tools;

/// <summary>Virtuelles Hilfsmittel – Ausdruck im Massstab 1:1 (Pointer / Touch,
/// mehrere gleichzeitig: zwei Finger auf einem Lineal → drehen UND verschieben).</summary>
public sealed class Instrument : FrameworkElement
{
    /// <summary>
    /// The owning layer provides its size to KeepCloseVisible and is used to remove this element
    /// and to receive committed arcs.
    /// </summary>
    private readonly InstrumentLayer _layer;
    /// <summary>
    /// Rotation about the element centre, in degrees; ToLayer repeats the same rotation by hand, so
    /// both must use the same centre.
    /// </summary>
    private readonly RotateTransform _rot = new();
    /// <summary>
    /// The mouse is stored under MouseId and touches under their device ids; the count decides
    /// whether a new down starts a one-pointer action or the two-finger gesture.
    /// </summary>
    private readonly Dictionary<int, Point> _pts = new(); // Id -> Position im Ebenen-Raum
    private static readonly Brush Glass = new SolidColorBrush(Color.FromArgb(102, 232, 241, 255));
    private static readonly Pen Edge = new(new SolidColorBrush(Color.FromArgb(224, 255, 255, 255)), 2);
    private static readonly Brush Ink = new SolidColorBrush(Color.FromArgb(255, 16, 32, 64));

    /// <summary>
    /// Move drags, Rotate follows a rotation handle, Draw and Radius move the compass pencil, and
    /// Two is the two-finger move-and-rotate gesture.
    /// </summary>
    private enum Mode { None, Move, Rotate, Draw, Radius, Two }

    private Mode _mode = Mode.None;
    /// <summary>
    /// Last layer position of the primary pointer; Move adds only the delta since this point, then
    /// updates it.
    /// </summary>
    private Point _grab;
    /// <summary>
    /// Pointer angle around the centre when a handle rotation starts, and the rotation angle when
    /// any rotation gesture starts.
    /// </summary>
    private double _startAngle, _startRot;
    /// <summary>
    /// Also used as the hit radius of the close button and as the minimum compass radius.
    /// </summary>
    private const double HandleR = 40; // sichtbarer Knopf
    private const int MouseId = -1;
    /// <summary>
    /// Pointer that drives the one-pointer modes; moves of other pointers are ignored unless the
    /// mode is Two.
    /// </summary>
    private int _primary;
    /// <summary>
    /// Angle of the line between the two fingers when the gesture started; PointerMove measures
    /// rotation against it.
    /// </summary>
    private double _twoAngle;
    /// <summary>
    /// Finger midpoint from the previous move, so each move translates only by the midpoint's
    /// change.
    /// </summary>
    private Point _twoMid;
    /// <summary>
    /// Set while a rotation is in progress, so OnRender shows the angle readout.
    /// </summary>
    private bool _showAngle;
    private Point _pivot, _pencil;   // Zirkel: Einstich und Stift
    private List<Point>? _arc;       // Zirkel: gerade gezeichneter Bogen

    public InstrumentKind Kind { get; }

    /// <summary>
    /// Sizes in DIP per kind; any other kind, the compass included, is 620 by 620.
    /// </summary>
    public Instrument(InstrumentKind k, InstrumentLayer layer)
    {
        Kind = k;
        _layer = layer;
        (Width, Height) = k switch
        {
            InstrumentKind.Ruler => (1200, 120),
            InstrumentKind.Protractor => (720, 400),
            InstrumentKind.SetSquare => (560, 560),
            _ => (620, 620),
        };
        RenderTransform = _rot;
        RenderTransformOrigin = new Point(0.5, 0.5);
        Cursor = Cursors.SizeAll;
        SnapsToDevicePixels = true;
        // The compass starts with pivot and pencil 220 DIP apart on a horizontal line at 82 % of
        // the height, so the initial radius is 220.
        if (k == InstrumentKind.Compass)
            (_pivot, _pencil) = (new Point(Width / 2, Height * 0.82), new Point(Width / 2 + 220, Height * 0.82));
    }

    // ---------- Geometrie (lokale DIP, 1 DIP = 1/96 Zoll) ----------
    private Point[] RotHandles => Kind switch
    {
        InstrumentKind.Ruler => new[] { new Point(48, Height - 46), new Point(Width - 48, Height - 46) },
        InstrumentKind.Protractor => new[] { new Point(70, Height - 44), new Point(Width - 70, Height - 44) },
        InstrumentKind.SetSquare => new[] { new Point(54, 74), new Point(Width - 66, Height - 50) },
        _ => new[] { new Point(Width - HandleR, HandleR) },
    };
    /// <summary>
    /// Local home position of the close button; KeepCloseVisible measures its alternative positions
    /// against it.
    /// </summary>
    private Point DefaultClose => Kind switch
    {
        InstrumentKind.Ruler => new Point(Width / 2, Height - 46),
        InstrumentKind.Protractor => new Point(Width / 2, Height - 64),
        InstrumentKind.SetSquare => new Point(70, Height - 80),
        _ => new Point(HandleR, HandleR),
    };

    // Laege der X-Knopf ausserhalb der sichtbaren Ebene, wandert er auf die
    // beste freie Position (siehe KeepCloseVisible).
    private Point? _closeAlt;
    /// <summary>
    /// Uses the alternative spot only while KeepCloseVisible has set one.
    /// </summary>
    private Point CloseBtn => _closeAlt ?? DefaultClose;

    /// <summary>
    /// Returns the index of the first rotation handle within 52 DIP of the point, or -1; 52 is
    /// larger than the drawn radius of 32, so touches slightly off the disc still count.
    /// </summary>
    private int HitRotHandle(Point p)
    {
        var h = RotHandles;
        for (int i = 0; i < h.Length; i++) if (Dist(p, h[i]) < 52) return i;
        return -1;
    }

    // ---------- Kanten des Korpus (lokale DIP, 0 = oben links) ----------
    public IEnumerable<(Point a, Point b)> LocalEdges()
    {
        // Straight edges in unrotated local coordinates: the ruler gives both long sides, the
        // protractor only its base line, the set square all three sides, and the compass none.
        switch (Kind)
        {
            case InstrumentKind.Ruler:
                yield return (new(0, 0), new(Width, 0));
                yield return (new(0, Height), new(Width, Height));
                break;
            case InstrumentKind.Protractor:
                yield return (new(0, Height), new(Width, Height)); // Basislinie
                break;
            case InstrumentKind.SetSquare:
                yield return (new(0, 0), new(0, Height)); // Kathete
                yield return (new(0, Height), new(Width, Height));
                yield return (new(0, 0), new(Width, Height)); // Hypotenuse
                break;
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Every scale is drawn from this pixels-per-centimetre value, which is what makes the
        // tools true to size.
        double cm = InstrumentLayer.PxPerCm;
        switch (Kind)
        {
            case InstrumentKind.Ruler: DrawRuler(dc, cm); break;
            case InstrumentKind.Protractor: DrawProtractor(dc); break;
            case InstrumentKind.SetSquare: DrawSetSquare(dc, cm); break;
            case InstrumentKind.Compass: DrawCompass(dc); break;
        }
        // Schliessen-Knopf (X) und Drehknoepfe
        Handle(dc, CloseBtn, "\uE711");
        // The handles are drawn after the body so they stay on top of the scale.
        foreach (var p in RotHandles) Handle(dc, p, "\uE7AD");
        if (_showAngle)
        {
            // Brings the angle into 0 to 360 and then into -180 to 180, and shows only its
            // magnitude: -370 gives -10, then 350, then -10, and the readout says 10°.
            double deg = ((_rot.Angle % 360) + 360) % 360;
            if (deg > 180) deg -= 360;
            // Die Anzeige bleibt horizontal lesbar, ganz gleich wie das Hilfsmittel
            // gedreht ist – sonst steht sie schraeg und man sieht nicht, um wie
            // viel Grad man gerade einstellt.
            var mid = new Point(Width / 2, Height / 2);
            // Undoes the element rotation around the centre, so the readout is drawn upright.
            dc.PushTransform(new RotateTransform(-_rot.Angle, mid.X, mid.Y));
            var t = new FormattedText($"{Math.Abs(deg):0}°", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"), 30, Brushes.White, 1);
            // The badge sits about 78 DIP above the centre and is padded 14 DIP on each side of
            // the text.
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(230, 37, 99, 235)), null,
                new Rect(mid.X - t.Width / 2 - 14, mid.Y - t.Height / 2 - 78, t.Width + 28, t.Height + 16), 12, 12);
            dc.DrawText(t, new Point(mid.X - t.Width / 2, mid.Y - t.Height / 2 - 70));
            dc.Pop();
        }
    }

    // ---------- Zeichnen ----------
    private static void Label(DrawingContext dc, string t, Point p, double size = 14, Brush? b = null)
    {
        // Centres the text on the given point instead of placing its top-left corner there.
        var f = new FormattedText(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, b ?? Ink, 1);
        dc.DrawText(f, new Point(p.X - f.Width / 2, p.Y - f.Height / 2));
    }
    private void Handle(DrawingContext dc, Point c, string glyph)
    {
        // A dark disc of radius 32 with a glyph centred on it; HitRotHandle and the close test use
        // larger radii than this disc.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(240, 31, 41, 55)), new Pen(Brushes.White, 2.5), c, 32, 32);
        var g = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe MDL2 Assets"), 24, Brushes.White, 1);
        dc.DrawText(g, new Point(c.X - g.Width / 2, c.Y - g.Height / 2));
    }
    // Beschriftungsabstand: sobald Beschriftungen sehr nah aneinander stuenden,
    // wird gestaffelt beschriftet statt die Zahlen zu ueberdecken – so bleibt
    // auch beim rausgezoomten 30-cm-Lineal alles lesbar.
    private static int LabelStep(double cm, double room = 34)
    {
        // Returns the smallest step whose label spacing reaches the room. At 12 px per cm, a step
        // of 1 gives 12 and a step of 2 gives 24, both too small; a step of 5 gives 60, so every
        // fifth centimetre is labelled.
        foreach (int s in new[] { 1, 2, 5, 10, 20, 50 })
            if (s * cm >= room) return s;
        return 100;
    }

    private void DrawRuler(DrawingContext dc, double cm)
    {
        dc.DrawRoundedRectangle(Glass, Edge, new Rect(0, 0, Width, Height), 10, 10);
        var major = new Pen(Ink, 1.6);
        var minor = new Pen(Ink, 1.0);
        int lstep = LabelStep(cm);
        // Millimetre ticks appear only from 26 px per cm and half-centimetre ticks from 10 px per
        // cm.
        bool mmTicks = cm >= 26, halfTicks = cm >= 10;        // Striche je nach sichtbarer Groesse
        // Whole centimetres that fit between the 24 DIP left margin and the 8 DIP right margin. At
        // a width of 1200 and 37.8 px per cm, 1168 / 37.8 = 30.9, so 30.
        int cms = (int)((Width - 24 - 8) / cm);
        // t counts millimetres from the zero mark.
        for (int t = 0; t <= cms * 10; t++)
        {
            bool isCm = t % 10 == 0, isHalf = t % 5 == 0;
            if (!isCm && !(isHalf && halfTicks) && !mmTicks) continue;
            double x = 24 + t * cm / 10.0;
            if (x > Width - 8) break;
            // Labelled centimetres get 30 DIP ticks, other centimetres 22, halves 18 and
            // millimetres 11.
            double h = isCm ? (t / 10 % lstep == 0 ? 30 : 22) : (isHalf ? 18 : 11);
            dc.DrawLine(isCm ? major : minor, new Point(x, 0), new Point(x, h));
            if (isCm && t / 10 % lstep == 0) Label(dc, (t / 10).ToString(), new Point(x, 46), 18);
        }
        Label(dc, "cm", new Point(Width / 2 - 90, Height - 46), 16);
    }

    private void DrawProtractor(DrawingContext dc)
    {
        // Halbkreis ueber der Basislinie (unten), Skala 0–180 links→rechts
        double r = Height - 30;
        // The centre sits on the bottom edge, so the arc of radius Height - 30 leaves 30 DIP of
        // space at the top.
        var center = new Point(Width / 2, Height);
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            c.BeginFigure(new Point(center.X - r, center.Y), true, true);
            // With y pointing down, a clockwise arc from the left end to the right end bulges
            // upward; the closed figure adds the base line.
            c.ArcTo(new Point(center.X + r, center.Y), new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
        }
        dc.DrawGeometry(Glass, Edge, geo);
        var minor = new Pen(Ink, 1.1);
        for (int deg = 0; deg <= 180; deg++)
        {
            double a = deg * Math.PI / 180;
            double len = deg % 10 == 0 ? 22 : deg % 5 == 0 ? 15 : 9;
            // Using π - a puts 0° at the left end and 180° at the right, and subtracting the sine
            // turns screen y upward; each tick runs inward from radius r - 2 by len.
            var p0 = new Point(center.X + (r - 2) * Math.Cos(Math.PI - a), center.Y - (r - 2) * Math.Sin(Math.PI - a));
            var p1 = new Point(center.X + (r - 2 - len) * Math.Cos(Math.PI - a), center.Y - (r - 2 - len) * Math.Sin(Math.PI - a));
            dc.DrawLine(minor, p0, p1);
            // Labels every 10° at radius r - 48, inside the longest ticks.
            if (deg % 10 == 0)
                Label(dc, deg.ToString(), new Point(center.X + (r - 48) * Math.Cos(Math.PI - a),
                    center.Y - (r - 48) * Math.Sin(Math.PI - a)), 16);
        }
        // A small cross marks the centre on the base line: 20 DIP wide and 10 DIP tall, going
        // upward only.
        dc.DrawLine(new Pen(Ink, 1.4), new Point(center.X - 10, center.Y), new Point(center.X + 10, center.Y));
        dc.DrawLine(new Pen(Ink, 1.4), new Point(center.X, center.Y - 10), new Point(center.X, center.Y));
    }

    private void DrawSetSquare(DrawingContext dc, double cm)
    {
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            // The right angle is at the bottom left, the tall leg on the left and the hypotenuse
            // from top left to bottom right.
            c.BeginFigure(new Point(0, 0), true, true);          // Spitze oben links
            c.LineTo(new Point(0, Height), true, false);          // rechter Winkel unten links
            c.LineTo(new Point(Width, Height), true, false);
        }
        dc.DrawGeometry(Glass, Edge, geo);
        var minor = new Pen(Ink, 1.1);
        // Teilung an der linken Kathete
        int lstep = LabelStep(cm, 26);
        bool mmTicks = cm >= 26, halfTicks = cm >= 10;
        // i counts millimetres upward from y = Height - 20. The loop stops once i mm reaches
        // Height - 80, and ticks above y = 90 are cut off as well.
        for (int i = 0; i * cm / 10.0 < Height - 80; i++)
        {
            double y = Height - 20 - i * cm / 10.0;
            double len = i % 10 == 0 ? 22 : i % 5 == 0 ? 15 : 9;
            if (y < 90) break;
            bool isCm = i % 10 == 0, isHalf = i % 5 == 0;
            if (!isCm && !(isHalf && halfTicks) && !mmTicks) continue;
            dc.DrawLine(minor, new Point(0, y), new Point(len, y));
            // The zero mark gets no label.
            if (isCm && i > 0 && i / 10 % lstep == 0)
                Label(dc, (i / 10).ToString(), new Point(46, y), 16);
        }
        // 45° ganz rechts an der Hypotenuse, der rechte Winkel links unten
        Label(dc, "45°", new Point(Width - 150, Height - 24), 16);
        Label(dc, "90°", new Point(28, Height - 26), 16);
    }

    private void DrawCompass(DrawingContext dc)
    {
        // The hinge lies midway between the two points and above the higher one by 0.9 of their
        // distance, but at least 80 DIP. The Hinge property uses the same formula for hit testing
        // and input, so both must stay the same.
        var hinge = new Point((_pivot.X + _pencil.X) / 2, Math.Min(_pivot.Y, _pencil.Y) - Math.Max(80, Dist(_pivot, _pencil) * 0.9));
        var arm = new Pen(new SolidColorBrush(Color.FromArgb(255, 203, 213, 225)), 9) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(arm, hinge, _pivot);
        dc.DrawLine(arm, hinge, _pencil);
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(255, 148, 163, 184)), null, hinge, 16, 16);
        dc.DrawEllipse(Brushes.White, new Pen(Brushes.Black, 3), _pivot, 11, 11);      // Einstichpunkt
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(255, 37, 99, 235)), new Pen(Brushes.White, 3), _pencil, 15, 15); // Graphitstift
        // An arc is drawn only once it has at least two points.
        if (_arc is { Count: > 1 })
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // An open, unfilled polyline through the recorded pencil positions.
                c.BeginFigure(_arc[0], false, false);
                foreach (var p in _arc.Skip(1)) c.LineTo(p, true, false);
            }
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(255, 37, 99, 235)), 4), g);
        }
    }

    private static double Dist(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // ---------- Treffertest ----------
    protected override HitTestResult? HitTestCore(PointHitTestParameters p)
    {
        // Other kinds use the default hit test; the compass has its own, because most of its box
        // is empty.
        if (Kind != InstrumentKind.Compass) return base.HitTestCore(p);
        // Zirkel: nur die Griffe sind anfassbar, der Rest ist durchlaessig
        var pt = p.HitPoint;
        var hinge = Hinge;
        // The compass is hit only near its pivot, pencil or hinge (44 DIP), the close button or a
        // rotation handle; returning null lets input reach whatever lies underneath.
        if (Dist(pt, _pivot) < 44 || Dist(pt, _pencil) < 44 || Dist(pt, hinge) < 44
            || Dist(pt, CloseBtn) < HandleR || HitRotHandle(pt) >= 0)
            return new PointHitTestResult(this, pt);
        return null;
    }

    // ---------- Zeichenebenen-Koordinaten ----------
    private Point Center() => new(Canvas.GetLeft(this) + Width / 2, Canvas.GetTop(this) + Height / 2);
    /// <summary>
    /// Same geometry as the hinge drawn in DrawCompass.
    /// </summary>
    private Point Hinge => new((_pivot.X + _pencil.X) / 2, Math.Min(_pivot.Y, _pencil.Y) - Math.Max(80, Dist(_pivot, _pencil) * 0.9));
    /// <summary>
    /// Degrees in -180 to 180; since y points down, clockwise is positive, the same sense as
    /// RotateTransform.
    /// </summary>
    private static double Angle(Point from, Point to) => Math.Atan2(to.Y - from.Y, to.X - from.X) * 180 / Math.PI;
    private static double SnapAngle(double a)
    {
        // Snaps only within 3° of a 15° multiple: 44 becomes 45, while 41 (nearest 45, 4° away)
        // stays 41.
        double s = Math.Round(a / 15) * 15; // leichtes Einrasten an 15°-Schritten
        return Math.Abs(a - s) < 3 ? s : a;
    }

    // ---------- gemeinsame Eingabe (Maus / Stift / Touch) ----------
    private void PointerDown(int id, Point local, Point layer)
    {
        // Only the first pointer decides the mode.
        if (_pts.Count == 0)
        {
            // A press on the close button removes the tool without recording the pointer, so no
            // capture follows.
            if (Dist(local, CloseBtn) < HandleR) { _layer.Remove(this); return; }
            _pts[id] = layer; _primary = id; _grab = layer;
            if (HitRotHandle(local) >= 0)
            {
                _mode = Mode.Rotate; _startAngle = Angle(Center(), layer); _startRot = _rot.Angle; _showAngle = true;
            }
            else if (Kind == InstrumentKind.Compass)
            {
                // The pencil starts an arc seeded with its current position, the hinge changes the
                // radius, and anything else moves the compass.
                if (Dist(local, _pencil) < 44) { _mode = Mode.Draw; _arc = new() { _pencil }; }
                else if (Dist(local, Hinge) < 44) _mode = Mode.Radius;
                else _mode = Mode.Move;
            }
            else _mode = Mode.Move;
        }
        else if (_pts.Count == 1 && (_mode == Mode.Move || _mode == Mode.Rotate || _mode == Mode.Two))
        {
            // zweiter Finger auf demselben Hilfsmittel: ab jetzt verschieben UND drehen
            _pts[id] = layer;
            // A second pointer is accepted only in Move, Rotate or Two; in the compass modes, or
            // as a third finger, it is not recorded, so its moves and up are ignored.
            var p = _pts.Values.Take(2).ToArray();
            _mode = Mode.Two;
            _twoAngle = Angle(p[0], p[1]);
            _startRot = _rot.Angle; _showAngle = true;
            _twoMid = new((p[0].X + p[1].X) / 2, (p[0].Y + p[1].Y) / 2);
        }
        // Needed for the angle readout and the compass, which are drawn in OnRender.
        InvalidateVisual();
    }

    private void PointerMove(int id, Point local, Point layer)
    {
        // Pointers not recorded by PointerDown are ignored.
        if (!_pts.ContainsKey(id)) return;
        _pts[id] = layer;
        // The tool rotates by the change of the finger line's angle, around its own centre rather
        // than the finger midpoint, and moves by the change of the midpoint.
        if (_mode == Mode.Two && _pts.Count >= 2)
        {
            var p = _pts.Values.Take(2).ToArray();
            double a = Angle(p[0], p[1]) - _twoAngle;          // rel. Drehung der Geste
            while (a > 180) a -= 360; while (a < -180) a += 360;
            // Rotation is always relative to the start angle, so snapping does not add up from
            // move to move.
            _rot.Angle = SnapAngle(_startRot + a);
            var mid = new Point((p[0].X + p[1].X) / 2, (p[0].Y + p[1].Y) / 2);
            Canvas.SetLeft(this, Canvas.GetLeft(this) + mid.X - _twoMid.X);
            Canvas.SetTop(this, Canvas.GetTop(this) + mid.Y - _twoMid.Y);
            _twoMid = mid;
            KeepCloseVisible();
            InvalidateVisual();
            return;
        }
        // In one-pointer modes, only the primary pointer acts.
        if (id != _primary) return;
        switch (_mode)
        {
            case Mode.Move:
                Canvas.SetLeft(this, Canvas.GetLeft(this) + layer.X - _grab.X);
                Canvas.SetTop(this, Canvas.GetTop(this) + layer.Y - _grab.Y);
                _grab = layer;
                break;
            case Mode.Rotate:
                // Wrapping avoids a jump across ±180: a start of 170° and a current -170° give
                // -340, which wraps to +20.
                double a = Angle(Center(), layer) - _startAngle;
                while (a > 180) a -= 360; while (a < -180) a += 360;
                _rot.Angle = SnapAngle(_startRot + a);
                break;
            case Mode.Draw: // Einstich fest: Stift laeuft auf dem Radiuskreis
                // Keeps the radius and moves the pencil to where the pointer's direction from the
                // pivot meets the circle. With pivot (310, 508), radius 220 and the pointer
                // straight above, the pencil goes to (310, 288).
                double r = Dist(_pivot, _pencil);
                double th = Math.Atan2(local.Y - _pivot.Y, local.X - _pivot.X);
                _pencil = new Point(_pivot.X + r * Math.Cos(th), _pivot.Y + r * Math.Sin(th));
                // Each step adds one point to the arc polyline.
                _arc?.Add(_pencil);
                break;
            case Mode.Radius: // Griff am Gelenk: Schenkel auf die Maus ausfahren,
                // der Winkel am Einstich bleibt erhalten.
                double want = Dist(_pivot, local) * 0.95;
                double r2 = Math.Clamp(want, HandleR, 280);
                double th2 = Math.Atan2(_pencil.Y - _pivot.Y, _pencil.X - _pivot.X);
                _pencil = new Point(_pivot.X + r2 * Math.Cos(th2), _pivot.Y + r2 * Math.Sin(th2));
                break;
        }
        // Two already checked the close button before returning; the compass modes don't move the
        // element.
        if (_mode == Mode.Rotate || _mode == Mode.Move) KeepCloseVisible();
        InvalidateVisual();
    }

    /// <summary>Einen lokalen Punkt in den Ebenen-Raum uebertragen.</summary>
    private Point ToLayer(Point local)
    {
        // Rotates the offset from the centre and adds the centre's layer position, which matches
        // RenderTransform with origin (0.5, 0.5) for an element placed by Canvas.Left and
        // Canvas.Top.
        double rot = _rot.Angle * Math.PI / 180;
        double cos = Math.Cos(rot), sin = Math.Sin(rot);
        double lx = local.X - Width / 2, ly = local.Y - Height / 2;
        return new(Canvas.GetLeft(this) + Width / 2 + lx * cos - ly * sin,
                   Canvas.GetTop(this) + Height / 2 + lx * sin + ly * cos);
    }

    private void KeepCloseVisible()
    {
        // Keeps a 46 DIP margin; a layer smaller than 200 DIP in either direction is skipped.
        double m = 46, w = _layer.ActualWidth, h = _layer.ActualHeight;
        if (w < 200 || h < 200) return;
        bool on(Point q) => q.X >= m && q.X <= w - m && q.Y >= m && q.Y <= h - m;
        // Cleared on every call, so the button goes back home as soon as that spot is inside the
        // layer again.
        _closeAlt = null;
        var home = DefaultClose;
        if (on(ToLayer(home))) return;
        var rots = RotHandles;
        // Mittelpunkt, Viertelpunkte, seitlich am/im Werkzeug – jeweils in
        // lokalen Koordinaten; nie direkt auf einem Drehknopf.
        (double fx, double fy)[] fracs = { (.5, .5), (.5, .3), (.5, .7), (.3, .5), (.7, .5),
            (.3, .3), (.7, .3), (.3, .7), (.7, .7), (.15, .5), (.85, .5), (.5, .12), (.5, .88) };
        // Candidates closer than HandleR + 48 = 88 DIP to a rotation handle are dropped; the rest
        // are tried closest to home first.
        var cand = fracs.Select(f => new Point(Width * f.fx, Height * f.fy))
            .Where(q => rots.All(r => Dist(q, r) > HandleR + 48))
            .OrderBy(q => Dist(q, home));   // nahe am Stammplatz zuerst
        foreach (var q in cand)
        {
            if (!on(ToLayer(q))) continue;
            _closeAlt = q;
            return;
        }
        // Fallback: das ganze Hilfsmittel ein Stueck verschieben
        var shifted = ToLayer(home);
        // Moves the whole tool just enough to bring the home spot inside the margin: at layer x =
        // 20 it is clamped to 46, so the tool moves 26 DIP to the right.
        double dx = Math.Clamp(shifted.X, m, w - m), dy = Math.Clamp(shifted.Y, m, h - m);
        Canvas.SetLeft(this, Canvas.GetLeft(this) + dx - shifted.X);
        Canvas.SetTop(this, Canvas.GetTop(this) + dy - shifted.Y);
    }

    private void PointerUp(int id)
    {
        // Unknown ids are ignored. This matters because an up (TouchUp, mouse button up) and the
        // lost capture that follows it both call this method for the same pointer.
        if (!_pts.Remove(id)) return;
        // When pointers remain, one of them becomes the primary in Move mode, so a two-finger
        // gesture falls back to a drag. _grab is reset to its position so the tool does not jump.
        if (_pts.Count > 0)
        {
            _primary = _pts.Keys.First(); _grab = _pts[_primary];
            _mode = Mode.Move; _showAngle = false; InvalidateVisual(); return;
        }
        // An arc is committed only if it has more than two points and the element is in a window;
        // the points are mapped, rotation included, to window coordinates.
        if (_mode == Mode.Draw && _arc is { Count: > 2 })
        {
            if (Window.GetWindow(this) is { } win)
            {
                var t = TransformToAncestor(win);   // lokale Punkte → Fensterkoordinaten
                _layer.CommitArc?.Invoke(_arc.Select(p => t.Transform(p)).ToList());
            }
        }
        // The arc is dropped even when it was not committed.
        _arc = null;
        _mode = Mode.None; _showAngle = false;
        KeepCloseVisible();
        InvalidateVisual();
    }

    // ---------- Maus (eigener Zweig: nie als Stift behandeln) ----------
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Mouse events that come from a stylus or touch are skipped; those inputs arrive through
        // the touch handlers.
        if (e.StylusDevice != null) return;
        PointerDown(MouseId, e.GetPosition(this), e.GetPosition(_layer));
        // No capture when the press closed the tool and the pointer was not recorded.
        if (_pts.ContainsKey(MouseId)) CaptureMouse();
        e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    { if (e.StylusDevice == null) PointerMove(MouseId, e.GetPosition(this), e.GetPosition(_layer)); }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null) return;
        // Releasing the capture raises OnLostMouseCapture, whose second PointerUp is then ignored.
        PointerUp(MouseId); ReleaseMouseCapture(); e.Handled = true;
    }
    /// <summary>
    /// Ends the gesture when capture is lost for another reason.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) => PointerUp(MouseId);

    // ---------- Touch (Zweifingergeste) ----------
    protected override void OnTouchDown(TouchEventArgs e)
    {
        // Marked handled so the touch does not also reach elements further up.
        e.Handled = true;
        PointerDown(e.TouchDevice.Id, e.GetTouchPoint(this).Position, e.GetTouchPoint(_layer).Position);
        // Capturing keeps the moves coming when the finger leaves the element's bounds.
        if (_pts.ContainsKey(e.TouchDevice.Id)) e.TouchDevice.Capture(this);
    }
    protected override void OnTouchMove(TouchEventArgs e)
    { e.Handled = true; PointerMove(e.TouchDevice.Id, e.GetTouchPoint(this).Position, e.GetTouchPoint(_layer).Position); }
    /// <summary>
    /// Releasing the capture leads to OnLostTouchCapture, whose second PointerUp is then ignored.
    /// </summary>
    protected override void OnTouchUp(TouchEventArgs e)
    { e.Handled = true; PointerUp(e.TouchDevice.Id); e.TouchDevice.Capture(null); }
    /// <summary>
    /// Ends that finger's part of the gesture when its capture is lost for another reason.
    /// </summary>
    protected override void OnLostTouchCapture(TouchEventArgs e) => PointerUp(e.TouchDevice.Id);
}
