/*
 * Manages pages and inserts content for the main window. BuildSorter draws a thumbnail for each
 * page of each board, with gestures from AttachPageGestures to open, reorder, duplicate or delete
 * pages. AddImage and its relatives place pictures on the page, sized in page fractions from the
 * picture's aspect and the page aspect. The code also switches between the full-screen board and
 * the floating desktop window, and creates the quick bubble and assistant once, then only shows or
 * hides them. Lesson recording and the smart-ink demo run through the controller.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;
using DraroNor.App.Rendering;
using DraroNor.App.Tools;
using DraroNor.Core;
using DraroNor.Core.Model;

namespace DraroNor.App;

partial class MainWindow
{
    private void BuildSorter()
    {
        _sorterBody.Children.Clear();
        var ratio = Svc.Settings.PageAspect;
        const double w = 296;
        // Thumbnails are 296 units wide and at most 280 high: a 16:9 page gives 166.5, and a
        // square page is capped at 280.
        var h = Math.Min(w / ratio, 280);
        for (var b = 1; b <= _c.BoardCount; b++)
        {
            var pages = _c.Note.PagesOf(b);
            // Board headings appear only with two boards.
            if (_c.BoardCount == 2)
                _sorterBody.Children.Add(new TextBlock { Text = $"{Loc.T("board")} {b}", FontSize = 15, Foreground = Theme.SubText, Margin = new Thickness(10, 10, 10, 2) });
            for (var p = 0; p < pages.Count; p++)
            {
                // Copies for the closures below, which run after the loop has moved on.
                int board = b, index = p;
                var img = new System.Windows.Controls.Image
                { Source = PageRenderer.Render(_c.Note, pages[p], (int)w * 2, (int)h * 2), Width = w, Height = h, Stretch = Stretch.Uniform };
                // A joined single board highlights the pages on its left and right halves.
                // Otherwise only the current page of the active board is framed, or the current
                // page of board 1 when it is the only board.
                var joined1 = _c.Joined && _c.BoardCount == 1;
                var onLeft = joined1 && _c.Cur[1] == p;
                var onRight = joined1 && _c.RightIdx == p;
                var active = joined1 ? onLeft || onRight
                           : _c.Cur[b] == p && (_c.ActiveBoard == b || _c.BoardCount == 1);
                var frame = new Border { Child = img, BorderBrush = active ? Theme.Accent : Theme.Outline, BorderThickness = new Thickness(active ? 4 : 1), CornerRadius = new CornerRadius(8), ClipToBounds = true };

                // drag any tile onto another to reorder; click to open
                var g = new Grid { Margin = new Thickness(8, 6, 8, 6), Width = w + 8, Background = Brushes.Transparent };
                g.Children.Add(frame);
                if (joined1)
                {
                    // highlight the half (or halves) shown, with a divider between them
                    var both = new Grid { IsHitTestVisible = false, Margin = new Thickness(1) };
                    both.ColumnDefinitions.Add(new ColumnDefinition());
                    both.ColumnDefinitions.Add(new ColumnDefinition());
                    var hl = Theme.AccentSoft;
                    if (onLeft) { var m = new Border { Background = hl }; Grid.SetColumn(m, 0); both.Children.Add(m); }
                    if (onRight) { var m = new Border { Background = hl }; Grid.SetColumn(m, 1); both.Children.Add(m); }
                    g.Children.Add(both);
                    g.Children.Add(new Border { IsHitTestVisible = false, Width = 1, Background = Theme.Frozen(102, 255, 255, 255), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) });
                }
                g.Children.Add(new Border
                {
                    Background = active ? Theme.Accent : Theme.Frozen(204, 17, 24, 39),
                    CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 2, 10, 2),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(10),
                    Child = new TextBlock { Text = $"{b}-{p + 1:00}", Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold }, IsHitTestVisible = false
                });
                if (active)   // visible button to remove the current page (undoable)
                {
                    var del = new TileButton("\uE74D", "", 56) { Click = () => DeletePageWithUndo(board, index), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8) };
                    del.Background = Theme.Frozen(221, 17, 24, 39);   // dark so the glyph reads
                    g.Children.Add(del);
                }
                AttachPageGestures(g, frame, b, index);
                _sorterBody.Children.Add(g);
            }
        }
    }

    private void DeletePageWithUndo(int board, int index)
    {
        _c.DeletePage(board, index);
        // The toast offers undo for the deleted page.
        Toast(Loc.T("delete"), Loc.T("undo"), () => _c.UndoDelete());
    }

    /// <summary>Click to open, right-click or hold for the page menu, drag to reorder.</summary>
    private void AttachPageGestures(Grid g, Border frame, int board, int index)
    {
        // Per-tile gesture state shared by the handlers below.
        Point start = default;
        var down = false;
        var dragged = false;
        DispatcherTimer? hold = null;

        static MenuItem Entry(string t, Action a) { var m = new MenuItem { Header = t, MinHeight = 48 }; m.Click += (_, _) => a(); return m; }
        ContextMenu PageMenu()
        {
            var m = new ContextMenu { FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, FontSize = 18 };
            // Move entries are offered only where a neighbour exists: no move left on the first
            // page, no move right on the last.
            var count = _c.Note.PagesOf(board).Count;
            m.Items.Add(Entry(Loc.T("duplicate"), () => _c.DuplicatePage(board, index)));
            m.Items.Add(Entry(Loc.T("insbefore"), () => _c.InsertBlank(board, index)));
            m.Items.Add(Entry(Loc.T("insafter"), () => _c.InsertBlank(board, index + 1)));
            if (index > 0) m.Items.Add(Entry(Loc.T("moveleft"), () => _c.MovePage(board, index, index - 1)));
            if (index < count - 1) m.Items.Add(Entry(Loc.T("moveright"), () => _c.MovePage(board, index, index + 1)));
            m.Items.Add(Entry(Loc.T("clearpage"), () => _c.ClearPage(board, index)));
            m.Items.Add(new Separator());
            m.Items.Add(Entry(Loc.T("delete"), () => DeletePageWithUndo(board, index)));
            return m;
        }
        void ShowMenu()
        {
            g.ContextMenu = PageMenu();
            g.ContextMenu.PlacementTarget = g;
            g.ContextMenu.IsOpen = true;
        }

        // Holding the press for 700 ms without dragging opens the page menu.
        hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        hold.Tick += (_, _) =>
        {
            hold.Stop();
            // The press is ended so the following button-up does not also open the page.
            if (down && !dragged) { down = false; g.ReleaseMouseCapture(); ShowMenu(); }
        };

        g.MouseLeftButtonDown += (_, e) =>
        {
            // Presses already handled by a child, such as the delete button, start no gesture.
            if (e.Handled) return;
            start = e.GetPosition(null); down = true; dragged = false; hold.Start();
        };
        g.MouseMove += (_, e) =>
        {
            if (!down || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(null);
            // Movement is measured as |dx| + |dy|. For example, 10 right and 5 down gives 15,
            // which passes 14 and starts a drag.
            if (Math.Abs(p.X - start.X) + Math.Abs(p.Y - start.Y) > 14)
            {
                hold.Stop();
                dragged = true; down = false;
                // The drag carries the board and index; DoDragDrop blocks until the drop ends.
                DragDrop.DoDragDrop(g, new DataObject("sb-page", new[] { board, index }), DragDropEffects.Move);
            }
        };
        g.MouseLeftButtonUp += (_, e) =>
        {
            hold.Stop();
            if (down && !dragged && !e.Handled)
            {
                if (_c.Joined && _c.BoardCount == 1)
                {
                    // tap the side of the thumbnail to open it on that side, the middle for both
                    var x = Math.Clamp(e.GetPosition(frame).X / Math.Max(1, frame.ActualWidth), 0, 1);
                    // The left 40 % opens the page on the left half, the right 40 % on the right
                    // half, and the middle 20 % on both. A tap at 150 of 296 is 0.51, so it opens
                    // both.
                    if (x < 0.4) _c.GoToHalf(0, index);
                    else if (x > 0.6) _c.GoToHalf(1, index);
                    else _c.GoToBoth(index);
                }
                else _c.GoTo(board, index);
            }
            down = false;
        };
        // A right click opens the menu at once and is marked handled.
        g.MouseRightButtonUp += (_, e) => { hold.Stop(); down = false; ShowMenu(); e.Handled = true; };

        g.AllowDrop = true;
        // The border colour to restore after a drag leaves.
        var idle = frame.BorderBrush;   // the accent on the current page, else the outline
        // Only pages from the same board highlight the target; moves across boards are refused.
        g.DragEnter += (_, e) => { if (e.Data.GetDataPresent("sb-page") && ((int[])e.Data.GetData("sb-page"))[0] == board) frame.BorderBrush = Theme.Focus; };
        g.DragLeave += (_, _) => frame.BorderBrush = idle;
        g.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent("sb-page") && ((int[])e.Data.GetData("sb-page"))[0] == board ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
        g.Drop += (_, e) =>
        {
            if (!e.Data.GetDataPresent("sb-page")) return;
            var d = (int[])e.Data.GetData("sb-page");
            // The move is queued to run after the drop handler returns.
            if (d[0] == board) Dispatcher.BeginInvoke(() => _c.MovePage(board, d[1], index));
            e.Handled = true;
        };
    }

    private void OnUiAction(BoardAction a)
    {
        // Routes actions the controller hands to the window; any other action is ignored here.
        switch (a)
        {
            case BoardAction.Preview: ShowOnly(_sorter, BuildSorter); break;
            case BoardAction.Desktop: ToDesktop(); break;
            case BoardAction.Menu: ToggleMenu(); break;
            case BoardAction.Vote: DoVote(); break;
            case BoardAction.Qr: DoShare(); break;
            case BoardAction.Save: DoSave(false); break;
            case BoardAction.Export: Exporter.Show(this, _c); break;
        }
    }

    private void EditText(TextObj t, bool isNew)
    {
        // The dialog opens after the current input event has finished.
        Dispatcher.BeginInvoke(() =>
        {
            var result = TextDialog.Edit(this, t);
            // Cancelling keeps an existing text as it was and only triggers a redraw; a new text
            // is simply not added.
            if (result == null) { if (!isNew) _c.Notify(); return; }
            // The edited text is fitted to the page aspect before it is committed.
            result = PageRenderer.FitText(result, Svc.Settings.PageAspect);
            _c.CommitText(result, isNew);
        });
    }

    private void CommitArc(List<Point> winPts)
    {
        // The arc goes to the first visible board whose area contains the arc's first point; the
        // points are in window coordinates.
        for (var b = 1; b <= _c.BoardCount; b++)
        {
            var bv = _bv[b];
            if (bv.Visibility != Visibility.Visible || bv.ActualWidth < 1) continue;
            var t = TransformToDescendant(bv);
            var p0 = t.Transform(winPts[0]);
            if (p0.X < 0 || p0.Y < 0 || p0.X > bv.ActualWidth || p0.Y > bv.ActualHeight) continue;
            // Long paths are thinned to about 150 points: 600 points give a step of 4, keeping
            // every fourth point plus the last one.
            var step = Math.Max(1, winPts.Count / 150);
            var pts = winPts.Where((_, i) => i % step == 0 || i == winPts.Count - 1).Select(p => t.Transform(p))
                .Select(q => bv.FracToPage(q.X / bv.ActualWidth, q.Y / bv.ActualHeight)).Select(f => new Pt(f.fx, f.fy)).ToArray();
            // The board the arc was drawn on becomes active before the stroke is added.
            _c.ActiveBoard = b;
            _c.AddObject(new StrokeObj { Color = _c.Slot.Color, Width = _c.Slot.Width, Points = pts, Shape = "arc" }, false);
            // Only one board receives the arc; if no board contains the start point, nothing is
            // added.
            return;
        }
    }

    private void ToggleLessonRecording()
    {
        if (_c.IsRecordingLesson) { _c.StopLessonRecording(); _recTimer.Stop(); Toast(Loc.T("recordsaved")); }
        else
        {
            // The board's on-screen aspect is stored before recording starts, with a floor of 1 on
            // the height.
            _c.BoardAspect = _bv[1].ActualWidth / Math.Max(1, _bv[1].ActualHeight);
            _c.StartLessonRecording();
            // Removing the handler before adding it keeps RecTick subscribed once, however often
            // recording restarts.
            _recTimer.Tick -= RecTick; _recTimer.Tick += RecTick; _recTimer.Start();
            Toast(Loc.T("recordlesson"));
        }
        Refresh();
    }
    private void RecTick(object? s, EventArgs e) { Refresh(); }

    /// <summary>Demo: draw sample handwriting through the real pen input so the smart-ink fit can be
    /// evaluated without the screen being touched. Maps the samples onto the board.</summary>
    private async Task RunSmartDemo(string lang)
    {
        // Forces the smart pen on with the given language before any strokes arrive.
        Svc.Settings.SmartPen = true; Svc.Settings.SmartLang = lang; _c.Notify();
        _c.BoardAspect = _bv[1].ActualWidth / Math.Max(1, _bv[1].ActualHeight);
        // letter drawn in column units: x = col + p.x, y in line units
        var samples = new List<((double x, double y)[] pts, double col)>
        {
            (Points(0, 0, 0, .5, 0, 1), 0),
            (Points(0, .6, .08, .45, .25, .42, .38, .55, .40, 1), 0),
            (Points(.02, .72, .40, .72, .40, .58, .30, .45, .12, .43, 0, .58, 0, .88, .10, .99, .30, 1, .40, .92), 1),
            (Points(0, 0, 0, .5, 0, 1), 1.8),
            (Points(0, 0, 0, .5, 0, 1), 2.4),
        };
        // 25 points around an ellipse centred at (0.2, 0.72) with radii 0.2 and 0.27; i = 24
        // repeats i = 0, which closes the ring.
        var ring = Enumerable.Range(0, 25)
            .SelectMany(i => new[] { 0.2 + 0.2 * Math.Cos(2 * Math.PI * i / 24), 0.72 + 0.27 * Math.Sin(2 * Math.PI * i / 24) })
            .ToArray();
        samples.Add((Points(ring), 3));
        foreach (var (raw, ox) in samples)
        {
            // Maps a sample point to a board fraction: x = 0.25 + (col + px) × 0.05, y = 0.35 + py
            // × 0.12. Point (0, 1) in column 1.8 lands at (0.34, 0.47).
            var mapped = raw.Select(p => (x: 0.25 + (ox + p.x) * 0.05, y: 0.35 + p.y * 0.12)).ToArray();
            Svc.Pointer.Down(1, mapped[0].x, mapped[0].y, 0, 0);
            // Pointer 1 moves every 12 ms; each sample ends with Up and a 180 ms pause.
            foreach (var p in mapped.Skip(1)) { Svc.Pointer.Move(1, p.x, p.y, 0, 0); await Task.Delay(12); }
            Svc.Pointer.Up(1, mapped[^1].x, mapped[^1].y, 0);
            await Task.Delay(180);
        }
    }

    /// <summary>Pairs a flat list of numbers into points.</summary>
    private static (double x, double y)[] Points(params double[] v) =>
        Enumerable.Range(0, v.Length / 2).Select(i => (v[2 * i], v[2 * i + 1])).ToArray();

    private void UpdateZoomBar()
    {
        var v = _bv[_c.ActiveBoard];
        var active = BoardView.NavMode || _bv[1].Zoom > 1 || _bv[2].Zoom > 1;  // shown while navigating or zoomed in
        // The zoom bar is built once and added to the root grid, so BuildChrome clearing the
        // overlay never removes it.
        if (_zoomBar == null)
        {
            _zoomPct = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, Width = 74, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // The steps multiply or divide the active board's zoom by 1.25.
            row.Children.Add(new TileButton("\uE71F", "", 60) { Click = () => _bv[_c.ActiveBoard].ZoomStep(1 / 1.25) });
            row.Children.Add(_zoomPct);
            row.Children.Add(new TileButton("\uE8A3", "", 60) { Click = () => _bv[_c.ActiveBoard].ZoomStep(1.25) });
            row.Children.Add(new TileButton("\uE72C", Loc.T("zoomreset"), 86, 60) { Click = () => { _bv[1].ResetView(); _bv[2].ResetView(); } });
            // Closing leaves navigation mode and resets both views.
            row.Children.Add(new TileButton("\uE711", "", 60) { Click = () => { BoardView.NavMode = false; _bv[1].ResetView(); _bv[2].ResetView(); UpdateZoomBar(); Refresh(); } });
            _zoomBar = new Border { Background = Theme.Panel, CornerRadius = new CornerRadius(18), Padding = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 70, 0, 0), Child = row };
            _root.Children.Add(_zoomBar);    // top-level, above everything
        }
        _zoomBar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // A zoom of 1.25 reads 125%.
        _zoomPct.Text = $"{v.Zoom * 100:0}%";
    }

    public void ShowBubble(bool on)
    {
        // The on/off choice is saved so the bubble returns at the next start.
        Svc.Settings.Bubble = on; Svc.Settings.Save();
        if (!on) { if (_bubble != null) _bubble.Visibility = Visibility.Collapsed; return; }
        // The bubble is created on first use and afterwards only shown or hidden; closing it
        // clears the saved setting.
        if (_bubble == null)
        {
            _bubble = new QuickBubble(new[]
            {
                ("\uE916", Loc.T("timer"), new Action(() => { var t = new TimerWidget(_layer); _layer.Children.Add(t); Canvas.SetLeft(t, _layer.ActualWidth / 2 - 220); Canvas.SetTop(t, 160); })),
                ("\uE716", Loc.T("picker"), new Action(() => StudentPicker.Show(this))),
                ("\uECC6", Loc.T("ruler"), new Action(() => _layer.Toggle(InstrumentKind.Ruler))),
                ("\uE722", Loc.T("screenshot"), new Action(DoScreenshot)),
            })
            { Closed = () => { Svc.Settings.Bubble = false; Svc.Settings.Save(); } };
            _root.Children.Add(_bubble);
        }
        _bubble.Visibility = Visibility.Visible;
    }

    /// The floating assistant.
    public void ShowAssistant(bool on)
    {
        Svc.Settings.Assistant = on; Svc.Settings.Save();
        if (!on) { if (_assistant != null) _assistant.Visibility = Visibility.Collapsed; return; }
        // Created once, then only shown or hidden.
        if (_assistant == null)
        {
            _assistant = new AssistantBubble(this, _c);
            _root.Children.Add(_assistant);
        }
        _assistant.Visibility = Visibility.Visible;
    }

    private void ToggleSmartPen()
    {
        Svc.Settings.SmartPen = !Svc.Settings.SmartPen;
        if (Svc.Settings.SmartPen) Svc.Settings.AutoShapes = false;   // the two pens would fight
        // Turning the Smart Pen on means: the next thing written belongs to it.
        if (Svc.Settings.SmartPen) { _c.SelectSlot(_c.ActiveSlot); _c.Recording = true; Toast(Loc.T("smarton")); }
        Svc.Settings.Save(); _c.Notify();
    }

    private void PickColor()
    {
        var c = ColorPickerWindow.Pick(this, _c.Slot.Color);
        // Null means the picker was cancelled.
        if (c != null) _c.SetActiveColor(c);
    }

    private void RenameNote()
    {
        var n = Dlg.Prompt(this, Loc.T("app"), _c.Note.Name);
        // A blank name is ignored. Clearing the path makes the next save pick a new file named
        // after the new title instead of writing to the old one.
        if (!string.IsNullOrWhiteSpace(n)) { _c.Note.Name = n.Trim(); _c.Note.Dirty = true; Svc.CurrentPath = null; _c.Notify(); }
    }

    private void InsertImage()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dlg.ShowDialog(this) != true) return;
        // The extension is stored without its dot, together with the image data.
        AddImage(File.ReadAllBytes(dlg.FileName), Path.GetExtension(dlg.FileName).TrimStart('.'));
    }

    /// <summary>Ctrl+V with nothing copied on the board — a copied image is added to the page.</summary>
    private bool PasteSystemImage()
    {
        try
        {
            // False means nothing was pasted, which lets Ctrl+V fall back to the board clipboard.
            if (!System.Windows.Clipboard.ContainsImage()) return false;
            if (System.Windows.Clipboard.GetImage() is not { } bmp) return false;
            AddImage(PageRenderer.ToPng(bmp), "png");
            return true;
        }
        catch (Exception ex) { Svc.Log("paste image: " + ex.Message); return false; }
    }

    public void AddImage(byte[] data, string ext, bool background = false)
    {
        var src = PageRenderer.Decode(data);
        // Data that cannot be decoded is rejected before any asset is stored.
        if (src == null) { Toast("Unsupported image"); return; }
        var bw = Svc.Settings.PageAspect;
        // The image aspect. The sizes below are page fractions, so the picture keeps this aspect
        // when W × page aspect / H equals it.
        var ar = src.Width / src.Height;
        var id = _c.Note.AddAsset(data, ext);
        if (background)
        {
            // fills the current page, keeping the picture's own shape
            double w = 1.0, h = w * bw / ar;
            if (h > 1) { h = 1.0; w = h * ar / bw; }
            _c.AddObject(new ImageObj { AssetId = id, X = (1 - w) / 2, Y = (1 - h) / 2, W = w, H = h, IsBackground = true, Locked = true }, false);
            return;
        }
        // An ordinary picture starts at 70 % width, capped at 80 % height; the same 4:3 picture
        // becomes 0.6 × 0.8, centred.
        double wf = 0.7, hf = wf * bw / ar;
        if (hf > 0.8) { hf = 0.8; wf = hf * ar / bw; }
        _c.AddObject(new ImageObj { AssetId = id, X = (1 - wf) / 2, Y = (1 - hf) / 2, W = wf, H = hf }, true);
    }

    /// <summary>A new page with the picture behind it — the answer to "capture a figure and write on
    /// it". The marks stay editable because they are ordinary ink; the picture stays locked.</summary>
    public void NewPageWithBackground(byte[] png, string ext = "png")
    {
        // An empty current page is reused; otherwise a new page is added after it.
        if (!_c.ActivePage.IsEmpty) _c.AddPageAfterCurrent();
        AddImage(png, ext, background: true);
    }
    public void AddAnnotatedPage(byte[] png, IReadOnlyList<StrokeObj> ink)
    {
        var src = PageRenderer.Decode(png);
        // A picture that cannot be decoded adds nothing.
        if (src == null) return;
        NewPageWithBackground(png);
        var bw = Svc.Settings.PageAspect;
        // Fit the strokes to the picture the same way NewPageWithBackground fits it — otherwise
        // everything is squashed.
        var ar = src.Width / src.Height;
        // The same fit as the background picture, so ink given in 0..1 picture coordinates lands
        // on it. Stroke widths scale by h, with a minimum of 1.
        double w = 1.0, h = w * bw / ar;
        if (h > 1) { h = 1.0; w = h * ar / bw; }
        foreach (var s in ink)
            _c.AddObject(s with
            {
                Width = Math.Max(1, s.Width * h),
                Points = s.Points.Select(p => new Pt((1 - w) / 2 + p.X * w, (1 - h) / 2 + p.Y * h)).ToArray()
            }, false);
    }

    /// <summary>Ink on top of the real desktop.</summary>
    public void StartLive()
    {
        // Only one live overlay exists at a time.
        if (_live != null) return;
        // The float window may be on another monitor; the overlay has to cover that one.
        var screen = _float != null ? Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(_float).Handle) : Forms.Screen.PrimaryScreen!;
        _float?.Hide();
        // When the overlay closes while the board is not showing, the float window is brought
        // back.
        _live = new LiveAnnotate(this, screen.Bounds, () =>
        {
            _live = null;
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                // The board is not showing: bring the float window back.
                _float ??= new FloatWindow(this);
                _float.Show();
            }
        });
    }

    /// <summary>A new page with the picture on it, selected so it can be moved.</summary>
    public void NewPageWithPicture(byte[] png, string ext = "png")
    {
        if (!_c.ActivePage.IsEmpty) _c.AddPageAfterCurrent();
        var src = PageRenderer.Decode(png);
        if (src == null) { Toast("Unsupported image"); return; }
        var bw = Svc.Settings.PageAspect;
        var ar = src.Width / src.Height;
        var id = _c.Note.AddAsset(png, ext);
        // The picture fits within 96 % of both page dimensions and keeps its aspect.
        double w = 0.96, h = w * bw / ar;
        if (h > 0.96) { h = 0.96; w = h * ar / bw; }
        _c.AddObject(new ImageObj { AssetId = id, X = (1 - w) / 2, Y = (1 - h) / 2, W = w, H = h }, true);
        // Switching to the select tool lets the picture be moved right away.
        _c.Execute(BoardAction.Select);
    }

    private void ToDesktop()
    {
        // Double clicks and keyboard auto-repeat deliver the shortcut here many times a
        // second; toggling on every delivery put the app straight back into itself.
        var now = Environment.TickCount64;
        // Repeat calls within 600 ms of the last switch are dropped.
        if (now - _lastDesktop < 600) return;
        _lastDesktop = now;

        // From a hidden or minimized board, or an inactive board while the float window is up, the
        // call returns to the board instead.
        if (!IsVisible || WindowState == WindowState.Minimized || (!IsActive && _float != null)) { BackToBoard(); return; }

        Hide();
        // The float window is created on first use and reused afterwards.
        _float ??= new FloatWindow(this);
        _float.Show();
    }

    /// Show/hide the float window.
    public void ToggleDesktop() => ToDesktop();

    public void BackToBoard()
    {
        _float?.Close(); _float = null;
        Show(); WindowState = WindowState.Maximized; BringFront();
        _live?.Close();

        // Other windows may still be closing; check twice more that the board came back.
        foreach (var ms in new[] { 350, 900 })
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            // Each check acts only if the board is still hidden or minimized and no float window
            // has been opened since.
            t.Tick += (_, _) => { t.Stop(); if (_float == null && (WindowState == WindowState.Minimized || !IsVisible)) { Show(); WindowState = WindowState.Maximized; BringFront(); } };
            t.Start();
        }
    }

    /// Raises the board above every other window without leaving it pinned over them.
    private void BringFront()
    {
        Topmost = true;
        Activate();
        Focus();
        Topmost = false;
    }
}
