/*
 * Opens a single-instance, topmost test window with one panel each for boards 1 and 2, placed left
 * or right according to the swapped-boards setting. Each panel has a column of key buttons and a
 * drawing surface. Both call Svc.Sim, which returns a byte packet per event, and each packet goes
 * to Log. Log prepends the packet's first twelve bytes in hex to a read-only text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.Core;
using DraroNor.Core.Protocol;

namespace DraroNor.App.Dialogs;

/// <summary>
/// Simulator: one column per board. Buttons send key codes; drawing on the
/// small surface sends touch down/move/up events the way the real panels would.
/// </summary>
public sealed class SimulatorWindow : Window
{
    static SimulatorWindow? _inst;
    public static void Open(Window owner)
    {
        // A second Open brings the existing window forward; the Closed handler clears _inst so the
        // next Open builds a fresh one.
        if (_inst != null) { _inst.Activate(); return; }
        _inst = new SimulatorWindow();
        _inst.Closed += (_, _) => _inst = null;
        _inst.Show();
    }

    /// <summary>
    /// Each code is sent through Svc.Sim.Button; the label is the button caption, and the array
    /// order is the top-to-bottom order.
    /// </summary>
    static readonly (int code, string label)[] Keys =
    {
        (HardwareButtons.Preview, "Preview"), (HardwareButtons.Clear, "Clear"),
        (HardwareButtons.White, "White"), (HardwareButtons.Yellow, "Yellow"), (HardwareButtons.Red, "Red"),
        (HardwareButtons.Previous, "Prev"), (HardwareButtons.Next, "Next"), (HardwareButtons.New, "New"),
        (HardwareButtons.Vote, "Vote"), (HardwareButtons.Share, "Share"),
        (HardwareButtons.Desktop, "Desktop"), (HardwareButtons.Home, "Home"),
    };

    readonly TextBox _log;
    SimulatorWindow()
    {
        Title = Loc.T("simulator"); Width = 1000; Height = 760;
        Background = DraroNor.App.Dialogs.Dlg.Paper; Topmost = true; FontFamily = Theme.Ui;
        var grid = new Grid { Margin = new Thickness(10) };
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int b = 1; b <= 2; b++)
        {
            var p = Panel(b);
            // Unswapped, board 1 goes to column 0 and board 2 to column 1; when swapped, the
            // columns are exchanged.
            Grid.SetColumn(p, (b == 1) == Svc.Settings.BoardsSwapped ? 1 : 0);
            grid.Children.Add(p);
        }
        _log = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"),
            FontSize = 12, Height = 90, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(_log, 1); Grid.SetColumnSpan(_log, 2); grid.Children.Add(_log);
        Content = grid;
    }

    UIElement Panel(int board)
    {
        var dock = new DockPanel { Margin = new Thickness(6) };
        var title = new TextBlock
        {
            Text = $"{Loc.T((board == 1) != Svc.Settings.BoardsSwapped ? "left" : "right")} · {Loc.T("board")} {board}  (0x{(board == 1 ? BoardProtocol.Report1 : BoardProtocol.Report2):X2})",
            FontWeight = FontWeights.Bold, Margin = new Thickness(4)
        };
        DockPanel.SetDock(title, Dock.Top); dock.Children.Add(title);

        var keys = new StackPanel { Width = 90 };
        foreach (var (code, label) in Keys)
        {
            var b = new Button { Content = label, Height = 44, Margin = new Thickness(2) };
            b.Click += (_, _) => Log(Svc.Sim.Button(board, code));
            keys.Children.Add(b);
        }
        // The keys are docked right before the surface border is added, so the border, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(keys, Dock.Right); dock.Children.Add(keys);

        // touch surface
        var surface = new SimSurface(board, Log);
        dock.Children.Add(new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1),
            Child = surface, Margin = new Thickness(0, 0, 6, 0)
        });
        return dock;
    }

    void Log(byte[] p)
    {
        // Newest entry first, and each entry ends in "…" even when the packet is short. Earlier
        // text is cut to 600 characters, so the log stays bounded.
        _log.Text = string.Join(" ", p.Take(12).Select(x => x.ToString("X2"))) + " …\n"
                    + _log.Text.Substring(0, Math.Min(_log.Text.Length, 600));
    }

    /// <summary>Mouse → normalized 0..1 touch events.</summary>
    sealed class SimSurface : FrameworkElement
    {
        readonly int _board; readonly Action<byte[]> _log;
        /// <summary>
        /// Strokes in pixel coordinates, for drawing only; the packets carry normalised values.
        /// </summary>
        readonly List<List<Point>> _strokes = new();
        /// <summary>
        /// The stroke in progress; null between touches.
        /// </summary>
        List<Point>? _cur;
        public SimSurface(int board, Action<byte[]> log) { _board = board; _log = log; Cursor = Cursors.Cross; }

        (double, double) Normalized(MouseEventArgs e) => (
            Math.Clamp(e.GetPosition(this).X / ActualWidth, 0, 1),
            Math.Clamp(e.GetPosition(this).Y / ActualHeight, 0, 1));

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            CaptureMouse();
            // Capture keeps move and up events coming while the pointer is outside the surface.
            _cur = new List<Point> { e.GetPosition(this) }; _strokes.Add(_cur);
            var (x, y) = Normalized(e); _log(Svc.Sim.TouchDown(_board, x, y)); InvalidateVisual();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hovering without a press sends nothing.
            if (!IsMouseCaptured) return;
            _cur?.Add(e.GetPosition(this));
            var (x, y) = Normalized(e); _log(Svc.Sim.TouchMove(_board, x, y)); InvalidateVisual();
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!IsMouseCaptured) return;
            var (x, y) = Normalized(e); _log(Svc.Sim.TouchUp(_board, x, y));
            ReleaseMouseCapture(); _cur = null;
            // At most six finished strokes are kept; the oldest is dropped.
            if (_strokes.Count > 6) _strokes.RemoveAt(0);
            InvalidateVisual();
        }
        /// <summary>
        /// The ReleaseMouseCapture in the button-up handler also lands here with _cur still set,
        /// but the button is already released then, so no second touch-up is sent.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            // Capture lost with the button still down (another window took the mouse): the touch
            // is still lifted so it does not stay open.
            if (_cur != null && e.LeftButton == MouseButtonState.Pressed) { var (x, y) = Normalized(e); _log(Svc.Sim.TouchUp(_board, x, y)); _cur = null; }
        }
        protected override void OnRender(DrawingContext dc)
        {
            // Filling the whole area also makes every pixel hit-testable, so mouse events arrive
            // even where nothing is drawn.
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(160, 160, 255, 160)), 3);
            // A stroke with a single point draws nothing.
            foreach (var s in _strokes)
                for (int i = 1; i < s.Count; i++)
                    dc.DrawLine(pen, s[i - 1], s[i]);
        }
    }
}
