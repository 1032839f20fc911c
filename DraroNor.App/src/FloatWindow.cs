using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using DraroNor.App.Controls;
using DraroNor.App.Tools;
using DraroNor.Core;
using Forms = System.Windows.Forms;

namespace DraroNor.App;

/// <summary>
/// Stands in for the board while the teacher is on the desktop: a small bar in a bottom corner of
/// the board's screen with the way back, writing on the screen and a screenshot. Topmost, outside
/// the taskbar, and it never takes focus from the program the teacher is showing.
/// </summary>
public sealed class FloatWindow : Window
{
    private readonly MainWindow _main;

    public FloatWindow(MainWindow main)
    {
        _main = main;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        void Tile(string glyph, string label, Action click) =>
            row.Children.Add(new TileButton(glyph, label, 92, 76) { Click = click });
        Tile("\uE80F", Loc.T("back"), main.BackToBoard);
        Tile("\uE70F", Loc.T("live"), main.StartLive);
        Tile("\uE722", Loc.T("screenshot"), main.DoScreenshot);

        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false;
        ShowActivated = false; SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = Theme.Ui;
        Content = new Border
        {
            Background = Theme.PanelSolid, CornerRadius = new CornerRadius(18),
            Padding = new Thickness(4), Child = row,
            BorderBrush = Theme.Outline, BorderThickness = new Thickness(1),
        };
        SourceInitialized += (_, _) => InkWindow.NoActivate(this);
        Loaded += (_, _) => Place();
        // The window sizes to its tiles, so the right-hand corner is known only after layout.
        SizeChanged += (_, _) => Place();
    }

    /// <summary>
    /// The corner of the screen the board was on, above the taskbar. The screen is in physical
    /// pixels and the window in DIPs, so both are divided by the DPI scale.
    /// </summary>
    private void Place()
    {
        var area = Forms.Screen.FromHandle(new WindowInteropHelper(_main).Handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        double l = area.Left / dpi.DpiScaleX, r = area.Right / dpi.DpiScaleX, b = area.Bottom / dpi.DpiScaleY;
        Left = Svc.Settings.FloatOnLeft ? l + 20 : r - ActualWidth - 20;
        Top = b - ActualHeight - 20;
    }
}
