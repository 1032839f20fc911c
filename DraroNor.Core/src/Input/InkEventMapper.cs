using DraroNor.Core.Protocol;

namespace DraroNor.Core.Input;

public static class InkEventMapper
{
    /// 接触深さを出す正規化接触面積のしきい値（0で無効）
    public static double HandShare { get; set; } = 0.035;

    /// デコード済み生イベント → 0..1座標・正規化接触深さのInkEvent。
    public static InkEvent? Map(RawBoardEvent r, BoardCalibration cal)
    {
        if (r.Kind == RawKind.Button)
            return new InkEvent(InkKind.Button, r.Board, 0, 0, ButtonCode: r.ButtonCode);

        var (x, y) = cal.Map(r.V1, r.V2);
        InkKind kind = r.Kind switch { RawKind.Down => InkKind.Down, RawKind.Move => InkKind.Move, _ => InkKind.Up };
        // Blob size as a fraction of the calibrated raw range, taking the larger of the two sides;
        // with swapped axes V4 runs along the X range, as for cw below.
        double area = Math.Max((cal.SwapAxes ? r.V4 : r.V3) / Math.Max(1, cal.RawMaxX - cal.RawMinX),
                               (cal.SwapAxes ? r.V3 : r.V4) / Math.Max(1, cal.RawMaxY - cal.RawMinY));
        // Contact depth is only set for mid-sized blobs: at least HandShare and below 0.6 of the
        // range. Example: area 0.1 gives depth 0.05.
        double contact = HandShare > 0 && area >= HandShare && area < 0.6
            ? Math.Clamp(area / 2, 0.02, 0.12) : 0.0;   // 接触深さ 0.02..0.12
        double rw = Math.Max(1, cal.RawMaxX - cal.RawMinX), rh = Math.Max(1, cal.RawMaxY - cal.RawMinY);
        // With swapped axes, V4 is the blob's extent along output X.
        double cw = Math.Clamp((cal.SwapAxes ? r.V4 : r.V3) / rw, 0, 1);   // 接触ブロブの幅
        double ch = Math.Clamp((cal.SwapAxes ? r.V3 : r.V4) / rh, 0, 1);   // 接触ブロブの高さ
        // Pointer ids start at 10 plus the board number, which keeps them apart from
        // PointerInput's default of 0.
        return new InkEvent(kind, r.Board, x, y, Pointer: 10 + r.Board, Contact: contact, Cw: cw, Ch: ch);
    }
}
