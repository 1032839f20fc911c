/*
 * Fills the main menu with sections and rows each time it opens, so state-dependent labels such as
 * the lesson recording entry and the next background are current. Each row made by Item closes the
 * menu and then runs its action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.App.Dialogs;
using DraroNor.App.Tools;
using DraroNor.Core.Model;
using static DraroNor.Core.Loc;

namespace DraroNor.App;

partial class MainWindow
{
    /// <summary>Everything not needed while drawing.</summary>
    private void BuildMenu()
    {
        // A local helper that adds a section heading to the menu list.
        void Section(string title) =>
            _menuItems.Children.Add(new TextBlock
            {
                Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.SubText,
                Margin = new Thickness(18, 14, 12, 4)
            });

        // The list is rebuilt from scratch every time the menu opens.
        _menuItems.Children.Clear();
        Section(T("secfile"));
        Item("\uE8A5", T("new"), DoNew);
        Item("\uE8E5", T("open"), DoOpen);
        Item("\uE74E", T("save"), () => DoSave(false));
        Item("\uE896", T("export"), () => Exporter.Show(this, _c));
        Section(T("secshare"));
        Item("\uE72D", T("share"), DoShare);
        Item("\uE8D4", T("vote"), DoVote);
        Item("\ue716", T("attendance"), DoAttendance);
        Section(T("seclesson"));
        Item("\uE7C8", _c.IsRecordingLesson ? T("stoprec") : T("recordlesson"), ToggleLessonRecording);
        // The replay entry appears only when the note holds a journal.
        if (_c.Note.Journal is not null)
        {
            Item("\uE768", T("replay"), () => new ReplayWindow(_c.Note.Journal!).ShowDialog());
        }
        Section(T("secboard"));
        // The label names the background the board will switch to next; the click asks the
        // controller again when it runs.
        var next = _c.NextBoard();
        Item("\uE790", T(next == BackgroundKind.Blackboard ? "blackboard" : next == BackgroundKind.Whiteboard ? "whiteboard" : "greenboard"),
            () => { _c.SetBackground(_c.NextBoard()); Refresh(); });
        Item("\uE91B", T("bgdlg"), () => BackgroundDialog.Show(this, _c));
        Item("\uE81C", T("history"), DoHistory);
        Item("\uE8B5", T("importold"), DoImportLegacy);
        Section(T("seclook"));
        Item("\uE897", T("help"), () => HelpWindow.Show(this));
        Item("\uE713", T("settings"), () => SettingsWindow.Show(this, () =>
        {
            // After settings close, the theme is re-read and the chrome rebuilt so the colours
            // follow.
            Theme.Dark = Svc.Settings.Theme != "light";
            Theme.ApplyFluent();
            BuildChrome();
            Refresh();
        }));
        Section(T("secexit"));
        // Close goes through OnClosing, which can still cancel.
        Item("\uE7E8", T("exit"), Close, danger: true);
    }

    /// <summary>One menu row: icon and text; a tap closes the menu and runs the action.</summary>
    private void Item(string glyph, string text, Action a, bool danger = false)
    {
        var row = new DockPanel { Margin = new Thickness(12, 0, 12, 0), Height = 60 };
        row.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = Theme.Icons, FontSize = 20, Width = 36,
            Foreground = danger ? Theme.Danger : Theme.SubText, VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock
        {
            Text = text, FontSize = 20, Foreground = danger ? Theme.Danger : Theme.Text,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0)
        });
        var b = new Border
        {
            Background = Brushes.Transparent, CornerRadius = new CornerRadius(12), Child = row,
            Cursor = Cursors.Hand, Margin = new Thickness(4, 2, 4, 2), MinHeight = 60
        };
        b.MouseEnter += (_, _) => b.Background = Theme.Tile;
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        // The menu is closed before the action runs, so any dialog the action opens appears over
        // the board alone.
        b.MouseLeftButtonUp += (_, _) => { CloseAll(); a(); };
        _menuItems.Children.Add(b);
    }
}
