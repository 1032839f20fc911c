/*
 * Defines the page geometry and the immutable page objects. Box and Pt are plain value types.
 * PageMath rotates points about a centre and uses the static, mutable Aspect for every call, so
 * Aspect must hold the page's width/height before any rotation or rotated-bounds work. PageObject
 * records never change in place: Moved, Rotated and Scaled each return a new record with
 * transformed points. Stroke is a mutable stroke shape with the same IStrokeLike view as
 * StrokeObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroNor.Core.Model;

public readonly record struct Pt(double X, double Y);

public readonly record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    public Box Union(Box o)
    {
        double x = Math.Min(X, o.X), y = Math.Min(Y, o.Y);
        // Takes the smaller origin and the larger far edge, so Box(0,0,2,2) with Box(1,1,3,3)
        // gives (0,0,4,4).
        return new(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
    }
    /// <summary>
    /// The tests are strict, so boxes that only share an edge do not intersect.
    /// </summary>
    public bool Intersects(Box o) => X < o.Right && Right > o.X && Y < o.Bottom && Bottom > o.Y;
    /// <summary>
    /// The tests are inclusive, so a point on the edge counts as inside.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
    /// <summary>
    /// Every side moves out by dx or dy, so the width grows by 2*dx. Negative values shrink the
    /// box.
    /// </summary>
    public Box Inflate(double dx, double dy) => new(X - dx, Y - dy, W + 2 * dx, H + 2 * dy);
}

/// <summary>
/// ページ座標の幾何計算。<see cref="Aspect"/> はページの幅/高さ。
/// </summary>
public static class PageMath
{
    /// <summary>ページの 幅 :高さ。非正方ページ対応。</summary>
    public static double Aspect = 1.0;

    /// <summary>回転。ページは非正方なので座標の縦横をこの係数で合わせてから回す（さもないと円が楕円になる）。</summary>
    public static Pt Rotate(Pt p, double deg, double cx, double cy)
    {
        double r = deg * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
        // X is scaled up before rotating and scaled back afterwards. With Aspect=2, centre (0,0),
        // p=(1,0) and 90°, dx=2 and the result is (0,2).
        double dx = (p.X - cx) * Aspect, dy = p.Y - cy;   // 見た目の空間へ
        return new(cx + (dx * cos - dy * sin) / Aspect, cy + dx * sin + dy * cos);
    }

    /// <summary>図形の回転外接。</summary>
    public static Box RotatedBounds(double x, double y, double w, double h, double deg)
    {
        // Near-zero angles skip the trigonometry and return the box unchanged.
        if (Math.Abs(deg) < 1e-6) return new Box(x, y, w, h);
        double cx = x + w / 2, cy = y + h / 2;
        var pts = new[] { new Pt(x, y), new Pt(x + w, y), new Pt(x + w, y + h), new Pt(x, y + h) }
            .Select(p => Rotate(p, deg, cx, cy)).ToArray();
        // Takes the axis-aligned box around the four rotated corners, which is larger than the
        // shape for most angles.
        return new Box(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X) - pts.Min(p => p.X),
                       pts.Max(p => p.Y) - pts.Min(p => p.Y));
    }

    /// <summary>点が回転した矩形内部か(元図形の座標系へ戻して判定)。</summary>
    public static bool InRotatedRect(Pt p, double x, double y, double w, double h, double deg)
    {
        // Rotates the point back by -deg about the rectangle's centre, so a plain inclusive box
        // test works.
        var q = Math.Abs(deg) < 1e-6 ? p : Rotate(p, -deg, x + w / 2, y + h / 2);
        return q.X >= x && q.X <= x + w && q.Y >= y && q.Y <= y + h;
    }
}

/// <summary>ページ上の自由線。</summary>
public sealed class Stroke : IStrokeLike
{
    /// <summary>
    /// Exposes the mutable list through the interface as read-only.
    /// </summary>
    IReadOnlyList<Pt> IStrokeLike.Points => Points;
    public ToolKind Tool { get; set; }
    public string Color { get; set; } = "#FFFFFFFF";
    /// <summary>ページ上の太さ。</summary>
    public double Width { get; set; } = 4.0;
    public List<Pt> Points { get; set; } = new();
    public string? Shape { get; set; }
}

public abstract record PageObject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public bool Locked { get; init; }
    public abstract Box Bounds { get; }
    public virtual bool ContainsPoint(Pt p) => Bounds.Contains(p.X, p.Y);
    /// <summary>
    /// The with-expression changes only Id, so the copy shares the Points array. The transforms
    /// below build new arrays.
    /// </summary>
    public PageObject Duplicate() => this with { Id = Guid.NewGuid() };
    public abstract PageObject Moved(double dx, double dy);
    public abstract PageObject Rotated(double deg, double cx, double cy);
    public abstract PageObject Scaled(double sx, double sy, double ox, double oy);
}

public sealed record StrokeObj : PageObject, IStrokeLike
{
    public string Color { get; init; } = "#FFFFFFFF";
    public double Width { get; init; } = 4.0;
    public ToolKind Tool { get; init; }
    public Pt[] Points { get; init; } = Array.Empty<Pt>();
    public string? Shape { get; init; }
    IReadOnlyList<Pt> IStrokeLike.Points => Points;
    public override Box Bounds
    {
        get
        {
            // An empty stroke reports a zero-size box at the origin.
            if (Points.Length == 0) return new(0, 0, 0, 0);
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in Points) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
            return new(minX, minY, maxX - minX, maxY - minY);
        }
    }
    public override PageObject Moved(double dx, double dy) => this with { Points = Points.Select(p => new Pt(p.X + dx, p.Y + dy)).ToArray() };
    public override PageObject Rotated(double deg, double cx, double cy) => this with { Points = Points.Select(p => PageMath.Rotate(p, deg, cx, cy)).ToArray() };
    /// <summary>
    /// Scales about (ox,oy). With ox=10 and sx=2, X=15 becomes 20. Width is not scaled.
    /// </summary>
    public override PageObject Scaled(double sx, double sy, double ox, double oy) => this with { Points = Points.Select(p => new Pt(ox + (p.X - ox) * sx, oy + (p.Y - oy) * sy)).ToArray() };
}
