/*
 * Adds click-and-drag scrolling to every ScrollViewer through class handlers. Down records the
 * viewer, the pointer position and both offsets. Move waits until the pointer passes the threshold
 * on a scrollable axis, then captures the mouse and scrolls by the distance from the press. Up or
 * a lost capture clears the shared static state, so only one press is tracked at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DraroNor.App.Controls;

public static class DragScroll
{
    /// <summary>
    /// The viewer the current press began on, or null when no press is tracked.
    /// </summary>
    static ScrollViewer? _sv;
    static Point _start;
    /// <summary>
    /// Offsets at the press; each move scrolls from these rather than adding up steps.
    /// </summary>
    static double _v0, _h0;
    static bool _dragging;
    /// <summary>
    /// Distance in device-independent pixels before a press becomes a drag, so plain clicks still
    /// work: a move of 10 is ignored and 15 starts a drag.
    /// </summary>
    const double Threshold = 14;

    public static void Register()
    {
        // Passing true runs the handler even after inner controls mark the event handled.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Down), true);
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseMoveEvent, new MouseEventHandler(Move), true);
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(Up), true);
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.LostMouseCaptureEvent,
            new MouseEventHandler((o, e) =>
            {
                // Checking OriginalSource ignores capture changes among the viewer's children.
                if (o == _sv && e.OriginalSource == _sv && _dragging)
                {
                    _dragging = false; _sv = null;
                }
            }), true);
        // Yaratılan TÜM ScrollViewer’lara ARKA renk koy (set edilmişse elleme) —
        // captureı almak için bir tuval ŞART.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((o, _) => Prepare((ScrollViewer)o)));
    }

    public static void Prepare(ScrollViewer sv)
    {
        if (sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase
            || sv.TemplatedParent is ComboBox) return;
        // A null background is not hit-tested, so presses on empty areas would miss the viewer;
        // Transparent fixes this without changing the look.
        if (sv.Background == null) sv.Background = Brushes.Transparent;
        if (sv.Content is System.Windows.Controls.Panel p && p.Background == null)
            p.Background = Brushes.Transparent;
    }

    static bool Skip(ScrollViewer sv, object source)
    {
        if (sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase or ComboBox) return true;
        // Walks up from the clicked element to the viewer, taking visual parents where they exist
        // and logical parents otherwise.
        for (DependencyObject? d = source as DependencyObject; d != null && d != sv;
             d = d is Visual or System.Windows.Media.Media3D.Visual3D
             ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (d is System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Slider
                or System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.Primitives.Thumb) return true;
        }
        return false;
    }

    static void Down(object sender, MouseButtonEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        if (Skip(sv, e.OriginalSource) || (sv.ScrollableHeight <= 0 && sv.ScrollableWidth <= 0)) return;
        // A press only arms the drag and is left unhandled, so the click still reaches the
        // content.
        _sv = sv; _dragging = false;
        _start = e.GetPosition(sv); _v0 = sv.VerticalOffset; _h0 = sv.HorizontalOffset;
    }

    static void Move(object sender, MouseEventArgs e)
    {
        if (sender != _sv || _sv == null) return;
        // The button was released without Up arriving here, so the press is dropped.
        if (e.LeftButton != MouseButtonState.Pressed) { _sv = null; _dragging = false; return; }
        var p = e.GetPosition(_sv);
        double dx = p.X - _start.X, dy = p.Y - _start.Y;
        if (!_dragging)
        {
            bool vy = _sv.ScrollableHeight > 0 && System.Math.Abs(dy) > Threshold;
            bool hx = _sv.ScrollableWidth > 0 && System.Math.Abs(dx) > Threshold;
            if (!vy && !hx) return;
            _dragging = true;
            _sv.CaptureMouse();
        }
        // With item-based scrolling (CanContentScroll) the offsets count items, not pixels, so the
        // moves are scaled by the viewport's items per pixel.
        double ky = _sv.CanContentScroll ? _sv.ViewportHeight / _sv.ActualHeight : 1;
        double kx = _sv.CanContentScroll ? _sv.ViewportWidth / _sv.ActualWidth : 1;
        // Subtracting makes the content follow the pointer: dragging down 50 from offset 200 asks
        // for 150.
        if (_sv.ScrollableHeight > 0) _sv.ScrollToVerticalOffset(_v0 - dy * ky);
        if (_sv.ScrollableWidth > 0) _sv.ScrollToHorizontalOffset(_h0 - dx * kx);
        e.Handled = true;
    }

    static void Up(object sender, MouseButtonEventArgs e)
    {
        if (sender != _sv) return;
        // State is copied first because releasing capture raises LostMouseCapture, which also
        // clears it.
        var was = _dragging; var sv = _sv;
        _sv = null; _dragging = false;
        if (was) { sv?.ReleaseMouseCapture(); e.Handled = true; }
    }
}
