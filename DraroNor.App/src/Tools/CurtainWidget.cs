using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;
using static DraroNor.Core.Loc;

namespace DraroNor.App.Tools;

/// <summary>
/// The curtain: an opaque sheet over the whole board, dragged aside (any way) to reveal what is
/// under it bit by bit. A strip of it always stays on the board to pull it back.
/// </summary>
public sealed class CurtainWidget : Canvas
{
    const double Keep = 60;

    readonly InstrumentLayer _layer;
    readonly Border _sheet = new() { Background = Theme.PanelSolid, BorderBrush = Theme.Accent, BorderThickness = new Thickness(3), Cursor = Cursors.SizeAll };
    readonly Border _close = new() { Background = Theme.PanelSolid, BorderBrush = Theme.Outline, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(17) };
    Vector _off;

    public CurtainWidget(InstrumentLayer layer)
    {
        _layer = layer;
        var label = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        label.Children.Add(new TextBlock { Text = "\uE76F", FontFamily = Theme.Icons, FontSize = 48, Foreground = Theme.SubText, HorizontalAlignment = HorizontalAlignment.Center });
        label.Children.Add(new TextBlock { Text = T("curtain"), FontSize = 28, Foreground = Theme.SubText, HorizontalAlignment = HorizontalAlignment.Center });
        _sheet.Child = label;
        Children.Add(_sheet);
        _close.Child = new TileButton("\uE711", "", 56) { Click = Close };
        Children.Add(_close);
        // What is pushed off the board is cut, not drawn over the rest of the window.
        ClipToBounds = true;
        SetLeft(this, 0);
        SetTop(this, 0);

        Dlg.OnDrag(_sheet, this, d => Move(_off + d), handled: true);

        _layer.SizeChanged += Fit;
        Fit(null, null);
    }

    /// <summary>Covers the whole layer and keeps covering it when the window resizes.</summary>
    void Fit(object? sender, SizeChangedEventArgs? e)
    {
        Width = _sheet.Width = _layer.ActualWidth;
        Height = _sheet.Height = _layer.ActualHeight;
        SetLeft(_close, Math.Max(0, Width - 80));
        SetTop(_close, 90);
        Move(_off);
    }

    /// <summary>The sheet follows the drag but never leaves the board entirely.</summary>
    void Move(Vector off)
    {
        double mx = Math.Max(0, Width - Keep), my = Math.Max(0, Height - Keep);
        _off = new Vector(Math.Clamp(off.X, -mx, mx), Math.Clamp(off.Y, -my, my));
        SetLeft(_sheet, _off.X);
        SetTop(_sheet, _off.Y);
    }

    void Close()
    {
        _layer.SizeChanged -= Fit;
        _layer.Children.Remove(this);
    }
}
