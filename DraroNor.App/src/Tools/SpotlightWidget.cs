using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;

namespace DraroNor.App.Tools;

/// <summary>
/// The spotlight: a dark cover over the whole board with a round hole. Dragging the dark part
/// moves the hole, dragging the grip on its rim resizes it, and the pen writes through the hole,
/// which paints nothing and so takes no input.
/// </summary>
public sealed class SpotlightWidget : Canvas
{
    readonly InstrumentLayer _layer;
    readonly RectangleGeometry _all = new();
    readonly EllipseGeometry _hole = new();
    readonly Path _cover = new() { Fill = Theme.Frozen(225, 0, 0, 0), Cursor = Cursors.SizeAll };
    readonly Ellipse _rim = new() { Stroke = Theme.Frozen(153, 255, 255, 255), StrokeThickness = 2, IsHitTestVisible = false };
    readonly Ellipse _grip = new() { Width = 36, Height = 36, Fill = Theme.Accent, Stroke = Brushes.White, StrokeThickness = 3, Cursor = Cursors.SizeNWSE };
    readonly Border _close = new() { Background = Theme.PanelSolid, BorderBrush = Theme.Outline, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(17) };
    bool _sizing;

    public SpotlightWidget(InstrumentLayer layer)
    {
        _layer = layer;
        _cover.Data = new CombinedGeometry(GeometryCombineMode.Exclude, _all, _hole);
        Children.Add(_cover);
        Children.Add(_rim);
        Children.Add(_grip);
        _close.Child = new TileButton("\uE711", "", 56) { Click = Close };
        Children.Add(_close);
        SetLeft(this, 0);
        SetTop(this, 0);

        Dlg.OnDrag(_cover, this, d => Place(_hole.Center + d, _hole.RadiusX), handled: true);
        _grip.MouseLeftButtonDown += (_, e) => { _sizing = true; _grip.CaptureMouse(); e.Handled = true; };
        _grip.MouseMove += (_, e) =>
        {
            if (_sizing) Place(_hole.Center, (e.GetPosition(this) - _hole.Center).Length);
        };
        _grip.MouseLeftButtonUp += (_, _) => { _sizing = false; _grip.ReleaseMouseCapture(); };

        _layer.SizeChanged += Fit;
        Fit(null, null);
        Place(new Point(Width / 2, Height / 2), Math.Min(Width, Height) / 5);
    }

    /// <summary>Covers the whole layer and keeps covering it when the window resizes.</summary>
    void Fit(object? sender, SizeChangedEventArgs? e)
    {
        Width = _layer.ActualWidth;
        Height = _layer.ActualHeight;
        _all.Rect = new Rect(0, 0, Width, Height);
        SetLeft(_close, Math.Max(0, Width - 80));
        SetTop(_close, 90);
        if (e is not null) Place(_hole.Center, _hole.RadiusX);
    }

    /// <summary>The hole's centre stays on the board and its radius within sensible sizes.</summary>
    void Place(Point c, double r)
    {
        r = Math.Clamp(r, 40, Math.Max(40, Math.Max(Width, Height) / 2));
        c = new Point(Math.Clamp(c.X, 0, Width), Math.Clamp(c.Y, 0, Height));
        _hole.Center = c;
        _hole.RadiusX = _hole.RadiusY = r;
        _rim.Width = _rim.Height = 2 * r;
        SetLeft(_rim, c.X - r);
        SetTop(_rim, c.Y - r);
        // The grip sits on the rim, down and to the right of the centre.
        var d = r / Math.Sqrt(2);
        SetLeft(_grip, c.X + d - _grip.Width / 2);
        SetTop(_grip, c.Y + d - _grip.Height / 2);
    }

    void Close()
    {
        _layer.SizeChanged -= Fit;
        _layer.Children.Remove(this);
    }
}
