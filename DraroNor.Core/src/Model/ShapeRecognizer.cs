/*
 * Classifies one freehand stroke as a star, arrow, line, arc, circle, ellipse, triangle,
 * rectangle, quad or polygon using geometric heuristics, and returns the ideal outline under a
 * shape id, or null when nothing fits. Recognize scales x into physical space and resamples to 96
 * evenly spaced points. On large enough strokes it first tries the star and arrow detectors.
 * Otherwise it sends the stroke to the open branch (line or arc) or the closed branch (ellipse
 * versus polygon), chosen by how far apart the ends are relative to the path length. RDP
 * simplification supplies candidate vertices at several tolerances, and least-squares line, circle
 * and covariance-ellipse fits supply the ideal geometry. Results are mapped back by dividing x by
 * the aspect, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroNor.Core.Model;

/// <summary>
/// Local, offline freehand/shape recognizer (the "hand-drawn then corrected" renderer).
///
/// Coordinate-system note: base units can be anisotropic, so the engine runs in PHYSICAL
/// space (base x scaled by <c>aspect</c>), where a drawn circle is round again, and maps its
/// output back to base space (x / aspect). <c>aspect = 1</c> means base space is already
/// isotropic.
///
/// Heuristics ONLY (no model/net). Returns base-space points of a recognized outline, or
/// null → caller keeps the normalized polyline. Ids here MUST match <see cref="ShapeGallery"/>.
/// </summary>
public static class ShapeRecognizer
{
    /// <summary>
    /// Number of points every stroke is resampled to, so thresholds that count or average points
    /// behave the same whatever the input sampling density.
    /// </summary>
    private const int N = 96;
    /// <summary>
    /// Inner-vertex radius of the rebuilt star as a fraction of the mean tip radius, applied in
    /// PentaFrom.
    /// </summary>
    private const double StarInner = 0.382;

    /// <summary>
    /// Returns null when the stroke is too small or no detector accepts it. A stroke accepted as
    /// star or arrow never reaches the open/closed tests. aspect multiplies x on entry and divides
    /// it on exit, so it must be non-zero.
    /// </summary>
    public static RecognizedShape? Recognize(IReadOnlyList<Pt> pts, double aspect)
    {
        // Fewer than six raw points are rejected before any geometry is measured.
        if (pts.Count < 6) return null;
        // BASE → physical: x stretched by aspect.
        var r0 = pts.Select(q => new Pt(q.X * aspect, q.Y)).ToList();
        // Length and bounding-box diagonal are measured in physical units, and every later
        // threshold is either absolute in these units or a fraction of diag or len.
        double len = PathLength(r0);
        var bb = BBox(r0);
        double diag = Math.Sqrt(bb.W * bb.W + bb.H * bb.H);
        // Example: a dot spread over a 0.02 by 0.01 box has diag ≈ 0.022 and is handed back to the
        // caller.
        if (diag < 0.03 || len < 0.05) return null;   // tap / jitter → caller
        // Resampling by arc length spaces points equally, so averages over points weight each part
        // of the outline by its length, not by how slowly it was drawn.
        List<Pt> r = Resample(r0, N);
        // chord/len separates open from closed strokes: near 0 for a loop that returns to its
        // start, 1 for a straight stroke, about 0.64 for a half circle of radius 1 (chord 2,
        // length π).
        double chord = Dist(r[0], r[^1]);

        // Star and arrow detection rely on corners resolvable at their RDP tolerances, so strokes
        // with diag below 0.1 skip them.
        if (diag >= 0.1)
        {
            // PentaFrom returns eleven points, the last repeating the first, still in physical
            // space.
            var star = TryStar(r, len, diag);
            if (star != null)
            {
                return new RecognizedShape("star",
                    star.Select(p => new Pt(p.X / aspect, p.Y)).ToArray());
            }

            // TryArrow yields only the shaft endpoints, not an outline.
            var arrow = TryArrow(r, len, diag);
            if (arrow != null)
            {
                var (from, to) = arrow.Value;
                // Endpoints mapped back by 1/aspect; the gallery builds the outline.
                return new RecognizedShape("arrow", ShapeGallery.Outline("arrow",
                    new Pt(from.X / aspect, from.Y), new Pt(to.X / aspect, to.Y), aspect));
            }
        }

        string name;
        List<Pt>? vertices;
        // More than a quarter of the path length between the ends counts as open.
        if (chord / len > 0.25)
        {
            (name, vertices) = Open(r, len, chord, diag);
        }
        else
        {
            (name, vertices) = Closed(r, diag);
        }

        // Output back-map: physical → base = (x/aspect, y).
        return vertices == null ? null : new RecognizedShape(name,
            vertices.Select(p => new Pt(p.X / aspect, p.Y)).ToArray());
    }

    // ---------------------------------------------------------------- OPEN

    private static (string Name, List<Pt>? V) Open(List<Pt> r, double len, double chord, double diag)
    {
        // Line test: ends nearly as far apart as the path is long, and no resampled point more
        // than 6% of the chord off the end-to-end line.
        if (chord / len > 0.94 && MaxDeviation(r) / chord < 0.06)
        {
            // The start point is kept and only the end is snapped, so the line keeps its length.
            var a = SnapAngle(r[0], r[^1]);
            return ("line", new List<Pt> { r[0], a });
        }

        // Accepted when the RMS radial deviation of the algebraic fit is under 5.5% of the radius;
        // the 0.02 floor rejects tiny circles.
        var (c, rad, dev) = FitCircle(r);
        if (rad > 0 && dev / rad < 0.055 && rad < 3.5 * diag && rad > 0.02)   // radius cap: nearly straight strokes fit huge circles
        {
            // The sweep is accumulated from the start angle with each step wrapped into [-π, π],
            // so crossing the atan2 seam at ±π does not add a full turn; its sign records the
            // drawing direction.
            double a0 = Math.Atan2(r[0].Y - c.Y, r[0].X - c.X);
            double sweep = 0;
            double last = a0;
            foreach (var q in r.Skip(1))
            {
                double a = Math.Atan2(q.Y - c.Y, q.X - c.X);
                double d = a - last;
                while (d > Math.PI) d -= 2 * Math.PI;
                while (d < -Math.PI) d += 2 * Math.PI;
                sweep += d;
                last = a;
            }

            // Accepted sweeps run from about 26° to 332°; smaller bends and nearly full loops fall
            // through to null.
            if (Math.Abs(sweep) > 0.45 && Math.Abs(sweep) < 5.8)
            {
                // ARC: sample the fitted circle over the drawn sweep.
                var arc = Enumerable.Range(0, 49).Select(i =>
                {
                    // 49 samples span 48 equal angular steps from a0 to a0 + sweep, so the arc
                    // ends lie on the fitted circle at the drawn angles rather than at the drawn
                    // points.
                    double a = a0 + sweep * i / 48;
                    return new Pt(c.X + rad * Math.Cos(a), c.Y + rad * Math.Sin(a));
                }).ToList();
                return ("arc", arc);
            }
        }

        // An empty name with null vertices makes Recognize return null.
        return ("", null);
    }

    // ---------------------------------------------------------------- CLOSED

    private static (string Name, List<Pt>? V) Closed(List<Pt> r, double diag)
    {
        // Second moments of the resampled points about their centroid; theta is the principal-axis
        // angle obtained from them.
        var ctr = new Pt(r.Average(p => p.X), r.Average(p => p.Y));
        double sxx = r.Average(p => (p.X - ctr.X) * (p.X - ctr.X));
        double syy = r.Average(p => (p.Y - ctr.Y) * (p.Y - ctr.Y));
        double sxy = r.Average(p => (p.X - ctr.X) * (p.Y - ctr.Y));
        double theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        double trace = sxx + syy, det = sxx * syy - sxy * sxy;
        // Eigenvalues of the covariance from trace and determinant; the square root argument is
        // clamped at 0 against rounding, and l2 is floored so b is never zero.
        double halfGap = Math.Sqrt(Math.Max(0, trace * trace / 4 - det));
        double l1 = trace / 2 + halfGap, l2 = Math.Max(1e-9, trace / 2 - halfGap);
        // For points spread evenly round a circle of radius R each axis variance is R²/2, so
        // sqrt(2·l) recovers R; for an ellipse the same scaling approximates the semi-axes.
        double a = Math.Sqrt(2 * l1), b = Math.Sqrt(2 * l2);
        double ct = Math.Cos(theta), st = Math.Sin(theta);
        // Each point is rotated into the ellipse frame; its normalized radius minus 1 is a
        // relative radial error, scaled by the mean semi-axis into a distance and divided by diag
        // so it can be compared with polyScore.
        double meanErr = r.Average(p =>
        {
            double x = p.X - ctr.X, y = p.Y - ctr.Y;
            double xl = x * ct + y * st, yl = -x * st + y * ct;
            return Math.Abs(Math.Sqrt(xl * xl / (a * a) + yl * yl / (b * b)) - 1) * (a + b) / 2 / diag;
        });

        // Only 3 to 8 corners are scored; otherwise polyScore stays at MaxValue and polyGood is
        // false.
        var verts = Corners(r, diag);
        double polyScore = double.MaxValue;
        List<Pt>? refv = null;
        if (verts != null && verts.Count >= 3 && verts.Count <= 8)
        {
            // Refine may move corners to edge-line intersections; when it returns null the RDP
            // corners are scored unchanged.
            refv = Refine(r, verts) ?? verts;
            polyScore = r.Average(p => DistToPolygon(p, refv)) / diag;
        }

        // Winding is measured round the centroid and unwrapped like the arc sweep, so a single
        // closed loop totals about 2π while a double loop or a C shape does not.
        double winding = 0, prev = Math.Atan2(r[0].Y - ctr.Y, r[0].X - ctr.X);
        foreach (var q in r.Skip(1))
        {
            double a2 = Math.Atan2(q.Y - ctr.Y, q.X - ctr.X);
            double d = a2 - prev;
            while (d > Math.PI) d -= 2 * Math.PI;
            while (d < -Math.PI) d += 2 * Math.PI;
            winding += d;
            prev = a2;
        }
        bool wholeTurn = Math.Abs(winding) is > 5.0 and < 7.8;   // ~2π: the stroke winds once around its centre
        double perim = PathLength(r);
        // For a = b = R this gives π(6R − 4R) = 2πR, the circle circumference.
        double ePerim = Math.PI * (3 * (a + b) - Math.Sqrt((3 * a + b) * (a + 3 * b)));   // Ramanujan
        // Effective bounds are 0.63 to 1.95 times the ellipse perimeter; for a fitted circle of
        // radius 1 (ePerim ≈ 6.28) drawn lengths from about 3.96 to 12.25 pass.
        bool perimeterFits = perim > 0.7 * ePerim * 0.9 && perim < 1.5 * ePerim * 1.3;
        if (!wholeTurn || !perimeterFits) return ("", null);

        bool polyGood = refv != null && polyScore < 0.032;
        bool ellipseGood = meanErr < 0.075;
        // A polygon beats an acceptable ellipse when, with three or four corners, its error is at
        // most 1.15 times the ellipse error, and with five or more only below 0.7 times. Example:
        // polyScore 0.02 against meanErr 0.018 wins for a quad (0.02 ≤ 0.0207) but loses for a
        // hexagon.
        if (polyGood && (!ellipseGood || (refv!.Count <= 4 ? polyScore <= meanErr * 1.15 : polyScore < meanErr * 0.7)))
        {
            return Polygon(refv!);
        }

        if (ellipseGood)
        {
            return Ellipse(ctr, theta, a, b);
        }

        return ("", null);
    }

    private static (string Name, List<Pt>? V) Ellipse(Pt c, double theta, double a, double b)
    {
        // Semi-axes within 12% of each other become a circle of their mean; a = 1.0, b = 0.9 gives
        // 0.1 < 0.12 and radius 0.95.
        if (Math.Abs(a - b) / Math.Max(a, b) < 0.12)
        {
            double rad = (a + b) / 2;
            // 73 samples over 72 steps; the last equals the first, closing the ring.
            return ("circle", Enumerable.Range(0, 73).Select(i =>
            {
                double g = 2 * Math.PI * i / 72;
                return new Pt(c.X + rad * Math.Cos(g), c.Y + rad * Math.Sin(g));
            }).ToList());
        }

        // A nearly axis-aligned ellipse snaps to the axes; otherwise the fitted rotation is
        // kept and labelled "ellipse-rot".
        double th = theta * 180 / Math.PI % 180;
        // C# % keeps the dividend's sign and theta lies in (−90°, 90°], so a negative th is moved
        // into [0°, 180°).
        if (th < 0) th += 180;
        bool axisAligned = th < 7 || th > 173 || Math.Abs(th - 90) < 7;
        if (axisAligned)
        {
            // When the major axis is near vertical the axes swap so theta can be 0; th = 88°, a =
            // 2, b = 1 becomes a = 1 along x and b = 2 along y.
            if (Math.Abs(th - 90) < 7) (a, b) = (b, a);
            theta = 0;
        }

        double ct = Math.Cos(theta), st = Math.Sin(theta);
        var pts = Enumerable.Range(0, 73).Select(i =>
        {
            double g = 2 * Math.PI * i / 72, ex = a * Math.Cos(g), ey = b * Math.Sin(g);
            return new Pt(c.X + ex * ct - ey * st, c.Y + ex * st + ey * ct);
        }).ToList();
        return (axisAligned ? "ellipse" : "ellipse-rot", pts);
    }

    private static (string Name, List<Pt>? V) Polygon(List<Pt> v)
    {
        int n = v.Count;
        // Side i runs from v[i] to v[i+1] with wrap-around, so for a quad sides are v0v1, v1v2,
        // v2v3, v3v0.
        var sides = Enumerable.Range(0, n).Select(i => Dist(v[i], v[(i + 1) % n])).ToArray();
        double mean = sides.Average();

        if (n == 3)
        {
            var tri = new List<Pt>(v);
            // Each side must be within 11% of the mean; sides 1.0, 1.05 and 0.95 pass.
            if (sides.All(s => Math.Abs(s - mean) / mean < 0.11))
            {
                // Equilateral ONLY when the drawn sides agree.
                var triCen = new Pt(v.Average(p => p.X), v.Average(p => p.Y));
                // A regular triangle's circumradius is side/√3; the rotation keeps v[0]'s
                // direction from the centroid.
                double rad = mean / Math.Sqrt(3), a0 = Math.Atan2(v[0].Y - triCen.Y, v[0].X - triCen.X);
                tri = Enumerable.Range(0, 3).Select(i => new Pt(triCen.X + rad * Math.Cos(a0 + 2 * Math.PI * i / 3),
                    triCen.Y + rad * Math.Sin(a0 + 2 * Math.PI * i / 3))).ToList();
            }
            else
            {
                // RIGHT triangle: at the corner whose vertex angle is ≈90°, the second leg is
                // rebuilt exactly perpendicular to the first, keeping its length and side.
                for (int i = 0; i < 3; i++)
                {
                    var p0 = v[i];
                    var p1 = v[(i + 1) % 3];
                    var p2 = v[(i + 2) % 3];
                    // Angle(p1, p0, p2) is the angle at p0; the break means only the first corner
                    // within 9° of a right angle is squared.
                    if (Math.Abs(Angle(p1, p0, p2) * 180 / Math.PI - 90) < 9)
                    {
                        double dx = p1.X - p0.X;
                        double dy = p1.Y - p0.Y;
                        double l = Math.Sqrt(dx * dx + dy * dy);
                        double ux = -dy / l, uy = dx / l;   // left normal of the held leg p0→p1
                        double len = Dist(p0, p2);
                        // sign keeps the rebuilt vertex on the same side of p0→p1 as the drawn p2.
                        double sign = ((p2.X - p0.X) * ux + (p2.Y - p0.Y) * uy) >= 0 ? 1 : -1;
                        tri[(i + 2) % 3] = new Pt(p0.X + sign * ux * len, p0.Y + sign * uy * len);
                        break;
                    }
                }
            }

            // The triangle comes back as a closed ring of four points.
            tri.Add(tri[0]);
            return ("triangle", tri);
        }

        if (n == 4)
        {
            // Right-angle corners + roughly matching opposite sides → rectangle, snapped to
            // the axes when its edges are within 7° of them.
            bool rightAngles = Enumerable.Range(0, 4).All(i => Math.Abs(Angle(v[(i + 3) % 4], v[i], v[(i + 1) % 4]) * 180 / Math.PI - 90) < 16);
            // Each pair of opposite sides must differ by less than 22% of the longer one.
            bool opp = Math.Abs(sides[0] - sides[2]) / Math.Max(sides[0], sides[2]) < 0.22 && Math.Abs(sides[1] - sides[3]) / Math.Max(sides[1], sides[3]) < 0.22;
            if (rightAngles && opp)
            {
                var ctr = new Pt(v.Average(p => p.X), v.Average(p => p.Y));
                // Edge direction estimated from the vertex geometry.
                double dirx = (v[1].X - v[0].X + (v[2].X - v[3].X)) / 2;
                double diry = (v[1].Y - v[0].Y + (v[2].Y - v[3].Y)) / 2;
                double w = (sides[0] + sides[2]) / 2, h = (sides[1] + sides[3]) / 2;
                double ang = Math.Atan2(diry, dirx);
                // The edge direction folded into [0°, 180°).
                double axisDev = Math.Abs((((ang * 180 / Math.PI) % 180) + 180) % 180);
                if (axisDev > 45 && axisDev < 135) { (w, h) = (h, w); ang += Math.PI / 2; }   // edge closer to vertical → turn a quarter
                double deg = (((ang * 180 / Math.PI) % 180) + 180) % 180;
                // deg now lies in (−90°, 90°], and within 7° of an axis the angle is snapped
                // exactly.
                if (deg > 90) deg -= 180;   // [-90,90]
                if (Math.Abs(deg) < 7)
                {
                    ang = 0;
                }
                else if (Math.Abs(Math.Abs(deg) - 90) < 7)
                {
                    ang = Math.PI / 2;
                }

                // Sides within 12% of each other are equalized into a square.
                if (Math.Abs(w - h) / Math.Max(w, h) < 0.12) w = h = (w + h) / 2;
                var frame = new Frame { Center = ctr, CosA = Math.Cos(ang), SinA = Math.Sin(ang) };
                // Corners are built around the origin, then rotated by ang and moved to the
                // centroid; the fifth point closes the ring.
                var rect = new List<Pt> { ToWorld(-w / 2, -h / 2, ref frame), ToWorld(w / 2, -h / 2, ref frame), ToWorld(w / 2, h / 2, ref frame), ToWorld(-w / 2, h / 2, ref frame) };
                rect.Add(rect[0]);
                // After snapping, an axis-aligned angle has sine or cosine at zero, which selects
                // the plain name.
                return (Math.Abs(Math.Sin(ang)) < 1e-6 || Math.Abs(Math.Cos(ang)) < 1e-6 ? "rectangle" : "rectangle-rot", rect);
            }

            // Not a rectangle → a general quad: keep the freehand vertices, close the ring.
            var poly = new List<Pt>(v) { v[0] };
            return ("quad", poly);
        }

        // Regular polygon when side lengths and centre distances are both even enough;
        // otherwise keep the drawn vertices.
        var cen = new Pt(v.Average(p => p.X), v.Average(p => p.Y));
        var radii = v.Select(p => Dist(p, cen)).ToArray();
        double rm = radii.Average();
        double sideSpread = Math.Sqrt(sides.Select(s => (s - mean) * (s - mean)).Average()) / mean;
        // Both spreads are coefficients of variation (RMS deviation divided by the mean), of side
        // lengths and of centroid distances.
        double radiusSpread = Math.Sqrt(radii.Select(x => (x - rm) * (x - rm)).Average()) / rm;
        if (sideSpread < 0.2 && radiusSpread < 0.16)
        {
            double a0 = Math.Atan2(v[0].Y - cen.Y, v[0].X - cen.X);
            // Vertices sit on the mean radius at n equal angular steps starting from v[0]'s
            // direction, with angles increasing whatever the drawing order.
            var o = Enumerable.Range(0, n).Select(i => new Pt(cen.X + rm * Math.Cos(a0 + 2 * Math.PI * i / n), cen.Y + rm * Math.Sin(a0 + 2 * Math.PI * i / n))).ToList();
            o.Add(o[0]);
            return ("polygon", o);
        }

        // Uneven figures keep their drawn vertices, still named polygon.
        var ring = new List<Pt>(v) { v[0] };
        return ("polygon", ring);
    }

    /// <summary>
    /// Tolerances run from fine to coarse; a result with 3 or 4 corners is taken at once, while 5
    /// to 8 keep being replaced by coarser tries, so the last valid count wins; null if no
    /// tolerance yields 3 to 8.
    /// </summary>
    private static List<Pt>? Corners(List<Pt> r, double diag)
    {
        // With the start appended the top-level RDP chord is degenerate, and DistToLine then
        // measures distance from the start, so the first split lands on the point farthest from
        // where the stroke began.
        var closed = new List<Pt>(r) { r[0] };
        List<Pt>? best = null;
        foreach (double eps in new[] { 0.03, 0.045, 0.06, 0.08, 0.11 })
        {
            var keep = RdpIdx(closed, 0, closed.Count - 1, eps * diag);
            keep.Sort();
            var v = keep.Select(i => closed[i]).ToList();
            if (v.Count > 1 && Dist(v[0], v[^1]) < 0.14 * diag) v.RemoveAt(v.Count - 1);   // close at the 0.14 gap
            // A vertex over 160° lies on a nearly straight edge; one is removed per pass and the
            // scan restarts because removal changes its neighbours' angles; at least three remain.
            bool merged = true;
            while (merged && v.Count > 3)
            {
                merged = false;
                for (int i = 0; i < v.Count; i++)
                {
                    double ang = Angle(v[(i + v.Count - 1) % v.Count], v[i], v[(i + 1) % v.Count]);
                    if (ang * 180 / Math.PI > 160)
                    {
                        v.RemoveAt(i);
                        merged = true;
                        break;
                    }
                }
            }

            // Neighbouring corners within 10% of diag then collapse into one.
            v = Merge(v, 0.1 * diag);
            int m = v.Count;
            if (m >= 3 && m <= 8)
            {
                best = v;
                if (v.Count <= 4) break;
            }
        }
        return best;
    }

    /// <summary>
    /// Recursive RDP returning kept indices from s to e in ascending order; the split index ends
    /// the left half and starts the right one, so the right half's first entry is skipped.
    /// </summary>
    private static List<int> RdpIdx(List<Pt> p, int s, int e, double eps)
    {
        double dmax = 0;
        int idx = -1;
        for (int i = s + 1; i < e; i++)
        {
            double d = DistToLine(p[i], p[s], p[e]);
            if (d > dmax) { dmax = d; idx = i; }
        }

        // With no interior point (e = s + 1) or all within eps, only the two ends are kept.
        if (idx < 0 || dmax <= eps) return new List<int> { s, e };
        var left = RdpIdx(p, s, idx, eps);
        var right = RdpIdx(p, idx, e, eps);
        left.AddRange(right.Skip(1));
        return left;
    }

    /// <summary>
    /// Drops each point within tol of the last kept one, then trims the tail while it is within tol
    /// of the first, treating the list as a ring; a non-empty input keeps at least one point.
    /// </summary>
    private static List<Pt> Merge(List<Pt> v, double tol)
    {
        var output = new List<Pt>();
        foreach (var q in v)
        {
            if (output.Count == 0 || Dist(output[^1], q) > tol) output.Add(q);
        }

        while (output.Count > 1 && Dist(output[0], output[^1]) <= tol) output.RemoveAt(output.Count - 1);
        return output;
    }

    /// <summary>
    /// Each edge between consecutive corners gets a least-squares line, and each corner becomes the
    /// crossing of its two edge lines; null when any edge has too few samples.
    /// </summary>
    private static List<Pt>? Refine(List<Pt> r, List<Pt> v)
    {
        int n = v.Count;
        var lines = new List<(Pt C, Pt U)>();
        // Each corner maps to its nearest resampled index; the corners are in stroke order, so
        // walking forward with wrap-around covers the edge to the next corner.
        var nearest = v.Select(c => Enumerable.Range(0, r.Count).OrderBy(i => Dist(r[i], c)).First()).ToArray();
        for (int i = 0; i < n; i++)
        {
            var path = new List<Pt>();
            for (int k = nearest[i]; k != nearest[(i + 1) % n]; k = (k + 1) % r.Count)
            {
                path.Add(r[k]);
                // Stops the walk after one full lap.
                if (path.Count > r.Count) break;
            }

            path.Add(r[nearest[(i + 1) % n]]);
            // If two corners map to the same index the path holds one point and refinement is
            // abandoned.
            if (path.Count < 6) return null;
            // 15% is trimmed from each end, at least one point, so rounded corners do not tilt the
            // edge line; a 20-point edge keeps indices 3 to 16, 14 points.
            int cut = Math.Max(1, (int)(path.Count * 0.15));
            var fit = path.Skip(cut).Take(path.Count - 2 * cut).ToList();
            if (fit.Count < 3) return null;
            lines.Add(FitLine(fit));
        }

        var corners = new List<Pt>();
        for (int i = 0; i < n; i++)
        {
            var pt = Intersect(lines[(i + n - 1) % n], lines[i]);
            // The drawn corner is kept when the lines are near parallel or the crossing lies
            // farther from it than 35% of its longer adjacent side.
            if (pt == null || Dist(pt.Value, v[i]) > 0.35 * Math.Max(Dist(v[i], v[(i + 1) % n]), Dist(v[i], v[(i + n - 1) % n])))
                corners.Add(v[i]);
            else corners.Add(pt.Value);
        }

        return corners;
    }

    /// <summary>
    /// Total least-squares line: centroid plus unit direction of the principal axis, by the same
    /// closed form as the ellipse angle in Closed.
    /// </summary>
    private static (Pt C, Pt U) FitLine(List<Pt> pts)
    {
        var c = new Pt(pts.Average(p => p.X), pts.Average(p => p.Y));
        double sxx = pts.Sum(p => (p.X - c.X) * (p.X - c.X));
        double syy = pts.Sum(p => (p.Y - c.Y) * (p.Y - c.Y));
        double sxy = pts.Sum(p => (p.X - c.X) * (p.Y - c.Y));
        double th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        return (c, new Pt(Math.Cos(th), Math.Sin(th)));
    }

    /// <summary>
    /// Crossing of two point-and-direction lines; den is the sine of the angle between them, and
    /// below 0.17 (roughly 10°) the result is null.
    /// </summary>
    private static Pt? Intersect((Pt C, Pt U) a, (Pt C, Pt U) b)
    {
        double den = a.U.X * b.U.Y - a.U.Y * b.U.X;
        if (Math.Abs(den) < 0.17) return null;
        // t places a.C + t·a.U on line b, solved with 2D cross products against b.U.
        double t = ((b.C.X - a.C.X) * b.U.Y - (b.C.Y - a.C.Y) * b.U.X) / den;
        return new Pt(a.C.X + t * a.U.X, a.C.Y + t * a.U.Y);
    }

    // ---------------------------------------------------------------- geometry helpers

    private static double Dist(Pt a, Pt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    /// <summary>
    /// Sum of segment lengths; zero for fewer than two points.
    /// </summary>
    private static double PathLength(IReadOnlyList<Pt> p) { double L = 0; for (int i = 1; i < p.Count; i++) L += Dist(p[i - 1], p[i]); return L; }
    private static Box BBox(IReadOnlyList<Pt> p) => new(p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X) - p.Min(q => q.X), p.Max(q => q.Y) - p.Min(q => q.Y));
    /// <summary>
    /// Angle at v between the rays to a and b, in [0, π]; the floored denominator and clamped
    /// cosine keep repeated points or rounding from producing NaN.
    /// </summary>
    private static double Angle(Pt a, Pt v, Pt b) { double ax = a.X - v.X, ay = a.Y - v.Y, bx = b.X - v.X, by = b.Y - v.Y; return Math.Acos(Math.Clamp((ax * bx + ay * by) / Math.Max(1e-12, Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by)), -1, 1)); }
    /// <summary>
    /// Perpendicular distance to the infinite line through a and b, or the distance to a when they
    /// coincide.
    /// </summary>
    private static double DistToLine(Pt p, Pt a, Pt b) { double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy); if (l < 1e-9) return Dist(p, a); return Math.Abs(dy * (p.X - a.X) - dx * (p.Y - a.Y)) / l; }
    /// <summary>
    /// Distance to the nearest point of the segment, its projection parameter clamped to [0, 1].
    /// </summary>
    private static double DistToSegment(Pt p, Pt a, Pt b) { double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy; if (l2 == 0) return Dist(p, a); double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1); return Dist(p, new Pt(a.X + t * dx, a.Y + t * dy)); }
    /// <summary>
    /// v is treated as a closed ring, including the edge from the last vertex back to the first.
    /// </summary>
    private static double DistToPolygon(Pt p, List<Pt> v) { double best = double.MaxValue; for (int i = 0; i < v.Count; i++) best = Math.Min(best, DistToSegment(p, v[i], v[(i + 1) % v.Count])); return best; }
    /// <summary>
    /// Coinciding ends give MaxValue, so a closed loop cannot pass the line test.
    /// </summary>
    private static double MaxDeviation(List<Pt> p) { var a = p[0]; var b = p[^1]; if (Dist(a, b) < 1e-9) return double.MaxValue; return p.Max(q => DistToLine(q, a, b)); }
    // Angle snap always on a drawn `line`: within 4° of a multiple of 45° the end point is
    // moved onto that direction, keeping the length.
    private static Pt SnapAngle(Pt a, Pt b)
    {
        // atan2 yields (−180°, 180°], hence both −180 and 180 in the list; 43° snaps to 45°, 40°
        // does not.
        double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy), deg = Math.Atan2(dy, dx) * 180 / Math.PI;
        foreach (double snap in new[] { -180, -135, -90, -45, 0, 45, 90, 135, 180 })
        {
            if (Math.Abs(deg - snap) < 4)
            {
                double rad = snap * Math.PI / 180;
                return new Pt(a.X + L * Math.Cos(rad), a.Y + L * Math.Sin(rad));
            }
        }
        return b;
    }
    /// <summary>
    /// Output points are dd apart along the path, starting with the first input point. The l &gt; 0
    /// test stops zero-length segments from looping, and padding with the last input point covers
    /// rounding shortfall, so exactly n points return.
    /// </summary>
    private static List<Pt> Resample(List<Pt> p, int n)
    {
        double dd = PathLength(p) / (n - 1), accum = 0;
        var outPts = new List<Pt> { p[0] };
        var prev = p[0];
        for (int i = 1; i < p.Count; i++)
        {
            var q = p[i];
            double l = Dist(prev, q);
            while (accum + l >= dd && l > 0 && outPts.Count < n)
            {
                // t is the fraction of the remaining segment that completes dd from the last
                // emitted point.
                double t = (dd - accum) / l;
                var np = new Pt(prev.X + t * (q.X - prev.X), prev.Y + t * (q.Y - prev.Y));
                outPts.Add(np);
                prev = np;
                l = Dist(prev, q);
                accum = 0;
            }

            accum += l;
            prev = q;
        }

        while (outPts.Count < n) outPts.Add(p[^1]);
        return outPts;
    }
    /// <summary>
    /// Least-squares fit of x² + y² + Dx + Ey + F = 0 by normal equations and Cramer's rule; centre
    /// (−D/2, −E/2), r² = cx² + cy² − F. A singular system or non-positive r² returns radius 0 and
    /// MaxValue deviation, which Open rejects.
    /// </summary>
    private static (Pt C, double R, double Dev) FitCircle(List<Pt> p)
    {
        double n = p.Count, sx = p.Sum(q => q.X), sy = p.Sum(q => q.Y), sxx = p.Sum(q => q.X * q.X), syy = p.Sum(q => q.Y * q.Y), sxy = p.Sum(q => q.X * q.Y), sxxx = p.Sum(q => q.X * q.X * q.X), syyy = p.Sum(q => q.Y * q.Y * q.Y), sxyy = p.Sum(q => q.X * q.Y * q.Y), sxxy = p.Sum(q => q.X * q.X * q.Y);
        // [D E F] via Cramer on x²+y²+Dx+Ey+F=0
        var m = new double[3, 3] { { sxx, sxy, sx }, { sxy, syy, sy }, { sx, sy, n } };
        var v = new double[] { -(sxxx + sxyy), -(sxxy + syyy), -(sxx + syy) };
        double det = Det3(m);
        if (Math.Abs(det) < 1e-12) return (default, 0, double.MaxValue);
        double D = Det3(Rep(m, 0, v)) / det, E = Det3(Rep(m, 1, v)) / det, F = Det3(Rep(m, 2, v)) / det;
        var c = new Pt(-D / 2, -E / 2);
        double rr = c.X * c.X + c.Y * c.Y - F;
        if (rr <= 0) return (c, 0, double.MaxValue);
        double r = Math.Sqrt(rr);
        // Dev is the RMS radial residual, in the same units as the radius.
        double dev = Math.Sqrt(p.Average(q => { double d = Dist(q, c) - r; return d * d; }));
        return (c, r, dev);
    }
    /// <summary>
    /// Returns a copy of m with one column replaced by v, as Cramer's rule needs; m itself is
    /// unchanged.
    /// </summary>
    private static double[,] Rep(double[,] m, int col, double[] v)
    {
        var z = (double[,])m.Clone();
        for (int i = 0; i < 3; i++) z[i, col] = v[i];
        return z;
    }
    /// <summary>
    /// Cofactor expansion along the first row.
    /// </summary>
    private static double Det3(double[,] m) => m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

    // ---------------------------------------------------------------- STAR

    private static List<Pt>? TryStar(List<Pt> r, double len, double diag)
    {
        // With diag 1 the stroke must be between 2.2 and 8 long.
        if (len < 2.2 * diag || len > 8 * diag) return null;   // too short for a star; too long = scribble
        var bb = BBox(r);
        double asp = bb.W / Math.Max(1e-9, bb.H);
        // Bounding-box width to height ratio must lie between 0.45 and 2.2.
        if (asp < 0.45 || asp > 2.2) return null;
        // --- Path A: a pentagram drawn in one stroke — five sharp tips found by RDP.
        foreach (double eps in new[] { 0.04, 0.06, 0.08 })
        {
            var keepStar = RdpIdx(r, 0, r.Count - 1, eps * diag);
            keepStar.Sort();
            var vStar = keepStar.Select(i => r[i]).ToList();
            if (vStar.Count < 5 || vStar.Count > 9) continue;
            double meanStep = 0;
            for (int i = 1; i < vStar.Count; i++) meanStep += Dist(vStar[i - 1], vStar[i]);
            meanStep /= (vStar.Count - 1);
            var tipsStar = new List<Pt>();
            // The start counts as a tip only when the stroke ends within 40% of the mean RDP step
            // from where it began.
            if (Dist(vStar[0], vStar[^1]) < 0.4 * meanStep) tipsStar.Add(vStar[0]);
            // Interior vertices sharper than 75° count as tips, so blunter turns are ignored.
            for (int i = 1; i < vStar.Count - 1; i++) { if (Angle(vStar[i - 1], vStar[i], vStar[i + 1]) * 180 / Math.PI < 75) tipsStar.Add(vStar[i]); }
            // Anything but exactly five tips moves on to the next tolerance.
            if (tipsStar.Count != 5) continue;
            var star = PentaFrom(tipsStar, true);
            if (star != null) return star;
        }

        // --- Path B: closed star outline — ten RDP vertices alternating outer/inner.
        {
            if (Dist(r[0], r[^1]) > 0.3 * diag) return null;
            var closed = new List<Pt>(r) { r[0] };
            foreach (double eps in new[] { 0.025, 0.035, 0.05 })
            {
                var keepS = RdpIdx(closed, 0, closed.Count - 1, eps * diag);
                keepS.Sort();
                var v2 = keepS.Select(i => closed[i]).ToList();
                if (v2.Count > 1 && Dist(v2[0], v2[^1]) < 0.12 * diag) v2.RemoveAt(v2.Count - 1);
                if (v2.Count != 10) continue;
                var cen = new Pt(v2.Average(p => p.X), v2.Average(p => p.Y));
                var ra = v2.Select(p => Dist(p, cen)).ToArray();
                double evenMean = (ra[0] + ra[2] + ra[4] + ra[6] + ra[8]) / 5, oddMean = (ra[1] + ra[3] + ra[5] + ra[7] + ra[9]) / 5;
                int tipParity = (evenMean >= oddMean) ? 0 : 1;
                double mx = Math.Max(evenMean, oddMean), mn = Math.Min(evenMean, oddMean);
                // The tip-to-inner radius ratio must lie in [1.5, 4]; the rebuilt star uses
                // 1/StarInner ≈ 2.62.
                if (mx / Math.Max(1e-9, mn) < 1.5 || mx / mn > 4) continue;
                bool alt = true;
                // Every tip must be at least 1.2 times as far from the centre as both neighbours.
                for (int i = 0; i < 10; i++) if (i % 2 == tipParity && (ra[i] < 1.2 * ra[(i + 1) % 10] || ra[i] < 1.2 * ra[(i + 9) % 10])) { alt = false; break; }
                if (!alt) continue;
                // Keeps the five vertices of the tip parity, in drawing order.
                var tips2 = Enumerable.Range(0, 10).Where(i => i % 2 == tipParity).Select(i => v2[i]).ToList();
                var star = PentaFrom(tips2, false);
                if (star != null) return star;
            }
        }

        return null;
    }

    // Builds an ideal five-pointed star from five tips: centre = mean tip, outer radius = mean
    // tip distance, orientation from the 5-fold mean angle (snapped upright within 12°).
    // For a one-stroke pentagram the tips must be visited in ~144° steps in one direction.
    private static List<Pt>? PentaFrom(List<Pt> tips, bool pentagram)
    {
        var hub = new Pt(tips.Average(p => p.X), tips.Average(p => p.Y));
        var rays = tips.Select(q => Dist(q, hub)).ToArray();
        double rayMean = rays.Average();
        // Rejects a mean tip radius under 0.02 or tip distances differing by more than 1.5 times.
        if (rayMean < 0.02 || rays.Max() / Math.Max(1e-9, rays.Min()) > 1.5) return null;
        var ang = tips.Select(p => Math.Atan2(p.Y - hub.Y, p.X - hub.X)).ToArray();
        if (pentagram)
        {
            double dir = 0;
            for (int i = 0; i < 4; i++)
            {
                double d = ang[i + 1] - ang[i];
                while (d > Math.PI) d -= 2 * Math.PI;
                while (d < -Math.PI) d += 2 * Math.PI;
                // Consecutive tips of a one-stroke pentagram sit 144° (4π/5) apart, all turning
                // the same way; each step may miss by up to 0.6 rad.
                if (Math.Abs(Math.Abs(d) - 4 * Math.PI / 5) > 0.6) return null;
                if (i == 0) dir = Math.Sign(d);
                else if (Math.Sign(d) != dir) return null;
            }
        }

        // Multiplying by 5 maps every tip of a regular star to one angle, so the summed sines and
        // cosines give a common phase and /5 returns one tip angle modulo 72°.
        double sin5 = ang.Sum(a => Math.Sin(5 * a));
        double cos5 = ang.Sum(a => Math.Cos(5 * a));
        double phase = Math.Atan2(sin5, cos5) / 5;
        double step = 2 * Math.PI / 5;
        double rot = phase + Math.PI / 2;
        // rot is the tips' offset from a tip at −π/2, wrapped into [−36°, 36°). Tips at −π/2 + 0.1
        // + k·72° give phase −π/10 + 0.1 and rot = 0.1 rad ≈ 5.7°, which snaps to 0.
        rot = (rot % step + step * 1.5) % step - step / 2;
        if (Math.Abs(rot) < Math.PI / 15) rot = 0;
        var outline = new List<Pt>();
        for (int i = 0; i < 10; i++)
        {
            // Even indices are tips at the mean radius, odd ones inner points; neighbours are 36°
            // apart starting from −π/2 + rot.
            double a = -Math.PI / 2 + rot + i * Math.PI / 5;
            double rad = i % 2 == 0 ? rayMean : rayMean * StarInner;
            outline.Add(new Pt(hub.X + rad * Math.Cos(a), hub.Y + rad * Math.Sin(a)));
        }

        // The closing copy makes eleven points.
        outline.Add(outline[0]);
        return outline;
    }

    // ---------------------------------------------------------------- ARROW

    private static (Pt From, Pt To)? TryArrow(List<Pt> r, double len, double diag)
    {
        // An arrow stroke may be at most 3.2 times diag long.
        if (len > 3.2 * diag) return null;
        foreach (double eps in new[] { 0.045, 0.07 })
        {
            var keep = RdpIdx(r, 0, r.Count - 1, eps * diag);
            keep.Sort();
            var v = keep.Select(i => r[i]).ToList();
            // Shaft plus two wings give 4 to 7 RDP vertices depending on how the head is drawn.
            if (v.Count < 4 || v.Count > 7) continue;
            int best = 0;
            double shaft = 0;
            for (int i = 0; i + 1 < v.Count; i++)
            {
                double s = Dist(v[i], v[i + 1]);
                if (s > shaft) { shaft = s; best = i; }
            }

            // The longest RDP segment is taken as the shaft and must be at least 0.08 and at least
            // 45% of the path length.
            if (shaft < 0.08 || shaft < 0.45 * len) continue;
            // Either shaft end may carry the head; the end reached later in the stroke is tried
            // first.
            foreach (var (tip, other) in new[] { (v[best + 1], v[best]), (v[best], v[best + 1]) })
            {
                // Wings are vertices more than 12% of the shaft from both shaft ends; exactly two
                // are required.
                var wings = v.Where(p => Dist(p, tip) > 0.12 * shaft && Dist(p, other) > 0.12 * shaft).ToList();
                if (wings.Count != 2) continue;
                double ux = (other.X - tip.X) / shaft, uy = (other.Y - tip.Y) / shaft;
                bool ok = true;
                double cross0 = 0;
                for (int k = 0; k < 2; k++)
                {
                    double dx = wings[k].X - tip.X, dy = wings[k].Y - tip.Y, dl = Math.Sqrt(dx * dx + dy * dy);
                    // Each wing must lie 12% to 50% of the shaft length from the tip.
                    if (dl < 0.12 * shaft || dl > 0.5 * shaft) { ok = false; break; }
                    // Angle between the wing and the shaft direction from tip toward tail,
                    // required to be 15° to 70°.
                    double ang = Math.Acos(Math.Clamp((dx * ux + dy * uy) / dl, -1, 1)) * 180 / Math.PI;
                    if (ang < 15 || ang > 70) { ok = false; break; }
                    // Cross products of opposite sign put the wings on opposite sides of the
                    // shaft; a wing on the shaft line gives zero and fails.
                    double cr = ux * dy - uy * dx;
                    if (k == 0) cross0 = cr;
                    else if (cr * cross0 >= 0) ok = false;
                }

                if (!ok) continue;
                double d0 = Dist(wings[0], tip), d1 = Dist(wings[1], tip);
                if (Math.Max(d0, d1) / Math.Min(d0, d1) > 2.2) continue;   // the two wings may differ, but not by more than 2.2×
                // The arrow points from the shaft's other end to the tip.
                return (From: other, To: tip);
            }
        }

        return null;
    }

    // ---------------------------------------------------------------- transform

    private struct Frame { public Pt Center; public double CosA, SinA; }
    /// <summary>
    /// Rotates the local point (x, y) by the frame angle, then shifts it by the centre.
    /// </summary>
    private static Pt ToWorld(double x, double y, ref Frame a) => new(a.Center.X + x * a.CosA - y * a.SinA, a.Center.Y + x * a.SinA + y * a.CosA);
}
