using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DraroNor.App.Tools;

/// <summary>
/// Renders source documents into PNG frames that become slides. PDF goes through the
/// built-in Windows renderer; PowerPoint files go through an installed PowerPoint
/// (COM automation) when it is available — a friendly error otherwise.
/// </summary>
public static class DocumentImport
{
    /// <summary>PDF pages as PNG bytes, via the OS's built-in renderer (no registration issues).</summary>
    public static async Task<List<byte[]>> PdfPagesAsync(string path, int maxPages = 150, uint width = 1920, IProgress<int>? progress = null)
    {
        // Windows.Data.Pdf works on StorageFile objects, so the plain path is first resolved into
        // one.
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        var pages = new List<byte[]>();
        // Only the first maxPages pages are rendered; a PDF with no pages gives an empty list.
        for (uint i = 0; i < Math.Min(doc.PageCount, (uint)maxPages); i++)
        {
            using var page = doc.GetPage(i);
            using var s = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // A white background is set so transparent page areas don't come out transparent in
            // the PNG.
            await page.RenderToStreamAsync(s, new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = width,
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
            });
            // The render leaves the stream position at its end, so it is rewound before copying
            // out.
            s.Seek(0);
            using var input = s.AsStreamForRead();
            using var ms = new MemoryStream();
            await input.CopyToAsync(ms);
            pages.Add(ms.ToArray());
            // Progress reports the count of finished pages, starting at 1 rather than the
            // zero-based index.
            progress?.Report((int)i + 1);
        }
        return pages;
    }

    /// <summary>
    /// PowerPoint slides as PNG bytes via installed PowerPoint automation. Runs on a
    /// dedicated STA thread (PowerPoint automation needs one). Throws a friendly error if
    /// PowerPoint isn't installed or its automation is blocked.
    /// </summary>
    public static Task<List<byte[]>> PowerPointSlidesAsync(string path)
    {
        var tcs = new TaskCompletionSource<List<byte[]>>();
        var thread = new Thread(() =>
        {
            // Each import gets its own temp folder, so concurrent imports never mix their exported
            // files.
            string tmp = Path.Combine(Path.GetTempPath(), "sb_ppt_" + Guid.NewGuid().ToString("N")[..8]);
            dynamic? app = null, pres = null;
            try
            {
                var type = Type.GetTypeFromProgID("PowerPoint.Application")
                           ?? throw new InvalidOperationException("Microsoft PowerPoint is not installed. Save the presentation as PDF and import the PDF instead.");
                app = Activator.CreateInstance(type); // late-bound on purpose: PowerPoint's interfaces are distinct per version
                pres = app.Presentations.Open(path, true, false, false); // read-only, no window, untitled-ok = false
                Directory.CreateDirectory(tmp);
                pres.Export(tmp, "PNG", 1920, 1080);
                // Exported names carry a slide number without zero padding, so a plain text sort
                // would put slide 10 before slide 2; they are ordered by their digits instead.
                var files = Directory.GetFiles(tmp, "*.PNG")
                    .OrderBy(f => int.TryParse(new string(Path.GetFileNameWithoutExtension(f).Where(char.IsDigit).ToArray()), out var n) ? n : 0)
                    .ToList();
                tcs.SetResult(files.Select(File.ReadAllBytes).ToList());
            }
            catch (Exception ex)
            {
                // Any failure, including a missing PowerPoint, reaches the awaiting caller through
                // the task.
                tcs.SetException(ex);
            }
            finally
            {
                // Cleanup runs whether the export worked or not, and each step swallows its own
                // errors so one failure can't skip the rest.
                try { pres?.Close(); } catch { }
                try { app?.Quit(); } catch { }
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }
}
