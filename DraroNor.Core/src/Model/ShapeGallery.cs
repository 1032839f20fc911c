using System;
using System.Collections.Generic;

namespace DraroNor.Core.Model
{
    /// <summary>
    /// Thư viện hình mẫu: <c>All</c> = (kind, ký hiệu nút trên thanh công cụ). <c>Outline</c> dựng khung
    /// điểm của hình tính theo khung chữ nhật từ điểm đầu đến điểm nhả chuột.
    /// </summary>
    public static class ShapeGallery
    {
        public static readonly (string Kind, string Glyph)[] All =
        {
            ("line", "╱"), ("arrow", "→"), ("darrow", "↔"),
            ("rect", "▭"), ("circle", "◯"), ("triangle", "△"), ("rtriangle", "◺"),
            ("diamond", "◇"), ("trapezoid", "⏢"), ("parallelogram", "▱"),
            ("pentagon", "⬠"), ("hexagon", "⬡"), ("star", "☆"), ("heart", "♡"),
            ("check", "✓"), ("cross", "✕"), ("numline", "↔·"), ("axes", "✛"), ("brace", "{")
        };

        public static bool IsLinear(string kind) =>
            kind is "line" or "arrow" or "darrow" or "numline";

        /// <summary>Khung điểm của hình theo tỷ lệ trang.</summary>
        /// <remarks><paramref name="aspect"/> = (trang rộng / trang cao) vì điểm lưu là TỶ LỆ trang, mà cùng một
        /// khoảng tỷ lệ dài ngắn khác nhau theo chiều → hình cần quy về hệ ĐỀU để vẽ rồi quy lại.</remarks>
        public static Pt[] Outline(string kind, Pt a, Pt b, double aspect)
        {
            // Clamping keeps the later divisions by aspect finite and stops a degenerate page
            // width from stretching heads sideways; a ratio of 0 or below is treated as 0.2.
            aspect = Math.Max(0.2, aspect);
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
            double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            double w = x1 - x0, h = y1 - y0;
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;      // tâm khung — mọi hình đa giác/hoa cân đối qua tâm
            var res = new List<Pt>();
            Pt P(double u, double v) => new(x0 + u * w, y0 + v * h);
            switch (kind)
            {
                case "line":
                    return new[] { a, b };
                case "arrow":
                case "darrow":
                case "numline":
                {
                    // Đầu mũi tên tính trong HỆ ĐỀU (x nhân aspect) để không bị méo, rồi đổi lại về tỷ lệ trang.
                    double dxf = (b.X - a.X) * aspect, dyf = b.Y - a.Y, len = Math.Sqrt(dxf * dxf + dyf * dyf);
                    if (len < 1e-6) return new[] { a, b };          // hai điểm trùng nhau → trả đoạn thẳng
                    double ux = dxf / len, uy = dyf / len;          // tạm quy hệ đều
                    // Head length is 20% of the shaft, never under 0.03, but capped at 35% so
                    // short arrows keep a visible shaft; len 0.1 gives min(0.035, max(0.03, 0.02))
                    // = 0.03.
                    double head = Math.Min(len * 0.35, Math.Max(0.03, len * 0.20)), spread = 0.5;
                    Pt Head(Pt tip, double sign)                    // tia ngược hướng tiến, lệch ±0,5 rad (~29°)
                    {
                        double cs = Math.Cos(sign * spread), sn = Math.Sin(sign * spread);
                        // The unit direction is rotated by ±spread and negated, so each barb
                        // points back along the shaft from the tip.
                        double vx = -(ux * cs - uy * sn) * head, vy = -(ux * sn + uy * cs) * head;
                        // Only the x offset is divided by aspect, undoing the even-space scaling
                        // so barbs keep the same angle on any page shape.
                        return new Pt(tip.X + vx / aspect, tip.Y + vy);
                    }
                    res.Add(a); res.Add(b);                         // trục
                    // Returning to b after each barb lets the points be drawn as one continuous
                    // polyline without a stray segment between the barbs.
                    res.Add(Head(b, 1)); res.Add(b); res.Add(Head(b, -1)); res.Add(b);
                    if (kind != "arrow")
                    {
                        // Negating the direction makes the tail barbs open toward b, mirroring the
                        // head at a.
                        double ax = -ux, ay = -uy;                  // đầu mút chĩa ngược hướng tiến, quay tương tự
                        Pt Tail(double sign)
                        {
                            double cs = Math.Cos(sign * spread), sn = Math.Sin(sign * spread);
                            return new Pt(a.X + (-(ax * cs - ay * sn) * head) / aspect, a.Y + (-(ax * sn + ay * cs) * head));
                        }
                        // The polyline ends at a so the numline ticks that follow start from the
                        // shaft's end point.
                        res.Add(a); res.Add(Tail(1)); res.Add(a); res.Add(Tail(-1)); res.Add(a);
                    }
                    if (kind == "numline")
                        // Vạch chia: 9 vạch đều giữa A và B, mỗi vạch dài ±max(0,012; 2,5% độ dài)
                        // quanh điểm chia theo phương vuông góc trục.
                        for (int j = 1; j < 10; j++)
                        {
                            // Ticks sit at tenths of the page-space segment; j runs 1 to 9, so the
                            // ends, which already carry barbs, get none.
                            double fx = a.X + (b.X - a.X) * j / 10.0, fy = a.Y + (b.Y - a.Y) * j / 10.0;
                            double nx = -uy, ny = ux;                 // pháp tuyến đơn vị trong hệ đều (đã nhân aspect như trên)
                            double mark = Math.Max(0.012, len * 0.025);
                            res.Add(new Pt(fx, fy));
                            // Each tick goes out and back through its division point so the single
                            // polyline stays on the shaft between ticks.
                            res.Add(new Pt(fx + nx * mark / aspect, fy + ny * mark));
                            res.Add(new Pt(fx - nx * mark / aspect, fy - ny * mark));
                            res.Add(new Pt(fx, fy));
                        }
                    return res.ToArray();
                }
                case "rect":
                    res.AddRange(new[] { P(0, 0), P(1, 0), P(1, 1), P(0, 1) }); Close(); break;
                case "circle":
                    // Using i up to 48 inclusive repeats the first point, so the ellipse closes
                    // without calling Close and has 49 points.
                    for (int i = 0; i <= 48; i++)
                    {
                        double t = 2 * Math.PI * i / 48;
                        res.Add(new Pt(cx + Math.Cos(t) * w / 2, cy + Math.Sin(t) * h / 2));
                    }
                    break;
                case "triangle":
                    res.AddRange(new[] { P(0.5, 0), P(1, 1), P(0, 1) }); Close(); break;
                case "rtriangle":
                    res.AddRange(new[] { P(0, 0), P(0, 1), P(1, 1) }); Close(); break;
                case "diamond":
                    res.AddRange(new[] { P(0.5, 0), P(1, 0.5), P(0.5, 1), P(0, 0.5) }); Close(); break;
                case "trapezoid":
                    res.AddRange(new[] { P(0.22, 0), P(0.78, 0), P(1, 1), P(0, 1) }); Close(); break;
                case "parallelogram":
                    res.AddRange(new[] { P(0.25, 0), P(1, 0), P(0.75, 1), P(0, 1) }); Close(); break;
                case "hexagon":
                case "pentagon":
                {
                    int sides = kind == "pentagon" ? 5 : 6;            // đa giác đều nội tiếp khung
                    for (int i = 0; i < sides; i++)
                    {
                        // Starting at -π/2 puts the first vertex at the top centre of the box,
                        // since page y grows downward.
                        double t = -Math.PI / 2 + 2 * Math.PI * i / sides;
                        res.Add(new Pt(cx + Math.Cos(t) * w / 2, cy + Math.Sin(t) * h / 2));
                    }
                    Close(); break;
                }
                case "star":
                    for (int i = 0; i < 10; i++)
                    {
                        double t = -Math.PI / 2 + Math.PI * i / 5, rr = i % 2 == 0 ? 1.0 : 0.4; // 5 cánh, bán kính xen 1 / 0,4
                        // Inner points use 0.4 of the radius; the vertical scale of 0.5 of h plus
                        // a 0.05 shift moves the star down, because the top tip reaches the box
                        // edge and the lower tips do not.
                        res.Add(new Pt(cx + Math.Cos(t) * rr * w / 2, cy + (Math.Sin(t) * rr * 0.5 + 0.05) * h));
                    }
                    Close(); break;
                case "heart":
                {
                    // Đường cong trái tim tham số (16sin³t, tổng các cos), scale lên khung
                    for (int i = 0; i <= 72; i++)
                    {
                        double t = 2 * Math.PI * i / 72;
                        double hx = 16 * Math.Pow(Math.Sin(t), 3);
                        double yy = -(13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t));
                        // The raw curve spans about 34 units wide, hence x/34 of w; y runs from about
                        // -12 to 17, so it is shifted up by 2.5 and scaled by 1/30 of h to centre it in the box.
                        res.Add(new Pt(cx + hx / 34 * w, cy + (yy - 2.5) / 30 * h));
                    }
                    break;
                }
                case "check":
                    res.AddRange(new[] { P(0.05, 0.55), P(0.38, 0.95), P(0.97, 0.05) }); break;
                case "cross":
                    res.AddRange(new[] { P(0, 0), P(1, 1), P(0.5, 0.5), P(1, 0), P(0, 1) }); break;
                case "axes":
                    // Trục X–Y (tọa độ): ngang qua tâm có mũi ở đầu phải + dọc qua tâm có mũi trên.
                    res.AddRange(new[] { P(0, 0.5), P(1, 0.5), P(0.95, 0.46), P(1, 0.5), P(0.95, 0.54), P(1, 0.5),
                                         P(0.5, 0.5), P(0.5, 0), P(0.46, 0.05), P(0.5, 0), P(0.54, 0.05), P(0.5, 0), P(0.5, 1) });
                    break;
                case "brace":
                    // Ngoặc nhọn: hai nửa cong nối vào đỉnh giữa bên trái.
                    res.AddRange(new[] { P(1, 0), P(0.6, 0.02), P(0.5, 0.12), P(0.5, 0.4), P(0.4, 0.48), P(0, 0.5),
                                         P(0.4, 0.52), P(0.5, 0.6), P(0.5, 0.88), P(0.6, 0.98), P(1, 1) });
                    break;
                default:
                    return new[] { a, b };      // shape lạ → đoạn thẳng
            }
            // Close repeats the first vertex so ShapeMeasure.IsClosed recognises the outline and
            // closed shapes get an area.
            void Close() => res.Add(res[0]);
            return res.ToArray();
        }
    }
}
