/*
 * Defines the event record shared by every input source and the per-board calibration from raw to
 * 0..1 coordinates. Map swaps the axes if needed, scales each one linearly over its raw range,
 * inverts it if needed and clamps it. Fit finds those settings by least squares from pairs of
 * touched positions and raw readings. CopyFrom copies them into an existing instance.
 */
using DraroNor.Core.Protocol;

namespace DraroNor.Core.Input;

/// 入力源が出す1イベント。
/// X/Y は正規化座標 0..1。Contact は接触深さ、Cw/Ch は接触ブロブの幅/高さ。
public readonly record struct InkEvent(
    InkKind Kind,
    int Board,
    double X,
    double Y,
    int ButtonCode = 0,
    int Pointer = 0,
    double Contact = 0,
    double Cw = 0,
    double Ch = 0);

/// 生座標 → 0..1 座標への正規化。
public sealed class BoardCalibration
{
    /// 実フレームX/Y が入れ替わっている機種 → true で軸を入れ替える
    public bool SwapAxes { get; set; }
    /// 生座標のレンジ（既定は Min=0, Max=32767）。
    public double RawMinX { get; set; }
    public double RawMinY { get; set; }
    public double RawMaxX { get; set; } = BoardProtocol.RawMax;
    public double RawMaxY { get; set; } = BoardProtocol.RawMax;
    /// 出力方向の反転
    public bool InvertX { get; set; }
    public bool InvertY { get; set; }
    /// Fit で求めた値なら true
    public bool Calibrated { get; set; }

    public (double X, double Y) Map(int v1, int v2)
    {
        double rx = v1, ry = v2;
        if (SwapAxes) (rx, ry) = (ry, rx);
        // Math.Max(1, …) keeps an empty or reversed range from dividing by zero. With the default
        // range 0..32767, v1 = 16384 gives x ≈ 0.5.
        double x = (rx - RawMinX) / Math.Max(1, RawMaxX - RawMinX);
        double y = (ry - RawMinY) / Math.Max(1, RawMaxY - RawMinY);
        if (InvertX) x = 1 - x;
        if (InvertY) y = 1 - y;
        // Raw values outside the range are clamped to the nearest edge.
        return (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
    }

    public void CopyFrom(BoardCalibration o)
    {
        RawMinX = o.RawMinX; RawMaxX = o.RawMaxX;
        RawMinY = o.RawMinY; RawMaxY = o.RawMaxY;
        SwapAxes = o.SwapAxes; InvertX = o.InvertX; InvertY = o.InvertY;
        Calibrated = o.Calibrated;
    }

    /// 触った位置と受けた生値の対から、軸の入れ替わり・反転・レンジを最小二乗で決める。
    public static BoardCalibration? Fit(IReadOnlyList<(double px, double py, double rx, double ry)> s)
    {
        // With fewer than three samples there is too little data for a fit, so the method returns
        // null.
        if (s.Count < 3) return null;
        double Cov(Func<(double px, double py, double rx, double ry), double> f,
            Func<(double px, double py, double rx, double ry), double> g)
        {
            double mf = s.Average(f), mg = s.Average(g);
            return s.Sum(p => (f(p) - mf) * (g(p) - mg));
        }
        // The axes count as swapped when raw X follows screen Y more strongly than screen X,
        // measured by absolute covariance.
        bool swap = Math.Abs(Cov(p => p.rx, p => p.py)) > Math.Abs(Cov(p => p.rx, p => p.px));
        Func<(double px, double py, double rx, double ry), double> A = swap ? p => p.ry : p => p.rx;
        Func<(double px, double py, double rx, double ry), double> B = swap ? p => p.rx : p => p.ry;
        (double Min, double Max, bool Inv)? Axis(Func<(double px, double py, double rx, double ry), double> raw,
            Func<(double px, double py, double rx, double ry), double> tgt)
        {
            double v = Cov(raw, raw);
            // A raw axis with almost no spread yields no fit.
            if (v < 1) return null;
            // k is the least-squares slope of the line tgt = k·raw + b.
            double k = Cov(raw, tgt) / v;
            if (Math.Abs(k) < 1e-9) return null;
            double b = s.Average(tgt) - k * s.Average(raw);
            // For example, k = −1/32767 and b = 1 give lo = 32767 and hi = 0, so the range is
            // 0..32767 with Inv = true.
            double lo = (0 - b) / k, hi = (1 - b) / k;   // 0 / 1 に当たる生値
            return (Math.Min(lo, hi), Math.Max(lo, hi), k < 0);
        }
        var x = Axis(A, p => p.px);
        var y = Axis(B, p => p.py);
        if (x is null || y is null) return null;
        return new BoardCalibration
        {
            SwapAxes = swap,
            RawMinX = x.Value.Min, RawMaxX = x.Value.Max, InvertX = x.Value.Inv,
            RawMinY = y.Value.Min, RawMaxY = y.Value.Max, InvertY = y.Value.Inv,
            Calibrated = true,
        };
    }
}
