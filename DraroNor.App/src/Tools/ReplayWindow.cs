/*
 * Plays a journal back in a maximised read-only window. A player built over the journal drives its
 * controller, and the one or two board views listen to the controller's change events to redraw. A
 * bottom bar offers pause, restart, 1×/2×/4× speed, a progress bar and a mm:ss position, which the
 * player's progress callback keeps up to date. Each playback run gets its own cancellation token,
 * and restarting, closing and Escape cancel the current one.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Ink; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes; using DraroNor.App.Controls; using DraroNor.App.Dialogs; using DraroNor.App.Rendering; using DraroNor.Core;
namespace DraroNor.App.Tools;

/// <summary>Replay: the journaled session plays back full screen (press Escape to leave).</summary>
public sealed class ReplayWindow : Window
{
    readonly JournalPlayer _player;
    /// <summary>
    /// Indexed by board number, 1 and 2; slot 0 stays empty.
    /// </summary>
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
        // A dual journal gets one board per column; a single board spans both columns.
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
        // Each button captures its own speed value. The player receives _speed through a function
        // rather than a value, so it can read the current setting each time it asks.
        foreach (double s in new[] { 1.0, 2, 4 })
        { var b = new TileButton("", $"{s:0}×", 64, 80) { Click = () => _speed = s }; b.MakeSubtle(); DockPanel.SetDock(b, Dock.Right); bar.Children.Add(b); }
        DockPanel.SetDock(_pos, Dock.Right); bar.Children.Add(_pos);
        // At least 1, so an empty journal still gives a range above the minimum of 0.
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
        // Cancelling on Closed as well covers any way the window closes.
        Closed += (_, _) => _cts?.Cancel();
    }

    void TogglePause()
    {
        _paused = !_paused;
        _play.SetGlyph(_paused ? "\uE768" : "\uE769");
        _play.SetLabel(_paused ? Loc.T("start") : Loc.T("pause"));
    }
    /// <summary>
    /// Cancels the run in progress before creating a new token, so the previous playback is told to
    /// stop before a new one starts; pause state and the button go back to playing.
    /// </summary>
    async void Restart()
    {
        _cts?.Cancel(); _cts = new System.Threading.CancellationTokenSource(); _paused = false;
        _play.SetGlyph("\uE769"); _play.SetLabel(Loc.T("pause"));
        var tok = _cts.Token;
        try
        {
            // Progress updates the bar and the position text: 83,500 ms reads 01:23.
            await _player.PlayAsync(() => _speed,
                () => { _bar.Value = _player.PositionMs; _pos.Text = TimeSpan.FromMilliseconds(_player.PositionMs).ToString(@"mm\:ss"); },
                tok, () => _paused);
        }
        catch (OperationCanceledException) { }
    }
}
