/*
 * Decodes raw board reports into RawBoardEvent values. The decoder keeps a pressed flag for each
 * board across calls, so one instance must see a single report stream in order, and Reset clears
 * that state.
 */
using System;

namespace DraroNor.Core.Protocol;

/// <summary>
/// 64 バイトレポートをパケットに戻す。active は 4(接触)・7(移動)・128(ボタン) の 3 種類だけ。
/// </summary>
public sealed class BoardPacketDecoder
{
    /// <summary>
    /// Indexed directly by board number, so slot 0 is never used.
    /// </summary>
    readonly bool[] _down = new bool[3]; // [1]=板1, [2]=板2

    public void Reset() => Array.Clear(_down);

    public RawBoardEvent? Decode(byte[] b, int len)
    {
        // Bytes 0–10 are read, so at least 11 bytes are required.
        if (b is null || len <= 10 || b.Length < 11) return null;
        int board = b[0] switch { BoardProtocol.Report1 => 1, BoardProtocol.Report2 => 2, _ => 0 };
        if (board == 0) return null;                       // 0xFA-FB 先頭以外は板からのレポートでない
        if (b[2] > 1) return null;                         // 任意フラグは 0/1 のみ

        byte action = b[1];
        if (action == BoardProtocol.ActionButton)
        {
            // 離した瞬間(byte10==0)は無視する。
            if (b[10] == 0) return null;
            return new RawBoardEvent(RawKind.Button, board, 0, 0, 0, 0, b[6]);
        }

        // The high byte follows the low byte. For example, b[3]=0x34 and b[4]=0x12 give 0x1234.
        int v1 = BoardProtocol.Value(b[4], b[3]), v2 = BoardProtocol.Value(b[6], b[5]),
            v3 = BoardProtocol.Value(b[8], b[7]), v4 = BoardProtocol.Value(b[10], b[9]);
        if (action == BoardProtocol.ActionContact)
        {
            // 接触ごとに押下状態を反転する。
            _down[board] = !_down[board];
            // The first contact yields Down and the next yields Up. If one report is lost, every
            // later contact is reported inverted until Reset.
            return new RawBoardEvent(_down[board] ? RawKind.Down : RawKind.Up, board, v1, v2, v3, v4, 0);
        }
        if (action == BoardProtocol.ActionMove)
        {
            // A move with no prior contact first produces a Down, so Move always follows a Down.
            if (!_down[board]) { _down[board] = true; return new RawBoardEvent(RawKind.Down, board, v1, v2, v3, v4, 0); }
            return new RawBoardEvent(RawKind.Move, board, v1, v2, v3, v4, 0);
        }
        // Action bytes other than the three known codes produce no event.
        return null;
    }
}
