/*
 * Opens a PDF in a maximised window, shows one page at a time as a rendered bitmap under an ink
 * surface, and writes the ink back into the file. Open unwraps the source into a temporary copy
 * plus the ink stored for each page (_kept), loads that copy with Windows.Data.Pdf and shows page
 * 0. On a page's first visit Show turns its stored strokes into live ink in a 1000-unit-high sheet
 * frame, and Keep copies the surface's ink into _inks before each page switch or save. Save uses
 * Gather to map the session's ink back into PDF units, writes it through PdfInkFile and copies the
 * result over the original. It then records a snapshot in _saved, which Dirty compares against
 * when the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNor.App.Controls;
using DraroNor.App.Dialogs;
using DraroNor.App.Rendering;
using DraroNor.Core;
using DraroNor.Core.Model;
using Page = DraroNor.Core.Model.Page;

namespace DraroNor.App.Tools;

public sealed class PdfWindow : Window
{
    /// <summary>The ink lives in a 1000-unit-high sheet, like the panel.</summary>
    private const double SheetH = 1000;

    /// <summary>
    /// The file that saves are copied back to; it becomes the chosen file when writing under the
    /// same name fails.
    /// </summary>
    private string _path;
    /// <summary>
    /// Temporary copy that Open fills and Save reads from, deleted when the window closes; the GUID
    /// gives each window its own copy.
    /// </summary>
    private readonly string _clean = Path.Combine(Path.GetTempPath(), "solvpdf-" + Guid.NewGuid().ToString("N") + ".pdf");
    private Windows.Data.Pdf.PdfDocument? _pdf;
    private Dictionary<int, PdfPageInk> _kept = new();          // PDF-unit ink from the file
    /// <summary>
    /// A key here means the page has been visited; Show seeds a page from _kept only when its key
    /// is absent.
    /// </summary>
    private readonly Dictionary<int, List<LiveInk>> _inks = new();       // the whole session's ink per page
    /// <summary>
    /// Lists hold the same LiveInk references as _inks at save time, because Dirty compares them by
    /// reference.
    /// </summary>
    private readonly Dictionary<int, List<LiveInk>> _saved = new();      // the last-written ink, for "unsaved changes?"
    /// <summary>
    /// Sheet width of each shown page (SheetH times its aspect), which Gather needs to map x back
    /// to PDF units.
    /// </summary>
    private readonly Dictionary<int, double> _width = new();
    /// <summary>
    /// Links each live stroke loaded from the file to its original object by reference, so Gather
    /// writes unchanged file strokes as they were; strokes drawn in the session have no entry.
    /// </summary>
    private readonly Dictionary<LiveInk, StrokeObj> _orig = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// -1 until the first Show, so Keep does nothing before a page exists and Go accepts page 0.
    /// </summary>
    private int _page = -1, _count;
    /// <summary>
    /// _busy is set while Show or Save runs and makes Go and Save return at once; _closing lets
    /// OnClosing pass without asking.
    /// </summary>
    private bool _busy, _closing;

    private readonly Grid _sheet;
    /// <summary>
    /// The overlay image ignores hit tests so pen input reaches the ink surface beneath it.
    /// </summary>
    private readonly Image _img, _over;
    private readonly InkSurface _surface;
    /// <summary>
    /// Transparent top layer, shown only in move mode, that takes mouse drags and touch gestures
    /// for panning and zooming instead of ink.
    /// </summary>
    private readonly Border _hand;
    private readonly ScrollViewer _scroll;
    private readonly Viewbox _box;
    private readonly Dictionary<int, double> _aspect = new();
    /// <summary>
    /// Multiplier over the fitted size, kept between 1 and 6 by ZoomBy.
    /// </summary>
    private double _zoom = 1;
    private bool _move;
    /// <summary>
    /// Pointer position and scroll offsets at the start of a mouse drag on the pan layer.
    /// </summary>
    private Point _dragFrom, _dragOff;
    private readonly TextBlock _label = new TextBlock { FontSize = 16, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
        MinWidth = 70, TextAlignment = TextAlignment.Center };
    private TileButton _pen, _marker, _eraser, _save, _moveBtn;
    private readonly List<Border> _dots = new();

    public PdfWindow(string path)
    {
        _path = path;
        Title = Path.GetFileName(path) + " - Digital Panel";
        Background = Theme.Dark ? Theme.Frozen(255, 17, 24, 39) : Theme.Frozen(255, 229, 231, 235);
        WindowState = WindowState.Maximized;
        MinWidth = 520; MinHeight = 400;
        FlowDirection = FlowDirection.LeftToRight;  // the toolbar + the page arrows read the same in every language
        _label.Foreground = Theme.Text;

        _sheet = new Grid { Height = SheetH, Width = 700, Background = Brushes.White };
        _img = new Image { Stretch = System.Windows.Media.Stretch.Fill };
        _over = new Image { Stretch = System.Windows.Media.Stretch.Fill, IsHitTestVisible = false };
        _surface = new InkSurface { PartErase = true };
        _hand = new Border { Background = Brushes.Transparent, Visibility = Visibility.Collapsed, Cursor = Cursors.SizeAll, IsManipulationEnabled = true };
        _scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
            Margin = new Thickness(8, 8, 8, 0) };
        _box = new Viewbox { Stretch = System.Windows.Media.Stretch.Fill, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Order sets stacking: page bitmap, overlay, ink, then the pan layer on top.
        _sheet.Children.Add(_img); _sheet.Children.Add(_over); _sheet.Children.Add(_surface); _sheet.Children.Add(_hand);
        var dock = new DockPanel();
        var bar = new Viewbox { StretchDirection = StretchDirection.DownOnly, Child = new Border {
            Background = Theme.PanelSolid, CornerRadius = new CornerRadius(18), Padding = new Thickness(4), Margin = new Thickness(8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, BorderBrush = Theme.Outline, BorderThickness = new Thickness(1),
            Child = BuildBar(),
        } };
        // The bar is docked before the scroll viewer is added, so the scroll viewer, as the last
        // child, fills the rest of the window.
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);
        _box.Child = _sheet;
        _scroll.Content = _box;
        dock.Children.Add(_scroll);
        Content = dock;
        _scroll.SizeChanged += (_, _) => Fit();
        _scroll.PreviewMouseWheel += (_, e) =>
        {
            // Only Ctrl+wheel zooms, by 1.2 per notch, and the reciprocal step undoes it; a plain
            // wheel still scrolls.
            if (Keyboard.Modifiers == ModifierKeys.Control) { ZoomBy(e.Delta > 0 ? 1.2 : 1 / 1.2); e.Handled = true; }
        };
        _hand.MouseLeftButtonDown += (_, e) =>
        {
            _dragFrom = e.GetPosition(_scroll);
            _dragOff = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
            _hand.CaptureMouse();
            e.Handled = true;
        };
        _hand.MouseMove += (_, e) =>
        {
            if (!_hand.IsMouseCaptured) return;
            var p = e.GetPosition(_scroll);
            // The offset moves against the pointer so the page follows it: dragging 50 px right
            // from offset 200 scrolls to 150.
            _scroll.ScrollToHorizontalOffset(_dragOff.X - (p.X - _dragFrom.X));
            _scroll.ScrollToVerticalOffset(_dragOff.Y - (p.Y - _dragFrom.Y));
        };
        _hand.MouseLeftButtonUp += (_, _) => _hand.ReleaseMouseCapture();
        // Deltas are reported in the scroll viewer's coordinates, and only scaling and translation
        // are tracked.
        _hand.ManipulationStarting += (_, e) => { e.ManipulationContainer = _scroll; e.Mode = ManipulationModes.Scale | ManipulationModes.Translate; e.Handled = true; };
        _hand.ManipulationDelta += (_, e) =>
        {
            var d = e.DeltaManipulation;
            // The X scale stands for the whole pinch; changes within 0.001 of 1 are ignored.
            if (Math.Abs(d.Scale.X - 1) > 0.001) ZoomBy(d.Scale.X);
            _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset - d.Translation.X);
            _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - d.Translation.Y);
            e.Handled = true;
        };
        _hand.ManipulationInertiaStarting += (_, e) => { e.TranslationBehavior.DesiredDeceleration = 0.01; e.Handled = true; };
        // Must come after BuildBar, since Marks reads the tool buttons it creates.
        SetTool(LiveTool.Pen);
        Loaded += async (_, _) => await Open();
        Closing += OnClosing;
        // Delete errors are ignored so closing never fails on the temporary copy.
        Closed += (_, _) => { try { File.Delete(_clean); } catch { } };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Right or Key.Down or Key.PageDown)
            {
                Go(_page + 1);
                e.Handled = true;
            }
            else if (e.Key is Key.Left or Key.Up or Key.PageUp)
            {
                Go(_page - 1);
                e.Handled = true;
            }
            else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // The save result is discarded; Save reports its own failures.
                _ = Save();
                e.Handled = true;
            }
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
            {
                _surface.Undo();
                e.Handled = true;
            }
        };
    }

    private StackPanel BuildBar()
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Adds a 76-high tile, 68 wide unless given, to the bar and returns it.
        TileButton Add(string glyph, string label, Action click, double w = 68) { var b = new TileButton(glyph, label, w, 76) { Click = click }; sp.Children.Add(b); return b; }
        _pen = Add("\uED63", Loc.T("livepen"), () => SetTool(LiveTool.Pen));
        _marker = Add("\uE7E6", Loc.T("highlighter"), () => SetTool(LiveTool.Marker));
        _eraser = Add("\uE75C", Loc.T("eraser"), () => SetTool(LiveTool.Eraser));
        // Move mode keeps the current tool; it only clears the tool marks and shows the pan layer.
        _moveBtn = Add("\uE7C2", Loc.T("pdfmove"), () => { _move = true; Marks(); });  // pan the page while zoomed in
        foreach (var c in Palette)
        {
            var d = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = Cursors.Hand, Tag = c, Child = new System.Windows.Shapes.Ellipse { Width = 24, Height = 24, Fill = Theme.BrushOf(c), Stroke = Theme.Outline, StrokeThickness = 1 } };
            // Picking a colour while panning or erasing switches to the pen so the colour can be
            // used; with pen or marker it keeps the tool and refreshes the marks.
            d.MouseLeftButtonDown += (_, e) => { _surface.Colour = Theme.Parse(c); if (_move || _surface.Tool == LiveTool.Eraser) SetTool(LiveTool.Pen); else Marks(); e.Handled = true; };
            _dots.Add(d);
            sp.Children.Add(d);
        }
        Add("\uE7A7", Loc.T("undo"), () => _surface.Undo());
        Add("\uE74D", Loc.T("liveclear"), () => _surface.Clear());
        Add("\uE76B", Loc.T("prev"), () => Go(_page - 1));
        sp.Children.Add(_label);
        Add("\uE76C", Loc.T("next"), () => Go(_page + 1));
        Add("\uE71F", Loc.T("pdfzoomout"), () => ZoomBy(1 / 1.25));
        Add("\uE8A3", Loc.T("pdfzoomin"), () => ZoomBy(1.25));
        _save = Add("\uE74E", Loc.T("pdfsave"), async () => { await Save(); }, 84);
        return sp;
    }

    /// <summary>
    /// Any tool choice leaves move mode.
    /// </summary>
    private void SetTool(LiveTool t) { _surface.Tool = t; _move = false; Marks(); }

    private void Marks()
    {
        var t = _surface.Tool;
        _pen.Active = !_move && t == LiveTool.Pen;
        _marker.Active = !_move && t == LiveTool.Marker;
        _eraser.Active = !_move && t == LiveTool.Eraser;
        _moveBtn.Active = _move;
        _hand.Visibility = _move ? Visibility.Visible : Visibility.Collapsed;
        // A dot is highlighted when its Tag colour parses equal to the surface colour.
        foreach (var d in _dots) d.Background = Theme.Parse((string)d.Tag) == _surface.Colour ? Theme.Accent : Brushes.Transparent;
    }

    /// <summary>The sheet fills the window at its own proportions; the ink lives on it in a fixed 1000-unit-high
    /// frame, so the drawing reads the same at any window size. The Viewbox is sized to the fitted area times the zoom.</summary>
    private void Fit()
    {
        var vw = _scroll.ActualWidth - 4;
        var vh = _scroll.ActualHeight - 4;
        // Sizes are zero before the first layout pass.
        if (vw <= 0 || vh <= 0) return;
        // Example: a 1404x904 viewer and a 700-wide sheet give min(2, 0.9) = 0.9, so at zoom 1 the
        // box is 630x900.
        var f = Math.Min(vw / _sheet.Width, vh / SheetH) * _zoom;
        _box.Width = _sheet.Width * f;
        _box.Height = SheetH * f;
    }

    private void ZoomBy(double k)
    {
        var z = Math.Clamp(_zoom * k, 1, 6);  // 1 is the paper fitted to the window; more is closer, up to 6
        // At a limit the clamped zoom equals the current one, so the scroll position is left
        // alone.
        if (Math.Abs(z - _zoom) < 1e-4) return;
        // Records the viewport centre as a fraction of the extent (0.5 when there is none), so the
        // same spot stays centred after zooming.
        var fx = _scroll.ExtentWidth > 0 ? (_scroll.HorizontalOffset + _scroll.ViewportWidth / 2) / _scroll.ExtentWidth : 0.5;
        var fy = _scroll.ExtentHeight > 0 ? (_scroll.VerticalOffset + _scroll.ViewportHeight / 2) / _scroll.ExtentHeight : 0.5;
        _zoom = z;
        Fit();
        // Forces layout so the extent reflects the new box size before scrolling back.
        _scroll.UpdateLayout();
        _scroll.ScrollToHorizontalOffset(fx * _scroll.ExtentWidth - _scroll.ViewportWidth / 2);
        _scroll.ScrollToVerticalOffset(fy * _scroll.ExtentHeight - _scroll.ViewportHeight / 2);
    }

    /// <summary>
    /// Colours of the palette dots, in bar order, as ARGB hex.
    /// </summary>
    private static readonly string[] Palette = { "#FFE53935", "#FF2882FF", "#FF22C55E", "#FFFACC15", "#FF000000" };

    /// <summary>The page's objects other than strokes and background pictures, as PNG over a transparent background.
    /// Drawn through PageRenderer at a fixed size of 1600 px on the long side.</summary>
    public static byte[]? OverlayPng(PdfPageInk k, double paperAspect)
    {
        var objs = k.Objects.Where(o => o is not StrokeObj and not (ImageObj { IsBackground: true })).ToList();
        // Null when nothing but strokes and background pictures remain; callers leave the overlay
        // empty.
        if (objs.Count == 0) return null;
        var mAsp = Math.Clamp(paperAspect, 0.1, 10); // match the scene's shape so the strokes keep their size relative to a long page
        // The long side is 1600 px: aspect 0.7 gives 1120x1600, aspect 2 gives 1600x800.
        int TW = mAsp >= 1 ? 1600 : Math.Max(1, (int)Math.Round(1600 * mAsp));
        int TH = mAsp >= 1 ? Math.Max(1, (int)Math.Round(1600 / mAsp)) : 1600;
        // Pixels per box unit, reading Box[0..1] as the origin and Box[2..3] as the span.
        double sx = TW / k.Box[2], sy = TH / k.Box[3];
        var note = new Note();
        // The scratch note carries the page's assets for the renderer.
        foreach (var (id, a) in k.Assets) note.Assets[id] = a;
        var page = new Page();
        page.SetNoCheckpoint(objs);
        // PageMath.Aspect is static and shared, so its value is saved here and restored in
        // finally.
        var asp = PageMath.Aspect;
        try
        {
            PageMath.Aspect = sx / sy;
            var v = new System.Windows.Media.DrawingVisual();
            // The rectangle's position is the box origin negated and scaled to pixels, and its
            // size is one box unit in pixels.
            using (var dc = v.RenderOpen()) PageRenderer.DrawContent(dc, page, new Rect(-k.Box[0] * sx, -k.Box[1] * sy, sx, sy), note);
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(TW, TH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(v);
            rtb.Freeze();
            return PageRenderer.ToPng(rtb);
        }
        catch (Exception ex) { Svc.Log("pdf overlay: " + ex.Message); return null; }
        finally { PageMath.Aspect = asp; } // keep the live shape what it was
    }

    private async Task Open()
    {
        try
        {
            var src = _path;
            // Unwrapping runs off the UI thread; if it throws, the raw file is copied unchanged
            // and the page has no stored ink.
            try { _kept = await Task.Run(() => PdfInkFile.Unwrap(src, _clean)); }
            catch (Exception ex) { Svc.Log("pdf open: " + ex); _kept = new();
                File.Copy(src, _clean, true); }
            // The PDF is loaded from the copy, not from the source path.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_clean);
            _pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            _count = (int)_pdf.PageCount;
            await Show(0);
        }
        catch (Exception ex)
        {
            Svc.Log("pdf open: " + ex);
            Dlg.Info(this, Loc.T("pdfopenfailed") + "\n" + ex.Message);
            // Marks the close as settled so OnClosing does not ask about saving.
            _closing = true;
            Close();
        }
    }

    /// <summary>
    /// Stores a copy of the surface's list, so later drawing does not change the stored one.
    /// </summary>
    private void Keep() { if (_page >= 0) _inks[_page] = _surface.Inks.ToList(); }

    private async void Go(int i)
    {
        // Exceptions are caught here because this is async void and nothing awaits it.
        if (_pdf == null || _busy || i < 0 || i >= _count || i == _page) return;
        try { await Show(i); }
        catch (Exception ex) { Svc.Log("pdf page: " + ex); }
    }

    private async Task Show(int i)
    {
        _busy = true;
        try
        {
            // Runs while _page still names the outgoing page, so its ink is stored under its own
            // index.
            Keep();
            using var page = _pdf!.GetPage((uint)i);
            // Width over height, with the height at least 1 and the result clamped to 0.1–10.
            var aspect = Math.Clamp(page.Size.Width / Math.Max(1, page.Size.Height), 0.1, 10);
            var w = SheetH * aspect;
            // Render at a fixed pixel budget instead of the page's own size, so a large scan stays light to page through.
            var bw = (uint)Math.Clamp(2200 * Math.Min(1, aspect * 1.2), 600, 2600);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = bw, BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255) });
            stream.Seek(0);
            // The stream must not be disposed before BitmapImage has read it, and it can't be Freeze()d while it
            // still holds the stream — load all the bytes first, then the stream goes away and the bitmap freezes.
            using var read = stream.AsStreamForRead();
            var ms = new MemoryStream();
            await read.CopyToAsync(ms);
            ms.Position = 0;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();

            // Window state changes only after the bitmap loads, so a failed render leaves the
            // previous page shown.
            _page = i;
            _width[i] = w;
            _aspect[i] = aspect;
            _sheet.Width = w;
            _img.Source = bmp;
            // Clears the previous page's overlay before this page's is built.
            _over.Source = null;
            if (_kept.TryGetValue(i, out var kept))
            {
                // Only the non-stroke objects — the file's strokes become live ink below
                var ovl = OverlayPng(kept, aspect);
                if (ovl != null) _over.Source = PageRenderer.Decode(ovl);
            }
            Fit();

            if (!_inks.ContainsKey(i))
            {
                var list = new List<LiveInk>();
                if (_kept.TryGetValue(i, out var k))
                    foreach (var o in k.Objects.OfType<StrokeObj>().Where(o => o.Tool != ToolKind.Eraser && o.Points.Length > 0))
                    {
                        // Box to sheet mapping: a point halfway across the box lands at (w/2,
                        // 500); widths scale by SheetH over Box[3]·1080. Eraser and empty strokes
                        // are skipped.
                        var ls = new LiveInk(o.Points.Select(q => new Point((q.X - k.Box[0]) / k.Box[2] * w, (q.Y - k.Box[1]) / k.Box[3] * SheetH)).ToArray(),
                            Opaque(Theme.Parse(o.Color), o.Tool == ToolKind.Highlighter), o.Width / (k.Box[3] * 1080) * SheetH, o.Tool == ToolKind.Highlighter);
                        _orig[ls] = o;
                        list.Add(ls);
                    }
                _inks[i] = list;
                // Starts with the same references as _inks, so an untouched page is not dirty.
                _saved[i] = new List<LiveInk>(list);
            }
            _surface.Load(_inks[i]);
            _label.Text = $"{i + 1} / {_count}";
        }
        finally { _busy = false; }
    }

    /// <summary>A marker stroke's colour at full alpha; any other colour as it is.</summary>
    private static System.Windows.Media.Color Opaque(System.Windows.Media.Color c, bool marker) => marker ? System.Windows.Media.Color.FromArgb(255, c.R, c.G, c.B) : c;

    /// <summary>Whether any page's ink differs, stroke for stroke, from what was last saved.</summary>
    private bool Dirty()
    {
        Keep(); // the current page's ink is what's about to be written
        // Compares stroke by stroke by reference; a page missing from _saved counts as empty.
        return _inks.Any(kv => !kv.Value.SequenceEqual(_saved.GetValueOrDefault(kv.Key) ?? new List<LiveInk>(), ReferenceEqualityComparer.Instance));
    }

    /// <summary>The ink to write, in PDF units: pages not visited as the file has them, visited pages from the
    /// session, each with its overlay picture.</summary>
    private Dictionary<int, PdfPageInk> Gather()
    {
        var dict = new Dictionary<int, PdfPageInk>();
        // Pages never visited are written as the file had them, with the overlay rebuilt from the
        // unclamped page aspect.
        foreach (var (i, k) in _kept)
            if (!_inks.ContainsKey(i))
                using (var page = _pdf!.GetPage((uint)i))
                {
                    k.Overlay = OverlayPng(k, page.Size.Width / Math.Max(1.0, page.Size.Height));
                    dict[i] = k;
                }
        foreach (var (i, list) in _inks)
        {
            _kept.TryGetValue(i, out var k);
            // Without stored ink the unit box is used, so points are written as fractions of the
            // page.
            var box = k?.Box ?? new double[] { 0, 0, 1, 1 };
            var w = _width[i];
            var pk = new PdfPageInk { Box = box };
            if (k != null)
            {
                pk.Assets = k.Assets;
                pk.Objects.AddRange(k.Objects.Where(o => o is not StrokeObj)); // the document's own strokes are in `list` already
            }
            foreach (var s in list)
            {
                // Reverses Show's mapping: with box [0,0,1,1] and w = 700, sheet point (350, 500)
                // becomes (0.5, 0.5).
                if (!_orig.TryGetValue(s, out var o)) o = new StrokeObj
                {
                    Color = Theme.ToArgb(s.Colour), Tool = s.Marker ? ToolKind.Highlighter : ToolKind.Pen,
                    Width = s.Width / SheetH * 1080 * box[3],
                    Points = s.Points.Select(q => new Pt(box[0] + q.X / w * box[2], box[1] + q.Y / SheetH * box[3])).ToArray(),
                };
                pk.Objects.Add(o);
            }
            pk.Overlay = OverlayPng(pk, _aspect[i]);
            // Pages left with no objects are not written.
            if (pk.Objects.Count > 0) dict[i] = pk;
        }
        return dict;
    }

    private async Task<bool> Save()
    {
        if (_pdf == null || _busy) return false;
        _busy = true;
        // Writes go to a separate file so _clean stays the source for the next save.
        var tmp = Path.Combine(Path.GetTempPath(), "solvpdf-" + Guid.NewGuid().ToString("N") + ".out.pdf");
        try
        {
            Keep();
            var pages = Gather();
            var snapshot = _inks.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()); // what gets written — later edits stay unsaved
            await Task.Run(() => PdfInkFile.Write(_clean, tmp, pages));
            try { File.Copy(tmp, _path, true); }     // back under the same name
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Svc.Log("pdf save same: " + ex.Message);
                // The save dialog offers the same folder and a name with a suffix.
                var sd = new Microsoft.Win32.SaveFileDialog { Filter = "PDF|*.pdf", FileName = Path.GetFileNameWithoutExtension(_path) + " " + Loc.T("pdfwritten") + ".pdf", InitialDirectory = Path.GetDirectoryName(_path)! };
                Dlg.Info(this, Loc.T("pdfsamefailed"));
                // Cancelling returns false with _saved unchanged, so the ink stays unsaved.
                if (sd.ShowDialog(this) != true) return false;
                File.Copy(tmp, sd.FileName, true);
                // Later saves and the title use the newly chosen file.
                _path = sd.FileName;
                Title = Path.GetFileName(_path) + " - Digital Panel";
            }
            // The snapshot becomes the saved state only after a copy succeeded.
            foreach (var (i, v) in snapshot) _saved[i] = v;
            _save.SetLabel(Loc.T("saved"));
            // The button reads "saved" for two seconds, then returns to its label.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            t.Tick += (_, _) => { t.Stop(); _save.SetLabel(Loc.T("pdfsave")); };
            t.Start();
            return true;
        }
        catch (Exception ex)
        {
            Svc.Log("pdf save: " + ex);
            Dlg.Info(this, Loc.T("pdfsavefailed") + "\n" + ex.Message);
            return false;
        }
        finally { _busy = false; try { File.Delete(tmp); } catch { } }
    }

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closing || _pdf == null || !Dirty()) return;
        // Cancels before any await, because the close proceeds once this async void handler
        // reaches its first await.
        e.Cancel = true;
        var q = Dlg.Ask(this, Loc.T("pdfasksave"));
        if (q == AskResult.Cancel) return;
        // A failed or cancelled save keeps the window open.
        if (q == AskResult.Yes && !await Save()) return;
        // Lets the next Close pass straight through this handler.
        _closing = true;
        Close();
    }
}
