using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace DraroNor.App.Tools;

/// <summary>
/// The transparent window over the screen that carries the ink surface. It takes the
/// pointer while a drawing tool is in hand and lets clicks through in mouse mode.
/// </summary>
public sealed class InkWindow : Window
{
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
    /// <summary>
    /// Extended window styles: tool window keeps it out of the task switcher, no-activate keeps
    /// focus elsewhere, transparent lets clicks through.
    /// </summary>
    private const int ExToolWindow = 0x80, ExNoActivate = 0x08000000, ExTransparent = 0x20;
    private const int GwlExStyle = -20;
    private IntPtr _hwnd;

    /// <summary>The pen surface; the owner routes tools into it and takes its inks back.</summary>
    public InkSurface Surface { get; } = new();
    private readonly System.Drawing.Rectangle _screen;

    public InkWindow(System.Drawing.Rectangle screen)
    {
        _screen = screen;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Never quite zero, so the window still takes the pointer; 1/255 cannot be seen.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Left and Top are DIPs; on a scaled or secondary screen this is corrected in pixels once
        // the handle exists.
        Left = screen.Left; Top = screen.Top;     // rough; exact below
        Width = 200; Height = 200;                 // re-sized in pixels once the handle exists
        Content = Surface;
        // The handle exists only from here on; PassThrough does nothing before this.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            NoActivate(this);
            // Physical-pixel coordinates from the screen's own bounds, not DIPs.
            SetWindowPos(_hwnd, new IntPtr(-1), _screen.Left, _screen.Top, _screen.Width, _screen.Height,
                         0x0010 /* SWP_NOACTIVATE */);
        };
    }

    /// <summary>Lets clicks go through to the application beneath, or takes them again.</summary>
    public void PassThrough(bool on)
    {
        // Called before the handle exists, the request is dropped rather than applied later.
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }
        int ex = GetWindowLong(_hwnd, GwlExStyle);
        // Only the transparent bit is changed, so no-activate and tool-window stay set.
        SetWindowLong(_hwnd, GwlExStyle, on ? ex | ExTransparent : ex & ~ExTransparent);
    }

    /// <summary>Keeps a window from taking focus and out of the task switcher.</summary>
    public static void NoActivate(Window w)
    {
        var h = new WindowInteropHelper(w).Handle;
        // Bits are added to the existing style, leaving those that WPF set.
        SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | ExNoActivate | ExToolWindow);
    }

    /// <summary>
    /// Opens an invisible ink window on the primary screen, drives its surface and
    /// reports the window's geometry, the stroke counts and the pass-through state.
    /// </summary>
    public static string SelfCheck()
    {
        // Closing the check window must not end the application when no other window is open.
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var r = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        // Opacity 0 hides the window but it still has a handle, size and surface to test.
        var w = new InkWindow(r) { Opacity = 0 };   // fully transparent
        w.Show();
        try
        {
            // The rectangle is read in pixels to compare with the screen bounds below.
            GetWindowRect(w._hwnd, out var wr);

            // A pen line, then a marker line.
            var s = w.Surface;
            s.Down(1, new System.Windows.Point(10, 10), 0);
            s.Move(1, new System.Windows.Point(200, 10));
            s.Up(1);
            s.Tool = LiveTool.Marker;
            s.Down(2, new System.Windows.Point(10, 100), 0);
            s.Move(2, new System.Windows.Point(200, 100));
            s.Up(2);
            int lines = s.Inks.Count;
            // Confirms that the tool in force when a stroke begins decides its marker flag.
            bool marker = s.Inks[1].Marker && !s.Inks[0].Marker;

            // The eraser, then Undo, Clear and Undo again.
            s.Tool = LiveTool.Eraser;
            // The eraser line crosses only the pen stroke at y 10, so the count is expected to
            // drop from two to one.
            s.Down(3, new System.Windows.Point(100, 60), 0);
            s.Move(3, new System.Windows.Point(100, 12));
            s.Up(3);
            int rubbed = s.Inks.Count;
            s.Undo();
            int after1 = s.Inks.Count;
            s.Clear();
            int cleared = s.Inks.Count;
            s.Undo();

            w.PassThrough(true);
            bool clicks = (GetWindowLong(w._hwnd, GwlExStyle) & ExTransparent) != 0;
            w.PassThrough(false);
            // True only if the bit is set with pass-through on and cleared again with it off.
            clicks &= (GetWindowLong(w._hwnd, GwlExStyle) & ExTransparent) == 0;

            return $"LIVE window {wr.l},{wr.t} {wr.r - wr.l}x{wr.b - wr.t} of screen {r.Left},{r.Top} {r.Width}x{r.Height}; " +
                   $"lines {lines} marker {marker} rubbed {rubbed} undo {after1} clear {cleared} undo {s.Inks.Count}; " +
                   $"visuals {System.Windows.Media.VisualTreeHelper.GetChildrenCount(s)}; " +
                   $"pass-through {clicks}; slide '{SlideShow.Key()}'";
        }
        finally
        {
            w.Close();
        }
    }

    private struct RECT { public int l, t, r, b; }
}

/// <summary>One stroke drawn live.</summary>
/// <param name="Points">Points on the surface.</param>
/// <param name="Colour">The colour the stroke was drawn in.</param>
/// <param name="Width">Pen width on the surface.</param>
/// <param name="Marker">Marker, not Pen — kept apart so saving can tell them.</param>
public sealed record LiveInk(Point[] Points, Color Colour, double Width, bool Marker);
