using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Ink; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes; using DraroNor.App.Controls; using DraroNor.App.Dialogs; using DraroNor.App.Rendering; using DraroNor.Core;
namespace DraroNor.App.Tools;

/// <summary>Replay: the journaled session plays back full screen (press Escape to leave).</summary>
public sealed class ReplayWindow : Window
{
    readonly JournalPlayer _player;
    readonly BoardView?[] _bv = new BoardView?[3];
    System.Threading.CancellationTokenSource? _cts;
    bool _paused;
    double _speed = 1;

    readonly ProgressBar _bar = new() { Height = 10, Minimum = 0, Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _pos = new() { Foreground = Theme.Text, FontSize = 18, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
    TileButton _play = null!;

    public ReplayWindow(Journal j)
    {
        _player = new JournalPlayer(j);
        WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; ShowInTaskbar = false; Topmost = true;
        FontFamily = Theme.Ui;
        Background = new SolidColorBrush(PageRenderer.BackgroundColor(_player.Ctl.Note));

        Grid root = new();
        Grid page = new() { Margin = new Thickness(0, 0, 0, 100) };
        page.ColumnDefinitions.Add(new ColumnDefinition()); page.ColumnDefinitions.Add(new ColumnDefinition());
        int count = j.Dual ? 2 : 1;
        for (int i = 1; i <= count; i++)
        {
            _bv[i] = new BoardView(i, _player.Ctl) { ReadOnly = true };
            var host = new AspectHost { Ratio = j.Aspect, Child = _bv[i]! };
            if (count == 1) Grid.SetColumnSpan(host, 2); else Grid.SetColumn(host, i - 1);
            page.Children.Add(host);
        }
        _player.Ctl.Changed += () => { for (int i = 1; i <= count; i++) _bv[i]!.Redraw(); };
        _player.Ctl.LiveChanged += () => { for (int i = 1; i <= count; i++) _bv[i]!.RedrawLive(); };
        root.Children.Add(page);

        // панель проигрывания
        DockPanel bar = new() { Margin = new Thickness(10) };
        var close = new TileButton("\uE711", Loc.T("close"), 76, 80) { Click = () => { _cts?.Cancel(); Close(); } };
        DockPanel.SetDock(close, Dock.Right); bar.Children.Add(close);
        _play = new("\uE769", Loc.T("pause"), 76, 80) { Click = TogglePause };
        DockPanel.SetDock(_play, Dock.Left); bar.Children.Add(_play);
        var restart = new TileButton("\uE72C", Loc.T("replay"), 76, 80) { Click = Restart };
        DockPanel.SetDock(restart, Dock.Left); bar.Children.Add(restart);
        foreach (double s in new[] { 1.0, 2, 4 })
        { var b = new TileButton("", $"{s:0}×", 64, 80) { Click = () => _speed = s }; b.MakeSubtle(); DockPanel.SetDock(b, Dock.Right); bar.Children.Add(b); }
        DockPanel.SetDock(_pos, Dock.Right); bar.Children.Add(_pos);
        _bar.Maximum = Math.Max(1, j.DurationMs);
        bar.Children.Add(_bar);

        root.Children.Add(new Border
        {
            Background = Theme.Panel, CornerRadius = new CornerRadius(20),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(40, 0, 40, 20), Child = bar,
            Effect = Theme.Shadow()
        });
        Content = root;

        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { _cts?.Cancel(); Close(); } };
        Loaded += (_, _) => Restart();
        Closed += (_, _) => _cts?.Cancel();
    }

    void TogglePause()
    {
        _paused = !_paused;
        _play.SetGlyph(_paused ? "\uE768" : "\uE769");
        _play.SetLabel(_paused ? Loc.T("start") : Loc.T("pause"));
    }
    async void Restart()
    {
        _cts?.Cancel(); _cts = new System.Threading.CancellationTokenSource(); _paused = false;
        _play.SetGlyph("\uE769"); _play.SetLabel(Loc.T("pause"));
        var tok = _cts.Token;
        try
        {
            await _player.PlayAsync(() => _speed,
                () => { _bar.Value = _player.PositionMs; _pos.Text = TimeSpan.FromMilliseconds(_player.PositionMs).ToString(@"mm\:ss"); },
                tok, () => _paused);
        }
        catch (OperationCanceledException) { }
    }
}

/// <summary>Screen capture: the full virtual desktop or a rectangle of it, plus PNG encoding.</summary>
public static class ScreenCapture
{
    const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetSystemMetrics(int n);

    /// <summary>Virtual-desktop full screenshot + its origin.</summary>
    public static (BitmapSource img, int left, int top) CaptureVirtualDesktop()
    {
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen), vw = GetSystemMetrics(SmCxVirtualScreen), vh = GetSystemMetrics(SmCyVirtualScreen);
        using var bmp = new System.Drawing.Bitmap(vw, vh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(vw, vh));
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze();
        return (bi, left, top);
    }

    /// <summary>Screenshot of a screen rectangle.</summary>
    public static BitmapSource CaptureRect(int l, int t, int w, int h)
    {
        using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(l, t, 0, 0, new System.Drawing.Size(w, h));
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze();
        return bi;
    }

    public static byte[] Png(BitmapSource s)
    {
        var e = new PngBitmapEncoder();
        e.Frames.Add(BitmapFrame.Create(s));
        using var ms = new MemoryStream(); e.Save(ms);
        return ms.ToArray();
    }
}

public sealed class RegionSelector : Window
{
    readonly BitmapSource _img;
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
            _from = e.GetPosition(_canvas); _to = _from.Value; CaptureMouse(); UpdateSel();
        };
        MouseMove += (_, e) => { if (_from != null) { _to = e.GetPosition(_canvas); UpdateSel(); } };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_from == null) return;
            _to = e.GetPosition(_canvas); ReleaseMouseCapture();
            var r = new Rect(_from.Value, _to); _from = null;
            if (r.Width < 12 || r.Height < 12) { _sel.Visibility = Visibility.Collapsed; return; }
            double sx = _img.PixelWidth / _canvas.ActualWidth, sy = _img.PixelHeight / _canvas.ActualHeight;
            var crop = new Int32Rect((int)(r.X * sx), (int)(r.Y * sy), (int)(r.Width * sx), (int)(r.Height * sy));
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
