using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraroNor.Core;
using DraroNor.Core.Input;

namespace DraroNor.App;

/// <summary>Global service locator; owns the shared instances.</summary>
public static class Svc
{
    /// <summary>
    /// Settings, Buttons and Ctl stay null until Init assigns them, so any code that reads them
    /// before Init runs gets null.
    /// </summary>
    public static AppSettings Settings = null!;
    public static ButtonMap Buttons = null!;
    public static BoardController Ctl = null!;
    public static PointerInput Pointer = new();
    public static SimulatorInput Sim = new();
    public static HidBoardInput Hid = new();

    /// <summary>One-shot: next board button press goes to whoever subscribed instead of routing normally.</summary>
    public static Action<int>? Learn;
    public static string? CurrentPath;
    public static Action<string>? Toast;

    /// <summary>
    /// Settings must load first, because the language, theme, controller, calibration and
    /// hand-eraser share all read from it. With boards false, the input events are still wired but
    /// HID reading is never started.
    /// </summary>
    public static void Init(bool boards = true)
    {
        Settings = AppSettings.Load();
        Buttons = ButtonMap.Load();
        Loc.Set(Settings.Language);
        Theme.Dark = Settings.Theme != "light";
        Ctl = new BoardController(Settings, Buttons);
        ApplyCalibration();
        // The hand eraser share is 0.035 when the setting is on and 0 when it is off.
        InkEventMapper.HandShare = Settings.HandEraser ? 0.035 : 0;
        Action<InkEvent> route = e => {
            // When a learn handler is waiting, Learn is cleared before the handler is called and
            // the button is not passed to Ctl. The handler therefore gets exactly one code, and it
            // can subscribe again from inside itself without that being undone.
            if (e.Kind == InkKind.Button && Learn is { } l) { Learn = null; l(e.ButtonCode); return; }
            Ctl.Handle(e);
        };
        Pointer.Event += route;
        Sim.Event += route;
        // HID events are posted to the UI dispatcher, so route and Ctl handle them on the same
        // thread as pointer and simulator events.
        Hid.Event += e => Application.Current.Dispatcher.BeginInvoke(() => route(e));
        Hid.RawTouch += (bi, x, y, down) => {
            // The timestamp is written here and read in BoardBusy through Interlocked, which keeps
            // the 64-bit value whole between threads.
            System.Threading.Interlocked.Exchange(ref _lastBoardFrame, Environment.TickCount64);
            if (down) Application.Current?.Dispatcher.BeginInvoke(() => BoardContactStarted?.Invoke());
        };
        if (boards) Hid.Start();
        Directory.CreateDirectory(Settings.NotesDir);
    }

    public static event System.Action? BoardContactStarted;
    private static long _lastBoardFrame;
    /// <summary>
    /// For example, with the filter on, a frame at 10,000 ms makes this true at 10,100 ms (100 &lt;
    /// 160) and false at 10,200 ms.
    /// </summary>
    public static bool BoardBusy => Settings.FilterBoardTouch && Environment.TickCount64 - System.Threading.Interlocked.Read(ref _lastBoardFrame) < 160;

    public static void ApplyCalibration()
    {
        while (Settings.Calibration.Count < 2) Settings.Calibration.Add(new BoardCalibration());
        for (int bi = 1; bi <= 2; bi++) Hid.Calibration[bi].CopyFrom(Settings.Calibration[bi - 1]);
    }

    public static void Log(string m)
    {
        // Any failure while logging is swallowed, so Log never throws. Each line starts with a
        // sortable local timestamp.
        try { Directory.CreateDirectory(Paths.AppData); File.AppendAllText(Path.Combine(Paths.AppData, "log.txt"), $"{System.DateTime.Now:s} {m}\n"); }
        catch { }
    }

}

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Unhandled UI exceptions are logged and shown, then marked handled so the app keeps
        // running. A failure while showing the dialog is ignored.
        Current.DispatcherUnhandledException += (_, a) => { Svc.Log(a.Exception.ToString()); try { DraroNor.App.Dialogs.Dlg.Info(Current.MainWindow, a.Exception.Message); } catch { } a.Handled = true; };
        // Input controls default to centred content; left-align them once their template is applied.
        foreach (var t in new[] { typeof(System.Windows.Controls.TextBox), typeof(System.Windows.Controls.PasswordBox), typeof(System.Windows.Controls.ComboBox) })
            EventManager.RegisterClassHandler(t, FrameworkElement.LoadedEvent, new RoutedEventHandler((o, _) => {
                if (o is System.Windows.Controls.Control c) {
                    if (c.HorizontalContentAlignment == HorizontalAlignment.Stretch) c.HorizontalContentAlignment = HorizontalAlignment.Left;
                    c.ApplyTemplate();
                    if (VisualTreeHelper.GetChildrenCount(c) > 0 && VisualTreeHelper.GetChild(c, 0) is FrameworkElement b)
                        b.HorizontalAlignment = HorizontalAlignment.Left;
                } }));
        Controls.DragScroll.Register();
        // Swallow manipulation boundary feedback on every window.
        EventManager.RegisterClassHandler(typeof(System.Windows.Window), UIElement.ManipulationBoundaryFeedbackEvent,
            new System.EventHandler<System.Windows.Input.ManipulationBoundaryFeedbackEventArgs>(
            (_, ev) => ev.Handled = true));
        // The first argument that ends in .pdf and exists on disk is taken.
        var pdfArg = e.Args.FirstOrDefault(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        // --pdfcheck <src> <out> writes a check result next to the output file.
        if (e.Args.Length == 3 && e.Args[0] == "--pdfcheck")
        {
            Svc.Init(boards: false);
            string r; try { r = Tools.PdfInkFile.SelfCheck(e.Args[1], e.Args[2], k => Tools.PdfWindow.OverlayPng(k, 0.7066508313539193)); }
            catch (Exception ex) { r = "FAILED " + ex; }
            // The check result, or the failure text, goes to the output path plus ".txt", and the
            // app then exits.
            File.WriteAllText(e.Args[2] + ".txt", r); Shutdown(); return;
        }
        // Boards are started only when no PDF was given.
        Svc.Init(boards: pdfArg == null);
        Theme.ApplyFluent();
        // Opening a PDF starts directly in annotation mode.
        if (pdfArg != null) { new Tools.PdfWindow(Path.GetFullPath(pdfArg)).Show(); return; }
        if (Environment.GetEnvironmentVariable("DRARONOR_SELFTEST") == "1")
        { DraroNor.App.Recognition.SelfTest.RunAsync().ContinueWith(_ => Dispatcher.Invoke(Shutdown)); return; }
        var main = new MainWindow(); main.Show();
        Tray.Start(main.ToggleDesktop, () => main.Close());
    }
    /// <summary>
    /// The HID reader is stopped on exit, after the tray.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { Tray.Stop(); Svc.Hid.Stop(); base.OnExit(e); }
}
