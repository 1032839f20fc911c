/*
 * Holds constants and encoders for the 64-byte board report. EncodeTouch and EncodeButton build
 * reports in the layout that BoardPacketDecoder reads back. Byte 0 picks the board, byte 1 the
 * action and byte 2 the flag. Four 16-bit values follow, each stored low byte first in bytes 3–10.
 */
using System;

namespace DraroNor.Core.Protocol;

/// <summary>
/// HID 0x13FF のワイヤー形式。
/// 64 バイトレポートを先頭バイトで板 1 / 板 2 に振り分ける。
/// 座標は上位/下位バイトの組で、最大値は 32767。
/// </summary>
public static class BoardProtocol
{
    public const int VendorId  = 0x13FF;
    public const int UsagePage = 0xFF00;
    public const int ReportLength = 64;

    public const byte Report1 = 0xFA, Report2 = 0xFB;
    public const byte ActionContact = 0x04, ActionMove = 0x07, ActionButton = 0x80;

    public const int Scale  = 0x100;
    public const int RawMax = 0x7FFF;

    /// <summary>対応する型番。</summary>
    public static readonly int[] ProductIds = { 8, 9, 10 };

    // ───────────────── エンコード ─────────────────

    /// <summary>値 v を (byteA,byteB) に分ける (還元 = byteA*256+byteB)。</summary>
    public static int Value(byte hi, byte lo) => hi * Scale + lo;
    /// <summary>
    /// The high byte is clamped to 255. For example, 32767 splits into (127,255) and Value rebuilds
    /// 127*256+255. Values above 65535 do not round-trip.
    /// </summary>
    public static (byte hi, byte lo) Split(int v) =>
        ((byte)Math.Min(v / Scale, 255), (byte)(v % Scale));

    /// <summary>板 1(0xFA)/板 2(0xFB) の 64 バイトレポート。</summary>
    public static byte[] EncodeTouch(int board, bool move, int v1, int v2, int v3 = 0, int v4 = 0)
    {
        var r = new byte[ReportLength];
        r[0] = board == 2 ? Report2 : Report1;
        r[1] = move ? ActionMove : ActionContact;
        // The decoder rejects any flag above 1.
        r[2] = 1;
        (r[4], r[3]) = Split(v1);  (r[6], r[5]) = Split(v2);
        (r[8], r[7]) = Split(v3);  (r[10], r[9]) = Split(v4);
        return r;
    }

    /// <summary>ボタン。</summary>
    public static byte[] EncodeButton(int board, int code)
    {
        var r = new byte[ReportLength];
        r[0] = board == 2 ? Report2 : Report1;
        r[1] = ActionButton;
        r[2] = 0x00;
        r[6] = (byte)code;
        // A non-zero byte 10 marks the press. The decoder drops button reports that have 0 there.
        r[10] = 1;   // 押された瞬間
        return r;
    }
}
