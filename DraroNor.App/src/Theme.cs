using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DraroNor.App;

/// <summary>
/// The app's palette, fonts and Fluent look, dark or light. The brushes are read on each access,
/// so chrome rebuilt after <see cref="Dark"/> changes takes the new palette.
/// </summary>
public static class Theme
{
    public static bool Dark = true;

    public static readonly FontFamily Ui = new("Segoe UI");
    /// <summary>Icon glyphs (\uE7xx); MDL2 stands in where Fluent Icons is not installed.</summary>
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    static readonly SolidColorBrush
        DarkText = Frozen(255, 243, 244, 246), LightText = Frozen(255, 17, 24, 39),
        DarkSub = Frozen(255, 156, 163, 175), LightSub = Frozen(255, 75, 85, 99),
        DarkOutline = Frozen(51, 255, 255, 255), LightOutline = Frozen(38, 0, 0, 0),
        DarkTile = Frozen(38, 255, 255, 255), LightTile = Frozen(26, 0, 0, 0),
        DarkPanel = Frozen(230, 17, 24, 39), LightPanel = Frozen(235, 229, 231, 235),
        DarkSolid = Frozen(255, 17, 24, 39), LightSolid = Frozen(255, 229, 231, 235),
        DarkFocus = Frozen(255, 96, 165, 250), LightFocus = Frozen(255, 37, 99, 235),
        AccentBrush = Frozen(255, 59, 130, 246), AccentSoftBrush = Frozen(64, 59, 130, 246),
        DangerBrush = Frozen(255, 239, 68, 68);

    public static Brush Text => Dark ? DarkText : LightText;
    public static Brush SubText => Dark ? DarkSub : LightSub;
    public static Brush Outline => Dark ? DarkOutline : LightOutline;
    public static Brush Tile => Dark ? DarkTile : LightTile;
    public static Brush TileActive => AccentBrush;
    public static Brush Accent => AccentBrush;
    public static Brush AccentSoft => AccentSoftBrush;
    /// <summary>Translucent card behind toolbars and bubbles.</summary>
    public static Brush Panel => Dark ? DarkPanel : LightPanel;
    public static Brush PanelSolid => Dark ? DarkSolid : LightSolid;
    public static Brush Focus => Dark ? DarkFocus : LightFocus;
    public static Brush Danger => DangerBrush;

    /// <summary>
    /// Sets WPF's Fluent look to the current mode. Setting the mode replaces the previous one, so
    /// calling this after every settings change stacks nothing.
    /// </summary>
#pragma warning disable WPF0001 // ThemeMode is still marked experimental in .NET 10
    public static void ApplyFluent()
    {
        if (Application.Current is { } app) app.ThemeMode = Dark ? ThemeMode.Dark : ThemeMode.Light;
    }
#pragma warning restore WPF0001

    public static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        br.Freeze();
        return br;
    }

    /// <summary>
    /// "#AARRGGBB" (or "#RRGGBB") to a colour. Never throws, as render loops call it: anything
    /// else is transparent.
    /// </summary>
    public static Color Parse(string? argb)
    {
        var s = argb?.Trim().TrimStart('#') ?? "";
        if (s.Length == 6) s = "FF" + s;
        return s.Length == 8 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : Colors.Transparent;
    }

    public static Brush BrushOf(string? argb)
    {
        var c = Parse(argb);
        return Frozen(c.A, c.R, c.G, c.B);
    }

    public static string ToArgb(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Soft drop shadow under cards; a new frozen effect per call.</summary>
    public static Effect Shadow()
    {
        var e = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Color = Colors.Black, Opacity = Dark ? 0.45 : 0.22 };
        e.Freeze();
        return e;
    }
}
