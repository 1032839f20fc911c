/*
 * A draggable card on the instrument layer that either counts up or counts down from a chosen
 * number of minutes. A Stopwatch holds the elapsed time, and a quarter-second DispatcherTimer only
 * redraws it through Show. In countdown mode, Show also fires Ring once the rounded remainder
 * reaches zero. Ring stops the stopwatch and sets a flash counter that Show runs down on each
 * further tick, after which the timer stops too. Mode and the presets both go through Reset, so
 * any change of mode or preset leaves the card stopped.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;
using static DraroNor.Core.Loc;

namespace DraroNor.App.Tools;

/// <summary>
/// The classroom timer: a card on the board that counts up, or counts down from a preset and
/// signals clearly when it reaches zero.
/// </summary>
public sealed class TimerWidget : Border
{
    static readonly int[] Presets = [1, 2, 3, 5, 10, 15];

    readonly InstrumentLayer _layer;
    /// <summary>
    /// Ticks four times a second, so the shown second changes at most a quarter second late.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly Stopwatch _run = new();
    readonly TextBlock _time = new() { FontSize = 96, FontWeight = FontWeights.Bold, Foreground = Theme.Text, HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Segoe UI, Consolas"), FlowDirection = FlowDirection.LeftToRight };
    readonly TileButton _up, _down, _go;
    readonly StackPanel _presets = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Countdown length: 5 minutes until a preset is chosen.
    /// </summary>
    TimeSpan _target = TimeSpan.FromMinutes(5);
    /// <summary>
    /// _rang is set when the countdown reaches zero and cleared only by Reset, so the signal fires
    /// once per run.
    /// </summary>
    bool _countdown = true, _rang;
    /// <summary>
    /// Ticks of blinking still to come; 0 means not blinking.
    /// </summary>
    int _flash;

    public TimerWidget(InstrumentLayer layer)
    {
        _layer = layer;
        Width = 440;
        CornerRadius = new CornerRadius(22);
        Background = Theme.PanelSolid;
        BorderBrush = Theme.Outline;
        BorderThickness = new Thickness(1);
        Effect = Theme.Shadow();
        Padding = new Thickness(12);

        var stack = new StackPanel();
        var head = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
        // Stops both timers before leaving the layer, so nothing keeps ticking for a removed card.
        var close = new TileButton("\uE711", "", 44) { Click = () => { _tick.Stop(); _run.Stop(); _layer.Children.Remove(this); } };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(new TextBlock { Text = T("timer"), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        Dlg.DragMoves(head, this, _layer);
        stack.Children.Add(head);

        // Counting up (a stopwatch) or down from the chosen minutes.
        var modes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        _up = new TileButton("\uE916", T("timer"), width: 120, height: 56) { Click = () => Mode(false) };
        _down = new TileButton("\uE823", T("countdown"), width: 120, height: 56) { Click = () => Mode(true) };
        _up.MakeSubtle();
        _down.MakeSubtle();
        modes.Children.Add(_up);
        modes.Children.Add(_down);
        stack.Children.Add(modes);
        stack.Children.Add(_time);

        foreach (var m in Presets)
        {
            // Sets the length first, because Mode resets the display to it.
            var b = new TileButton("", $"{m}:00", width: 62, height: 40) { Click = () => { _target = TimeSpan.FromMinutes(m); Mode(true); } };
            b.MakeSubtle();
            _presets.Children.Add(b);
        }
        stack.Children.Add(_presets);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        _go = new TileButton("\uE768", T("start"), width: 120, height: 64) { Click = StartPause };
        _go.MakeSubtle();
        actions.Children.Add(_go);
        var reset = new TileButton("\uE72C", T("reset"), width: 120, height: 64) { Click = Reset };
        reset.MakeSubtle();
        actions.Children.Add(reset);
        stack.Children.Add(actions);
        Child = stack;

        _tick.Tick += (_, _) => Show();
        Mode(true);
    }

    /// <summary>Switching the mode starts over, stopped, at zero or at the preset.</summary>
    void Mode(bool countdown)
    {
        _countdown = countdown;
        _up.Active = !countdown;
        _down.Active = countdown;
        _presets.Visibility = countdown ? Visibility.Visible : Visibility.Collapsed;
        Reset();
    }

    void StartPause()
    {
        // When running, pausing freezes the time and stops the redraws; otherwise the timer
        // starts. After Ring the stopwatch is already stopped, so the next click always takes the
        // starting branch.
        if (_run.IsRunning)
        {
            _run.Stop();
            _tick.Stop();
        }
        else
        {
            // A finished countdown starts again from its preset.
            if (_rang) Reset();
            _run.Start();
            _tick.Start();
        }
        _go.SetGlyph(_run.IsRunning ? "\uE769" : "\uE768");
        _go.SetLabel(T(_run.IsRunning ? "pause" : "start"));
        Show();
    }

    void Reset()
    {
        // Clears the stopwatch, the signal, the blinking and the red colours; Show then draws
        // 00:00 when counting up or the full preset when counting down.
        _run.Reset();
        _tick.Stop();
        _rang = false;
        _flash = 0;
        Background = Theme.PanelSolid;
        _time.Foreground = Theme.Text;
        _go.SetGlyph("\uE768");
        _go.SetLabel(T("start"));
        Show();
    }

    void Show()
    {
        var t = _run.Elapsed;
        if (_countdown)
        {
            // Whole seconds rounded up, so the display reads 00:00 only when the time is up.
            t = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling((_target - t).TotalSeconds)));
            if (t == TimeSpan.Zero && !_rang) Ring();
        }
        // Whole minutes are not wrapped at 60, so 75 minutes reads 75:00.
        _time.Text = $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
        if (_flash > 0)
        {
            // The card blinks red a few seconds, then stays with the time in red until reset.
            _flash--;
            // Show lowers _flash before testing it, so starting from 24 the card turns red on odd
            // counts. That gives 12 red phases over 24 quarter-second ticks, about 6 seconds,
            // ending on the normal background.
            Background = _flash % 2 == 1 ? Theme.Danger : Theme.PanelSolid;
            if (_flash == 0) _tick.Stop();
        }
    }

    /// <summary>The signal at zero: a sound, a red time and a blinking card.</summary>
    void Ring()
    {
        _rang = true;
        // Stopping the stopwatch freezes Elapsed, so the display stays at 00:00.
        _run.Stop();
        _time.Foreground = Theme.Danger;
        _go.SetGlyph("\uE768");
        _go.SetLabel(T("start"));
        System.Media.SystemSounds.Exclamation.Play();
        _flash = 24;
        // Keeps the tick running to drive the blinking.
        _tick.Start();
    }
}
