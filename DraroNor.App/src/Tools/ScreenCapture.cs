/*
 * Captures the screen through GDI+ into WPF bitmaps, and encodes WPF bitmaps as PNG bytes. Each
 * capture copies the screen into a 32-bit bitmap, saves that as PNG into memory, and loads it back
 * as a frozen BitmapImage.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace DraroNor.App.Tools;

/// <summary>Screen capture: the full virtual desktop or a rectangle of it, plus PNG encoding.</summary>
public static class ScreenCapture
{
    /// <summary>
    /// Indices for GetSystemMetrics that give the virtual desktop's origin and size, spanning every
    /// monitor.
    /// </summary>
    const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetSystemMetrics(int n);

    /// <summary>Virtual-desktop full screenshot + its origin.</summary>
    public static (BitmapSource img, int left, int top) CaptureVirtualDesktop()
    {
        // The origin can be negative when a monitor lies left of or above the primary one; it is
        // returned so callers can place windows over the image.
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen), vw = GetSystemMetrics(SmCxVirtualScreen), vh = GetSystemMetrics(SmCyVirtualScreen);
        using var bmp = new System.Drawing.Bitmap(vw, vh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(vw, vh));
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed on return;
        // freezing makes the image usable from other threads.
        var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze();
        return (bi, left, top);
    }

    /// <summary>Screenshot of a screen rectangle.</summary>
    public static BitmapSource CaptureRect(int l, int t, int w, int h)
    {
        using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(l, t, 0, 0, new System.Drawing.Size(w, h));
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze();
        return bi;
    }

    public static byte[] Png(BitmapSource s)
    {
        var e = new PngBitmapEncoder();
        e.Frames.Add(BitmapFrame.Create(s));
        using var ms = new MemoryStream(); e.Save(ms);
        return ms.ToArray();
    }
}
