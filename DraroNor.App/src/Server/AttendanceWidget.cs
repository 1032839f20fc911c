/*
 * Floats an attendance panel on the instrument layer that shows the session's code, a QR of its
 * address and a live count, polling the server once a second. Open either reattaches a panel to
 * the session held in the static CurrentId and CurrentUrl, or runs Setup. Setup saves the code
 * settings, creates a session through ServerClient and places a new panel. The static fields are
 * shared by every panel and by the People dialog, and Today reads them. People opens a modal roll
 * that polls every two seconds, lets the teacher add, sign out or remove entries, and exports
 * reports through Export.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;
using DraroNor.App.Tools;
using DraroNor.Core;
using static DraroNor.App.Dialogs.Dlg;
using static DraroNor.Core.Loc;

namespace DraroNor.App.Server;

/// <summary>The attendance instrument: a code and a QR on the board, and the roll of who checked in.</summary>
public sealed class AttendanceWidget : Border
{
    /// <summary>The attendance running right now — the current session, or the previous one that was merely
    /// minimised (close-and-reopen must resume, not wipe it). Cleared only on "End" or "Close".</summary>
    public static string? CurrentId, CurrentUrl, LastId;

    /// <summary>The roll of the last session as last fetched. A new session starts it empty; it is
    /// kept, not wiped, when the session ends.</summary>
    public static List<Attendee> LastPeople = [];
    /// <summary>
    /// The day LastPeople was last filled, so Today returns an empty list rather than a roll
    /// fetched on an earlier day.
    /// </summary>
    static DateTime _lastDay;

    /// <summary>Today's roll as it stands — for the others who ask the board what is going on.</summary>
    public static List<string> Today() => _lastDay == DateTime.Today ? LastPeople.Select(p => p.Name).ToList() : [];

    /// <summary>
    /// Removes any panel already on the layer first, so that at most one panel is polling. It then
    /// resumes the current session if there is one, or falls through to the setup dialog.
    /// </summary>
    public static void Open(Window owner, InstrumentLayer layer)
    {
        if (layer.Children.OfType<AttendanceWidget>().FirstOrDefault() is { } old)
        {
            layer.Children.Remove(old);
            // Taking the panel off the layer does not stop its DispatcherTimer, so without this
            // the old panel would keep polling and overwriting LastPeople.
            old._tick.Stop();
        }
        // Both values are set together when a session starts and cleared together when a poll
        // finds it ended.
        if (CurrentId is not null && CurrentUrl is not null)
        {
            Place(layer, new AttendanceWidget(layer, CurrentId, CurrentUrl));
            return;
        }
        // LastId lets the dialog offer the previous session's roll, even after that session has
        // ended.
        Setup(owner, layer, LastId);
    }

    static void Place(InstrumentLayer layer, AttendanceWidget w)
    {
        layer.Children.Add(w);
        // Keeps the 340-wide panel near the right edge but never closer than 20 to the left. For
        // example, a layer 1920 wide gives 1540, and one 300 wide gives 20.
        Canvas.SetLeft(w, Math.Max(20, layer.ActualWidth - 380));
        Canvas.SetTop(w, 100);
    }

    /// <summary>The setup dialog: the session's title and how its code behaves.</summary>
    static void Setup(Window owner, InstrumentLayer layer, string? lastId = null)
    {
        var win = Dlg.Make(T("attendance"), width: 640, height: 640, owner: owner);
        var stack = new StackPanel { Margin = new Thickness(26) };
        stack.Children.Add(new TextBlock { Text = T("attendance"), FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        // Closes setup and opens the roll of the previous session instead of starting a new one.
        if (lastId is not null)
            stack.Children.Add(Btn(T("lastatt"), () => { win.Close(); People(owner, lastId); }, 220));
        stack.Children.Add(Lbl(T("atttitle"), true));
        // The title defaults to today's date, and a blank title later falls back to the localized
        // attendance name.
        var title = Txt(DateTime.Now.ToString("yyyy-MM-dd"), 560);
        title.FontSize = 18;
        stack.Children.Add(title);
        stack.Children.Add(Lbl(T("attcode"), true));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var rots = new List<RadioButton>();
        foreach (var s in new[] { 10, 15, 30 })
        {
            // Tag carries the interval in seconds, which is read back when starting. A rotation
            // choice is pre-checked only when no fixed code is saved and the saved interval
            // matches.
            var r = new RadioButton { Content = T("attevery").Replace("%d", s.ToString()), Tag = s, GroupName = "attcode", FontSize = 18, Margin = new Thickness(0, 0, 22, 0), IsChecked = Svc.Settings.AttendanceCode.Length == 0 && Svc.Settings.AttendanceEvery == s };
            rots.Add(r);
            row.Children.Add(r);
        }
        // If no fixed code is saved and the saved interval is not 10, 15 or 30, the 30-second
        // choice is checked so that one option is always selected.
        if (Svc.Settings.AttendanceCode.Length == 0 && rots.All(x => !x.IsChecked!.Value)) rots[2].IsChecked = true;
        stack.Children.Add(row);
        stack.Children.Add(new TextBlock { Text = T("attrotatinghint"), Foreground = Muted, Margin = new Thickness(0, 2, 0, 6), TextWrapping = TextWrapping.Wrap });
        var fix = new RadioButton { Content = T("attfixed"), GroupName = "attcode", IsChecked = Svc.Settings.AttendanceCode.Length > 0, FontSize = 18 };
        stack.Children.Add(fix);
        stack.Children.Add(new TextBlock { Text = T("attfixedhint"), Foreground = Muted, Margin = new Thickness(26, 0, 0, 6) });
        // Shows the saved fixed code, or else a fresh random four-digit code padded with zeros,
        // such as 42 becoming "0042".
        var code = Txt(Svc.Settings.AttendanceCode.Length > 0 ? Svc.Settings.AttendanceCode : Random.Shared.Next(10000).ToString("D4"), 180);
        code.FontSize = 26;
        code.Margin = new Thickness(26, 2, 0, 0);
        code.HorizontalContentAlignment = HorizontalAlignment.Center;
        stack.Children.Add(code);
        // The code box is editable only while the fixed option is chosen. The handler is also
        // called once by hand to set the starting state, and it ignores its arguments.
        RoutedEventHandler enableCode = (_, _) => code.IsEnabled = fix.IsChecked == true;
        foreach (var r in rots) r.Checked += enableCode;
        fix.Checked += enableCode;
        enableCode(null!, null!);
        var err = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(err);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        // The action passed here does nothing; the real work is in the async Click handler below
        // so that it can await the server.
        var start = Primary(T("startatt"), () => { }, 220);
        start.FontSize = 18;
        start.Click += async (_, _) =>
        {
            // Only ASCII digits count, so "12-34 a" becomes "1234". A fixed code must have 4 to 8
            // of them, and with rotation the box is ignored.
            var c = new string(code.Text.Where(char.IsAsciiDigit).ToArray());
            if (fix.IsChecked == true && c.Length is < 4 or > 8) { err.Text = T("attcodeneed"); return; }
            // Disabling the button stops a second start while awaiting, and each failure path
            // turns it back on.
            start.IsEnabled = false;
            err.Text = "…";
            try
            {
                if (!await ServerClient.EnsureServerAsync()) { err.Text = T("noserver"); start.IsEnabled = true; return; }
                // An empty saved code means rotation, which is the same test Setup uses next time
                // to choose which option is pre-checked.
                Svc.Settings.AttendanceCode = fix.IsChecked == true ? c : "";
                if (rots.FirstOrDefault(x => x.IsChecked == true)?.Tag is int s) Svc.Settings.AttendanceEvery = s;
                Svc.Settings.Save();
                var (id, url) = await ServerClient.CreateAttendanceAsync(title.Text.Trim().Length > 0 ? title.Text.Trim() : T("attendance"), Svc.Settings.AttendanceCode, Svc.Settings.AttendanceEvery);
                // The new session becomes both current and last, and the roll is emptied so that
                // Today does not report the previous session's people.
                CurrentId = id; CurrentUrl = url; LastId = id; LastPeople = []; _lastDay = DateTime.Today;
                win.Close();
                Place(layer, new AttendanceWidget(layer, id, url));
            }
            catch (Exception ex) { Svc.Log("attendance: " + ex); err.Text = ex.Message; start.IsEnabled = true; }
        };
        buttons.Children.Add(start);
        buttons.Children.Add(Btn(T("cancel"), () => win.Close(), 110));
        stack.Children.Add(buttons);
        win.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        win.ShowDialog();
    }

    /// <summary>
    /// The direction is forced left to right, so the code's digits keep their order even when the
    /// interface flows right to left.
    /// </summary>
    readonly TextBlock _code = new() { FontSize = 54, FontWeight = FontWeights.Bold, Foreground = Theme.Text, HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Consolas"), FlowDirection = FlowDirection.LeftToRight };
    readonly TextBlock _left = new() { FontSize = 14, Foreground = Theme.SubText, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock _count = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Theme.Frozen(255, 34, 197, 94), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
    readonly Image _qr = new() { Width = 220, Height = 220 };
    /// <summary>
    /// Holds the QR and the address; the fold button toggles it, and it is collapsed for good once
    /// the session ends.
    /// </summary>
    readonly StackPanel _big = new();
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The URL whose QR is drawn; empty until the first live poll, so the QR image is built only
    /// once.
    /// </summary>
    string _shown = "";
    readonly InstrumentLayer _layer;
    readonly string _id, _url;
    /// <summary>
    /// _ended turns the End button into a PDF export. _busy stops a new poll from starting while a
    /// slower request from the one-second timer is still running.
    /// </summary>
    bool _ended, _busy;

    AttendanceWidget(InstrumentLayer layer, string id, string url)
    {
        _layer = layer;
        _id = id;
        _url = url;
        Width = 340;
        CornerRadius = new CornerRadius(22);
        Background = Theme.PanelSolid;
        BorderBrush = Theme.Outline;
        BorderThickness = new Thickness(1);
        Effect = Theme.Shadow();
        Padding = new Thickness(12);

        var stack = new StackPanel();
        var head = new DockPanel { Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.SizeAll };
        // Closing only stops polling and removes the panel. The session stays current, so Open
        // brings it back.
        var close = new TileButton("\uE711", "", 44) { Click = () => { _tick.Stop(); _layer.Children.Remove(this); } };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        // Folding hides the QR and the address below it, leaving only the code and the count.
        TileButton fold = null!;
        fold = new TileButton("\uE70D", "", 44) { Click = () =>
        {
            var big = _big.Visibility == Visibility.Visible;
            _big.Visibility = big ? Visibility.Collapsed : Visibility.Visible;
            fold.SetGlyph(big ? "\uE70E" : "\uE70D");
        } };
        fold.MakeSubtle();
        DockPanel.SetDock(fold, Dock.Right);
        head.Children.Add(fold);
        head.Children.Add(new TextBlock { Text = T("attendance"), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        // Dragging the header moves the panel within the layer.
        Dlg.DragMoves(head, this, _layer);
        stack.Children.Add(head);

        stack.Children.Add(_code);
        stack.Children.Add(_left);
        _big.Children.Add(new Border { Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0), Child = _qr });
        _big.Children.Add(new TextBlock { Text = url, FontSize = 12, Foreground = Theme.SubText, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
        stack.Children.Add(_big);
        stack.Children.Add(_count);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        var list = new TileButton("\uE716", T("attlist"), width: 96, height: 64) { Click = () => People(Window.GetWindow(this)!, _id) };
        list.MakeSubtle();
        actions.Children.Add(list);
        TileButton end = null!;
        // Before the end, this asks the server to end the session and polls at once to show it.
        // After the end, the same button saves the PDF report.
        end = new TileButton("\uE71A", T("endatt"), width: 96, height: 64) { Click = async () =>
        {
            if (_ended) { await Export(Window.GetWindow(this)!, _id, "pdf"); return; }
            try { await ServerClient.AttendanceDoAsync(_id, "end"); await Tick(); }
            catch (Exception ex) { Dlg.Info(Window.GetWindow(this)!, ex.Message); }
        } };
        end.MakeSubtle();
        actions.Children.Add(end);
        stack.Children.Add(actions);
        Child = stack;
        // The timer polls every second, and the first poll is started at once without awaiting so
        // the code appears immediately.
        _tick.Tick += async (_, _) => await Tick();
        _tick.Start();
        _ = Tick();

        async Task Tick()
        {
            // Skips this tick if the previous poll has not returned, and the finally block always
            // clears the flag, including on a null result.
            if (_busy) return;
            _busy = true;
            try
            {
                var a = await ServerClient.AttendanceAsync(_id);
                if (a is null) return;
                // Every poll replaces the shared roll, which keeps Today and LastPeople current
                // while the panel is open.
                LastPeople = a.People;
                _lastDay = DateTime.Today;
                // Since _url never changes for a panel, the QR is drawn on the first poll that
                // finds the session still running. It is never drawn for a session that is already
                // over.
                if (_url != _shown && !a.Ended)
                {
                    _shown = _url;
                    _qr.Source = Qr.Make(_url, 8);
                }
                // Once the server reports the end, the panel shows the ended text and hides the
                // QR. It turns the button into PDF, clears the current session so the next Open
                // runs setup, and stops polling. LastId is kept.
                if (a.Ended)
                {
                    _ended = true;
                    _code.Text = T("attended");
                    _code.FontSize = 24;
                    _left.Text = "";
                    _big.Visibility = Visibility.Collapsed;
                    end.SetGlyph("\uE896");
                    end.SetLabel("PDF");
                    CurrentId = null;
                    CurrentUrl = null;
                    _tick.Stop();
                }
                else
                {
                    // Codes of five characters or fewer are split into pairs for reading, so
                    // "1234" shows as "12 34" and "12345" as "12 34 5". Longer codes are shown as
                    // they are.
                    _code.Text = a.Code.Length > 5 ? a.Code : string.Join(" ", a.Code.Chunk(2).Select(c => new string(c)));
                    // With rotation this shows the seconds left until the code changes; a fixed
                    // code shows its hint instead.
                    _left.Text = a.Rotating ? $"{T("attchanges")} {a.Left} s" : T("attfixedhint");
                }
                // A nonzero Out marks someone who has left. For example, 12 entries with 3 gone
                // shows 9 present and 3 left.
                var gone = a.People.Count(p => p.Out != 0);
                _count.Text = $"✓ {a.People.Count - gone} {T("attpresent")}" + (gone > 0 ? $"   ·   {gone} {T("attleft")}" : "");
            }
            finally { _busy = false; }
        }
    }

    /// <summary>The report, saved wherever the teacher picks.</summary>
    static async Task Export(Window owner, string id, string ext)
    {
        try
        {
            // The filter and extension come from ext. The file name is the report name with a
            // timestamp, with spaces turned into underscores, and the dialog starts in the notes
            // folder.
            var f = new SaveFileDialog { Filter = $"{ext.ToUpper()}|*.{ext}", FileName = $"{T("attreport")} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.{ext}".Replace(' ', '_'), InitialDirectory = Svc.Settings.NotesDir };
            if (f.ShowDialog(owner) != true) return;
            // The report is fetched only after a file is chosen, and any failure in fetching or
            // writing is shown as a message.
            File.WriteAllBytes(f.FileName, await ServerClient.AttendanceReportAsync(id, ext));
            Dlg.Info(owner, T("exported") + " " + f.FileName);
        }
        catch (Exception ex) { Dlg.Info(owner, ex.Message); }
    }

    /// <summary>The roll — who is here, who has left, and where the teacher may type more names.</summary>
    public static void People(Window owner, string id)
    {
        // A modal roll that owns its own poll timer and stops it when closed.
        var win = Dlg.Make(T("attlist"), width: 820, height: 760, owner: owner);
        var stack = new StackPanel { Margin = new Thickness(24) };
        var head = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Dlg.Ink, TextWrapping = TextWrapping.Wrap };
        stack.Children.Add(head);
        stack.Children.Add(Dlg.Lbl(T("attadd"), true));
        var names = new TextBox { Width = 560, Height = 80, AcceptsReturn = true, FontSize = 16, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(names);
        var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // A signature of what the list last painted, compared in Refresh so that unchanged polls
        // draw nothing.
        string seen = "";
        var eyeHost = new ContentControl { HorizontalAlignment = HorizontalAlignment.Right };
        var add = Dlg.Primary(T("attaddbtn"), () => { }, 120);
        add.Margin = new Thickness(10, 0, 0, 0);
        add.VerticalAlignment = VerticalAlignment.Top;
        add.Click += async (_, _) =>
        {
            // Names are split on newlines, commas and Arabic commas, and then trimmed, which also
            // drops any carriage return. Blank entries are discarded, so "Ann, Bob\n\nCy" gives
            // three names.
            var xs = names.Text.Split(['\n', ',', '،'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (xs.Length == 0) return;
            // The box is cleared only after the server accepts the names, so a failed add keeps
            // the typed text.
            try { await ServerClient.AttendanceDoAsync(id, "add", new { names = xs }); names.Text = ""; await Refresh(); }
            catch (Exception ex) { Dlg.Info(win, ex.Message); }
        };
        row.Children.Add(add);
        stack.Children.Add(row);
        stack.Children.Add(eyeHost);
        stack.Children.Add(new ScrollViewer { Content = list, Height = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var export = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        export.Children.Add(Dlg.Btn("PDF", async () => await Export(win, id, "pdf"), 100));
        export.Children.Add(Dlg.Btn("Excel", async () => await Export(win, id, "xlsx"), 100));
        export.Children.Add(Dlg.Btn(T("close"), () => win.Close(), 100));
        stack.Children.Add(export);
        win.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Refresh every couple of seconds so arrivals and departures show as they happen.
        var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // ShowDialog blocks this method but keeps the dispatcher running, so the two-second timer
        // keeps firing while the roll is open.
        poll.Tick += async (_, _) => await Refresh();
        poll.Start();
        win.Closed += (_, _) => poll.Stop();
        // The first fetch starts at once rather than waiting for the first tick.
        _ = Refresh();
        win.ShowDialog();

        async Task Refresh()
        {
            var a = await ServerClient.AttendanceAsync(id);
            if (a is null) return;
            // The roll also refreshes the shared LastPeople, so Today stays current while only
            // this dialog is open.
            LastPeople = a.People;
            // Only repaint what changed — this fires every couple of seconds and under spam a full
            // repaint made every button on the screen hard to hit.
            var sig = string.Join("|", a.People.Select(p => p.Key + p.Out)) + a.Ended + Addresses.Shown;
            if (sig == seen) return;
            seen = sig;
            // The eye callback clears the signature so that the next Refresh always repaints.
            eyeHost.Content = Addresses.Eye(win, () => { seen = ""; _ = Refresh(); });
            var left = a.People.Count(p => p.Out != 0);
            head.Text = $"{a.Title}   ·   ✓ {a.People.Count - left} {T("attpresent")}   ·   {left} {T("attleft")}" + (a.Ended ? "   ·   " + T("attended") : "");
            list.Children.Clear();
            // People are listed in reverse of the order the server returns them.
            foreach (var p in a.People.AsEnumerable().Reverse())
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var remove = Btn(T("attremove"), () => { }, 120);
                remove.Click += async (_, _) =>
                {
                    // The confirmation shows the name, plus the phone's address unless the entry
                    // was typed in by hand.
                    if (!Confirm(win, p.Name + (p.Manual ? "" : "\n" + T("phoneaddr") + " " + Addresses.Of(p.Ip)) + "\n\n" + T("attremovehint"), "Digital Panel")) return;
                    try { await ServerClient.AttendanceDoAsync(id, "remove", new { key = p.Key }); await Refresh(); }
                    catch (Exception ex) { Dlg.Info(win, ex.Message); }
                };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                // Only people still present get a sign-out button.
                if (p.Out == 0)
                {
                    var outBtn = Btn(T("attout"), () => { }, 100);
                    outBtn.Click += async (_, _) => { try { await ServerClient.AttendanceDoAsync(id, "out", new { key = p.Key }); await Refresh(); } catch (Exception ex) { Dlg.Info(win, ex.Message); } };
                    DockPanel.SetDock(outBtn, Dock.Right);
                    row.Children.Add(outBtn);
                }
                row.Children.Add(new TextBlock
                {
                    Text = $"{p.Name}   ·   {T("attin")} {Of(p.In)}" + (p.Out != 0 ? "   ·   " + T("attout") + " " + Of(p.Out) : "") + "   ·   " + (p.Manual ? T("attmanual") : Addresses.Of(p.Ip)),
                    FontSize = 15, Foreground = Dlg.Ink, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                });
                list.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Turns Unix seconds into local hours and minutes. Leave times are passed here only when they
    /// are nonzero.
    /// </summary>
    internal static string Of(long t) => DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("HH:mm");
}
