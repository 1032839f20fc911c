namespace DraroNor.Core;

/// <summary>Detects drawn symbols that are instructions wherever they appear. →: a
/// shaft with arrowheads at one or both ends.</summary>
public static class SymbolDetector
{
    public static string? Arrow(IReadOnlyList<IReadOnlyList<Model.Pt>> strokes, double aspect)
    {
        // A shaft with at most two head strokes, so between one and three strokes in all.
        if (strokes.Count is < 1 or > 3) return null;   // → may carry head strokes
        // The shaft is the LONGEST line — a head may be drawn in two strokes.
        var shaft = strokes.Where(s => s.Count >= 2)
            .OrderByDescending(s => Len(s, aspect)).FirstOrDefault();
        if (shaft == null) return null;
        double len = Len(shaft, aspect), chord = Chord(shaft, aspect);   // the stroke on its own
        // A chord-to-length ratio of at least 0.88 means the stroke is nearly straight. For
        // example, a right-angle L with legs 1 and 1 gives 1.41/2 ≈ 0.71, which is rejected.
        if (len < 0.05 || chord / len < 0.88) return null;   // too short or too bent for a shaft
        var arms = strokes.Where(s => !ReferenceEquals(s, shaft)).ToList();
        bool single = strokes.Count == 1;   // a lone line has no head
        var a = shaft[0];
        var z = shaft[^1];
        // dx and dy form the unit direction from the first point to the last. X is scaled by
        // aspect, so a wide page does not tilt angles.
        double dx = (z.X - a.X) * aspect / chord, dy = (z.Y - a.Y) / chord;
        bool atA = false, atZ = false;
        foreach (var s in arms)
        {
            // An ARM is a proper fraction of the shaft — a line the whole length of
            // it is a line, not a head.
            if (s.Count < 2 || Len(s, aspect) > len * 0.7 || Len(s, aspect) < len * 0.1) return null;
            foreach (var (pt, end) in new[] { (a, true), (z, false) })
            {
                double d0 = Math.Sqrt(Math.Pow((s[0].X - pt.X) * aspect, 2) + Math.Pow(s[0].Y - pt.Y, 2));
                double d1 = Math.Sqrt(Math.Pow((s[^1].X - pt.X) * aspect, 2) + Math.Pow(s[^1].Y - pt.Y, 2));
                // An arm ends near a shaft end when one of its endpoints is within 30% of the
                // shaft length from it.
                if (Math.Min(d0, d1) < len * 0.3)
                { if (end) atA = true; else atZ = true; }
            }
        }
        if (single || !atA && !atZ) return null;   // no head at either end is no arrow
        double ang = Math.Atan2(dy, dx) * 180 / Math.PI;
        string Glyph(bool forward)
        {
            double a = forward ? ang : ang + 180;
            // The double modulo brings negative angles from Atan2 into 0–360.
            a = (a % 360 + 360) % 360;
            // Screen Y grows downwards, so 90° points down (↓).
            return a is < 45 or >= 315 ? "→" : a < 135 ? "↓" : a < 225 ? "←" : "↑";
        }
        if (atA && atZ)
            return Math.Abs(dx) > Math.Abs(dy) ? "↔" : "↕";
        // A head near the first point means the arrow points back towards it, so the angle is
        // reversed.
        return atZ ? Glyph(true) : Glyph(false);
    }

    /// <summary>Length of a polyline.</summary>
    private static double Len(IReadOnlyList<Model.Pt> p, double aspect)
    {
        double s = 0;
        for (int i = 1; i < p.Count; i++)
        {
            double dx = (p[i].X - p[i - 1].X) * aspect, dy = p[i].Y - p[i - 1].Y;
            s += Math.Sqrt(dx * dx + dy * dy);
        }
        return s;
    }

    /// <summary>Endpoint-to-endpoint distance: chord ≈ length for a straight stroke.</summary>
    private static double Chord(IReadOnlyList<Model.Pt> p, double aspect)
    {
        double dx = (p[^1].X - p[0].X) * aspect, dy = p[^1].Y - p[0].Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
