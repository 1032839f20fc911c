namespace DraroNor.Core.TextTools;

/// <summary>
/// Pure text-placement geometry: given the "map" (every text line OCR found, with its bounding box and
/// estimated font size, all fractions 0–1 of the frame), place a recreated text block on the body — beside the
/// nearest line on the body's row when it fits there, else centred vertically over the body at the fitting size.
/// </summary>
public static class TextPlace
{
    /// <summary>One OCR text line as a layout-map cell: fractions of the frame (0–1), size = the renderer's
    /// estimated font size for it. Rtl = the line is right-to-left text.</summary>
    public sealed record Line(double X, double Y, double W, double H, double Size, bool Rtl);

    /// <summary>A placed block: origin (fractions of the frame) and the chosen font size.</summary>
    public readonly record struct Placed(double X, double Y, double Size);

    /// <summary>Place at <paramref name="size0"/> (the fallback size, e.g. the body-derived fit): the measured width
    /// (and, for rtl, the ink offset) comes from <paramref name="measure"/>. A nearby line on the body's row is used
    /// as anchor, at its own estimated size unless <paramref name="fixedSize"/> keeps <paramref name="size0"/>;
    /// the block steps past that line when it would overlap it. Otherwise the block is centred vertically on the body,
    /// at the nearby line size closest to <paramref name="size0"/> (or <paramref name="size0"/> itself).</summary>
    public static Placed Place(
        (double X, double Y, double W, double H) ink, (double X, double Y, double W, double H) body, double size0,
        bool rtl, double aspect, IReadOnlyList<Line> lines, Func<double, (double W, double H)> measure, double pad,
        bool fixedSize = false)
    {
        // For right-to-left text the block's left edge is placed so its right edge meets the ink's
        // right edge; left-to-right keeps the ink's left edge.
        double leftAt(double size) => (rtl ? ink.X + ink.W - measure(size).W : ink.X); // rtl: ink offset at layout right edge
        double bcy = body.Y + body.H / 2d;
        // An anchor line must sit within half its height of the body's vertical centre, and unless
        // the size is fixed its size must be within 0.6 to 1.7 times the fallback size.
        var near = lines.Where(t => fixedSize
                    ? Math.Abs(bcy - (t.Y + t.H / 2d)) <= 0.5 * t.H
                    : size0 / t.Size is { } r && r >= 0.6 && r <= 1.7 && Math.Abs(bcy - (t.Y + t.H / 2d)) <= 0.5 * t.H)
            .Select(t => (t, gap: Math.Max(Math.Max(ink.X - (t.X + t.W), t.X - (ink.X + ink.W)), 0d) * aspect))
            .Where(c => c.gap <= 1.5 * c.t.H)
            .OrderBy(c => c.gap).FirstOrDefault();
        if (near.t is not null)
        {
            double s = fixedSize ? size0 : near.t.Size;
            var size = measure(s);
            double cx = leftAt(s), cy = Math.Clamp(near.t.Y + (near.t.H - size.H) / 2d, 0, Math.Max(0, 1d - size.H));
            if (cx < near.t.X + near.t.W && cx + size.W > near.t.X) // text onto its own line: step past it outside
            {
                // The clearance is 0.3 of the font size on a 1080 reference, converted to a width
                // fraction via aspect; the block steps to whichever side of the line the ink
                // centre lies on.
                double clear = 0.3 * s / 1080d / aspect, l = near.t.X + (near.t.Rtl ? pad : 0d), rr = near.t.X + near.t.W - (near.t.Rtl ? 0d : pad);
                cx = ink.X + ink.W / 2d < near.t.X + near.t.W / 2d
                    ? l - clear - size.W + (rtl ? 0d : pad) : rr + clear - (rtl ? pad : 0d);
            }
            // If the anchored position would leave the frame horizontally, placement falls through
            // to the centred fallback.
            if (cx >= 0 && cx + size.W <= 1)
                return new Placed(cx, cy, s);
        }
        // The fallback picks the size of a line within three of its heights of the body centre and
        // within ±33 % of the fallback size, the closest one winning.
        var best = lines.Where(t => Math.Abs(bcy - (t.Y + t.H / 2d)) <= 3d * t.H)
            .Where(t => size0 / t.Size is var r && r >= 0.75 && r <= 1.33) // band estimates may disagree up to ±33 %
            .OrderBy(t => Math.Abs(t.Size - size0))
            .Select(t => (double?)t.Size).FirstOrDefault();
        double s0 = fixedSize ? size0 : (best ?? size0);
        var size0s = measure(s0);
        // Fallback: centred vertically on the body, clamped into the frame.
        return new Placed(Math.Clamp(leftAt(s0), 0d, Math.Max(0, 1d - size0s.W)),
            Math.Clamp(body.Y + (body.H - size0s.H) / 2d, 0, Math.Max(0, 1d - size0s.H)), s0);
    }
}
