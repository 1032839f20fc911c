/*
 * Builds and lays out the main window. The constructor creates two board views inside aspect hosts
 * and wires controller events to Refresh and to a once-per-frame repaint. On load it builds the
 * chrome and runs any start-up actions requested through environment variables. Refresh is the
 * central update: ApplyLayout places the boards from the settings, ApplyChrome picks bar colours
 * from background brightness, then labels and tool buttons are set from controller state.
 * BuildChrome recreates every overlay control and must be followed by Refresh; CloseAll, ShowOnly
 * and ToggleMenu keep at most one sheet or the menu open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;
using DraroNor.App.Rendering;
using DraroNor.App.Recognition;
using DraroNor.App.Server;
using DraroNor.App.Tools;
using DraroNor.Core;
using DraroNor.Core.Model;

namespace DraroNor.App;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // The controller is shared through Svc; every board view and event handler here works on
        // it.
        _c = Svc.Ctl;
        _root = new Grid();
        _boards = new Grid();
        _overlay = new Grid();

        // A dashed vertical line stretched over the board area. It ignores hits, so it never
        // blocks drawing.
        _divider = new Line
        {
            Stroke = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
            StrokeDashArray = [4, 4], StrokeThickness = 1, IsHitTestVisible = false,
            Stretch = Stretch.Fill, X1 = 0, X2 = 0, Y1 = 0, Y2 = 1, HorizontalAlignment = HorizontalAlignment.Center
        };

        Title = "Digital Panel";
        ShowInTaskbar = false;
        try
        {
            var icon = System.IO.Path.Combine(AppContext.BaseDirectory, "logo.ico");
            if (System.IO.File.Exists(icon)) Icon = BitmapFrame.Create(new Uri(icon));
        }
        catch { }
        // A borderless, maximized, non-resizable window that covers the screen.
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = Theme.Ui;
        UseLayoutRounding = true;
        FlowDirection = FlowDirection.LeftToRight;
        Content = _root;
        // The order of adding sets stacking: boards at the bottom, the instrument layer above
        // them, the overlay chrome on top.
        _root.Children.Add(_boards);
        _root.Children.Add(_layer);
        _root.Children.Add(_overlay);
        _layer.CommitArc = CommitArc;

        _boards.ColumnDefinitions.Add(new ColumnDefinition());
        _boards.ColumnDefinitions.Add(new ColumnDefinition());
        // Boards are numbered 1 and 2 and stored at those array indices; index 0 stays empty.
        for (var b = 1; b <= 2; b++)
        {
            // Touching a board closes any open menu or sheet.
            _bv[b] = new BoardView(b, _c) { Touched = CloseAll };
            _host[b] = new AspectHost { Child = _bv[b] };
            _boards.Children.Add(_host[b]);
            _activeBar[b] = new Border
            {
                Height = 5, Background = Theme.Accent, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false, Margin = new Thickness(0, 58, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 3, 3), Width = 220, HorizontalAlignment = HorizontalAlignment.Center
            };
            _boards.Children.Add(_activeBar[b]);
        }
        // Board numbers from the controller are clamped to 1..2, so any value maps to an existing
        // view.
        _c.PageCm = b => _bv[Math.Clamp(b, 1, 2)].PageCm();
        _c.TextToInk = (t, a) =>
        {
            // A failing text-to-ink conversion is logged and returns null instead of throwing into
            // the controller.
            try { return PageRenderer.TextToStrokes(t, a); }
            catch (Exception ex) { Svc.Log("text to ink: " + ex.GetType().Name); return null; }
        };
        // Ink on the other half of a single-view joined board brings that half on screen.
        _c.SideInk += left => Dispatcher.BeginInvoke(() =>
        {
            // Half 0 is the left and 1 the right. Nothing changes unless single view is on and the
            // other half was inked.
            var half = left ? 0 : 1;
            if (!Svc.Settings.SingleView || half == _half) return;
            _half = half;
            _c.ActHalf = half;
            Refresh();
        });
        // The vote dialog gets its page picture from BoardPng.
        VoteDialog.BoardSnapshot = BoardPng;
        _boards.Children.Add(_divider);
        Grid.SetColumnSpan(_divider, 2);

        // One tick hides the toast; Toast restarts the timer for each new message.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); if (_toast != null) _toast.Visibility = Visibility.Collapsed; };
        Svc.Toast = m => Toast(m);
        _c.Changed += Refresh;
        // These two flags only mark work to do; the Rendering handler below does it at most once
        // per frame.
        _c.LiveChanged += () => _liveDirty = true;
        _c.ContentLive += () => _contentDirty = true;
        // Repaints happen once per rendered frame: a content change redraws the active board,
        // otherwise only the live-ink overlay is repainted.
        CompositionTarget.Rendering += (_, _) =>
        {
            // A content repaint also covers live ink, so both flags are cleared and only the
            // active board is redrawn, if it is visible.
            if (_contentDirty)
            {
                _contentDirty = false;
                _liveDirty = false;
                if (_bv[_c.ActiveBoard].Visibility == Visibility.Visible) _bv[_c.ActiveBoard].Redraw();
            }
            else if (_liveDirty)
            {
                // Only live ink changed, so each visible board repaints just its live overlay.
                _liveDirty = false;
                for (var b = 1; b <= 2; b++)
                    if (_bv[b].Visibility == Visibility.Visible) _bv[b].RedrawLive();
            }
        };
        _c.UiAction += OnUiAction;
        // Converts a fraction of a board view's size into page coordinates for the controller.
        _c.ViewMap = (b, x, y) => _bv[Math.Clamp(b, 1, 2)].FracToPage(x, y);

        // keep the zoom readout in step with the view
        for (var b = 1; b <= 2; b++) _bv[b].ViewChanged += UpdateZoomBar;

        _smart = new SmartInk(_c);
        // The maths pen finds a board view by its clamped board number.
        _math = new MathPen(_c, b => _bv[Math.Clamp(b, 1, 2)]);
        _c.RequestEdit += EditText;
        // With two boards, a hardware button briefly shows which side and board it went to.
        _c.ButtonPressed += (b, _) =>
        {
            if (_c.BoardCount != 2) return;     // one board: there is no choice to announce
            // Board 1 is on the left unless boards are swapped, and board 2 the reverse. For
            // example, b = 2 with swapping on gives left.
            var left = (b == 1) != Svc.Settings.BoardsSwapped;       // 1 by default, 2 when swapped
            Toast($"{Loc.T(left ? "left" : "right")} — {Loc.T("board")} {b}  ·  {_c.PageLabel(b)}");
        };
        // A snapped shape offers the one-touch way back.
        _c.ShapeSnapped += (id, original) =>
            Toast(Loc.T("shapetidied"), Loc.T("undosnap"), () => _c.RevertSnap(id, original));
        // A language change rebuilds all chrome, so every label is translated again.
        Loc.Changed += () => { BuildChrome(); Refresh(); };
        // Autosave fires every 45 s; DoAutosave writes nothing while the note is clean.
        _autosave.Tick += (_, _) => DoAutosave();
        _autosave.Start();

        Loaded += (_, _) =>
        {
            // The pixels-per-dip factor is read before any rendering, so page images match the
            // screen's scaling.
            PageRenderer.Ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // The chrome is built here, on load. Until now Refresh returned early, because the
            // labels it fills did not exist.
            BuildChrome();
            Refresh();
            // The quick bubble and the assistant come back if they were on in the last session.
            if (Svc.Settings.Bubble) ShowBubble(true);
            if (Svc.Settings.Assistant) ShowAssistant(true);
            Updater.StartupCheck();
            // Recovery is offered on each start while an autosave file is left over.
            TryRecover();
            // Environment variables can request start-up actions; each one is queued on the
            // dispatcher to run after this Loaded handler finishes.
            if (Environment.GetEnvironmentVariable("DRARONOR_AUTOVOTE") == "1")
                Dispatcher.BeginInvoke(DoVote);
            if (Environment.GetEnvironmentVariable("DRARONOR_AUTOATT") == "1")
                Dispatcher.BeginInvoke(DoAttendance);
            var imp = Environment.GetEnvironmentVariable("DRARONOR_IMPORT");
            if (!string.IsNullOrEmpty(imp)) Dispatcher.BeginInvoke(() => DoImportDocument(imp));

            var ins = Environment.GetEnvironmentVariable("DRARONOR_INSTR");
            // The value is a comma-separated list of instrument names, matched case-insensitively
            // against InstrumentKind members, or periodic for the periodic table image.
            if (!string.IsNullOrEmpty(ins))
                Dispatcher.BeginInvoke(() =>
                {
                    var i = 0;
                    foreach (var k in ins.Split(','))
                    {
                        // The periodic table is added as a picture and does not take a grid
                        // position.
                        if (k == "periodic") { AddImage(PeriodicTable.RenderPng(), "png"); continue; }
                        // Each instrument is toggled on and then looked up on the layer so it can
                        // be positioned; every name must be a valid enum member.
                        var kind = Enum.Parse<InstrumentKind>(k, true);
                        _layer.Toggle(kind);
                        var it = _layer.Children.OfType<Instrument>().First(x => x.Kind == kind);
                        // Instruments fill a two-column grid: i = 3 is placed at left 960, top
                        // 560.
                        Canvas.SetLeft(it, 60 + (i % 2) * 900);
                        Canvas.SetTop(it, 140 + (i / 2) * 420);
                        i++;
                    }
                });
            var sd = Environment.GetEnvironmentVariable("DRARONOR_SMARTDEMO");
            // The smart-ink demo starts as a task that is not awaited.
            if (!string.IsNullOrEmpty(sd)) _ = RunSmartDemo(sd);
            var open = Environment.GetEnvironmentVariable("DRARONOR_OPEN");
            if (!string.IsNullOrEmpty(open))
                Dispatcher.BeginInvoke(() =>
                {
                    // Opens the one named window or sheet; an unknown name does nothing.
                    switch (open)
                    {
                        case "settings": SettingsWindow.Show(this, null); break;
                        case "export": Exporter.Show(this, _c); break;
                        case "history": HistoryWindow.Show(this); break;
                        case "help": HelpWindow.Show(this); break;
                        case "bg": BackgroundDialog.Show(this, _c); break;
                        case "color": ColorPickerWindow.Pick(this, "#FFFF3B30"); break;
                        case "ask": Dlg.Ask(this, Loc.T("unsaved"), Loc.T("save"), Loc.T("dontsave"), true); break;
                        case "vote": DoVote(); break;
                        case "tools": ShowOnly(_more, BuildMore); break;
                        case "handwriting": HandwritingDialog.Show(this, _c); break;
                        case "picker": StudentPicker.Show(this); break;
                    }
                });
        };
        Closing += OnClosing;
        PreviewKeyDown += OnKey;
        StateChanged += (_, _) => { if (WindowState == WindowState.Maximized) { _float?.Close(); _float = null; } };
    }

    /// <summary>Whether the menu group sits on the right: follows Settings.ToolbarSide, mirrored in
    /// right-to-left languages.</summary>
    private bool MenuOnRight => (Svc.Settings.ToolbarSide != "left") ^ Loc.IsRtl;

    /// <summary>Which boards to show and where. Two boards: one per half of the screen, each with the
    /// page aspect. One board: it spans both columns; a joined board shows the divider, or one half
    /// at a time in single view.</summary>
    private void ApplyLayout()
    {
        var s = Svc.Settings;
        // The window background matches the page background, so the space around the pages blends
        // in.
        Background = new SolidColorBrush(PageRenderer.BackgroundColor(_c.Note));

        var two = _c.BoardCount == 2;
        // Swapped boards trade sides.
        var leftIdx = s.BoardsSwapped ? 2 : 1;
        var rightIdx = s.BoardsSwapped ? 1 : 2;
        _host[1].Ratio = _host[2].Ratio = s.PageAspect;
        // With two boards each board gets half the width, so its offset setting is halved. Board
        // 2's offset is always halved, because board 2 only shows with two boards.
        _host[1].OffsetFraction = s.OffsetX1 / (two ? 2.0 : 1.0);
        _host[2].OffsetFraction = s.OffsetX2 / 2.0;
        if (two)
        {
            Grid.SetColumn(_host[leftIdx], 0); Grid.SetColumnSpan(_host[leftIdx], 1);
            Grid.SetColumn(_host[rightIdx], 1); Grid.SetColumnSpan(_host[rightIdx], 1);
            Grid.SetColumn(_activeBar[leftIdx], 0); Grid.SetColumnSpan(_activeBar[leftIdx], 1);
            Grid.SetColumn(_activeBar[rightIdx], 1); Grid.SetColumnSpan(_activeBar[rightIdx], 1);
            _host[2].Visibility = Visibility.Visible;
            _host[1].Half = -1;                              // each board shows its whole page
            _divider.Visibility = Visibility.Visible;       // vertical line in the middle
            // The accent bar marks which board receives input.
            _activeBar[1].Visibility = _c.ActiveBoard == 1 ? Visibility.Visible : Visibility.Collapsed;
            _activeBar[2].Visibility = _c.ActiveBoard == 2 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            Grid.SetColumn(_host[1], 0); Grid.SetColumnSpan(_host[1], 2);
            _host[2].Visibility = Visibility.Collapsed;     // one surface; the second board is hidden
            // Halves exist only for a joined board in dual mode.
            var joined = s.DualMode && s.JoinedBoards;
            // A joined board in single view shows one half at a time.
            _host[1].Half = joined && s.SingleView ? _half : -1;
            if (joined && s.SingleView)
            {
                // In single view the area around the page is darkened.
                var bg = PageRenderer.BackgroundColor(_c.Note);
                // Each channel is scaled to 60 %; for example, a background red of 200 becomes
                // 120.
                Background = new SolidColorBrush(Color.FromRgb((byte)(bg.R * 0.6), (byte)(bg.G * 0.6), (byte)(bg.B * 0.6)));
            }
            _divider.Visibility = joined && !s.SingleView ? Visibility.Visible : Visibility.Collapsed;
            _activeBar[1].Visibility = _activeBar[2].Visibility = Visibility.Collapsed;
        }
        // Changes to ratio, offset and half take effect only after a new measure and arrange pass
        // in the aspect hosts.
        _host[1].InvalidateArrange(); _host[1].InvalidateMeasure(); _host[2].InvalidateMeasure();
    }

    /// <summary>Top-bar colours follow the background. Brightness always decides — never the
    /// theme name, which would put black text on a dark green board.</summary>
    private void ApplyChrome()
    {
        var bg = PageRenderer.BackgroundColor(_c.Note);
        // Computes weighted luminance; a value above 0.6 counts as bright. White gives 1.0, while
        // a dark green such as (30, 80, 50) gives about 0.26, so its bar gets light text.
        var bright = (0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B) / 255 > 0.6;
        var side = bright ? Theme.Frozen(255, 15, 23, 42) : Theme.Frozen(230, 255, 255, 255);
        var title = bright ? Theme.Frozen(255, 51, 65, 85) : Theme.Frozen(204, 255, 255, 255);
        _lblL.Foreground = _lblR.Foreground = side;
        _title.Foreground = title;
        _dirty.Foreground = bright ? Theme.Frozen(255, 180, 83, 9) : Theme.Frozen(255, 245, 158, 11);
        _indicator.Foreground = bright ? Theme.Frozen(255, 15, 23, 42) : Brushes.White;
        _topBar.Background = bright ? Theme.Frozen(179, 255, 255, 255) : Theme.Frozen(102, 0, 0, 0);
        _pill.Background = bright ? Theme.Frozen(204, 255, 255, 255) : Theme.Frozen(102, 0, 0, 0);
        _divider.Stroke = bright ? Theme.Frozen(180, 51, 65, 85) : Theme.Frozen(128, 255, 255, 255);
        _divider.StrokeThickness = 2;   // visibly thicker in the middle
    }

    private void Refresh()
    {
        // The labels are created by BuildChrome on load; events that arrive before that are
        // ignored.
        if (_lblL == null) return;
        ApplyLayout();
        _bv[1].Redraw();
        // Board 2's view is redrawn only when it is shown.
        if (_c.BoardCount == 2) _bv[2].Redraw();

        var two = _c.BoardCount == 2;
        var swapped = Svc.Settings.BoardsSwapped;
        // These indices say which board number each side's label names.
        var leftIdx = swapped && two ? 2 : 1;
        var rightIdx = swapped ? 1 : 2;
        ApplyChrome();
        _lblL.Text = two ? $"{Loc.T("left")}  {_c.PageLabel(leftIdx)}" : _c.PageLabel(leftIdx);
        _lblR.Text = two ? $"{_c.PageLabel(rightIdx)}  {Loc.T("right")}" : "";
        var stg = Svc.Settings;
        if (stg.DualMode && stg.JoinedBoards)
        {
            // A joined board shows its left and right pages, each with the board it is drawn on.
            var left = _c.Cur[1] + 1;
            var right = _c.RightIdx + 1;
            var leftBoard = stg.BoardsSwapped ? 2 : 1;
            var rightBoard = stg.BoardsSwapped ? 1 : 2;
            if (stg.SingleView)
            {
                // Single view: say which half is shown.
                var n = _half == 0 ? left : right;
                var drawnOn = _half == 0 ? leftBoard : rightBoard;
                // Board and page are shown as two-digit pairs: board 1, page 3 reads 01-03.
                _lblL.Text = $"{Loc.T(_half == 0 ? "left" : "right")}  {drawnOn:00}-{n:00}   ⇄";
                _lblR.Text = "";
            }
            else
            {
                _lblL.Text = $"{Loc.T("left")}  {leftBoard:00}-{left:00}";
                _lblR.Text = $"{rightBoard:00}-{right:00}  {Loc.T("right")}";
            }
        }
        // With two boards the active side is bold and the other is dimmed; with one board both
        // labels stay normal.
        _lblL.FontWeight = two && _c.ActiveBoard == leftIdx ? FontWeights.Bold : FontWeights.Normal;
        _lblR.FontWeight = two && _c.ActiveBoard == rightIdx ? FontWeights.Bold : FontWeights.Normal;
        _lblL.Opacity = two && _c.ActiveBoard != leftIdx ? .55 : 1;
        _lblR.Opacity = two && _c.ActiveBoard != rightIdx ? .55 : 1;
        // Recording counts as on when either the controller is recording or the always-record
        // setting is on.
        var rec = _c.Recording || Svc.Settings.AlwaysRecord;
        // While a lesson is being recorded, the elapsed time is shown; for example, 75000 ms reads
        // 01:15. RecTick refreshes it every second.
        _indicator.Text = _c.IsRecordingLesson
            ? "REC  " + TimeSpan.FromMilliseconds(_c.Recorder.Elapsed).ToString(@"mm\:ss")
            : rec ? Loc.T("recording") : Loc.T("paused");
        _pill.Opacity = rec ? 1 : .65;
        _title.Text = _c.Note.Name;
        _dirty.Text = _c.Note.Dirty ? "●" : "";

        // The three pen tiles mirror the three slots; a tile is active only when no tool override
        // is set.
        for (var i = 0; i < 3; i++)
        {
            var slot = Svc.Settings.Slots[i];
            _pen[i].SetBar(slot.Color, slot.Width);
            _pen[i].Active = _c.ToolOverride == null && _c.ActiveSlot == i;
            _pen[i].SetGlyph(slot.Tool switch
            { ToolKind.Highlighter => "\uE7E6", ToolKind.Eraser => "\uE75C", ToolKind.Laser => "\uE81D", _ => "\uE70F" });
        }
        _tEraser.Active = _c.ToolOverride == ToolKind.Eraser;
        _tSelect.Active = _c.ToolOverride == ToolKind.Select;
        _tSmart.Active = Svc.Settings.SmartPen;
        _tZoom.Active = BoardView.NavMode;
        _selBar.Visibility = _c.HasSelection ? Visibility.Visible : Visibility.Collapsed;
        // Undo also counts a deleted page that can still be restored.
        _tUndo.Opacity = _c.ActivePage.CanUndo || _c.CanUndoDelete ? 1 : .4;
        _tRedo.Opacity = _c.ActivePage.CanRedo ? 1 : .4;
        _toolbar.Visibility = Svc.Settings.SidebarVisible ? Visibility.Visible : Visibility.Collapsed;
        // Open sheets are rebuilt so their contents follow the new state; closed ones are rebuilt
        // when they are next opened.
        if (_palette.Visibility == Visibility.Visible) BuildPalette();
        if (_sorter.Visibility == Visibility.Visible) BuildSorter();
    }

    /// <summary>
    /// A rounded, outlined panel with a shadow, shared by the toolbars, sheets and menu.
    /// </summary>
    private static Border Card(UIElement child, double radius = 20)
    {
        var b = new Border
        {
            Background = Theme.Panel, CornerRadius = new CornerRadius(radius),
            BorderBrush = Theme.Outline, BorderThickness = new Thickness(1), Padding = new Thickness(6),
            Child = child
        };
        b.Effect = Theme.Shadow();
        return b;
    }

    private Border Group(params UIElement[] items)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var it in items) s.Children.Add(it);
        return Card(s, 18);
    }

    private static FrameworkElement Sep() => new Border
    {
        Width = 1, Margin = new Thickness(6, 10, 6, 10), Background = Theme.Outline
    };

    /// <summary>
    /// Clears the overlay and recreates every control stored in the chrome fields, so controls from
    /// an earlier build stop being shown. Callers follow it with Refresh to fill in text and state.
    /// </summary>
    private void BuildChrome()
    {
        _overlay.Children.Clear();
        var s = Svc.Settings;

        // ---------------------------------------------------------------- top bar: numbers · name · pill · numbers
        _topBar = new Grid { Height = 58, VerticalAlignment = VerticalAlignment.Top,
            Background = Theme.Frozen(102, 0, 0, 0), FlowDirection = FlowDirection.LeftToRight };
        // The two side columns share the remaining width equally, so the auto-sized pill stays
        // centred.
        _topBar.ColumnDefinitions.Add(new ColumnDefinition());
        _topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _topBar.ColumnDefinitions.Add(new ColumnDefinition());

        _lblL = new TextBlock
        {
            FontSize = 30, Foreground = Theme.Frozen(230, 255, 255, 255),
            Margin = new Thickness(24, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
        };
        _title = new TextBlock
        {
            FontSize = 17, Foreground = Theme.Frozen(204, 255, 255, 255),
            VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, MaxWidth = 380, TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Tapping the note name opens the rename prompt.
        _title.MouseLeftButtonUp += (_, _) => RenameNote();
        _dirty = new TextBlock
        {
            FontSize = 16, Foreground = Theme.Frozen(255, 245, 158, 11),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        var leftCell = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                _lblL,
                _title, _dirty
            }
        };
        Grid.SetColumn(leftCell, 0);
        _topBar.Children.Add(leftCell);

        _indicator = new TextBlock { FontSize = 19, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        _pill = new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = Theme.Frozen(102, 0, 0, 0), Padding = new Thickness(16, 5, 18, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Ellipse { Width = 11, Height = 11, Fill = Theme.Frozen(255, 239, 68, 68), Margin = new Thickness(0, 2, 10, 0) },
                    _indicator
                }
            }
        };
        Grid.SetColumn(_pill, 1);
        _topBar.Children.Add(_pill);

        _lblR = new TextBlock
        {
            FontSize = 30, Foreground = Theme.Frozen(230, 255, 255, 255),
            Margin = new Thickness(12, 0, 24, 0), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_lblR, 2);
        _topBar.Children.Add(_lblR);
        _lblL.MouseLeftButtonUp += (_, _) =>
        {
            // In single view, tapping the number switches which half is shown.
            if (!Svc.Settings.SingleView) return;
            // Flips between 0 and 1 and tells the controller which half now receives ink.
            _half = 1 - _half;
            _c.ActHalf = _half;
            Refresh();
        };
        _overlay.Children.Add(_topBar);

        // --------------------------------------------- bottom pen tools
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        _tSelect = new TileButton("\uEF20", Loc.T("select"), 78, 88) { Click = () => _c.Execute(BoardAction.Select) };
        toolbar.Children.Add(_tSelect);
        toolbar.Children.Add(Sep());

        for (var i = 0; i < 3; i++)
        {
            // The loop variable is copied so each click handler keeps its own slot number.
            int idx = i;
            _pen[i] = new TileButton("\uE70F", Loc.T("pen" + (i + 1)), 78, 88)
            {
                Click = () =>
                {
                    // A pen tap leaves the shape tool.
                    if (_c.ShapeTool != null)
                    {
                        _c.ShapeTool = null; _c.SelectSlot(idx); _c.Recording = true; _c.Notify();
                        return;
                    }
                    // Tapping the pen already drawing opens its colour and thickness.
                    if (_c.ToolOverride == null && _c.ActiveSlot == idx) TogglePalette();
                    else { _c.SelectSlot(idx); _c.Recording = true; _c.Notify(); }
                }
            };
            toolbar.Children.Add(_pen[i]);
        }

        toolbar.Children.Add(Sep());
        // The label drops a trailing ellipsis from the shared translation.
        _tColour = new TileButton("\uE790", Loc.T("color").TrimEnd('…'), 78, 88) { Click = TogglePalette };
        toolbar.Children.Add(_tColour);
        _tEraser = new TileButton("\uE75C", Loc.T("eraser"), 78, 88) { Click = () => _c.Execute(BoardAction.Eraser) };
        toolbar.Children.Add(_tEraser);
        _tSmart = new TileButton("\uE945", Loc.T("smartpen"), 78, 88) { Click = ToggleSmartPen };
        toolbar.Children.Add(_tSmart);
        _tZoom = new TileButton("\uE71E", Loc.T("zoom"), 78, 88)
        {
            Click = () =>
            {
                // Navigation mode is a static flag shared by all board views; the zoom bar follows
                // it.
                BoardView.NavMode = !BoardView.NavMode;
                if (BoardView.NavMode) Toast(Loc.T("zoomhint"));
                UpdateZoomBar();
                Refresh();
            }
        };
        toolbar.Children.Add(_tZoom);
        toolbar.Children.Add(Sep());
        _tUndo = new TileButton("\uE7A7", Loc.T("undo"), 78, 88) { Click = () => _c.Execute(BoardAction.Undo) };
        toolbar.Children.Add(_tUndo);
        _tRedo = new TileButton("\uE7A6", Loc.T("redo"), 78, 88) { Click = () => _c.Execute(BoardAction.Redo) };
        toolbar.Children.Add(_tRedo);
        toolbar.Children.Add(Sep());
        toolbar.Children.Add(new TileButton("\uE710", Loc.T("newpage"), 78, 88) { Click = () => _c.Execute(BoardAction.NewPage) });
        toolbar.Children.Add(new TileButton("\uE712", Loc.T("tools"), 78, 88) { Click = () => ShowOnly(_more, BuildMore) });
        _toolbar = Card(toolbar);
        _toolbar.HorizontalAlignment = HorizontalAlignment.Center;
        _toolbar.VerticalAlignment = VerticalAlignment.Bottom;
        _toolbar.Margin = new Thickness(0, 0, 0, 16);
        _overlay.Children.Add(_toolbar);

        // selection tools, shown while something is selected
        var selBar = new StackPanel { Orientation = Orientation.Horizontal };
        // The delete translation may be more than one word; only the first word is used as the
        // tile label.
        selBar.Children.Add(new TileButton("\uE74D", Loc.T("delete").Split(' ')[0], 72, 80) { Click = _c.DeleteSelection });
        selBar.Children.Add(new TileButton("\uE8C8", Loc.T("duplicate"), 72, 80) { Click = _c.DuplicateSelection });
        selBar.Children.Add(new TileButton("\uE8C8", Loc.T("copy"), 72, 80) { Click = _c.CopySelection });
        selBar.Children.Add(new TileButton("\uE77F", Loc.T("paste"), 72, 80) { Click = _c.Paste });
        selBar.Children.Add(Sep());
        selBar.Children.Add(new TileButton("\uE898", Loc.T("tofront"), 72, 80) { Click = _c.BringToFront });
        selBar.Children.Add(new TileButton("\uE896", Loc.T("toback"), 72, 80) { Click = _c.SendToBack });
        selBar.Children.Add(new TileButton("\uE72E", Loc.T("lock"), 72, 80) { Click = _c.ToggleLockSelection });
        _selBar = Card(selBar, 18);
        _selBar.HorizontalAlignment = HorizontalAlignment.Center;
        _selBar.VerticalAlignment = VerticalAlignment.Top;
        _selBar.Margin = new Thickness(0, 70, 0, 0);
        _selBar.Visibility = Visibility.Collapsed;
        _overlay.Children.Add(_selBar);

        // ------------------------------------------------------------ corner groups
        var switchGroup = Group(
            new TileButton("\uE8AB", Loc.T("switch"), 76, 84)
            {
                Click = () =>
                {
                    // Right switches to left, and any other side switches to right. The choice is
                    // saved and the chrome rebuilt so the groups move.
                    s.ToolbarSide = s.ToolbarSide == "right" ? "left" : "right"; s.Save();
                    BuildChrome(); Refresh();
                }
            },
            new TileButton("\uE89F", Loc.T("sidebar"), 76, 84) { Click = () => _c.Execute(BoardAction.ToggleSidebar) });
        _tMenu = new TileButton("\uE700", Loc.T("menu"), 76, 84) { Click = ToggleMenu };
        var menuGroup = Group(
            _tMenu,
            new TileButton("\uE73F", Loc.T("desktop"), 76, 84) { Click = ToDesktop },
            new TileButton("\uE7C3", Loc.T("page"), 76, 84) { Click = () => ShowOnly(_sorter, BuildSorter) });

        // With the toolbar side set to top, the corner groups move to the top, below the top bar.
        var topOnTop = s.ToolbarSide == "top";
        switchGroup.VerticalAlignment = menuGroup.VerticalAlignment =
            topOnTop ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        // The switch group sits on the side opposite the menu group.
        switchGroup.HorizontalAlignment = MenuOnRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        menuGroup.HorizontalAlignment = MenuOnRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        switchGroup.Margin = menuGroup.Margin =
            new Thickness(16, topOnTop ? 72 : 16, 16, 16);
        switchGroup.FlowDirection = menuGroup.FlowDirection = FlowDirection.LeftToRight;
        _overlay.Children.Add(switchGroup);
        _overlay.Children.Add(menuGroup);

        // ------------------------------------------------------------ pick-one sheets
        var paletteBody = new StackPanel();
        var paletteScroll = new ScrollViewer
        {
            Content = paletteBody, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        _palette = Card(paletteScroll, 22);
        // The palette body is kept in Tag for BuildPalette to fill.
        _palette.Tag = paletteBody;
        _palette.Width = 430;
        // Height is limited to the screen height minus room for the bars, with a floor of 300.
        _palette.MaxHeight = Math.Max(300, SystemParameters.PrimaryScreenHeight - 190);
        _palette.Visibility = Visibility.Collapsed;
        _palette.HorizontalAlignment = HorizontalAlignment.Center;
        _palette.VerticalAlignment = VerticalAlignment.Bottom;
        _palette.Margin = new Thickness(0, 0, 0, 132);
        _overlay.Children.Add(_palette);

        _more = Sheet(Loc.T("tools"), _moreBody = new StackPanel { Margin = new Thickness(10) });
        _overlay.Children.Add(_more);
        // Only the page sheet gets the add-page button.
        _sorter = Sheet(Loc.T("page"), _sorterBody = new StackPanel { Margin = new Thickness(6) }, withAdd: true);
        _overlay.Children.Add(_sorter);

        // ---------------------------------------------------------------- menu
        _menuItems = new StackPanel();
        var menuScroll = new ScrollViewer
        {
            Content = _menuItems, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        DragScroll.Prepare(menuScroll);
        _menuPanel = Card(menuScroll);
        _menuPanel.Visibility = Visibility.Collapsed;
        _menuPanel.MinWidth = 250;
        _menuPanel.MaxHeight = 820;
        _menuPanel.VerticalAlignment = topOnTop ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        _menuPanel.HorizontalAlignment = MenuOnRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The margins keep the menu clear of the top bar and corner groups when on top, and above
        // the bottom groups otherwise.
        _menuPanel.Margin = new Thickness(16, topOnTop ? 172 : 0, 16, topOnTop ? 0 : 120);
        _overlay.Children.Add(_menuPanel);

        _toast = new Border
        {
            Background = Theme.Frozen(240, 17, 24, 39), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24, 12, 24, 12), Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 130), Effect = Theme.Shadow()
        };
        _overlay.Children.Add(_toast);
    }

    /// <summary>A side sheet with a title, a close button (and optionally an add-page button) and a
    /// scrolling body.</summary>
    private Border Sheet(string title, StackPanel body, bool withAdd = false)
    {
        var head = new DockPanel { Margin = new Thickness(10, 6, 6, 4) };
        // The close button is added first, so it docks at the far right and the add button sits to
        // its left.
        var close = new TileButton("\uE711", "", 56) { Click = CloseAll };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        if (withAdd)
        {
            var add = new TileButton("\uE710", "", 56) { Click = () => _c.Execute(BoardAction.NewPage) };
            DockPanel.SetDock(add, Dock.Right);
            head.Children.Add(add);
        }
        // The title is the last child, so it fills the rest of the header.
        head.Children.Add(new TextBlock
        {
            Text = title, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text,
            VerticalAlignment = VerticalAlignment.Center
        });

        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        var scroll = new ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        DragScroll.Prepare(scroll);
        dock.Children.Add(scroll);

        var sheet = Card(dock, 22);
        sheet.Width = 372;
        sheet.Visibility = Visibility.Collapsed;
        sheet.VerticalAlignment = VerticalAlignment.Stretch;
        sheet.HorizontalAlignment = MenuOnRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The top and bottom margins leave the top bar and the bottom toolbar visible.
        sheet.Margin = new Thickness(16, 74, 16, 122);
        return sheet;
    }

    private void CloseAll()
    {
        // There is nothing to close before the chrome is built.
        if (_menuPanel == null) return;
        _menuOpen = false;
        _menuPanel.Visibility = Visibility.Collapsed;
        _palette.Visibility = Visibility.Collapsed;
        _more.Visibility = Visibility.Collapsed;
        _sorter.Visibility = Visibility.Collapsed;
        // Floating helpers hidden by a sheet come back only if the settings keep them on.
        if (_bubble != null) _bubble.Visibility = Svc.Settings.Bubble ? Visibility.Visible : Visibility.Collapsed;
        if (_assistant != null) _assistant.Visibility = Svc.Settings.Assistant ? Visibility.Visible : Visibility.Collapsed;
        _tMenu.SetGlyph("\uE700");
        _tMenu.SetLabel(Loc.T("menu"));
    }

    private void HideFloating()
    {
        if (_bubble != null) _bubble.Visibility = Visibility.Collapsed;
        if (_assistant != null) _assistant.Visibility = Visibility.Collapsed;
    }

    /// <summary>Opens one sheet and closes everything else; a second tap closes it.</summary>
    private void ShowOnly(Border sheet, Action build)
    {
        var wasOpen = sheet.Visibility == Visibility.Visible;
        CloseAll();
        // A sheet that was open stays closed, which makes its button a toggle.
        if (wasOpen) return;
        // The sheet is rebuilt before it is shown, so it reflects the current state.
        build();
        sheet.Visibility = Visibility.Visible;
        // Floating helpers are hidden while a sheet is open.
        HideFloating();
    }

    private void TogglePalette() => ShowOnly(_palette, BuildPalette);

    private void ToggleMenu()
    {
        // The menu keeps its own open flag because it does not go through ShowOnly.
        var wasOpen = _menuOpen;
        CloseAll();
        if (wasOpen) return;
        BuildMenu();
        _menuOpen = true;
        _menuPanel.Visibility = Visibility.Visible;
        HideFloating();
        // The menu button turns into a close button while the menu is open; CloseAll restores it.
        _tMenu.SetGlyph("\uE711");
        _tMenu.SetLabel(Loc.T("close"));
    }
}
