using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraroNor.Core.Model
{
    /// <summary>Nhãn số đo một shape đã nhận diện.</summary>
    public sealed record MeasureLabel(string Text, Pt At);

    /// <summary>Đo shape theo cm: đường thẳng/mũi tên chỉ độ dài; chữ nhật hai cạnh + diện tích; tam giác
    /// ba cạnh + diện tích; tròn đường kính + diện tích; hình kín khác chỉ diện tích. Điểm tính theo tỷ lệ
    /// trang, đổi ra cm bằng cmW/cmH.</summary>
    public static class ShapeMeasure
    {
        /// <summary>
        /// Below 10 cm one decimal is shown, otherwise whole centimetres; 3.14 gives "3.1 cm" and
        /// 12.6 gives "13 cm".
        /// </summary>
        public static string Cm(double v) =>
            (v < 10 ? v.ToString("0.0", CultureInfo.InvariantCulture) : Math.Round(v).ToString("0", CultureInfo.InvariantCulture)) + " cm";

        /// <summary>
        /// From 10000 cm² upward the value is shown in m² with two decimals; 12345 gives "1.23 m²".
        /// </summary>
        public static string Area(double cm2) =>
            cm2 >= 10000 ? (cm2 / 10000).ToString("0.00", CultureInfo.InvariantCulture) + " m²"
                         : (cm2 < 10 ? cm2.ToString("0.0", CultureInfo.InvariantCulture) : Math.Round(cm2).ToString("0", CultureInfo.InvariantCulture)) + " cm²";

        static Pt ToCm(Pt p, double cmW, double cmH) => new(p.X * cmW, p.Y * cmH);
        static double D(Pt a, Pt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>Diện tích đa giác đơn (cm²), shoelace |Σ(x₁y₂−x₂y₁)/2|.</summary>
        public static double PolygonArea(System.Collections.Generic.IReadOnlyList<Pt> p)
        {
            double s = 0;
            // The wrap to index 0 closes the ring, so a repeated closing point adds only a
            // zero-length term.
            for (int i = 0, n = p.Count; i < n; i++) { var a = p[i]; var b = p[(i + 1) % n]; s += a.X * b.Y - b.X * a.Y; }
            return Math.Abs(s) / 2;
        }

        public static bool IsClosed(System.Collections.Generic.IReadOnlyList<Pt> p) =>
            p.Count >= 4 && Math.Abs(p[0].X - p[p.Count - 1].X) + Math.Abs(p[0].Y - p[p.Count - 1].Y) < 1e-6;

        /// <summary>Nét có THẲNG không, tính trong hệ ĐỀU (x × aspect): tổng độ dài nét phải trên 0,06 và
        /// khoảng cách hai mút ít nhất 97% tổng độ dài đó.</summary>
        public static bool IsStraight(IReadOnlyList<Pt> p, double aspect)
        {
            if (p.Count < 2) return false;
            double path = 0;
            for (int i = 1; i < p.Count; i++)
                path += D(new Pt(p[i - 1].X * aspect, p[i - 1].Y), new Pt(p[i].X * aspect, p[i].Y));
            double direct = D(new Pt(p[0].X * aspect, p[0].Y), new Pt(p[p.Count - 1].X * aspect, p[p.Count - 1].Y));
            // path > 0.06 rejects taps and tiny strokes, where jitter would make the ratio
            // meaningless.
            return path > 0.06 && direct / path > 0.97;
        }

        /// <summary>Nhãn đo của shape. <paramref name="pts"/> theo tỷ lệ trang; <paramref name="cmW"/>/<paramref name="cmH"/>
        /// ≤ 0 hoặc ít hơn 2 điểm → null. Hình không ghi số đo cũng trả null.</summary>
        public static MeasureLabel For(string shape, IReadOnlyList<Pt> pts, double cmW, double cmH)
        {
            if (pts.Count < 2 || cmW <= 0 || cmH <= 0) return null;
            var cm = pts.Select(p => ToCm(p, cmW, cmH)).ToList();
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y);
            var topC = new Pt((minX + maxX) / 2, minY);
            switch (shape)
            {
                case null:
                case "line":
                case "numline":
                    // A number line's outline ends on its last tick, so its end is the second point.
                    var a = pts[0]; var b = shape == "numline" ? pts[1] : pts[^1];   // 2 mút → độ dài
                    // The label is dropped when the drawn length is under 0.3 cm.
                    if (D(ToCm(a, cmW, cmH), ToCm(b, cmW, cmH)) < 0.3) return null;     // ngắn dưới 3 mm → không ghi
                    double lx = (b.X - a.X) * cmW, ly = (b.Y - a.Y) * cmH;
                    return new MeasureLabel(Cm(Math.Sqrt(lx * lx + ly * ly)),
                        new Pt((a.X + b.X) / 2, Math.Min(a.Y, b.Y)));
                case "arrow":
                case "darrow":
                    // Arrow outlines begin with the shaft a, b, so only the first two points are
                    // measured, not the barbs.
                    if (cm.Count < 2) return null;
                    return new MeasureLabel(Cm(D(cm[0], cm[1])),
                        new Pt((pts[0].X + pts[1].X) / 2, Math.Min(pts[0].Y, pts[1].Y)));
                case "rect":
                case "rectangle":
                case "rectangle-rot":
                    if (cm.Count < 3) return null;
                    // For rectangles this relies on the outline order from the first corner to
                    // adjacent corners, as ShapeGallery.Outline builds it.
                    double rw = D(cm[0], cm[1]), rh = D(cm[1], cm[2]);         // hai cạnh kề
                    return new MeasureLabel(Cm(rw) + " × " + Cm(rh) + "  ·  " + Area(rw * rh), topC);
                case "triangle":
                case "rtriangle":
                    if (cm.Count < 3) return null;
                    double s1 = D(cm[0], cm[1]), s2 = D(cm[1], cm[2]), s3 = D(cm[2], cm[0]);
                    return new MeasureLabel(Cm(s1) + " · " + Cm(s2) + " · " + Cm(s3) + "  ·  " + Area(PolygonArea(cm)), topC);
                case "circle":
                {
                    double ew = (maxX - minX) * cmW, eh = (pts.Max(p => p.Y) - minY) * cmH;
                    // Averaging the two diameters turns an ellipse into one representative circle;
                    // a 4 by 6 cm box gives r = 2.5 cm.
                    double r = (ew + eh) / 4;                                   // bán kính trung bình của hai trục
                    return new MeasureLabel("⌀ " + Cm(2 * r) + "  ·  " + Area(Math.PI * r * r), topC);
                }
                case "ellipse":
                case "ellipse-rot":
                    return new MeasureLabel(Area(PolygonArea(cm)), topC);
                case "arc":
                    return null;                                                // cung: không ghi số
                case "axes":
                case "heart":
                case "check":
                case "cross":
                case "brace":
                    return null;
                default:                                        // hình khác: chỉ ghi diện tích khi khép kín
                    // Open strokes have no area, so they get no label.
                    return IsClosed(pts) ? new MeasureLabel(Area(PolygonArea(cm)), topC) : null;
            }
        }

        /// <summary>Số lần đoạn AB cắt hẳn qua các cạnh của đường gấp khúc (không tính chỗ chạm).</summary>
        public static int CrossCount(IReadOnlyList<Pt> poly, Pt a, Pt b)
        {
            double Orient(Pt o, Pt p, Pt q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
            int cnt = 0;
            for (int i = 0; i + 1 < poly.Count; i++)
            {
                var p = poly[i]; var q = poly[i + 1];
                double d1 = Orient(a, b, p), d2 = Orient(a, b, q);
                double d3 = Orient(p, q, a); double d4 = Orient(p, q, b);
                // Strict inequalities skip touches and collinear overlaps; only proper crossings
                // are counted.
                if (d1 * d2 < 0 && d3 * d4 < 0) cnt++;
            }
            return cnt;
        }

        /// <summary>Phần đa giác ở nửa mặt phẳng phía dương của đường AB (Sutherland–Hodgman).</summary>
        public static List<Pt> ClipHalf(IReadOnlyList<Pt> poly, Pt a, Pt b)
        {
            double Side(Pt p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            Pt Cross(Pt p, Pt q, double sp, double sc)
            {
                // m is where the sign changes between the two endpoints; sp and sc have opposite
                // signs here, so the denominator cannot be zero.
                double m = sp / (sp - sc);
                return new Pt(p.X + (q.X - p.X) * m, p.Y + (q.Y - p.Y) * m);
            }
            var outp = new List<Pt>();
            int n = poly.Count;
            // A repeated closing vertex is dropped, otherwise it would create a zero-length edge
            // and a duplicate output point.
            if (n > 1 && (Math.Abs(poly[0].X - poly[^1].X) + Math.Abs(poly[0].Y - poly[^1].Y)) < 1e-9) n--;
            for (int i = 0; i < n; i++)
            {
                var c = poly[i]; var q = poly[(i + n - 1) % n];
                double sc = Side(c), sq = Side(q);
                // Points on the line, with side 0, count as inside, so they go into both halves.
                if (sc >= 0)
                {
                    if (sq < 0) outp.Add(Cross(q, c, sq, sc));
                    outp.Add(c);
                }
                else if (sq >= 0) outp.Add(Cross(q, c, sq, sc));
            }
            return outp;
        }

        /// <summary>Hai mảnh diện tích + nhãn giữa mỗi mảnh (cm), null nếu nét không tạo 2 mảnh đủ lớn.</summary>
        public static (double p, double q, double pa, double qa, Pt pc, Pt qc)? Split(
            IReadOnlyList<Pt> polyPage, Pt l0, Pt l1, double cmW, double cmH)
        {
            if (!IsClosed(polyPage) || cmW <= 0 || cmH <= 0) return null;
            var poly = polyPage.Select(p => ToCm(p, cmW, cmH)).ToList();
            var a = ToCm(l0, cmW, cmH); var b = ToCm(l1, cmW, cmH);
            if (D(a, b) < 0.5) return null;
            if (PolygonArea(poly) < 1e-6) return null;
            // Swapping a and b flips the sign of Side, so the second call returns the opposite
            // half of the shape.
            var s1 = ClipHalf(poly, a, b); var s2 = ClipHalf(poly, b, a);
            if (s1.Count < 3 || s2.Count < 3) return null;
            double A1 = PolygonArea(s1), A2 = PolygonArea(s2);
            double p1 = A1 / (A1 + A2) * 100, p2 = 100 - p1;
            // A share under 2% counts as a graze, not a real split, and returns null.
            if (p1 < 2 || p2 < 2) return null;
            // The vertex average is not the area centroid, but it is good enough for placing the
            // label; dividing by cmW and cmH converts it back to page ratio.
            Pt cent(List<Pt> q) => new(q.Average(p => p.X) / cmW, q.Average(p => p.Y) / cmH);
            return (p1, p2, A1, A2, cent(s1), cent(s2));
        }

        /// <summary>Dạng hiển thị "phần trăm%  ·  diện tích".</summary>
        public static string Share(double pct, double area) =>
            Math.Round(pct).ToString("0", CultureInfo.InvariantCulture) + "%  ·  " + Area(area);
    }
}
