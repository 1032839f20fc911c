using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using DraroNor.App.Controls;
using DraroNor.Core;
using DraroNor.Core.Model;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace DraroNor.App.Tools;

/// <summary>
/// A live annotation session over one screen. It puts a transparent ink window over the
/// screen and a floating tool bar in front of it. A background watch keeps the strokes
/// apart for each slide of a running slide show.
/// </summary>
public sealed class LiveAnnotate
{
    /// <summary>
    /// The main window receives the saved page; the session never changes it otherwise.
    /// </summary>
    private readonly MainWindow _main;
    private readonly Action _closed;
    private readonly System.Drawing.Rectangle _screen;
    private readonly InkWindow _ink;
    private readonly Window _bar;
    private volatile bool _stop;
    private TileButton _mouse = null!, _pen = null!, _marker = null!, _eraser = null!;
    private TileButton _prev = null!, _next = null!, _save = null!;
    /// <summary>
    /// Strokes per slide key; the empty key holds what was drawn while no slide show was seen.
    /// </summary>
    private readonly Dictionary<string, List<LiveInk>> _slides = new();
    /// <summary>
    /// Key of the slide whose strokes the surface shows now; empty until the watch reports one.
    /// </summary>
    private string _slide = "";
    private readonly List<Border> _dots = new();

    // Red, blue, green, yellow, white, black.
    private static readonly string[] Palette = { "#FFE53935", "#FF2882FF", "#FF22C55E", "#FFFACC15", "#FFFFFFFF", "#FF000000" };

    /// <summary>
    /// Runs on the UI thread; the ink window and bar are shown here and the slide watch starts
    /// last, once both exist.
    /// </summary>
    public LiveAnnotate(MainWindow main, System.Drawing.Rectangle screen, Action closed)
    {
        _main = main;
        _closed = closed;
        _screen = screen;
        _ink = new InkWindow(screen);
        _bar = BuildBar();
        _ink.Show();
        // Owned by the ink window, the bar always stays above it even though both are topmost.
        _bar.Owner = _ink;
        _bar.Show();                             // last, so it is in front of its own ink
        SetTool(LiveTool.Pen);

        // A background thread, so a session left open never keeps the process alive.
        new Thread(Watch) { IsBackground = true, Name = "live slides" }.Start();
    }

    public void Close()
    {
        // Close is reached from the bar's close tile and from outside, so a second call must not
        // close the windows or call back twice.
        if (_stop)
        {
            return;
        }
        // Set before the windows close, so a slide change already queued to the dispatcher returns
        // early in OnSlide.
        _stop = true;                            // the watch owns no dispatcher and sees this
        _bar.Close();
        _ink.Close();
        _closed();
    }

    private Window BuildBar()
    {
        StackPanel Row()
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            TileButton Tile(string glyph, string label, Action click, double w = 68)
            {
                var b = new TileButton(glyph, label, w, 76) { Click = click };
                sp.Children.Add(b);
                return b;
            }
            // Flips the bar between the screen's left and right corner and keeps the choice for
            // the next session.
            Tile("\uE8AB", "", () =>                                   // position
            {
                Svc.Settings.FloatOnLeft = !Svc.Settings.FloatOnLeft;
                Svc.Settings.Save();
                Place();
            }, 40);
            _mouse = Tile("\uE7C9", Loc.T("livemouse"), () => SetTool(LiveTool.Mouse));
            _pen = Tile("\uE76D", Loc.T("livepen"), () => SetTool(LiveTool.Pen));
            _marker = Tile("\uE7E6", Loc.T("highlighter"), () => SetTool(LiveTool.Marker));
            _eraser = Tile("\uE75C", Loc.T("eraser"), () => SetTool(LiveTool.Eraser));
            foreach (var c in Palette)
            {
                var dot = new Border
                {
                    Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                    Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
                    Cursor = System.Windows.Input.Cursors.Hand, Tag = c,
                    Child = new Ellipse
                    {
                        Width = 24, Height = 24, Fill = Theme.BrushOf(c),
                        Stroke = Theme.Outline, StrokeThickness = 1,
                    },
                };
                // A colour click also re-marks the tiles, because the ring must follow the colour
                // in force.
                dot.MouseLeftButtonDown += (_, e) =>
                {
                    _ink.Surface.Colour = Theme.Parse(c);
                    if (_ink.Surface.Tool is LiveTool.Mouse or LiveTool.Eraser)
                    {
                        SetTool(LiveTool.Pen);           // a colour was asked for
                    }
                    else
                    {
                        Marks();
                    }
                    e.Handled = true;
                };
                _dots.Add(dot);
                sp.Children.Add(dot);
            }
            Tile("\uE7A7", Loc.T("undo"), () => _ink.Surface.Undo());
            Tile("\uE74D", Loc.T("liveclear"), () => _ink.Surface.Clear());
            _prev = Tile("\uE76B", Loc.T("prev"), () => Step(false));
            _next = Tile("\uE76C", Loc.T("next"), () => Step(true));
            // Shown again by OnSlide once a non-empty slide key arrives.
            _prev.Visibility = _next.Visibility = Visibility.Collapsed;       // until a slide show is seen
            _save = Tile("\uE74E", Loc.T("livesave"), Save, 84);
            Tile("\uE711", Loc.T("close"), Close);
            return sp;
        }

        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false,
            ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.Manual,
            Content = new Border
            {
                Background = Theme.PanelSolid, CornerRadius = new CornerRadius(18),
                Padding = new Thickness(4), Child = Row(),
                BorderBrush = Theme.Outline, BorderThickness = new Thickness(1),
            },
        };
        // The bar must not take focus from the slide show or application beneath.
        w.SourceInitialized += (_, _) => InkWindow.NoActivate(w);
        w.Loaded += (_, _) => Place();
        // The bar sizes to its content, so right-hand placement depends on the width measured
        // after layout.
        w.SizeChanged += (_, _) => Place();
        return w;
    }

    /// <summary>
    /// The screen rectangle is in physical pixels and the window position in DIPs, so both are
    /// divided by the DPI scale: at 150%, a right edge of 1920 px becomes 1280.
    /// </summary>
    private void Place()
    {
        var dpi = VisualTreeHelper.GetDpi(_bar);
        double l = _screen.Left / dpi.DpiScaleX;
        double r = _screen.Right / dpi.DpiScaleX;
        double b = _screen.Bottom / dpi.DpiScaleY;
        // The bar stays 20 DIPs from the chosen side and 60 DIPs above the bottom edge.
        _bar.Left = Svc.Settings.FloatOnLeft ? l + 20 : r - _bar.ActualWidth - 20;
        _bar.Top = b - _bar.ActualHeight - 60;
    }

    private void SetTool(LiveTool t)
    {
        _ink.Surface.Tool = t;
        // The bar always takes its own clicks (its window is not clickable through, so
        // closing it does not depend on this being exactly right); clicks anywhere else
        // follow the mode — a mouse only pointed, where a pen wrote and an eraser rubbed.
        _ink.PassThrough(t == LiveTool.Mouse);
        Marks();
    }

    private void Marks()
    {
        var t = _ink.Surface.Tool;
        _mouse.Active = t == LiveTool.Mouse;
        _pen.Active = t == LiveTool.Pen;
        _marker.Active = t == LiveTool.Marker;
        _eraser.Active = t == LiveTool.Eraser;
        foreach (var d in _dots)                  // a ring on the colour in force
        {
            // Colours are compared by value, so a ring shows only on the dot equal to the surface
            // colour.
            d.Background = Theme.Parse((string)d.Tag) == _ink.Surface.Colour ? Theme.Accent : Brushes.Transparent;
        }
    }

    /// <summary>
    /// async void is only for a button click; every failure is caught and logged, because an
    /// escaping exception would reach the dispatcher.
    /// </summary>
    private async void Save()
    {
        try
        {
            // Copied before the await, so strokes drawn during the delay are not saved with this
            // capture.
            var inks = _ink.Surface.Inks.ToList();
            double w = _ink.Surface.ActualWidth, h = _ink.Surface.ActualHeight;
            _bar.Opacity = _ink.Opacity = 0;              // the capture is of what lies beneath; the strokes go in as lines
            await Task.Delay(220);                         // until the surface has drawn those opacities
            byte[] png;
            try
            {
                png = ScreenCapture.Png(ScreenCapture.CaptureRect(_screen.Left, _screen.Top, _screen.Width, _screen.Height));
            }
            finally
            {
                _ink.Opacity = 1;
                _bar.Opacity = 1;
            }
            // Checked after the capture so the windows are visible again first; a surface under
            // one pixel would divide by zero below.
            if (w < 1 || h < 1)
            {
                return;
            }
            // The deck's coordinates are of a 1080-high page; these are pixels of the surface.
            _main.AddAnnotatedPage(png, inks.Select(k => new StrokeObj
            {
                Color = Theme.ToArgb(k.Colour), Tool = k.Marker ? ToolKind.Highlighter : ToolKind.Pen,
                Width = k.Width / h * 1080,
                Points = k.Points.Select(p => new Pt(p.X / w, p.Y / h)).ToArray(),
            }).ToList());
            _save.SetLabel(Loc.T("livesaved"));
            // Shows the saved label for two seconds, then the timer stops itself and restores the
            // label.
            var reset = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            reset.Tick += (_, _) => { reset.Stop(); _save.SetLabel(Loc.T("livesave")); };
            reset.Start();
        }
        catch (Exception ex)
        {
            Svc.Log("live save: " + ex);
        }
    }

    // Polls the running slide show and hands each new slide to the bar's dispatcher.
    private void Watch()
    {
        // Starts empty, so the first non-empty key reaches OnSlide and an absent slide show is not
        // posted at all.
        string last = "";
        while (!_stop)
        {
            string key = SlideShow.Key();
            if (key != last)
            {
                last = key;
                // key is a fresh local each pass, so the closure keeps the value read on that
                // pass.
                _bar.Dispatcher.BeginInvoke(() => OnSlide(key));
            }
            // Polls four times a second; a change shorter than that may be missed.
            Thread.Sleep(250);
        }
    }

    private void OnSlide(string key)
    {
        if (_stop || key == _slide)
        {
            return;
        }
        // The current strokes are stored under the old key before the surface is reloaded, so
        // turning back shows them again.
        _slides[_slide] = _ink.Surface.Inks.ToList();     // what was drawn holds to the page it was on
        _slide = key;
        // A slide not seen before starts empty.
        _ink.Surface.Load(_slides.TryGetValue(key, out var list) ? list : new List<LiveInk>());
        _prev.Visibility = _next.Visibility = key == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Runs off the UI thread so a slow slide show does not block the bar; the watch reports the
    /// resulting slide.
    /// </summary>
    private static void Step(bool next) => Task.Run(() => SlideShow.Step(next));
}
