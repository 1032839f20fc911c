/*
 * Builds two WPF layout controls. TileButton is a Border around a five-row grid: the glyph, the
 * optional preview bar and the caption sit in the three middle auto rows, between two star rows
 * that keep the stack centred. UpdateContent collapses whichever parts are empty, fixes the
 * spacing, and is re-run by every member that changes content. A press captures the mouse and
 * tints the tile. A release fires Click only inside the tile's bounds, and Active and Subtle
 * decide which background comes back. AspectHost fits its child into the largest centred box of a
 * given ratio, optionally showing one half of a child laid out twice as wide.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.Core;

namespace DraroNor.App.Controls;

/// <summary>
/// A toolbar tile with a glyph, a caption and an optional colour/thickness
/// bar. Press highlight.
/// </summary>
public sealed class TileButton : Border
{
    readonly TextBlock _glyph = new(), _label = new();
    readonly Border _iconBox = new();
    /// <summary>
    /// Starts collapsed; it only appears after SetBar sets _barOn and UpdateContent runs.
    /// </summary>
    readonly Border _bar = new()
    {
        Height = 6, Width = 30, CornerRadius = new CornerRadius(3),
        BorderBrush = Theme.Frozen(153, 255, 255, 255), BorderThickness = new Thickness(1),
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// _active is the pressed-in state from Active; while it is true the mouse handlers leave the
    /// background alone.
    /// </summary>
    bool _active, _barOn;
    public Action? Click;

    public TileButton(string glyph, string label = "", double width = 72, double? height = null)
    {
        double h = height ?? width;
        // Shrink the icon when the tile is short, and reserve fixed space for
        // the caption so the two never collide.
        double glyphSize = Math.Clamp(Math.Min(width, h) * 0.34, 20, 32);
        // Example: a 72-wide square tile gives 72 * 0.34 = 24.48 for the glyph, which is inside
        // the 20–32 clamp, so the icon row is ceil(28.48) = 29 px. A 100-wide tile clamps to 32
        // and gets 36.
        double iconBoxH = Math.Ceiling(glyphSize + 4);
        Width = width; Height = h; Margin = new Thickness(3);
        ClipToBounds = true;
        CornerRadius = new CornerRadius(14); Background = Brushes.Transparent;
        Cursor = Cursors.Hand; Focusable = false;
        UseLayoutRounding = true; SnapsToDevicePixels = true;

        _glyph.FontFamily = Theme.Icons; _glyph.FontSize = glyphSize;
        // A block line height equal to the box height makes the single glyph line fill the icon
        // box exactly, independent of the icon font's own line metrics.
        _glyph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        _glyph.LineHeight = iconBoxH;
        _glyph.Height = iconBoxH; _glyph.TextAlignment = TextAlignment.Center;
        _glyph.HorizontalAlignment = HorizontalAlignment.Stretch;
        _glyph.VerticalAlignment = VerticalAlignment.Center;
        // Glyphs stay left-to-right so icons are never mirrored; only the caption follows the UI
        // direction, in UpdateContent.
        _glyph.Foreground = Theme.Text; _glyph.FlowDirection = FlowDirection.LeftToRight;
        // Icon box and caption are both 12 px narrower than the tile (at least 20), leaving 6 px
        // on each side.
        _iconBox.Width = Math.Max(20, width - 12);
        _iconBox.Height = iconBoxH;
        _iconBox.HorizontalAlignment = HorizontalAlignment.Center;
        _iconBox.VerticalAlignment = VerticalAlignment.Center;
        _iconBox.Child = _glyph;
        _label.FontFamily = Theme.Ui; _label.FontSize = 13;
        _label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        _label.LineHeight = 17; _label.Height = 17;
        _label.Width = Math.Max(20, width - 12);
        // With no wrapping and an ellipsis, a long caption stays on its single 17 px line.
        _label.TextAlignment = TextAlignment.Center; _label.TextTrimming = TextTrimming.CharacterEllipsis;
        _label.TextWrapping = TextWrapping.NoWrap;
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.Foreground = Theme.SubText;
        _bar.HorizontalAlignment = HorizontalAlignment.Center;

        var grid = new Grid();
        // Rows 0 and 4 share the leftover height equally, so the glyph, bar and caption stack
        // stays vertically centred whichever of them are collapsed.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_iconBox, 1);
        Grid.SetRow(_bar, 2); Grid.SetRow(_label, 3);
        grid.Children.Add(_iconBox);
        grid.Children.Add(_bar); grid.Children.Add(_label);
        Child = grid;
        _glyph.Text = glyph; _label.Text = label;
        // Decides which parts are visible for the initial glyph and caption.
        UpdateContent();

        MouseLeftButtonDown += (_, e) =>
        {
            // Capturing means the button-up arrives here even if the pointer leaves the tile.
            CaptureMouse();
            // The press tint is skipped for active tiles so they keep the active colour.
            if (!_active) Background = Theme.Tile;
            e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            // Ignores a button-up that did not start with a press on this tile.
            if (!IsMouseCaptured) return;
            ReleaseMouseCapture();
            // restore the resting state (subtle tiles rest grey)
            if (!_active) Background = Subtle ? Theme.Tile : System.Windows.Media.Brushes.Transparent;
            var p = e.GetPosition(this);
            // Dragging off the tile before releasing cancels the click.
            if (p.X >= 0 && p.Y >= 0 && p.X <= ActualWidth && p.Y <= ActualHeight) Click?.Invoke();
            e.Handled = true;
        };
        // Restores the resting background whenever capture ends, including capture taken by
        // another element, so the press tint never sticks.
        LostMouseCapture += (_, _) =>
        { if (!_active) Background = Subtle ? Theme.Tile : System.Windows.Media.Brushes.Transparent; };
    }

    /// <summary>
    /// Shows only non-empty parts; whitespace-only text counts as empty. Gaps appear only below a
    /// visible neighbour.
    /// </summary>
    void UpdateContent()
    {
        bool hasIcon = !string.IsNullOrWhiteSpace(_glyph.Text);
        bool hasText = !string.IsNullOrWhiteSpace(_label.Text);
        _iconBox.Visibility = hasIcon ? Visibility.Visible : Visibility.Collapsed;
        _label.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        _bar.Visibility = _barOn ? Visibility.Visible : Visibility.Collapsed;
        _bar.Margin = new Thickness(0, hasIcon ? 3 : 0, 0, 0);
        _label.Margin = new Thickness(0, hasIcon || _barOn ? 2 : 0, 0, 0);
        _label.FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    /// <summary>Pressed‑in look for stroke/marker tiles.</summary>
    public bool Active { get => _active; set { _active = value;
            // When inactive, this uses the same resting rule as the mouse handlers: grey if
            // subtle, otherwise transparent.
            Background = value ? Theme.TileActive : Subtle ? Theme.Tile : Brushes.Transparent;
        _glyph.Foreground = value ? Brushes.White : Theme.Text;
        _label.Foreground = value ? Brushes.White : Theme.SubText; } }

    /// <summary>Subtle = a soft grey tile even at rest.</summary>
    public bool Subtle;
    /// <summary>
    /// An active tile keeps its colour; Subtle only takes effect once Active is cleared.
    /// </summary>
    public void MakeSubtle() { Subtle = true; if (!_active) Background = Theme.Tile; }

    /// <summary>Preview bar in colour+thickness.</summary>
    public void SetBar(string? argb, double thickness)
    {
        // Nothing here clears _barOn, so once shown the bar stays visible.
        _barOn = true;
        _bar.Background = Theme.BrushOf(argb);
        // Example: thickness 5 gives a 6 px bar; thickness 20 gives 15, clamped to 14; thickness 0
        // gives 3, clamped to 4.
        _bar.Height = Math.Clamp(thickness * 0.6 + 3, 4, 14); UpdateContent();
    }
    /// <summary>
    /// An empty or whitespace string collapses the caption or glyph.
    /// </summary>
    public void SetLabel(string s) { _label.Text = s; UpdateContent(); }
    public void SetGlyph(string s) { _glyph.Text = s; UpdateContent(); }
}

/// <summary>
/// Letterboxes its child to a fixed aspect ratio and centres it. With Half ≥ 0
/// the child is laid out twice as wide and clipped to the chosen half.
/// </summary>
public sealed class AspectHost : Decorator
{
    /// <summary>
    /// Target width divided by height of the visible area.
    /// </summary>
    public double Ratio { get; set; } = 1.0;
    /// <summary>-1 none, 0 first half, 1 second half.</summary>
    public int Half { get; set; } = -1;
    /// <summary>Horizontal shift of the child, as a fraction of the host width.</summary>
    public double OffsetFraction { get; set; } = 0;

    Size Fit(Size a)
    {
        // In half mode the visible box shows only half the child, so the ratio is halved. Example:
        // 400×300 with ratio 1 and Half 0 uses 0.5, so h = 800, which is capped at 300, giving w =
        // 150.
        double ratio = Half >= 0 ? Ratio / 2 : Ratio, w = a.Width, h = w / ratio;
        if (h > a.Height) { h = a.Height; w = h * ratio; }
        return new Size(Math.Max(0, w), Math.Max(0, h));
    }
    protected override Size MeasureOverride(Size c)
    {
        Size s = Fit(c);
        // In half mode the child is measured at twice the fitted width so it lays out as a full
        // two-half view.
        Child?.Measure(Half >= 0 ? new Size(s.Width * 2, s.Height) : s);
        return c;
    }
    protected override Size ArrangeOverride(Size f)
    {
        Size s = Fit(f);
        // Centres the fitted box, then shifts it by OffsetFraction of the full host width, not the
        // fitted width.
        double x = (f.Width - s.Width) / 2 + OffsetFraction * f.Width, y = (f.Height - s.Height) / 2;
        if (Half >= 0)
        {
            // the child spans both halves; the clip shows only the chosen one
            Child?.Arrange(new Rect(x - Half * s.Width, y, s.Width * 2, s.Height));
            // Half 1 moves the child left by one fitted width, so its second half lands under this
            // clip.
            Clip = new RectangleGeometry(new Rect(x, y, s.Width, s.Height));
        }
        else
        {
            Child?.Arrange(new Rect(x, y, s.Width, s.Height));
            // Clears any clip left over from half mode.
            Clip = null;
        }
        return f;
    }
}
