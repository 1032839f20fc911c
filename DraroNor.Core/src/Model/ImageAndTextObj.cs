/*
 * Defines two immutable page objects, an image and a text box, each placed by a top-left corner, a
 * size and a rotation in degrees. Bounds and hit tests pass those five values to PageMath. Every
 * transform returns a modified copy through a with-expression instead of changing the instance.
 */
namespace DraroNor.Core.Model;

public sealed record ImageObj : PageObject
{
    public string AssetId { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public double W { get; init; } = 1;
    public double H { get; init; } = 1;
    public bool IsBackground { get; init; }
    public double Rotation { get; init; }

    public override Box Bounds => PageMath.RotatedBounds(X, Y, W, H, Rotation);
    public override bool ContainsPoint(Pt p) => PageMath.InRotatedRect(p, X, Y, W, H, Rotation);
    public override PageObject Moved(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
    /// <summary>
    /// Rotates the centre about (cx, cy) and rebuilds the corner around it, so the size stays the
    /// same. The angle is wrapped into [0, 360): for example, 350 + 20 gives 10, and 0 - 30 gives
    /// 330.
    /// </summary>
    public override PageObject Rotated(double deg, double cx, double cy)
    {
        var c = PageMath.Rotate(new Pt(X + W / 2, Y + H / 2), deg, cx, cy);
        return this with { X = c.X - W / 2, Y = c.Y - H / 2, Rotation = ((Rotation + deg) % 360 + 360) % 360 };
    }
    /// <summary>
    /// Scales the corner's offset from the origin (ox, oy) together with the size, so the object
    /// stays anchored to that origin.
    /// </summary>
    public override PageObject Scaled(double sx, double sy, double ox, double oy) =>
        this with { X = ox + (X - ox) * sx, Y = oy + (Y - oy) * sy, W = W * sx, H = H * sy };
}

public sealed record TextObj : PageObject
{
    public string Text { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public double W { get; init; } = 0.25;
    public double H { get; init; } = 0.12;
    public string Color { get; init; } = "#FFFFFFFF";
    public double FontSize { get; init; } = 28;
    public bool Sticky { get; init; }
    public string Fill { get; init; } = "#FFFFE680";
    public double Rotation { get; init; }

    public override Box Bounds => PageMath.RotatedBounds(X, Y, W, H, Rotation);
    public override bool ContainsPoint(Pt p) => PageMath.InRotatedRect(p, X, Y, W, H, Rotation);
    public override PageObject Moved(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
    public override PageObject Rotated(double deg, double cx, double cy)
    {
        var c = PageMath.Rotate(new Pt(X + W / 2, Y + H / 2), deg, cx, cy);
        return this with { X = c.X - W / 2, Y = c.Y - H / 2, Rotation = ((Rotation + deg) % 360 + 360) % 360 };
    }
    /// <summary>
    /// Font size follows the mean of the two factors, with a floor of 8: 28 scaled by 0.5 and 0.5
    /// becomes 14, and scaled by 0.1 and 0.1 it becomes 8.
    /// </summary>
    public override PageObject Scaled(double sx, double sy, double ox, double oy) =>
        this with { X = ox + (X - ox) * sx, Y = oy + (Y - oy) * sy, W = W * sx, H = H * sy, FontSize = Math.Max(8, FontSize * (sx + sy) / 2) };
}
