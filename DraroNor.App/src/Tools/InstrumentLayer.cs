using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DraroNor.App.Tools;

/// <summary>
/// Transparent layer that hosts instruments (rulers/protractors) and the edge-bounce "walls"
/// they expose to whatever object is moved across them.
/// </summary>
public sealed class InstrumentLayer : Canvas
{
    public static InstrumentLayer? Current { get; private set; }

    /// <summary>Set by the editor: receives an instrument-guided arc.</summary>
    public Action<List<Point>>? CommitArc;

    public InstrumentLayer()
    {
        Current = this;
        // A null background makes the empty parts of the layer transparent to hit testing.
        Background = null; // must not block pen/touch strokes that start on top of an instrument
    }

    public static double PxPerCm
    {
        get
        {
            // Real screen geometry (not canvas pixels). The ruler is defined in cm and must
            // show true cm. scaleX, so per-monitor DPI and display-scaling apply.
            var w = Application.Current.MainWindow;
            // Without a main window the scale falls back to 1:1.
            var dpi = w != null ? System.Windows.Media.VisualTreeHelper.GetDpi(w) : new DpiScale(1, 1);
            double wDip = System.Windows.SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX;
            double hDip = System.Windows.SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY;
            double diag = Math.Sqrt(wDip * wDip + hDip * hDip);
            // Screen sizes under 10 inches are clamped to 10 to prevent a zero or tiny divisor.
            // For example, a 1920x1080 screen at scale 1 and 24 inches has a diagonal of about
            // 2203 px, giving about 36.1 px per cm.
            return diag / Math.Max(10, Svc.Settings.ScreenInches) / 2.54 / dpi.DpiScaleX;
        }
    }

    /// <summary>
    /// Only one instrument of each kind exists at a time, so calling this again removes it.
    /// </summary>
    public void Toggle(InstrumentKind k)
    {
        var existing = Children.OfType<Instrument>().FirstOrDefault(i => i.Kind == k);
        if (existing != null)
        {
            Children.Remove(existing);
            return;
        }
        var inst = new Instrument(k, this);
        Children.Add(inst);
        // Centres the new instrument but keeps it at least 40 from the left edge and 100 from the
        // top.
        Canvas.SetLeft(inst, Math.Max(40, ActualWidth / 2 - inst.Width / 2));
        Canvas.SetTop(inst, Math.Max(100, ActualHeight / 2 - inst.Height / 2));
    }

    public void Remove(Instrument i) => Children.Remove(i);

    /// <summary>Edge segments of every instrument, expressed in window-relative coords.</summary>
    public static List<(Point A, Point B)> EdgeSegments(Window w)
    {
        var segs = new List<(Point, Point)>();
        if (Current == null) return segs;
        foreach (var inst in Current.Children.OfType<Instrument>())
        {
            System.Windows.Media.GeneralTransform transform;
            try
            {
                // This throws when the instrument is not under this window, for example before it
                // is in the visual tree, and such instruments are skipped.
                transform = inst.TransformToAncestor(w);
            }
            catch
            {
                continue;
            }
            foreach (var (p1, p2) in inst.LocalEdges())
            {
                var a = transform.Transform(p1);
                var b = transform.Transform(p2);
                segs.Add((a, b));
            }
        }
        return segs;
    }
}
