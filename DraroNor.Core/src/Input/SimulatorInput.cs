/*
 * Development source that encodes packets with BoardProtocol and sends them through the same Feed
 * and decoder path as HID input. Each method also returns the packet it built, for inspection.
 */
using DraroNor.Core.Protocol;

namespace DraroNor.Core.Input;

/// パケットを自分でエンコードしてデコーダに食わせる開発用入力。
public sealed class SimulatorInput : PacketInput
{
    public override string Name => "Simulator";
    /// <summary>
    /// Taken from board 1's X range and used for both axes on every board.
    /// </summary>
    public double RawMax => Calibration[1].RawMaxX;   // 既定=32767

    private (int v1, int v2) Raw(double nx, double ny) =>
        ((int)(Math.Clamp(nx, 0, 1) * RawMax), (int)(Math.Clamp(ny, 0, 1) * RawMax));

    public byte[] TouchDown(int board, double nx, double ny)
    { var (v1, v2) = Raw(nx, ny); var p = BoardProtocol.EncodeTouch(board, false, v1, v2); Feed(p); return p; }
    public byte[] TouchMove(int board, double nx, double ny)
    { var (v1, v2) = Raw(nx, ny); var p = BoardProtocol.EncodeTouch(board, true, v1, v2); Feed(p); return p; }
    public byte[] TouchUp(int board, double nx, double ny)
    { var (v1, v2) = Raw(nx, ny); var p = BoardProtocol.EncodeTouch(board, false, v1, v2); Feed(p); return p; }
    public byte[] Button(int board, int code) { var p = BoardProtocol.EncodeButton(board, code); Feed(p); return p; }
}
