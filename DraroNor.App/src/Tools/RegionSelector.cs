/*
 * Shows a captured screen image full screen at its own desktop position, dimmed, and lets the user
 * drag a rectangle over it. On release the matching pixels are cut out and encoded as PNG into
 * Result, and the window closes; the full-screen button encodes the whole image instead. Cancel
 * and Escape close with Result still null. The image is in physical pixels and the window in
 * device-independent units, so the constructor divides by the main window's DPI scale and the
 * release handler multiplies back by the image-to-canvas ratio.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DraroNor.App.Dialogs;
using DraroNor.Core;

namespace DraroNor.App.Tools;

public sealed class RegionSelector : Window
{
    readonly BitmapSource _img;
    /// <summary>
    /// Null until a region or the full image has been chosen; read it after the window closes.
    /// </summary>
    public byte[]? Result { get; private set; }
    Point? _from;
    Point _to;
    readonly Rectangle _sel = new() { Stroke = Brushes.White, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 3 }, Fill = Brushes.Transparent, Visibility = Visibility.Collapsed };
    readonly Canvas _canvas = new();
    readonly System.Windows.Controls.Image _view = new() { Stretch = Stretch.Fill };

    public RegionSelector(BitmapSource img, int left, int top)
    {
        _img = img;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
        Background = Brushes.Black;
        var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow);
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Pixel origin and size become DIPs: at 150% scaling a monitor origin of -1920 gives Left
        // = -1280, and a 3840-pixel image gives a 2560-unit width.
        Left = left / dpi.DpiScaleX; Top = top / dpi.DpiScaleY;
        Width = img.PixelWidth / dpi.DpiScaleX; Height = img.PixelHeight / dpi.DpiScaleY;
        _view.Source = img;

        var root = new Grid();
        root.Children.Add(_view);
        root.Children.Add(new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)), IsHitTestVisible = false });
        root.Children.Add(_canvas);
        _canvas.Children.Add(_sel);
        var hint = new TextBlock { Text = Loc.T("selectregion"), FontSize = 26, Foreground = Brushes.White,
            Margin = new Thickness(0, 40, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false };
        root.Children.Add(hint);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 60) };
        bar.Children.Add(Dlg.Btn(Loc.T("fullscreen"), () =>
        {
            Result = ScreenCapture.Png(_img); Close();
        }, 180));
        bar.Children.Add(Dlg.Btn(Loc.T("cancel"), () => Close(), 140));
        root.Children.Add(new Border { Background = Theme.Panel, CornerRadius = new CornerRadius(18), Padding = new Thickness(10), Child = bar,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 40) });
        Content = root;

        MouseLeftButtonDown += (_, e) =>
        {
            // клик по кнопкам — не начинаем выделение
            if (e.OriginalSource is FrameworkElement fe && (fe is System.Windows.Controls.Button ||
                fe.TemplatedParent is System.Windows.Controls.Button || fe.Parent is System.Windows.Controls.ContentPresenter)) return;
            // Capturing the mouse keeps moves and the release reaching this window even if the
            // pointer leaves it.
            _from = e.GetPosition(_canvas); _to = _from.Value; CaptureMouse(); UpdateSel();
        };
        MouseMove += (_, e) => { if (_from != null) { _to = e.GetPosition(_canvas); UpdateSel(); } };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_from == null) return;
            _to = e.GetPosition(_canvas); ReleaseMouseCapture();
            // A Rect built from two points is normalised, so a drag in any direction gives a
            // positive size.
            var r = new Rect(_from.Value, _to); _from = null;
            // Anything under 12 units either way counts as a stray click: the frame is hidden and
            // the window stays open for another try.
            if (r.Width < 12 || r.Height < 12) { _sel.Visibility = Visibility.Collapsed; return; }
            // Canvas units to image pixels: a 3840-pixel image on a 2560-unit canvas gives 1.5, so
            // a selection starting at x 100 starts at pixel 150.
            double sx = _img.PixelWidth / _canvas.ActualWidth, sy = _img.PixelHeight / _canvas.ActualHeight;
            var crop = new Int32Rect((int)(r.X * sx), (int)(r.Y * sy), (int)(r.Width * sx), (int)(r.Height * sy));
            // Keeps the crop's origin at or past zero and its size within what remains of the
            // image after that origin.
            crop = new Int32Rect(Math.Max(0, crop.X), Math.Max(0, crop.Y), Math.Min(crop.Width, _img.PixelWidth - Math.Max(0, crop.X)), Math.Min(crop.Height, _img.PixelHeight - Math.Max(0, crop.Y)));
            Result = ScreenCapture.Png(new CroppedBitmap(_img, crop));
            Close();
        };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Loaded += (_, _) => { Activate(); Focus(); };
    }
    void UpdateSel()
    {
        if (_from == null) return;
        var r = new Rect(_from.Value, _to);
        Canvas.SetLeft(_sel, r.X); Canvas.SetTop(_sel, r.Y); _sel.Width = r.Width; _sel.Height = r.Height;
        _sel.Visibility = Visibility.Visible;
    }
}
