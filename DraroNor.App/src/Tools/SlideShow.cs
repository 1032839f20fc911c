using System.Runtime.InteropServices;

namespace DraroNor.App.Tools;

/// <summary>
/// Reads and steps the running PowerPoint slide show's current slide, keyed by presentation + position so a
/// page can follow the lecturer. Late-bound so no PowerPoint interop reference builds in.
/// Empty when no slide show is running.
/// </summary>
public static class SlideShow
{
    [DllImport("ole32.dll")]
    private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string id, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object o);

    /// <summary>
    /// Runs f on the first slide show window and its view, returning none if PowerPoint is not
    /// running, no show is open, or any COM call throws.
    /// </summary>
    private static T Use<T>(T none, Func<dynamic?, dynamic?, T> f)
    {
        object? app = null;
        dynamic? wins = null, win = null, view = null;
        try
        {
            Guid clsid;
            if (CLSIDFromProgID("PowerPoint.Application", out clsid) != 0 ||
                GetActiveObject(ref clsid, IntPtr.Zero, out app) != 0 || app is null) return none;
            wins = ((dynamic)app).SlideShowWindows;
            if ((int)wins.Count < 1) return none;
            win = wins[1];
            view = win.View;
            return f(win, view);
        }
        catch { return none; }
        finally
        {
            // Each COM object obtained is released in every path, including failures.
            foreach (var o in new object?[] { view, win, wins, app })
                if (o is not null) try { Marshal.ReleaseComObject(o); } catch { }
        }
    }

    /// <summary>Two slide shows can both start at slide one, so the key carries the presentation's path.</summary>
    public static string Key() => Use("", (win, view) =>
    {
        dynamic w = win!, v = view!;
        object pres = w.Presentation;
        try
        {
            // Keys look like the presentation path, '#', then the show position.
            return (string)((dynamic)pres).FullName + "#" + (int)v.CurrentShowPosition;
        }
        finally
        {
            Marshal.ReleaseComObject(pres);
        }
    });

    /// <summary>
    /// Returns false when no slide show could be reached.
    /// </summary>
    public static bool Step(bool next) => Use(false, (_, view) =>
    {
        dynamic v = view!;
        if (next) v.Next();
        else v.Previous();
        return true;
    });
}
