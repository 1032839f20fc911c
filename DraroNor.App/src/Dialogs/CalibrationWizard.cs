using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using DraroNor.Core;
using DraroNor.Core.Input;
using Forms = System.Windows.Forms;

namespace DraroNor.App.Dialogs;

/// <summary>
/// Calibrates one board with five touches. A full-screen window over the area the board covers
/// shows one target at a time; each touch pairs the target's place with the raw values the board
/// sent, and <see cref="BoardCalibration.Fit"/> works out the axes, directions and ranges.
/// </summary>
public static class CalibrationWizard
{
    /// <summary>The targets, as fractions of the board's area: the four corners set in a little, then the middle.</summary>
    static readonly (double X, double Y)[] Targets = { (0.1, 0.1), (0.9, 0.1), (0.9, 0.9), (0.1, 0.9), (0.5, 0.5) };

    /// <summary>Modal; <paramref name="done"/> runs when the wizard is over, saved or not.</summary>
    public static void Run(Window owner, int board, Action done)
    {
        if (Svc.Hid.ConnectedCount == 0) { Dlg.Info(owner, Loc.T("calibnoboard")); done(); return; }
        var s = Svc.Settings;
        // One board covers the screen; two boards share it, board 1 on the left unless swapped.
        string side = !s.DualMode ? "calibfull" : (board == 1) != s.BoardsSwapped ? "calibleft" : "calibright";
        var scr = Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle).Bounds;
        double half = s.DualMode ? scr.Width / 2.0 : scr.Width;
        var area = new Rect(side == "calibright" ? scr.Left + half : scr.Left, scr.Top, half, scr.Height);

        var win = new Window
        {
            Title = Loc.T("calibwizard"), WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Topmost = true, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual,
            Background = Dlg.Paper, Foreground = Dlg.Ink, FontFamily = Theme.Ui,
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        // The area is in physical pixels and the window in DIPs.
        win.SourceInitialized += (_, _) =>
        {
            var dpi = VisualTreeHelper.GetDpi(win);
            win.Left = area.X / dpi.DpiScaleX; win.Top = area.Y / dpi.DpiScaleY;
            win.Width = area.Width / dpi.DpiScaleX; win.Height = area.Height / dpi.DpiScaleY;
        };

        var canvas = new Canvas { FlowDirection = FlowDirection.LeftToRight };
        var mark = new Canvas { Width = 80, Height = 80, IsHitTestVisible = false };
        mark.Children.Add(new Ellipse { Width = 80, Height = 80, Stroke = Theme.Accent, StrokeThickness = 4 });
        mark.Children.Add(new Line { X1 = 0, Y1 = 40, X2 = 80, Y2 = 40, Stroke = Theme.Danger, StrokeThickness = 3 });
        mark.Children.Add(new Line { X1 = 40, Y1 = 0, X2 = 40, Y2 = 80, Stroke = Theme.Danger, StrokeThickness = 3 });
        canvas.Children.Add(mark);
        var title = Dlg.Lbl(Loc.T("calibwizard"), false, 30);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var prompt = Dlg.Lbl("", true, 22);
        prompt.TextAlignment = TextAlignment.Center;
        var cancel = Dlg.Btn(Loc.T("cancel"), () => win.Close(), 160);
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        var body = new StackPanel { Width = 560, FlowDirection = win.FlowDirection };
        body.Children.Add(title);
        body.Children.Add(prompt);
        body.Children.Add(cancel);
        canvas.Children.Add(body);
        win.Content = canvas;

        var samples = new List<(double px, double py, double rx, double ry)>();
        bool saved = false;
        long last = 0;
        void Step(string? note)
        {
            var (x, y) = Targets[samples.Count];
            Canvas.SetLeft(mark, x * canvas.ActualWidth - 40);
            Canvas.SetTop(mark, y * canvas.ActualHeight - 40);
            // The text stands between the top targets and the middle one.
            Canvas.SetLeft(body, (canvas.ActualWidth - body.Width) / 2);
            Canvas.SetTop(body, canvas.ActualHeight * 0.22);
            prompt.Text = (note == null ? "" : note + "\n") +
                          $"{Loc.T("calibtouch")} {Loc.T(side)}  ({samples.Count + 1}/{Targets.Length})";
        }
        canvas.SizeChanged += (_, _) => Step(null);

        void Touched(int v1, int v2)
        {
            // One contact can report down twice in quick succession; it counts once. A touch still
            // queued when the wizard was cancelled counts for nothing.
            var now = Environment.TickCount64;
            if (saved || !win.IsVisible || now - last < 400) return;
            last = now;
            var (x, y) = Targets[samples.Count];
            samples.Add((x, y, v1, v2));
            if (samples.Count < Targets.Length) { Step(null); return; }
            var fit = BoardCalibration.Fit(samples);
            if (fit == null) { samples.Clear(); Step(Loc.T("calibfail")); return; }
            s.Calibration[board - 1] = fit;
            Svc.ApplyCalibration();
            s.Save();
            saved = true;
            win.Close();
        }
        // Raised on the HID reader thread: the touch is handed to the window's dispatcher.
        void Raw(int bd, int v1, int v2, bool down)
        {
            if (bd == board && down) win.Dispatcher.BeginInvoke(() => Touched(v1, v2));
        }
        Svc.Hid.RawTouch += Raw;
        try { win.ShowDialog(); }
        finally { Svc.Hid.RawTouch -= Raw; }
        if (saved) Dlg.Info(owner, Loc.T("calibdone"));
        done();
    }
}
