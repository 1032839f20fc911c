/*
 * Builds and shows a modal settings dialog with a left navigation column and a content area, and
 * edits Svc.Settings in place. Show builds every page up front. The local Page helper wraps each
 * page in a ScrollViewer and appends to two parallel lists, so a nav item's index always matches
 * its page, and Select swaps the visible page and recolours the nav. Most handlers write one
 * setting and then call the local Save, which persists, notifies Svc.Ctl and invokes the caller's
 * callback. Some actions close the dialog and call Show again so every control is rebuilt from
 * current settings. A raw-touch subscription on Svc.Hid lasts only while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using DraroNor.Core;
using DraroNor.Core.Ai;
using DraroNor.Core.Input;
using DraroNor.Core.Model;
using DraroNor.Core.Update;

namespace DraroNor.App.Dialogs;

/// <summary>
/// Stateless host for the dialog: all state lives in locals of Show and in the closures its
/// handlers capture.
/// </summary>
public static class SettingsWindow
{
    /// <summary>
    /// Blocks until the dialog closes, because ShowDialog is its last step. onChanged runs after
    /// every local Save, but not after button-map edits or the upload-consent write, which call
    /// their own Save methods.
    /// </summary>
    public static void Show(Window owner, System.Action? onChanged = null)
    {
        // Every handler captures this one settings object and mutates it directly, so there is no
        // cancel or undo: each change is saved as it happens.
        var s = Svc.Settings;
        var win = Dlg.Make(Loc.T("settings"), 860, 680, owner);

        var navPanel = new StackPanel { Margin = new Thickness(10, 0, 6, 10) };
        var contentHost = new ContentControl();
        // navItems and pages are filled together by Page, so navItems[k] always selects pages[k].
        var navItems = new List<Border>();
        var pages = new List<FrameworkElement>();

        // i must be a valid index into pages. The cast of Child to TextBlock holds because Page
        // always builds each nav Border around a TextBlock.
        void Select(int i)
        {
            contentHost.Content = pages[i];
            for (int k = 0; k < navItems.Count; k++)
            {
                bool sel = k == i;
                navItems[k].Background = sel ? Theme.Accent : Brushes.Transparent;
                ((TextBlock)navItems[k].Child!).Foreground = sel ? Brushes.White : Theme.Text;
            }
        }

        // The order matters: the settings are persisted first, then the controller is told to
        // re-read them, then the caller's callback runs.
        void Save() { s.Save(); Svc.Ctl.Notify(); onChanged?.Invoke(); }

        void Page(string key, FrameworkElement content)
        {
            var sv = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The index is taken before the Add, so it equals the new page's position. Nav order
            // follows Page calls, not the order pages are built: developer content is built before
            // calibration but registered after it.
            int idx = pages.Count;
            pages.Add(sv);
            var nav = new TextBlock
            {
                Text = Loc.T(key), FontSize = 17, Foreground = Theme.Text,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 10, 0),
            };
            var item = new Border
            {
                Height = 52, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 2, 0, 2),
                Child = nav, Cursor = Cursors.Hand, Background = Brushes.Transparent,
            };
            // idx is a fresh local per Page call, so each nav item's handler selects its own page.
            item.MouseLeftButtonUp += (_, _) => Select(idx);
            navItems.Add(item);
            navPanel.Children.Add(item);
        }

        // ===== General =====
        var gen = Stack();
        gen.Children.Add(Dlg.Lbl(Loc.T("storage"), true));
        // The folder can be changed two ways: Browse writes the setting at once, and typing
        // commits on LostFocus.
        var path = Dlg.Txt(s.NotesDir, 460);
        var pathRow = new StackPanel { Orientation = Orientation.Horizontal };
        pathRow.Children.Add(path);
        pathRow.Children.Add(Dlg.Btn(Loc.T("browse"), () =>
        {
            var dlg = new OpenFolderDialog { InitialDirectory = s.NotesDir };
            // A true result means a folder was chosen. The text box and the setting are both
            // updated so they stay equal. Cancelling changes nothing.
            if (dlg.ShowDialog(win) == true) { path.Text = dlg.FolderName; s.NotesDir = dlg.FolderName; Save(); }
        }, 100));
        gen.Children.Add(pathRow);
        // The typed text is stored exactly as entered. There is no existence or emptiness check
        // here.
        path.LostFocus += (_, _) => { s.NotesDir = path.Text; Save(); };
        var defp = new CheckBox { Content = Loc.T("defaultpath"), IsChecked = s.DefaultPath, Margin = new Thickness(0, 6, 0, 12) };
        defp.Click += (_, _) => { s.DefaultPath = defp.IsChecked == true; Save(); };
        gen.Children.Add(defp);

        gen.Children.Add(Dlg.Lbl(Loc.T("language"), true));
        // langs is parallel to the display names on the next line, so a selected index maps
        // directly to a language code.
        var langs = new[] { "en", "ar", "fr" };
        // An unknown stored language gives IndexOf -1, which Math.Max turns into 0. For example,
        // "de" shows English, while the stored value stays "de" until the user picks one.
        var lang = Dlg.Combo(new[] { "English", "العربية", "Français" }, Math.Max(0, Array.IndexOf(langs, s.Language)), 220);
        lang.SelectionChanged += (_, _) =>
        {
            s.Language = langs[lang.SelectedIndex];
            Loc.Set(s.Language); Save();
            // The dialog closes after a language change because every label in it was already
            // built from Loc.T in the old language.
            win.Close();
        };
        gen.Children.Add(lang);
        gen.Children.Add(Dlg.Lbl(Loc.T("theme"), true));
        // Any stored value other than "light" shows as Dark.
        var th = Dlg.Combo(new[] { "Dark", "Light" }, s.Theme == "light" ? 1 : 0, 220);
        // Theme.Dark is switched immediately, and the string form is kept in settings.
        th.SelectionChanged += (_, _) => { s.Theme = th.SelectedIndex == 1 ? "light" : "dark"; Theme.Dark = th.SelectedIndex == 0; Save(); };
        gen.Children.Add(th);
        var rec = new CheckBox { Content = Loc.T("alwaysrecord"), IsChecked = s.AlwaysRecord, Margin = new Thickness(0, 14, 0, 6) };
        // Besides storing the flag, this pushes it straight into the controller's live Recording
        // state.
        rec.Click += (_, _) => { s.AlwaysRecord = rec.IsChecked == true; Svc.Ctl.Recording = s.AlwaysRecord; Save(); };
        gen.Children.Add(rec);
        gen.Children.Add(Dlg.Lbl(Loc.T("toolbarside"), true));
        var sides = new[] { "left", "right", "top" };
        // The side names are used as Loc.T keys for display. An unknown stored side falls back to
        // index 0, which is left.
        var side = Dlg.Combo(sides.Select(Loc.T), Math.Max(0, Array.IndexOf(sides, s.ToolbarSide)), 220);
        side.SelectionChanged += (_, _) => { s.ToolbarSide = sides[side.SelectedIndex]; Save(); };
        gen.Children.Add(side);
        gen.Children.Add(Dlg.Lbl(Loc.T("screeninches"), true));
        var inch = Dlg.Txt(s.ScreenInches.ToString("0.#"), 90);
        inch.LostFocus += (_, _) =>
        {
            // Only values from 10 to 150 inclusive are accepted. For example, "200" or "abc"
            // leaves the setting unchanged while the box keeps the rejected text.
            if (double.TryParse(inch.Text, out double v) && v is >= 10 and <= 150)
            { s.ScreenInches = v; Save(); }
        };
        gen.Children.Add(inch);
        var meas = new CheckBox { Content = Loc.T("showmeasure"), IsChecked = s.ShowMeasure, Margin = new Thickness(0, 10, 0, 2) };
        meas.Click += (_, _) => { s.ShowMeasure = meas.IsChecked == true; Save(); };
        gen.Children.Add(meas);
        gen.Children.Add(new TextBlock { Text = Loc.T("measurehint"), Foreground = Dlg.Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        var hand = new CheckBox { Content = Loc.T("handeraser"), IsChecked = s.HandEraser, Margin = new Thickness(0, 10, 0, 2) };
        // The hand-eraser share is pushed into InkEventMapper at once, with a fixed non-zero value
        // when enabled and 0 when disabled, so the change applies without a restart.
        hand.Click += (_, _) => { s.HandEraser = hand.IsChecked == true; InkEventMapper.HandShare = s.HandEraser ? 0.035 : 0; Save(); };
        gen.Children.Add(hand);
        var hmr = new StackPanel { Orientation = Orientation.Horizontal };
        hmr.Children.Add(Dlg.Lbl(Loc.T("handerasermm") + "  "));
        var handMm = Dlg.Txt(s.HandEraserMm.ToString("0"), 70);
        // The palm size must parse and lie between 12 and 120 inclusive. Other input is ignored
        // silently.
        handMm.LostFocus += (_, _) => { if (double.TryParse(handMm.Text, out double v) && v is >= 12 and <= 120) { s.HandEraserMm = v; Save(); } };
        hmr.Children.Add(handMm);
        gen.Children.Add(hmr);
        var snap = new CheckBox { Content = Loc.T("snaphold"), IsChecked = s.SnapOnHold, Margin = new Thickness(0, 10, 0, 4) };
        snap.Click += (_, _) => { s.SnapOnHold = snap.IsChecked == true; Save(); };
        gen.Children.Add(snap);

        // slots
        gen.Children.Add(Dlg.Lbl(Loc.T("slotcolor"), true));
        // Exactly three pen slots are shown, so s.Slots must hold at least three entries.
        for (int i = 0; i < 3; i++)
        {
            // slot is declared inside the loop, so each row's handlers edit their own slot object.
            var slot = s.Slots[i];
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = Loc.T("pen" + (i + 1)), Width = 90, VerticalAlignment = VerticalAlignment.Center });
            // The swatch gets an empty click action. The real picker is attached through
            // MouseLeftButtonUp below.
            var sw = Dlg.Swatch(slot.Color, 36, () => { }, false);
            sw.MouseLeftButtonUp += (_, _) =>
            {
                var c = ColorPickerWindow.Pick(win, slot.Color);
                // A null result means the picker was cancelled, so nothing changes.
                if (c != null) { slot.Color = c; sw.Background = Theme.BrushOf(c); Save(); }
            };
            row.Children.Add(sw);
            var w = new Slider { Minimum = 1, Maximum = 30, Value = slot.Width, Width = 200, Margin = new Thickness(14, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // ValueChanged fires on every drag step, so this saves repeatedly. The width is
            // rounded to a whole number: 7.6 becomes 8.
            w.ValueChanged += (_, _) => { slot.Width = Math.Round(w.Value); Save(); };
            row.Children.Add(w);
            var tools = new[] { ToolKind.Pen, ToolKind.Highlighter, ToolKind.Eraser, ToolKind.Laser };
            // The pen label reuses the first word of the localized "pen1" text, so a text such as
            // "Pen 1" yields "Pen".
            string TName(ToolKind k) => k switch
            {
                ToolKind.Pen => Loc.T("pen1").Split(' ')[0],
                ToolKind.Highlighter => Loc.T("highlighter"),
                ToolKind.Eraser => Loc.T("eraser"),
                _ => Loc.T("laser"),
            };
            var tc = Dlg.Combo(tools.Select(TName), Array.IndexOf(tools, slot.Tool), 150);
            tc.SelectionChanged += (_, _) => { slot.Tool = tools[tc.SelectedIndex]; Save(); };
            row.Children.Add(tc);
            gen.Children.Add(row);
        }
        Page("general", gen);

        // ===== Scale / Aspect =====
        var scale = Stack();
        scale.Children.Add(Dlg.Lbl(Loc.T("aspect"), true));
        var wbox = Dlg.Txt(s.AspectW.ToString("0.##"), 70);
        var hbox = Dlg.Txt(s.AspectH.ToString("0.##"), 70);
        // This keeps the three aspect settings and both text boxes in step. Presets store their
        // ratio text as the name, and the custom path stores "Custom".
        void SetAspect(string name, double w, double h)
        {
            s.AspectName = name; s.AspectW = w; s.AspectH = h;
            wbox.Text = w.ToString("0.##"); hbox.Text = h.ToString("0.##");
            Save();
        }
        var pr = new StackPanel { Orientation = Orientation.Horizontal };
        pr.Children.Add(Dlg.Btn("16:9", () => SetAspect("16:9", 16, 9), 80));
        pr.Children.Add(Dlg.Btn("4:3", () => SetAspect("4:3", 4, 3), 80));
        pr.Children.Add(Dlg.Btn("1:1", () => SetAspect("1:1", 1, 1), 80));
        scale.Children.Add(pr);
        var cr = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        cr.Children.Add(Dlg.Lbl(Loc.T("custom") + ":  "));
        cr.Children.Add(wbox); cr.Children.Add(Dlg.Lbl("  :  ")); cr.Children.Add(hbox);
        cr.Children.Add(Dlg.Btn(Loc.T("ok"), () =>
        {
            // Both boxes must parse as positive numbers. For example, 21 and 9 stores a Custom
            // 21:9. Otherwise the click does nothing.
            if (double.TryParse(wbox.Text, out double w) && double.TryParse(hbox.Text, out double h) && w > 0 && h > 0)
                SetAspect("Custom", w, h);
        }, 70));
        scale.Children.Add(cr);
        Page("scale", scale);

        // ===== Mode =====
        var mode = Stack();
        // The three radios come from two flags: two boards is DualMode without SingleView, one
        // view is DualMode with SingleView, and board is no DualMode.
        var m2 = new RadioButton { Content = Loc.T("modetwo"), IsChecked = s.DualMode && !s.SingleView, Margin = new Thickness(0, 6, 0, 6), GroupName = "mode" };
        var m1 = new RadioButton { Content = Loc.T("modeone"), IsChecked = s.DualMode && s.SingleView, Margin = new Thickness(0, 6, 0, 6), GroupName = "mode" };
        var m0 = new RadioButton { Content = Loc.T("modeboard"), IsChecked = !s.DualMode, Margin = new Thickness(0, 6, 0, 6), GroupName = "mode" };
        // Each mode click cancels live strokes before changing the layout, and JoinedBoards is
        // always set equal to DualMode.
        m2.Click += (_, _) => { Svc.Ctl.CancelAllLive(); s.DualMode = true; s.JoinedBoards = true; s.SingleView = false; Save(); };
        m1.Click += (_, _) => { Svc.Ctl.CancelAllLive(); s.DualMode = true; s.JoinedBoards = true; s.SingleView = true; Save(); };
        m0.Click += (_, _) => { Svc.Ctl.CancelAllLive(); s.DualMode = false; s.JoinedBoards = false; s.SingleView = false; Save(); };
        mode.Children.Add(m2);
        mode.Children.Add(Dlg.Lbl(Loc.T("modetwodesc"), true));
        mode.Children.Add(m1);
        mode.Children.Add(Dlg.Lbl(Loc.T("modeonedesc"), true));
        mode.Children.Add(m0);
        mode.Children.Add(Dlg.Lbl(Loc.T("dualnote"), true));
        // The connected-board count is read once, when the page is built, and is not refreshed.
        mode.Children.Add(Dlg.Lbl($"{Loc.T("boardsconnected")}: {Svc.Hid.ConnectedCount}", true));
        Page("mode", mode);

        // ===== Position (board swap) =====
        var position = Stack();
        position.Children.Add(Dlg.Lbl(Loc.T("posdesc"), true));
        var sideLbl = Dlg.Lbl("", false, 20);
        void RefreshSide()
        {
            // When the boards are swapped, the left side shows board 2 and the right side shows
            // board 1.
            sideLbl.Text = $"{Loc.T("sideleft")}: {Loc.T("board")} {(s.BoardsSwapped ? 2 : 1)}      " +
                           $"{Loc.T("sideright")}: {Loc.T("board")} {(s.BoardsSwapped ? 1 : 2)}";
        }
        RefreshSide();
        position.Children.Add(sideLbl);
        position.Children.Add(Dlg.Btn(Loc.T("switch"), () =>
        {
            // Live strokes are cancelled before the flip, then the label is refreshed to match the
            // new flag.
            Svc.Ctl.CancelAllLive(); s.BoardsSwapped = !s.BoardsSwapped; RefreshSide(); Save();
        }, 160));

        Slider OffsetSlider(double v, Action<double> set)
        {
            // Offsets range from -0.2 to 0.2 without snapping to ticks. Every value change calls
            // set and saves.
            var sl = new Slider { Minimum = -0.2, Maximum = 0.2, Value = v, Width = 320, TickFrequency = 0.05, IsSnapToTickEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
            sl.ValueChanged += (_, _) => { set(sl.Value); Save(); };
            return sl;
        }
        position.Children.Add(Dlg.Lbl(Loc.T("board") + " 1  ←→", true));
        // The setter lambda decides which board's offset a slider writes.
        position.Children.Add(OffsetSlider(s.OffsetX1, v => s.OffsetX1 = v));
        position.Children.Add(Dlg.Lbl(Loc.T("board") + " 2  ←→", true));
        position.Children.Add(OffsetSlider(s.OffsetX2, v => s.OffsetX2 = v));
        Page("position", position);

        // ===== Buttons =====
        var buttons = Stack();
        buttons.Children.Add(Dlg.Lbl(Loc.T("buttonmap"), true));
        var rows = new StackPanel();
        // The combo items come from this array in order, so a selected index maps straight back to
        // an enum value.
        var actions = Enum.GetValues<BoardAction>();
        void RefreshRows()
        {
            rows.Children.Clear();
            // Rows are rebuilt from a copy of the map sorted by code, so codes always appear in
            // ascending order.
            foreach (var kv in Svc.Buttons.Map.OrderBy(k => k.Key).ToList())
            {
                // code is copied per row so each combo and delete button acts on its own entry.
                int code = kv.Key;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new TextBlock { Text = $"{Loc.T("code")} {code}", Width = 130, VerticalAlignment = VerticalAlignment.Center });
                var cb = Dlg.Combo(actions.Select(ActionNames.Name), Array.IndexOf(actions, kv.Value), 240);
                // Button-map edits save through Svc.Buttons, not the local Save, so the controller
                // is not notified and onChanged does not run.
                cb.SelectionChanged += (_, _) => { Svc.Buttons.Map[code] = actions[cb.SelectedIndex]; Svc.Buttons.Save(); };
                row.Children.Add(cb);
                // The entry is removed and saved, then all rows are rebuilt so the deleted row
                // disappears.
                row.Children.Add(Dlg.Btn("✕", () => { Svc.Buttons.Map.Remove(code); Svc.Buttons.Save(); RefreshRows(); }, 44));
                rows.Children.Add(row);
            }
        }
        RefreshRows();
        buttons.Children.Add(rows);
        var learnMsg = Dlg.Lbl("", true);
        buttons.Children.Add(Dlg.Btn(Loc.T("learn"), () =>
        {
            learnMsg.Text = Loc.T("learnhint");
            // Each press replaces Svc.Learn. The callback shows the received code, adds it with
            // BoardAction.None only if it is new, so an existing mapping is never overwritten,
            // then rebuilds the rows.
            Svc.Learn = code =>
            {
                learnMsg.Text = $"{Loc.T("code")} {code}";
                if (!Svc.Buttons.Map.ContainsKey(code)) { Svc.Buttons.Map[code] = BoardAction.None; Svc.Buttons.Save(); }
                RefreshRows();
            };
        }, 200));
        buttons.Children.Add(learnMsg);
        // Reset replaces the whole map with the one a fresh ButtonMap starts with, then saves and
        // redraws.
        buttons.Children.Add(Dlg.Btn("Reset", () => { Svc.Buttons.Map = new ButtonMap().Map; Svc.Buttons.Save(); RefreshRows(); }, 100));
        Page("buttons", buttons);

        // ===== Server =====
        var server = Stack();
        // The label shows the current admin password when one exists, and a "none" text when it is
        // null or empty.
        var pwLbl = Dlg.Lbl(DraroNor.App.Server.ServerClient.AdminPassword() is { Length: > 0 } pw0
            ? Loc.T("adminpw") + ": " + pw0 : Loc.T("adminpwnone"), true);
        server.Children.Add(pwLbl);
        server.Children.Add(Dlg.Btn(Loc.T("openadmin"), async () =>
        {
            // open the embedded admin and refresh the current password
            if (!await DraroNor.App.Server.ServerClient.EnsureServerAsync())
            { Dlg.Info(win, Loc.T("noserver")); return; }
            // The trailing '/' is trimmed before "/admin" is appended, so a base ending in '/'
            // does not produce a double slash. A failure to launch the browser is swallowed.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DraroNor.App.Server.ServerClient.BaseUrl.TrimEnd('/') + "/admin") { UseShellExecute = true }); } catch { }
            string? now = DraroNor.App.Server.ServerClient.AdminPassword();
            pwLbl.Text = now is { Length: > 0 } ? Loc.T("adminpw") + ": " + now : Loc.T("adminpwnone");
        }, 260));
        server.Children.Add(Dlg.Lbl(Loc.T("servermode"), true));
        // modes is parallel to the combo labels, so the selected index picks the server mode.
        var modes = new[] { ServerMode.Local, ServerMode.Online, ServerMode.Custom };
        var mc = Dlg.Combo(new[] { Loc.T("local"), Loc.T("online"), Loc.T("custom") }, Array.IndexOf(modes, s.ServerMode), 220);
        server.Children.Add(mc);
        var url = Dlg.Txt(s.ActiveServerUrl, 420);
        server.Children.Add(Dlg.Lbl(Loc.T("serverurl"), true));
        server.Children.Add(url);
        mc.SelectionChanged += (_, _) =>
        {
            // After the mode changes, the address box is reloaded with the URL that settings
            // report as active for the new mode.
            s.ServerMode = modes[mc.SelectedIndex];
            url.Text = s.ActiveServerUrl;
            Save();
        };
        url.LostFocus += (_, _) =>
        {
            // The edited address goes into the URL field of whichever mode is current. The default
            // branch covers Custom.
            switch (s.ServerMode)
            {
                case ServerMode.Local: s.ServerLocalUrl = url.Text; break;
                case ServerMode.Online: s.ServerOnlineUrl = url.Text; break;
                default: s.ServerCustomUrl = url.Text; break;
            }
            Save();
        };
        server.Children.Add(Dlg.Lbl(Loc.T("apikey"), true));
        // The API key is only committed when the box loses focus.
        var ak = new PasswordBox { Password = s.ServerApiKey, Width = 420, MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Left };
        ak.LostFocus += (_, _) => { s.ServerApiKey = ak.Password; Save(); };
        server.Children.Add(ak);
        var res = Dlg.Lbl("", true);
        server.Children.Add(Dlg.Btn(Loc.T("test"), async () =>
        {
            res.Text = "…";
            try
            {
                // The test uses a 5-second timeout and the address typed in the box, even if it is
                // unsaved. A non-success reply shows its status code, and a timeout or bad address
                // shows the exception message.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var r = await http.GetAsync(url.Text.TrimEnd('/') + "/api/ping");
                res.Text = r.IsSuccessStatusCode ? "✔ " + Loc.T("connected") : "✖ " + r.StatusCode;
            }
            catch (Exception ex) { res.Text = "✖ " + Loc.T("failed") + ": " + ex.Message; }
        }, 180));
        server.Children.Add(res);
        server.Children.Add(Dlg.Lbl(Loc.T("expiry"), true));
        var exp = Dlg.Txt(s.ShareExpiryDays.ToString(), 70);
        // Expiry must parse as a positive whole number of days. Zero, negative or non-numeric
        // input is ignored.
        exp.LostFocus += (_, _) => { if (int.TryParse(exp.Text, out int d) && d > 0) { s.ShareExpiryDays = d; Save(); } };
        server.Children.Add(exp);
        server.Children.Add(Dlg.Lbl(Loc.T("ipadminpw") + "  ·  " + Loc.T("adminpwhint"), true));
        server.Children.Add(Dlg.Btn("🔒  " + Loc.T("ipadminpw"), () => DraroNor.App.Server.Addresses.Change(win), 260));
        Page("server", server);

        // ===== AI =====
        var ai = Stack();
        ai.Children.Add(Dlg.Lbl(Loc.T("aiinfo"), true));
        var presets = AiPresets.All;
        ai.Children.Add(Dlg.Lbl(Loc.T("aiprovider"), true));
        // The preset whose Id matches the stored id is preselected. If there is no match,
        // FindIndex returns -1 and the first preset is shown.
        var prov = Dlg.Combo(presets.Select(PresetName), Math.Max(0, Array.FindIndex(presets, p => p.Id == s.AiPresetId)), 520);
        var note = new TextBlock { Foreground = Dlg.Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        // The note line is collapsed when the current preset has an empty note, so it takes no
        // space.
        void UpdateNote()
        {
            var cur = AiPresets.Find(s.AiPresetId);
            note.Text = cur.Note;
            note.Visibility = cur.Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateNote();
        var ep = Dlg.Txt(s.AiEndpoint, 520);
        var modelBox = new ComboBox { IsEditable = true, Text = s.AiModel, Width = 380, MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Left };
        var aiRes = Dlg.Lbl("", true);
        var key = new PasswordBox { Password = s.AiKey, Width = 520, MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Left };
        prov.SelectionChanged += (_, _) =>
        {
            // A negative selected index is clamped to 0 before indexing presets.
            var p = presets[Math.Max(0, prov.SelectedIndex)];
            s.AiPreset = p.Id; s.AiProvider = p.Protocol;
            // Named presets overwrite the endpoint and model boxes. "custom" keeps whatever the
            // user has typed.
            if (p.Id != "custom") { ep.Text = p.Endpoint; modelBox.Text = p.Model; }
            s.AiEndpoint = ep.Text; s.AiModel = modelBox.Text; aiRes.Text = ""; UpdateNote();
            key.Password = s.AiKey;                 // the key belongs to the preset
            modelBox.ItemsSource = null;            // the fetched list belonged to the old one
            Save();
        };
        ep.LostFocus += (_, _) =>
        {
            // Leaving the box without changing the trimmed text returns early, so the key box is
            // not reloaded needlessly.
            if (s.AiEndpoint == ep.Text.Trim()) return;
            s.AiEndpoint = ep.Text.Trim();
            key.Password = s.AiKey;                 // per-address storage
            Save();
        };
        modelBox.LostFocus += (_, _) => { s.AiModel = modelBox.Text.Trim(); Save(); };
        // Only string items from a fetched list are taken. Free typing is handled by LostFocus.
        modelBox.SelectionChanged += (_, _) => { if (modelBox.SelectedItem is string m) { s.AiModel = m; Save(); } };
        key.LostFocus += (_, _) => { s.AiKey = key.Password; Save(); };
        ai.Children.Add(prov);
        ai.Children.Add(note);
        ai.Children.Add(Dlg.Lbl(Loc.T("aiaddress"), true));
        ai.Children.Add(ep);
        ai.Children.Add(Dlg.Lbl(Loc.T("aimodel"), true));
        var modelRow = new StackPanel { Orientation = Orientation.Horizontal };
        modelRow.Children.Add(modelBox);
        modelRow.Children.Add(new Border { Width = 10 });
        modelRow.Children.Add(Dlg.Btn(Loc.T("aimodels"), async () =>
        {
            aiRes.Text = "…";
            try
            {
                // A pending endpoint edit is committed first, the same way LostFocus does, so the
                // key box matches the address before listing.
                if (ep.Text.Trim() != s.AiEndpoint)
                { s.AiEndpoint = ep.Text.Trim(); key.Password = s.AiKey; Save(); }
                // The list request uses the typed endpoint and the typed key, not only saved
                // values.
                var list = await AiModels.ListAsync(s.AiProvider, ep.Text.Trim(), key.Password);
                string keep = modelBox.Text;
                modelBox.ItemsSource = list;
                // A model already typed is kept. Otherwise the first listed model is used, or
                // empty text when nothing came back. For example, an empty box with ["a","b"]
                // becomes "a".
                modelBox.Text = keep.Length > 0 ? keep : list.FirstOrDefault() ?? "";
                aiRes.Text = list.Count > 0 ? "✔ " + list.Count + " " + Loc.T("aimodelsfound") : Loc.T("aimodelsnone");
                if (list.Count > 0) modelBox.IsDropDownOpen = true;
            }
            catch (Exception ex) { aiRes.Text = "✖ " + AiRedact.Clean(ex.Message, key.Password); }
        }, 200));
        ai.Children.Add(modelRow);
        ai.Children.Add(Dlg.Lbl(Loc.T("aikey"), true));
        ai.Children.Add(key);
        var consent = new CheckBox { Content = Loc.T("aiallow"), IsChecked = s.AiConsent, Margin = new Thickness(0, 10, 0, 4) };
        consent.Click += (_, _) => { s.AiConsent = consent.IsChecked == true; Save(); };
        ai.Children.Add(consent);
        ai.Children.Add(Dlg.Btn(Loc.T("test"), async () =>
        {
            // keep the address under edit; the consent asks for authorisation, which may be here
            if (ep.Text.Trim() != s.AiEndpoint) { s.AiEndpoint = ep.Text.Trim(); key.Password = s.AiKey; Save(); }
            // The test builds a separate AppSettings from the box contents, so an unsaved model or
            // key can be tried without writing it into s.
            var probe = new AppSettings
            {
                AiProvider = s.AiProvider, AiPreset = s.AiPresetId,
                AiEndpoint = ep.Text.Trim(), AiModel = modelBox.Text.Trim(),
                AiKey = key.Password, AiConsentFor = s.AiConsentFor,
            };
            var p = AiFactory.Create(probe);
            // A null provider means nothing can be tested. The message depends on whether the
            // provider is "none" or the address was unusable.
            if (p == null) { aiRes.Text = s.AiProvider == "none" ? Loc.T("offline") : Loc.T("aibadaddr"); return; }
            // If consent is refused, the test stops. Either way the checkbox is re-read from
            // s.AiConsent so it shows the stored state.
            if (!await DraroNor.App.Recognition.AiConsent.EnsureAsync()) { aiRes.Text = Loc.T("aiconsentno"); consent.IsChecked = s.AiConsent; return; }
            consent.IsChecked = s.AiConsent;
            aiRes.Text = "…";
            // A fixed system and user prompt is sent, and the reply is passed through
            // AiRedact.Clean like the errors.
            try { var r = await p.AskAsync("You are a connectivity test.", "Reply with the single word OK."); aiRes.Text = "✔ " + AiRedact.Clean(r, key.Password); }
            catch (Exception ex) { aiRes.Text = "✖ " + AiRedact.Clean(ex.Message, key.Password); }
        }, 190));
        ai.Children.Add(aiRes);
        ai.Children.Add(new Border { Height = 1, Background = Theme.Outline, Margin = new Thickness(0, 14, 0, 10) });
        ai.Children.Add(Dlg.Lbl(Loc.T("recstatus"), true));
        // The recognition status lines are computed once when the page is built. Recheck rebuilds
        // the dialog to refresh them.
        foreach (string lg in new[] { "ar", "en", "fr" })
        {
            ai.Children.Add(Dlg.Lbl(DraroNor.Core.Ai.AiTasks.LangName(lg) + ":  " + Loc.T("engink") + "  "
                + (DraroNor.App.Recognition.HandwritingService.HasInk(lg) ? "✔" : "✖") + "     OCR  "
                + (DraroNor.App.Recognition.HandwritingService.HasOcr(lg) ? "✔" : "✖")));
        }
        var upBtn = Dlg.Btn(Loc.T("uploadsamples"), async () =>
        {
            // An UploadConsent below 1 counts as not yet agreed. Agreement stores 1 and saves
            // through Svc.Settings directly, without the local Save.
            if (Svc.Settings.UploadConsent < 1)
            {
                var a = Dlg.Ask(win, Loc.T("uploadconsent"), Loc.T("uploadagree"), Loc.T("no"));
                if (a != AskResult.Yes) return;
                Svc.Settings.UploadConsent = 1; Svc.Settings.Save();
            }
            // Nothing is uploaded when there are no pending samples.
            if (DraroNor.App.Recognition.SamplesUpload.PendingCount() == 0) { Dlg.Info(win, Loc.T("uploadnone")); return; }
            try { int n = await DraroNor.App.Recognition.SamplesUpload.UploadAsync(); Dlg.Info(win, Loc.T("uploaddone") + " " + n); }
            catch (Exception ex) { Dlg.Info(win, Loc.T("uploadfail") + " " + ex.Message); }
        }, 300);
        ai.Children.Add(upBtn);
        var collect = new CheckBox { Content = Loc.T("collectsamples"), IsChecked = s.CollectSamples, Margin = new Thickness(0, 10, 0, 4) };
        collect.Click += (_, _) => { s.CollectSamples = collect.IsChecked == true; Save(); };
        ai.Children.Add(collect);
        ai.Children.Add(Dlg.Btn(Loc.T("opensamples"), () =>
        {
            string f = DraroNor.App.Recognition.Samples.File;
            string dir = System.IO.Path.GetDirectoryName(f)!;
            // The folder is created first so it exists even before any sample has been written.
            System.IO.Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start("explorer.exe", dir);
        }, 240));
        ai.Children.Add(Dlg.Btn(Loc.T("installarbtn"), () => DraroNor.App.Recognition.HandwritingPacks.Install(win, new[] { "ar" }), 330));
        ai.Children.Add(Dlg.Btn(Loc.T("installfrbtn"), () => DraroNor.App.Recognition.HandwritingPacks.Install(win, new[] { "fr" }), 330));
        ai.Children.Add(Dlg.Btn(Loc.T("recheck"), () =>
        {
            // The service is reset and the dialog is rebuilt. The new dialog's ShowDialog runs
            // inside this click handler of the closed one.
            DraroNor.App.Recognition.HandwritingService.Reset();
            win.Close(); Show(owner, onChanged);
        }, 200));
        ai.Children.Add(Dlg.Btn(Loc.T("openlang"), () =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:regionlanguage") { UseShellExecute = true }); }
            catch { }
        }, 260));
        Page("ai", ai);

        // ===== Developer =====
        var dev = Stack();
        dev.Children.Add(Dlg.Btn(Loc.T("opensim"), () => SimulatorWindow.Open(owner), 240));
        dev.Children.Add(Dlg.Lbl($"{Loc.T("boardsconnected")}: {Svc.Hid.ConnectedCount}  (VID 0x13FF, PID 8/9/A)", true));
        dev.Children.Add(Dlg.Lbl("HID sniffer and calibration wizard: Phase 5 (on site).", true));

        // calibration
        var calib = Stack();
        calib.Children.Add(Dlg.Lbl(Loc.T("calibscreen"), true));
        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
        // This second screen-size box writes through to the General page's box as well. The
        // General box does not update this one.
        var inch2 = Dlg.Txt(s.ScreenInches.ToString("0.#"), 80);
        // v is a fresh variable for each iteration, so each preset button stores its own size.
        foreach (int v in new[] { 65, 75, 86 })
        {
            sizeRow.Children.Add(Dlg.Btn(v + "\"", () =>
            {
                s.ScreenInches = v; inch2.Text = v.ToString(); inch.Text = v.ToString(); Save();
            }, 90));
        }
        inch2.LostFocus += (_, _) =>
        {
            // This uses the same 10 to 150 range as the General page's box.
            if (double.TryParse(inch2.Text, out double v) && v is >= 10 and <= 150)
            { s.ScreenInches = v; inch.Text = inch2.Text; Save(); }
        };
        sizeRow.Children.Add(inch2);
        sizeRow.Children.Add(Dlg.Lbl(" \""));
        calib.Children.Add(sizeRow);
        // The coverage hint is chosen from DualMode when the page is built.
        calib.Children.Add(Dlg.Lbl(Loc.T(s.DualMode ? "calibcoverhalf" : "calibcoverfull"), true));
        var ghost = new CheckBox { Content = Loc.T("calibghost"), IsChecked = s.FilterBoardTouch, Margin = new Thickness(0, 10, 0, 0) };
        ghost.Click += (_, _) => { s.FilterBoardTouch = ghost.IsChecked == true; Save(); };
        calib.Children.Add(ghost);

        // live pairs a board number with its sample-text label so RawTouch can find the label to
        // update.
        var live = new List<(int Board, TextBlock Text)>();
        for (int bi = 1; bi <= 2; bi++)
        {
            int brd = bi;
            // cal is the calibration object of board brd, stored at index brd - 1. Edits below
            // mutate this object directly.
            var cal = s.Calibration[brd - 1];
            calib.Children.Add(new TextBlock
            {
                Text = $"{Loc.T("board")} {brd}" + (cal.Calibrated ? "" : "  (" + Loc.T("calibdefault") + ")"),
                FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text,
                Margin = new Thickness(0, 18, 0, 4),
            });
            StackPanel nums = new StackPanel { Orientation = Orientation.Horizontal };
            // Values are shown rounded by "0", so 1234.6 displays as 1235. Any parsable value is
            // accepted, marks the board calibrated, reapplies calibration and saves.
            void NumRow(string lab, Func<double> get, Action<double> set)
            {
                nums.Children.Add(Dlg.Lbl(lab + " "));
                var t = Dlg.Txt(get().ToString("0"), 80);
                t.LostFocus += (_, _) =>
                {
                    if (double.TryParse(t.Text, out double v)) { set(v); cal.Calibrated = true; Svc.ApplyCalibration(); Save(); }
                };
                nums.Children.Add(t);
                nums.Children.Add(new Border { Width = 12 });
            }
            NumRow("X min", () => cal.RawMinX, v => cal.RawMinX = v);
            NumRow("X max", () => cal.RawMaxX, v => cal.RawMaxX = v);
            NumRow("Y min", () => cal.RawMinY, v => cal.RawMinY = v);
            NumRow("Y max", () => cal.RawMaxY, v => cal.RawMaxY = v);
            calib.Children.Add(nums);
            CheckBox Flag(string text, bool on, Action<bool> set)
            {
                var c = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 0, 18, 0) };
                // Toggling a flag also marks the board calibrated and reapplies calibration at
                // once.
                c.Click += (_, _) => { set(c.IsChecked == true); cal.Calibrated = true; Svc.ApplyCalibration(); Save(); };
                return c;
            }
            var flags = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            flags.Children.Add(Flag(Loc.T("calibswap"), cal.SwapAxes, v => cal.SwapAxes = v));
            flags.Children.Add(Flag(Loc.T("calibinvx"), cal.InvertX, v => cal.InvertX = v));
            flags.Children.Add(Flag(Loc.T("calibinvy"), cal.InvertY, v => cal.InvertY = v));
            calib.Children.Add(flags);
            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            btns.Children.Add(Dlg.Btn(Loc.T("calibwizard"), () =>
            {
                // The dialog is hidden during the wizard. The wizard's callback closes it and
                // opens a fresh one built from the new calibration.
                win.Hide();
                CalibrationWizard.Run(owner, brd, () => { win.Close(); Show(owner, onChanged); });
            }, 240));
            btns.Children.Add(Dlg.Btn(Loc.T("calibreset"), () =>
            {
                // Reset puts a new object in the array, so the captured cal becomes stale. The
                // dialog is rebuilt to bind to the new one.
                s.Calibration[brd - 1] = new BoardCalibration();
                Svc.ApplyCalibration(); Save(); win.Close(); Show(owner, onChanged);
            }, 150));
            calib.Children.Add(btns);
            var tryIt = new TextBlock { Text = Loc.T("calibtry"), Foreground = Theme.SubText, FontSize = 15, Margin = new Thickness(0, 6, 0, 0) };
            live.Add((brd, tryIt));
            calib.Children.Add(tryIt);
        }
        void RawTouch(int bd, int v1, int v2, bool down)
        {
            // RawTouch may arrive off the UI thread, so the update is queued on the dialog's
            // dispatcher.
            win.Dispatcher.BeginInvoke(() =>
            {
                // For a board number with no label, FirstOrDefault returns the default tuple whose
                // Text is null, hence the check.
                var l = live.FirstOrDefault(x => x.Board == bd);
                if (l.Text == null) return;
                // Calibration is read from s at each event, so edits made in the boxes show up in
                // the next sample.
                var (nx, ny) = s.Calibration[bd - 1].Map(v1, v2);
                l.Text.Text = $"raw {v1}, {v2}  →  {nx:0.000}, {ny:0.000}";
            });
        }
        Svc.Hid.RawTouch += RawTouch;
        // Removal works because both conversions of the local function produce delegates with the
        // same method and closure object.
        win.Closed += (_, _) => Svc.Hid.RawTouch -= RawTouch;
        Page("calibration", calib);
        Page("developer", dev);

        // ===== About / Updates =====
        var about = Stack();
        about.Children.Add(Dlg.Lbl("Digital Panel", false, 32));
        about.Children.Add(Dlg.Lbl($"{Loc.T("version")} {Updater.Version}", true));
        about.Children.Add(Dlg.Lbl(Loc.T("aboutline"), false));
        about.Children.Add(new Border { Height = 1, Background = Theme.Outline, Margin = new Thickness(0, 12, 0, 12) });
        var upStatus = new TextBlock { Foreground = Theme.Text, FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6), Text = Loc.T("updatehint") };
        var upNotes = new TextBlock { Foreground = Theme.SubText, FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        var upBar = new ProgressBar { Height = 10, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 8) };
        var upBtns = new WrapPanel();
        void ShowUpdate(UpdateInfo info)
        {
            upBtns.Children.Clear();
            bool has = Updater.IsNewer(info);
            bool model = Updater.ModelIsNewer(info);
            // A newer app version takes precedence in the status text, but the model button can
            // still appear next to the download button.
            upStatus.Text = has ? Loc.T("updateavail") + ": " + info.Version
                          : model ? Loc.T("updatemodel")
                                  : Loc.T("uptodate");
            upNotes.Text = has ? info.NotesFor(Loc.Lang) : "";
            if (has)
            {
                // The installer size is divided by 1048576 (1024 × 1024) to show megabytes.
                upBtns.Children.Add(Dlg.Primary($"{Loc.T("updatedownload")} ({info.Installer.Size / 1048576} MB)", async () =>
                {
                    upBar.Visibility = Visibility.Visible; upStatus.Text = Loc.T("updatedownloading");
                    // The Progress is created on the UI thread, so its reports update the 0 to 1
                    // bar there. On failure the bar hides and the error is shown.
                    try { await Updater.DownloadAndRunInstallerAsync(info, new Progress<double>(p => upBar.Value = p)); }
                    catch (Exception ex) { upBar.Visibility = Visibility.Collapsed; upStatus.Text = ex.Message; }
                }, 260));
            }
            if (model)
            {
                upBtns.Children.Add(Dlg.Btn(Loc.T("updatemodelbtn"), async () =>
                {
                    upBar.Visibility = Visibility.Visible; upStatus.Text = Loc.T("updatedownloading");
                    try
                    {
                        await Updater.InstallModelAsync(info, new Progress<double>(p => upBar.Value = p));
                        upBar.Visibility = Visibility.Collapsed; upStatus.Text = Loc.T("updatemodeldone");
                    }
                    catch (Exception ex) { upBar.Visibility = Visibility.Collapsed; upStatus.Text = ex.Message; }
                }, 260));
            }
        }
        // CheckNow is async void because it is passed as a plain button action. It clears old
        // buttons before checking.
        async void CheckNow()
        {
            upStatus.Text = Loc.T("updatechecking"); upNotes.Text = ""; upBtns.Children.Clear();
            var (info, why) = await Updater.CheckAsync();
            // A null result shows the bad-signature text only when the reason is "badsig". Any
            // other reason counts as offline.
            if (info == null) upStatus.Text = why == "badsig" ? Loc.T("updatebad") : Loc.T("updateoffline");
            else ShowUpdate(info);
        }
        about.Children.Add(Dlg.Btn(Loc.T("openguide"), () =>
        {
            try
            {
                // A guide under the application folder is preferred. Otherwise the online copy is
                // opened, and launch errors are swallowed.
                string local = System.IO.Path.Combine(AppContext.BaseDirectory, "guide", "DraroNor-Guide.pdf");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    System.IO.File.Exists(local) ? local : "https://board.example/DraroNor-Guide.pdf")
                { UseShellExecute = true });
            }
            catch { }
        }, 260));
        about.Children.Add(Dlg.Btn(Loc.T("updatecheck"), CheckNow, 260));
        about.Children.Add(upStatus);
        about.Children.Add(upNotes);
        about.Children.Add(upBar);
        about.Children.Add(upBtns);
        var autoChk = new CheckBox { Content = Loc.T("updateauto"), IsChecked = s.AutoCheckUpdates, Margin = new Thickness(0, 14, 0, 4) };
        autoChk.Click += (_, _) => { s.AutoCheckUpdates = autoChk.IsChecked == true; Save(); };
        about.Children.Add(autoChk);
        about.Children.Add(Dlg.Lbl(Loc.T("updateprivacy"), true));
        Page("about", about);

        // Selection has to wait until every Page call has run, so that pages[0], the General page,
        // exists.
        Select(0);

        // Left navigation + content
        var grid = new Grid();
        // The nav column has a fixed width of 210, and the content column takes the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(contentHost, 1);
        grid.Children.Add(new ScrollViewer { Content = navPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        grid.Children.Add(contentHost);
        win.Content = grid;
        win.ShowDialog();
    }

    /// <summary>
    /// This gives every page the same 18-unit margin.
    /// </summary>
    private static StackPanel Stack() => new() { Margin = new Thickness(18) };
    /// <summary>
    /// The "none" preset shows the localized off option. Every other preset shows its name tagged
    /// as local or cloud.
    /// </summary>
    private static string PresetName(AiPreset p) => p.Id == "none"
        ? Loc.T("aioffopt")
        : p.Name + (p.Local ? "   ·  " + Loc.T("ailocal") : "   ·  " + Loc.T("aicloud"));
}
