/*
 * Handles sharing, classroom dialogs, screen capture and document import for the main window. The
 * async void methods catch their own exceptions and report them in a dialog, since nothing awaits
 * them. Screen capture hides the board and float window around the capture and puts the selected
 * region on a new page. Import turns each document page into a new background page.
 */
using System.Windows;
using DraroNor.App.Dialogs;
using DraroNor.App.Server;
using DraroNor.App.Tools;
using static DraroNor.Core.Loc;

namespace DraroNor.App;

partial class MainWindow
{
    private async void DoShare()
    {
        // Repeat taps are ignored until the current share finishes; finally resets the flag on
        // every path.
        if (_sharing) return;
        _sharing = true;
        try
        {
            Toast(T("uploading"));
            // Without a reachable server, nothing is rendered or uploaded.
            if (!await ServerClient.EnsureServerAsync()) { Dlg.Info(this, T("noserver")); return; }

            var (pages, preview) = ServerClient.RenderNote(_c);
            var (_, code) = await ServerClient.ShareAsync(_c.Note.Name, pages, preview, Svc.Settings.ShareExpiryDays);
            // An empty toast replaces the uploading message.
            Toast("");
            ShareDialog.Show(this, code, _c.Note.Name);
        }
        catch (Exception ex) { Svc.Log("share: " + ex); Dlg.Info(this, ex.Message); }
        finally { _sharing = false; }
    }

    private void DoAttendance()
    {
        try { AttendanceWidget.Open(this, _layer); }
        catch (Exception ex) { Svc.Log("attendance: " + ex); Dlg.Info(this, ex.Message); }
    }

    private void DoVote()
    {
        try { VoteDialog.Show(this, null, null, false); }
        catch (Exception ex) { Svc.Log("vote: " + ex); Dlg.Info(this, ex.Message); }
    }

    // ------------------------------------------------------------------ screenshot / import

    /// <summary>Capture a region of the screen and put it on a new page to write on — a chart,
    /// a table, a diagram from another program.</summary>
    public async void DoScreenshot()
    {
        try
        {
            _float?.Hide();
            Visibility = Visibility.Hidden;
            // The pause gives the hidden windows time to leave the screen before the capture.
            await Task.Delay(500);
            // The offsets are the virtual desktop origin and are passed on to the region selector.
            var (bmp, ox, oy) = ScreenCapture.CaptureVirtualDesktop();
            _float?.Close(); _float = null;
            Visibility = Visibility.Visible;
            WindowState = WindowState.Maximized;
            Activate();

            var selector = new RegionSelector(bmp, ox, oy);
            selector.ShowDialog();
            // No result means the selection was cancelled.
            if (selector.Result != null)
            {
                NewPageWithPicture(selector.Result, "png");
                Toast(T("screenshot"));
            }
        }
        catch (Exception ex) { Svc.Log("screenshot: " + ex); Visibility = Visibility.Visible; WindowState = WindowState.Maximized; Dlg.Info(this, ex.Message); }
    }

    /// <summary>Page every PDF page or PowerPoint slide onto the board as background pages, in order.</summary>
    private async void DoImportDocument(string? path = null)
    {
        // The path comes from the start-up variable or, if none was given, from the file dialog.
        if (path == null)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PDF / PowerPoint|*.pdf;*.ppt;*.pptx|PDF|*.pdf|PowerPoint|*.ppt;*.pptx" };
            if (dlg.ShowDialog(this) != true) return;
            path = dlg.FileName;
        }
        try
        {
            Toast(T("importing"));
            // Files ending in .pdf, in any letter case, are read as PDF; all other files go to the
            // slide import.
            var pages = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? await DocumentImport.PdfPagesAsync(path, 150, 1920u, null)
                : await DocumentImport.PowerPointSlidesAsync(path);
            if (pages.Count == 0) { Dlg.Info(this, "No pages found."); return; }
            // The first page may reuse an empty current page; each later page follows a page that
            // now holds a picture.
            foreach (var png in pages) NewPageWithBackground(png, "png");
            Toast($"{pages.Count} " + T("pages"));
        }
        catch (Exception ex) { Svc.Log("import: " + ex); Dlg.Info(this, ex.Message); }
    }
}
