/*
 * Builds and shows a modal window that reads handwriting into an editable text box, then offers
 * tools that rewrite or reuse that text, plus copy, insert-on-page and Word export. The text can
 * come from the selection, the active page or every page. Show keeps all its state in locals
 * captured by nested functions: language, engine, scope and source, the last recognized text.
 * Tiles read their input through Source(). The offline tiles start recognition themselves through
 * EnsureSourceAsync when nothing has been read yet. The AI tiles first pass through ProviderAsync,
 * which needs a configured provider and the user's consent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraroNor.App.Controls;
using DraroNor.App.Recognition;
using DraroNor.App.Rendering;
using DraroNor.Core;
using DraroNor.Core.Ai;
using DraroNor.Core.Model;
using Page = DraroNor.Core.Model.Page;

namespace DraroNor.App.Dialogs;

/// <summary>
/// One dialog for everything that turns the ink into something else: handwriting to text, then, if
/// an AI is available, corrections, translation, solving and LaTeX. The AI parts degrade gracefully -
/// the whole dialog still works fully offline.
/// </summary>
public static class HandwritingDialog
{
    public static void Show(Window owner, BoardController c)
    {
        var win = Dlg.Make(Loc.T("handwriting"), 880, 800, owner);
        var page = c.ActivePage;
        // The selection is copied into a set of ids when the dialog opens, so changing the board's
        // selection afterwards does not change what the dialog reads.
        var only = c.HasSelection ? c.Selection.ToHashSet() : null;
        var lang = Loc.Lang;
        var eng = Engine.Auto;
        var source = "";   // text the current writing was based on - used by every helper

        var aspect = Svc.Settings.PageAspect;
        var root = new StackPanel { Margin = new Thickness(26, 0, 26, 20) };

        // recognition settings
        root.Children.Add(Dlg.Lbl(Loc.T("offlineok"), true, 0));

        // The list has two or three entries. "Selection" exists only when something is selected
        // and is then index 0, and "all pages" is always last. So AllPages compares against Count
        // - 1, and OnlySel also needs a selection: without one, index 1 means all pages; with one,
        // index 2 does.
        var scopes = new List<string>();
        if (only != null) scopes.Add(Loc.T("selection") + $" ({only.Count})");
        scopes.Add(Loc.T("wholepage"));
        scopes.Add(Loc.T("allpages"));
        int scope = 0;
        var sc = Dlg.Combo(scopes, 0, 260);
        sc.SelectionChanged += (a, b) => scope = sc.SelectedIndex;
        root.Children.Add(sc);
        bool AllPages() => scope == scopes.Count - 1;
        bool OnlySel() => only != null && scope == 0;

        var recogRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        var langs = new[] { "ar", "en", "fr" };
        // The display names line up index for index with langs, so the handler maps SelectedIndex
        // straight to a language code.
        var lc = Dlg.Combo(new[] { "العربية", "English", "Français" }, Array.IndexOf(langs, lang), 150);
        lc.SelectionChanged += (a, b) => lang = langs[lc.SelectedIndex];
        var engines = new[] { Engine.Auto, Engine.WindowsInk, Engine.BuiltIn, Engine.WindowsOcr, Engine.CloudAi };
        // The labels follow the order of the engines array, so SelectedIndex picks the engine
        // directly.
        var ec = Dlg.Combo(new[] { Loc.T("engauto"), Loc.T("engink"), Loc.T("engbuiltin"), Loc.T("engocr"), Loc.T("engai") }, 0, 270);
        ec.SelectionChanged += (a, b) => eng = engines[ec.SelectedIndex];
        recogRow.Children.Add(lc);
        recogRow.Children.Add(new Border { Width = 10 });
        recogRow.Children.Add(ec);

        var status = Dlg.Lbl("", true, 0);
        status.Margin = new Thickness(14, 10, 0, 0);
        // The button starts with an empty action, and Recognize is attached to its Click further
        // down. Its IsEnabled state also tells EnsureSourceAsync whether a recognition is still
        // running.
        var go = Dlg.Primary(Loc.T("recognize"), () => { }, 160);
        TileButton Tile(string glyph, string label, Action g)
        {
            var t = new TileButton(glyph, label, 128, 84) { Click = g };
            t.MakeSubtle();
            return t;
        }
        recogRow.Children.Add(new Border { Width = 10 });
        recogRow.Children.Add(go);
        root.Children.Add(recogRow);
        root.Children.Add(status);

        var box = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 240, MaxHeight = 420, FontSize = 22, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(12)
        };
        // A single character in the Arabic block U+0600–U+06FF switches the whole box to
        // right-to-left. Text with no such character is laid out left-to-right.
        box.TextChanged += (a, b) => box.FlowDirection = box.Text.Any(ch => ch >= '\u0600' && ch <= '\u06FF')
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        root.Children.Add(box);

        // offline helpers - always available, no internet, no key
        var offlineRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        root.Children.Add(Dlg.Lbl(Loc.T("offlinetools"), true, 0));
        root.Children.Add(offlineRow);

        // AI helpers - present always, but they only work when an AI provider + a key are configured
        var ai = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // HasAi is read once while the dialog is built, so the on/off label does not change while
        // the dialog stays open.
        root.Children.Add(Dlg.Lbl(Loc.T("aihelpers") + "  ·  " + (HandwritingService.HasAi ? Loc.T("aion") : Loc.T("aioff")), true, 0));
        root.Children.Add(ai);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        root.Children.Add(buttons);

        go.Click += async (a, b) => await Recognize();

        // === tiles, with the same glyphs the app uses =============
        void Run(string label, Func<IAiProvider, System.Threading.Tasks.Task<string>> job, bool replaceBox = true)
            => RunHelperAsync(label, job, replaceBox);

        // One translate tile is made per code in langs. The foreach variable is captured fresh on
        // each iteration, so each tile keeps its own target language.
        foreach (var target in langs)
            ai.Children.Add(Tile("\uE8C1", Loc.T("translate") + " → " + target.ToUpperInvariant(),
                () => Run(Loc.T("translate"), p => AiTasks.TranslateAsync(p, Source(), target))));
        ai.Children.Add(Tile("\uE8AC", Loc.T("aicorrect"), () => Run(Loc.T("aicorrect"), p => AiTasks.CorrectAsync(p, Source(), lang))));
        ai.Children.Add(Tile("\uE8EF", Loc.T("solve"), () => Run(Loc.T("solve"), p => AiTasks.SolveAsync(p, Source(), lang))));
        // Unlike the other AI tiles, this one works from the ink rather than the text. It renders
        // the page's objects, filtered to the selection only in selection scope, at size 1600.
        // When RenderInk returns null it throws, and RunHelperAsync catches that and shows the
        // message.
        ai.Children.Add(Tile("\uE8D3", Loc.T("mathlatex"), () => Run("LaTeX", async p =>
        {
            var png = HandwritingService.RenderInk(page.Objects.Where(o => !OnlySel() || only!.Contains(o.Id)), aspect, 1600)
                      ?? throw new InvalidOperationException("Nothing to read.");
            return await AiTasks.ToLatexAsync(p, png);
        })));
        ai.Children.Add(Tile("\uE8A1", Loc.T("summaryai"), () => Run(Loc.T("summaryai"), p => AiTasks.SummarizeAsync(p, Source(), lang))));
        offlineRow.Children.Add(Tile("\uE8FD", Loc.T("summaryoff"), OfflineSummary));
        offlineRow.Children.Add(Tile("\uE70F", Loc.T("minutes"), Minutes));
        ai.Children.Add(Tile("\uE9CE", Loc.T("quiz"), Quiz));

        buttons.Children.Add(Dlg.Btn(Loc.T("copy"), () =>
        {
            // Any clipboard failure is ignored, so Copy does nothing visible when the clipboard is
            // busy.
            try { Clipboard.SetText(box.Text); } catch { }
        }, 100));
        buttons.Children.Add(Dlg.Btn(Loc.T("insertastext"), () =>
        {
            if (string.IsNullOrWhiteSpace(box.Text)) return;
            // The text is placed at fixed page fractions: 8% from the left, 12% from the top, 60%
            // wide and 20% tall. It uses the current pen slot's colour and is passed through
            // FitText with the page aspect before it is added.
            var tb = PageRenderer.FitText(new TextObj
            {
                Text = box.Text, X = 0.08, Y = 0.12, W = 0.6, H = 0.2,
                Color = c.Slot.Color, FontSize = 34
            }, aspect);
            c.AddObject(tb, true);
            win.Close();
        }, 170));
        // The export uses the box's current text and the page that was active when the dialog
        // opened, whatever scope is chosen.
        buttons.Children.Add(Dlg.Primary(Loc.T("exportword"), () => ExportWord(win, c, page, only, box.Text), 170));
        buttons.Children.Add(Dlg.Btn(Loc.T("close"), () => win.Close(), 100));

        // After a recognition, source holds the text that was read. Tools that overwrite the box
        // therefore do not change the input of later tools: translate and then correct both start
        // from the original reading. Before any recognition, the box text is used, so typed text
        // works too.
        string Source() => string.IsNullOrWhiteSpace(source) ? box.Text : source;

        // the configured AI provider, once the user has agreed to send the ink; null otherwise
        async System.Threading.Tasks.Task<IAiProvider?> ProviderAsync()
        {
            var p = AiFactory.Create(Svc.Settings);
            if (p == null) { Dlg.Info(win, Loc.T("offline")); return null; }
            return await AiConsent.EnsureAsync() ? p : null;   // disclose where the ink goes + consent once
        }

        // one implementation for every AI tile (translate/correct/solve/LaTeX/summary)
        async void RunHelperAsync(string label, Func<IAiProvider, System.Threading.Tasks.Task<string>> job,
            bool replaceBox = true)
        {
            // Declining consent or having no provider ends the call before any status change.
            var p = await ProviderAsync();
            if (p == null) return;
            status.Text = label + " …";
            // Only the AI panel is disabled while a job runs, and the finally turns it back on
            // even when the job throws.
            ai.IsEnabled = false;
            try
            {
                var r = await job(p);
                if (replaceBox) box.Text = r;
                status.Text = label + " ✓ (" + p.Name + ")";
            }
            catch (Exception ex) { status.Text = ""; Dlg.Info(win, ex.Message); }
            finally { ai.IsEnabled = true; }
        }

        // deterministic "make clean minutes" from the writing - no model needed
        async void Minutes()
        {
            // Minutes are built locally from the text with MinutesExtractor and written into the
            // box. An empty source stops here after EnsureSourceAsync has already told the user.
            var src = await EnsureSourceAsync();
            if (src == null) return;
            var d = Core.TextTools.MinutesExtractor.Extract(src, lang);
            box.Text = d.ToText(lang);
            status.Text = Loc.T("minutes") + " ✓  ·  " + Loc.T("minuteshint");
        }

        // purely offline summary - no model, nothing leaves this computer
        async void OfflineSummary()
        {
            var src = await EnsureSourceAsync();
            if (src == null) return;
            var s = Core.TextTools.OfflineSummarizer.Summarize(src, 0);
            // A summary with neither points nor formulas counts as nothing read, and the box is
            // left unchanged.
            if (s.Points.Count == 0 && s.Formulas.Count == 0) { Dlg.Info(win, Loc.T("nothingread")); return; }
            box.Text = Core.TextTools.OfflineSummarizer.Format(s, lang);
            status.Text = Loc.T("summaryoff") + " ✓";
        }

        // run recognition first if the source isn't there yet; returns null when there is nothing
        async System.Threading.Tasks.Task<string?> EnsureSourceAsync()
        {
            // With no text yet, this clicks the recognize button in code. Recognize disables go
            // before its first await, so the loop then polls every 100 ms for up to 600 rounds,
            // about a minute, until go is enabled again. A longer recognition falls through to the
            // empty check below.
            if (string.IsNullOrWhiteSpace(Source()))
            {
                go.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                for (int i = 0; i < 600 && !go.IsEnabled; i++) await System.Threading.Tasks.Task.Delay(100);
            }
            if (string.IsNullOrWhiteSpace(Source())) { Dlg.Info(win, Loc.T("nothingread")); return null; }
            return Source();
        }

        async void Quiz()
        {
            var p = await ProviderAsync();
            if (p == null) return;
            status.Text = Loc.T("quiz") + " …";
            try
            {
                // Five questions are requested. The result opens in its own dialog, and the box
                // and source stay as they were.
                var q = await AiTasks.QuizAsync(p, Source(), lang, 5);
                status.Text = "";
                QuizDialog.Show(win, q);
            }
            catch (Exception ex) { status.Text = ""; Dlg.Info(win, ex.Message); }
        }

        async System.Threading.Tasks.Task Recognize()
        {
            go.IsEnabled = false;
            status.Text = Loc.T("working");
            try
            {
                if (AllPages())
                {
                    // every page of every board - the text of each page, one after another
                    var all = new System.Text.StringBuilder();
                    string last = "";
                    // Both boards are read only when BoardCount is 2; any other count reads board
                    // 1 alone.
                    foreach (var bd in c.BoardCount == 2 ? new[] { 1, 2 } : new[] { 1 })
                    {
                        var list = c.Note.PagesOf(bd);
                        for (int i = 0; i < list.Count; i++)
                        {
                            status.Text = Loc.T("working") + $"  {bd:00}-{i + 1:00}";
                            var (t, e) = await PageText.ReadAsync(c.Note, list[i], null, lang, eng, aspect);
                            // Empty pages are skipped. Each page that has text gets a header made
                            // of the two-digit board and page numbers, e.g. "— 02-03 —" for the
                            // third page of board 2. last keeps the engine string of the last page
                            // that had text.
                            if (t.Trim().Length > 0) { all.AppendLine($"— {bd:00}-{i + 1:00} —").AppendLine(t.Trim()).AppendLine(); last = e; }
                        }
                    }
                    box.Text = all.ToString().TrimEnd();
                    // The combined text becomes the source, so every tool works on all pages
                    // together.
                    source = box.Text;
                    status.Text = box.Text.Length > 0 ? last : Loc.T("nothingread");
                    return;
                }
                // The page captured when the dialog opened is read, limited to the selected ids
                // only in selection scope.
                var (text, engine) = await PageText.ReadAsync(c.Note, page, OnlySel() ? only : null, lang, eng, aspect);
                box.Text = text;
                source = text;
                status.Text = engine;
                // An empty result also shows the engine string in a message, as well as in the
                // status line.
                if (text.Length == 0) Dlg.Info(win, engine);
            }
            catch (Exception ex) { status.Text = ""; Dlg.Info(win, ex.Message); }
            finally { go.IsEnabled = true; }
        }

        var scroll = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        win.Content = scroll;
        win.ShowDialog();
    }

    /// <summary>
    /// Writes the page into a .docx - the page image first, then its text - so a lesson that was
    /// written by hand is a document you can open, edit and keep.
    /// </summary>
    private static void ExportWord(Window owner, BoardController c, Page page,
        HashSet<Guid>? only, string text)
    {
        // The file name is the note name, or "note" when it is blank, plus a timestamp. The
        // timestamp uses hyphens for the time because colons are not allowed in Windows file
        // names.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Word|*.docx",
            FileName = (string.IsNullOrWhiteSpace(c.Note.Name) ? "note" : c.Note.Name)
                       + $" {DateTime.Now:yyyy-MM-dd HH-mm-ss}.docx",
            InitialDirectory = Svc.Settings.NotesDir
        };
        // ShowDialog returns a nullable bool, and only an explicit true goes on to write.
        if (dlg.ShowDialog(owner) != true) return;

        try
        {
            // the same page image the board shows, so the document matches the page
            const int h = 1080;
            // The height is fixed at 1080 and the width follows the page aspect. An aspect of 1.5,
            // for example, gives Math.Round(1620.0), so the page renders at 1620×1080 and 96 DPI.
            int w = (int)Math.Round(h * Svc.Settings.PageAspect);
            var png = PageRenderer.ToPng(PageRenderer.Render(c.Note, page, w, h, 96));
            // A single document page holds the image followed by the text, with both images and
            // text switched on.
            Core.Storage.WordExporter.Save(dlg.FileName, c.Note.Name,
                new[] { new Core.Storage.WordPage(Loc.T("page"), text, png, w, h) },
                includeImages: true, includeText: true);
            Dlg.Info(owner, Loc.T("exported") + " " + dlg.FileName);
        }
        catch (Exception ex) { Svc.Log("word: " + ex); Dlg.Info(owner, ex.Message); }
    }
}
