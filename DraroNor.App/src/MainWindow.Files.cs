/*
 * Handles note files and keyboard shortcuts for the main window. New, open, history and legacy
 * import all go through ConfirmSaveIfDirty first, which may call DoSave. A successful save deletes
 * the autosave file, and TryRecover offers a leftover autosave back at start-up. Svc.CurrentPath
 * holds the file the note came from or was saved to; null makes the next save choose a new path.
 * Toast shows a timed message with up to two tappable actions, and OnKey maps keys to controller
 * actions.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.App.Dialogs;
using DraroNor.App.Rendering;
using DraroNor.Core;
using DraroNor.Core.Storage;

namespace DraroNor.App;

partial class MainWindow
{
    private void DoNew()
    {
        if (!ConfirmSaveIfDirty()) return;
        _c.NewNote();
        Svc.CurrentPath = null;
        Toast(Loc.T("new"));
    }

    /// False if the user cancels.
    private bool ConfirmSaveIfDirty()
    {
        // Returns true when the caller may proceed. A clean note needs no question, Cancel stops
        // the caller, Yes proceeds only if the save succeeds, and the don't-save answer proceeds
        // without saving.
        if (!_c.Note.Dirty) return true;
        var ans = Dlg.Ask(this, Loc.T("unsaved"), Loc.T("save"), Loc.T("dontsave"), true);
        if (ans == AskResult.Cancel) return false;
        return ans != AskResult.Yes || DoSave(false);
    }

    /// <summary>Collision-free <c>name.sbnote</c> in <paramref name="dir"/>
    /// (<c>name_2.sbnote</c>, <c>name_3.sbnote</c>, …) — never a wrong overwrite.</summary>
    private static string UniquePath(string dir, string name)
    {
        var path = Path.Combine(dir, name + ".sbnote");
        var n = 2;
        while (File.Exists(path)) path = Path.Combine(dir, $"{name}_{n++}.sbnote");
        return path;
    }

    private bool DoSave(bool saveAs)
    {
        try
        {
            var path = Svc.CurrentPath ?? "";
            // A new path is chosen for Save As and for notes that have no path yet, such as new,
            // recovered or imported ones.
            if (saveAs || string.IsNullOrEmpty(path))
            {
                Directory.CreateDirectory(Svc.Settings.NotesDir);
                var start = Svc.Settings.NotesDir;
                // The collision-free default name is also the name the dialog suggests.
                path = UniquePath(start, SafeName(_c.Note.Name));
                if (!Svc.Settings.DefaultPath)
                {
                    // Unless notes always go to the default folder, ask where.
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    { Filter = "Digital Panel note|*.sbnote", InitialDirectory = start, FileName = Path.GetFileNameWithoutExtension(path) };
                    if (dlg.ShowDialog(this) != true) return false;
                    path = dlg.FileName;
                }
            }
            var thumbs = new Dictionary<string, byte[]>();
            // The preview thumbnail is the first page of board 1 at 480×270; a note with no pages
            // on board 1 is saved without one.
            if (_c.Note.Board1.Count > 0) thumbs["preview.png"] = PageRenderer.ToPng(PageRenderer.Render(_c.Note, _c.Note.Board1[0], 480, 270));
            NoteStore.Save(_c.Note, path, thumbs, true);
            Svc.CurrentPath = path;
            // The saved file supersedes the autosave, so recovery is not offered for it later.
            DeleteAutosave();
            Toast(Loc.T("saved") + ": " + Path.GetFileName(path));
            Refresh();
            return true;
        }
        catch (Exception ex) { Svc.Log(ex.ToString()); Dlg.Info(this, ex.Message); return false; }
    }

    private static string SafeName(string n)
    {
        // Each character the file system rejects becomes an underscore; a name that ends up empty
        // or blank falls back to note.
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return string.IsNullOrWhiteSpace(n) ? "note" : n;
    }

    private void DoAutosave()
    {
        try
        {
            // Only unsaved changes are written, and without thumbnails. Failures are only logged,
            // so the timer never raises dialogs.
            if (_c.Note.Dirty)
            {
                Directory.CreateDirectory(Core.Paths.AppData);
                NoteStore.Save(_c.Note, Core.Paths.AutosaveFile, null, false);
            }
        }
        catch (Exception ex) { Svc.Log("autosave: " + ex.Message); }
    }

    /// <summary>
    /// Errors such as a missing file are ignored; deletion is best effort.
    /// </summary>
    private static void DeleteAutosave() { try { File.Delete(Core.Paths.AutosaveFile); } catch { } }

    private void TryRecover()
    {
        if (!File.Exists(Core.Paths.AutosaveFile)) return;
        try
        {
            // A recovered note is marked dirty and given no path. Closing therefore still asks to
            // save it, and its first save asks for a location.
            if (Dlg.Confirm(this, Loc.T("recover"), "Digital Panel"))
            {
                var note = NoteStore.Load(Core.Paths.AutosaveFile);
                note.Dirty = true;
                _c.LoadNote(note);
                Svc.CurrentPath = null;
            }
            // The autosave is removed whether recovery is accepted, declined or fails, so the
            // question is asked only once.
            DeleteAutosave();
        }
        catch (Exception ex) { Svc.Log("recover: " + ex.Message); DeleteAutosave(); }
    }

    private void DoOpen()
    {
        // This runs before the file dialog, so cancelling the save prompt never shows the dialog.
        if (!ConfirmSaveIfDirty()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Digital Panel / DigitalBoard|*.sbnote;*.zip", InitialDirectory = Svc.Settings.NotesDir };
        if (dlg.ShowDialog(this) == true) OpenPath(dlg.FileName);
    }

    private void OpenPath(string p)
    {
        try
        {
            var legacy = NoteStore.IsLegacy(p);
            var note = legacy ? NoteStore.ImportLegacy(p) : NoteStore.Load(p);
            _c.LoadNote(note);
            Svc.CurrentPath = legacy ? null : p;   // an imported legacy note is saved as a new file
            // Dirty is set after loading: an imported note counts as unsaved, a native one as
            // clean.
            note.Dirty = legacy;
            Toast(note.Name);
        }
        catch (Exception ex) { Svc.Log(ex.ToString()); Dlg.Info(this, ex.Message); }
    }

    private void DoHistory()
    {
        var p = HistoryWindow.Show(this);
        if (p != null && ConfirmSaveIfDirty()) OpenPath(p);
    }

    private void DoImportLegacy()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "DigitalBoard note|*.zip;*.*" };
        // The file is chosen before the save prompt, so backing out of the file dialog asks
        // nothing.
        if (dlg.ShowDialog(this) != true || !ConfirmSaveIfDirty()) return;
        try
        {
            var note = NoteStore.ImportLegacy(dlg.FileName);
            note.Dirty = true;
            _c.LoadNote(note);
            Svc.CurrentPath = null;
            Toast(note.Name);
        }
        catch (Exception ex) { Dlg.Info(this, ex.Message); }
    }

    public void Toast(string msg, string? actionLabel = null, Action? action = null, string? action2Label = null, Action? action2 = null)
    {
        // No toast can be shown before BuildChrome has created its border.
        if (_toast == null) return;
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock { Text = msg, FontSize = 20, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        if (action != null)
        {
            var a = new TextBlock { Text = actionLabel?.ToUpperInvariant(), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Theme.Frozen(255, 96, 165, 250), Margin = new Thickness(28, 0, 0, 0), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            // The first action runs before the toast hides; the second action hides the toast
            // first and then runs.
            a.MouseLeftButtonUp += (_, _) => { action(); _toast.Visibility = Visibility.Collapsed; };
            sp.Children.Add(a);
        }
        if (action2 != null)
        {
            var a = new TextBlock { Text = action2Label?.ToUpperInvariant(), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Theme.Frozen(255, 192, 132, 252), Margin = new Thickness(28, 0, 0, 0), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            a.MouseLeftButtonUp += (_, _) => { _toast.Visibility = Visibility.Collapsed; action2(); };
            sp.Children.Add(a);
        }
        _toast.Child = sp;
        _toast.Visibility = Visibility.Visible;
        // Restarting the timer gives every new message its full time: 6 s when a first action is
        // offered, otherwise 2.5 s.
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(action != null ? 6 : 2.5);
        _toastTimer.Start();
    }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Escape is checked before the text-box test, so it closes panels even while the user is
        // typing.
        if (e.Key == Key.Escape) CloseAll();
        else if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;   // the assistant's box keeps its own keys
        else if (ctrl && e.Key == Key.Z) _c.Execute(BoardAction.Undo);
        else if (ctrl && e.Key == Key.Y) _c.Execute(BoardAction.Redo);
        else if (ctrl && e.Key == Key.S) DoSave(false);
        else if (e.Key == Key.Delete) _c.DeleteSelection();
        else if (ctrl && e.Key == Key.C) _c.CopySelection();
        else if (ctrl && e.Key == Key.X) _c.CutSelection();
        else if (ctrl && e.Key == Key.V)
        {
            // Content copied inside the app takes priority. A clipboard image is pasted only when
            // there is none, and a failed image paste falls through to the board paste.
            if (!_c.CanPaste && PasteSystemImage()) return;
            _c.Paste();
        }
        else if (ctrl && e.Key == Key.D) _c.DuplicateSelection();
        else if (ctrl && e.Key == Key.A) _c.SelectAll();
        else if (e.Key == Key.PageUp) _c.Execute(BoardAction.PrevPage);
        else if (e.Key == Key.PageDown) _c.Execute(BoardAction.NextPage);
        else return;
        // Only recognised keys are marked handled; all other keys reach the focused control.
        e.Handled = true;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // If the user cancels, the window stays open. Otherwise the autosave is dropped, because
        // the note was either saved or discarded.
        if (!ConfirmSaveIfDirty()) { e.Cancel = true; return; }
        DeleteAutosave();
        _live?.Close();
        _float?.Close();
        // Shuts down the whole application, not only this window, so the float and overlay windows
        // do not keep it running.
        Application.Current.Shutdown();
    }
}
