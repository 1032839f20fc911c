/*
 * Shows a modal vote window in two phases: a form that collects a question, at least two options
 * and choice settings, then a live results view. Show creates the window and the locals that both
 * phases share: the vote id and the poll timer. Start builds the form; its start handler saves the
 * settings, may capture a board picture through BoardSnapshot, creates the vote on the server and
 * hands the returned link to Run. Run replaces the form with a QR code, result bars and a voter
 * list, then polls every 1.5 seconds until the server reports the vote ended. Closing the window
 * stops the timer.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DraroNor.App.Dialogs;
using DraroNor.Core;

namespace DraroNor.App.Server;

/// <summary>ابزار رأی‌گیری: ساخت سؤال و آدرس رأی + نمایش نتیجهٔ زنده به صورت نمودار میله‌ای</summary>
public static class VoteDialog
{
    /// <summary>
    /// Optional callback that returns board image bytes; when it is null, no picture is uploaded
    /// even if the board-picture setting is on.
    /// </summary>
    public static Func<byte[]>? BoardSnapshot;

    /// <summary>
    /// Blocks until the window closes, because ShowDialog is called at the end; the preset
    /// arguments prefill the form, and multiple picks which radio button starts checked.
    /// </summary>
    public static void Show(Window? owner, string? presetQuestion = null, string[]? presetOptions = null, bool multiple = false)
    {
        var win = Dlg.Make(Loc.T("vote"), 760, 820, owner);
        var host = new ContentControl();
        win.Content = host;
        // Set only after the server creates the vote and before Run is called; every handler in
        // Run reads it with ! on that basis.
        string? id = null;
        DispatcherTimer? poll = null;
        // The timer is null until Run starts it, hence the null-conditional stop.
        win.Closed += (_, _) => poll?.Stop();

        void Start()
        {
            var panel = new StackPanel { Margin = new Thickness(26) };
            panel.Children.Add(new TextBlock { Text = Loc.T("vote"), FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = Dlg.Ink });
            panel.Children.Add(Dlg.Lbl(Loc.T("question"), true));
            var q = Dlg.Txt(presetQuestion ?? "", 660);
            q.FontSize = 18;
            panel.Children.Add(q);
            panel.Children.Add(Dlg.Lbl(Loc.T("options"), true));
            var opts = new TextBox { Width = 660, Height = 170, AcceptsReturn = true, FontSize = 18, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Text = presetOptions == null ? "" : string.Join(Environment.NewLine, presetOptions) };
            panel.Children.Add(opts);
            var single = new RadioButton { Content = Loc.T("singlechoice"), IsChecked = !multiple, Margin = new Thickness(0, 12, 0, 4), FontSize = 18 };
            var multi = new RadioButton { Content = Loc.T("multichoice"), IsChecked = multiple, Margin = new Thickness(0, 4, 0, 4), FontSize = 18 };
            panel.Children.Add(single);
            panel.Children.Add(multi);
            var nameAsk = new CheckBox { Content = Loc.T("askname"), IsChecked = Svc.Settings.VoteNames, Margin = new Thickness(0, 12, 0, 4), FontSize = 18 };
            var withBoard = new CheckBox { Content = Loc.T("voteboardpic"), IsChecked = Svc.Settings.VoteBoardPicture, Margin = new Thickness(0, 4, 0, 4), FontSize = 18 };
            panel.Children.Add(nameAsk);
            panel.Children.Add(withBoard);
            var err = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(err);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
            var start = Dlg.Primary(Loc.T("startvote"), () => { }, 200);
            start.FontSize = 18;
            start.Click += async (_, _) =>
            {
                // Splitting on '\n' and then trimming removes the '\r' of Windows line endings and
                // drops blank lines: "Yes\r\n\r\nNo " splits into "Yes\r", "\r", "No ", trims to
                // "Yes", "", "No", and filters to ["Yes","No"].
                var options = opts.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                // A blank question or fewer than two usable options shows a hint and leaves the
                // form unchanged.
                if (q.Text.Trim().Length == 0 || options.Length < 2) { err.Text = Loc.T("question") + " + 2 " + Loc.T("options"); return; }
                // Disabled so the vote cannot be started twice during the awaits; each failure
                // path turns it back on.
                start.IsEnabled = false;
                err.Text = "…";
                try
                {
                    if (!await ServerClient.EnsureServerAsync()) { err.Text = Loc.T("noserver"); start.IsEnabled = true; return; }
                    // The checkbox choices are saved before the vote is created, so they become
                    // the defaults the next time the form opens.
                    Svc.Settings.VoteNames = nameAsk.IsChecked == true;
                    Svc.Settings.VoteBoardPicture = withBoard.IsChecked == true;
                    Svc.Settings.Save();
                    // The snapshot is taken only when the setting is on and a callback exists;
                    // otherwise board stays null.
                    var board = Svc.Settings.VoteBoardPicture && BoardSnapshot != null ? BoardSnapshot() : null;
                    var (vid, link) = await ServerClient.CreateVoteAsync(q.Text.Trim(), multi.IsChecked == true, options, Svc.Settings.VoteNames);
                    // The upload is started with the new vote id and not awaited, so the view
                    // switches without waiting for it.
                    if (board != null) ServerClient.UploadVoteBoardAsync(vid, board);
                    id = vid;
                    // Run replaces the host content, which discards this form.
                    Run(link);
                }
                catch (Exception ex) { err.Text = ex.Message; start.IsEnabled = true; }
            };
            row.Children.Add(start);
            row.Children.Add(Dlg.Btn(Loc.T("cancel"), () => win.Close(), 110));
            panel.Children.Add(row);
            host.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        // Lays out two columns: the left one holds the scan prompt, a QR code and the copyable
        // link, and the right one holds the results, the voter list and the actions.
        void Run(string url)
        {
            var grid = new Grid { Margin = new Thickness(22) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var left = new StackPanel { Margin = new Thickness(0, 0, 22, 0), Width = 300 };
            left.Children.Add(new TextBlock { Text = Loc.T("scanvote"), FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Dlg.Ink, Margin = new Thickness(0, 0, 0, 10) });
            left.Children.Add(new Border
            {
                Background = Brushes.White, BorderBrush = Theme.Frozen(51, 0, 0, 0), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(10),
                Child = new System.Windows.Controls.Image { Source = Qr.Make(url, 12), Width = 260, Height = 260 }
            });
            left.Children.Add(new TextBox { Text = url, IsReadOnly = true, FontSize = 13, Margin = new Thickness(0, 10, 0, 0) });

            var right = new StackPanel();
            var qText = new TextBlock { FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Dlg.Ink };
            var bars = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            var total = new TextBlock { Foreground = Dlg.Muted, Margin = new Thickness(0, 8, 0, 0), FontSize = 16 };
            right.Children.Add(qText);
            right.Children.Add(bars);
            right.Children.Add(total);
            var who = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            right.Children.Add(new ScrollViewer { Content = who, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // Signature of the last voter list rendered, made of device ids joined by '|'; the
            // list is rebuilt only when it changes, and setting it to "" forces a rebuild.
            string whoSeen = "";
            var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            var end = Dlg.Btn(Loc.T("endvote"), () => { }, 160);
            var pdf = Dlg.Btn("PDF", () => { }, 90);
            var xls = Dlg.Btn("Excel", () => { }, 90);
            // The export buttons appear only once the vote has ended.
            pdf.Visibility = xls.Visibility = Visibility.Collapsed;
            // The button is disabled and the exports revealed only after the server call succeeds;
            // a failure shows the message and leaves the vote running.
            end.Click += async (_, _) =>
            {
                try
                {
                    await ServerClient.EndVoteAsync(id!);
                    end.IsEnabled = false;
                    pdf.Visibility = xls.Visibility = Visibility.Visible;
                    await Refresh();
                }
                catch (Exception ex) { Dlg.Info(win, ex.Message); }
            };
            // Asks for a path first and downloads the report only if the user confirms; the
            // suggested name is the localized report title plus a timestamp, with spaces turned
            // into underscores.
            async void Save(string ext)
            {
                try
                {
                    var f = new Microsoft.Win32.SaveFileDialog { Filter = ext.ToUpper() + "|*." + ext, FileName = $"{Loc.T("votereport")} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.{ext}".Replace(' ', '_'), InitialDirectory = Svc.Settings.NotesDir };
                    if (f.ShowDialog(win) != true) return;
                    var data = await ServerClient.ReportAsync(id!, ext);
                    File.WriteAllBytes(f.FileName, data);
                    Dlg.Info(win, Loc.T("exported") + " " + f.FileName);
                }
                catch (Exception ex) { Dlg.Info(win, ex.Message); }
            }
            pdf.Click += (_, _) => Save("pdf");
            xls.Click += (_, _) => Save("xlsx");
            actions.Children.Add(end);
            actions.Children.Add(pdf);
            actions.Children.Add(xls);
            actions.Children.Add(Dlg.Btn(Loc.T("close"), () => win.Close(), 90));
            right.Children.Add(actions);
            right.Children.Add(ShareDialog.PhoneHelp(win));
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            grid.Children.Add(left);
            grid.Children.Add(right);
            host.Content = grid;

            // Polls every 1.5 seconds; the immediate Refresh call fills the view without waiting
            // for the first tick.
            poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            poll.Tick += async (_, _) => await Refresh();
            poll.Start();
            _ = Refresh();

            // Rebuilds every bar on each call from the server result; a null result leaves the
            // previous display untouched.
            async Task Refresh()
            {
                var r = await ServerClient.ResultAsync(id!);
                if (r == null) return;
                qText.Text = r.Question;
                bars.Children.Clear();
                // Clamped to at least 1 so that zero voters gives 0% instead of a division by
                // zero. Percentages are per voter, not per choice, so in multiple-choice votes
                // they can add up to more than 100: with 4 voters and 3 picks of one option, that
                // bar shows 75%.
                int voters = Math.Max(1, r.Voters);
                // Colors cycle by option index, so a ninth option reuses the first color.
                string[] cols = { "#2563EB", "#16A34A", "#F59E0B", "#DC2626", "#7C3AED", "#0891B2", "#DB2777", "#65A30D" };
                for (int i = 0; i < r.Options.Length; i++)
                {
                    double pct = 100.0 * r.Counts[i] / voters;
                    var row = new Grid { Height = 46, Margin = new Thickness(0, 5, 0, 5) };
                    row.Children.Add(new Border { Background = Theme.Frozen(34, 0, 0, 0), CornerRadius = new CornerRadius(10) });
                    // Replaces '#' with "#FF" to make an opaque ARGB value, for example "#2563EB"
                    // becomes "#FF2563EB".
                    var fill = new Border { Background = Theme.BrushOf("#FF" + cols[i % cols.Length][1..]), CornerRadius = new CornerRadius(10), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                    row.Children.Add(fill);
                    // The width is set on SizeChanged because the row's width is known only after
                    // layout. A 500-pixel row at 75% fills 375 pixels, and any nonzero share gets
                    // at least 12 pixels so it stays visible.
                    row.SizeChanged += (_, e) => fill.Width = Math.Max(pct > 0 ? 12 : 0, e.NewSize.Width * pct / 100.0);
                    row.Children.Add(new TextBlock { Text = r.Options[i], FontSize = 18, Margin = new Thickness(14, 0, 90, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = Dlg.Ink, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                    row.Children.Add(new TextBlock { Text = $"{r.Counts[i]} · {pct:0}%", FontSize = 18, Margin = new Thickness(0, 0, 14, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = Dlg.Ink, FontWeight = FontWeights.Bold });
                    bars.Children.Add(row);
                }
                // After the vote ends, the report label is appended to the vote count.
                total.Text = $"{r.Voters} {Loc.T("votes")}" + (r.Ended ? "  ·  " + Loc.T("votereport") : "");

                // The voter list is fetched on every refresh, but its rows are rebuilt only when
                // the device signature differs from whoSeen.
                var list = await ServerClient.VotersAsync(id!);
                var key = string.Join("|", list.Select(p => p.Device));
                if (key != whoSeen)
                {
                    whoSeen = key;
                    who.Children.Clear();
                    if (list.Count > 0)
                    {
                        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                        // The callback clears whoSeen and refreshes, which forces the rows to be
                        // rebuilt.
                        var eye = Addresses.Eye(win, () => { whoSeen = ""; _ = Refresh(); });
                        DockPanel.SetDock(eye, Dock.Right);
                        head.Children.Add(eye);
                        head.Children.Add(new TextBlock { Text = Loc.T("voterslist"), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Dlg.Ink, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                        who.Children.Add(head);
                    }
                    // Rows are added in reverse of the server's order. An anonymous voter is
                    // numbered by their server index plus one, so the number stays the same as
                    // more voters arrive.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var p = list[i];
                        string pname = p.Name.Length > 0 ? p.Name : $"{Loc.T("anonvoter")} {i + 1}";
                        var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                        var del = Dlg.Btn(Loc.T("removevote"), () => { }, 130);
                        del.Click += async (_, _) =>
                        {
                            // The confirmation shows the voter's name and address before the vote
                            // is removed.
                            if (!Dlg.Confirm(win, $"{pname}\n{Loc.T("phoneaddr")} {Addresses.Of(p.Ip)}\n\n{Loc.T("removevotehint")}", "Digital Panel")) return;
                            // After a removal, clearing whoSeen makes the next Refresh rebuild the
                            // list even if the signature happens to match.
                            try { await ServerClient.RemoveVoteAsync(id!, p.Device); whoSeen = ""; await Refresh(); }
                            catch (Exception ex) { Dlg.Info(win, ex.Message); }
                        };
                        DockPanel.SetDock(del, Dock.Right);
                        line.Children.Add(del);
                        // Ts is in Unix seconds and is shown as local time.
                        var ts = DateTimeOffset.FromUnixTimeSeconds(p.Ts).LocalDateTime.ToString("HH:mm:ss");
                        // Only choice indexes within the option range are turned into option text;
                        // any others are skipped.
                        line.Children.Add(new TextBlock { Text = $"{pname}   ·   {Addresses.Of(p.Ip)}   ·   {ts}   ·   " + string.Join(", ", p.Choices.Where(x => x >= 0 && x < r.Options.Length).Select(x => r.Options[x])), FontSize = 15, Foreground = Dlg.Ink, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                        who.Children.Add(line);
                    }
                }
                // Whether the vote was ended here or elsewhere, the first result marked ended
                // stops the polling and shows the export buttons.
                if (r.Ended) { end.IsEnabled = false; pdf.Visibility = xls.Visibility = Visibility.Visible; poll?.Stop(); }
            }
        }

        // The form is built before the modal window opens, so the window first shows the question
        // form.
        Start();
        win.ShowDialog();
    }
}
