/*
 * Defines the input-source contract: a name, a stream of InkEvents, and Start and Stop.
 * PacketInput implements it for packet sources by decoding each packet under a lock and mapping
 * the result through the calibration for that board. HID and simulator inputs derive from
 * PacketInput and only call Feed.
 */
using DraroNor.Core.Protocol;

namespace DraroNor.Core.Input;

public interface IBoardInput : IDisposable
{
    string Name { get; }
    event Action<InkEvent> Event;
    void Start();
    void Stop();
}

/// パケットをデコードして InkEvent に写像するパケット系入力のベース。
public class PacketInput : IBoardInput
{
    private readonly BoardPacketDecoder _decoder = new();
    /// <summary>
    /// Indexed directly by the decoded board number, so boards 0 to 2 each have their own
    /// calibration.
    /// </summary>
    public BoardCalibration[] Calibration { get; } = { new(), new(), new() };

    public virtual string Name => "Packets";
    public event Action<InkEvent>? Event;

    /// 診断用：生座標と down かどうか
    public event Action<int, int, int, bool>? RawTouch;

    /// 1パケットを食わせる
    public void Feed(byte[] packet) => Feed(packet, packet.Length);
    public void Feed(byte[] packet, int len)
    {
        RawBoardEvent? r;
        // The lock is needed because several HID reader threads can call Feed at the same time.
        lock (_decoder) r = _decoder.Decode(packet, len);
        if (r is null) return;
        if (r.Value.Kind != RawKind.Button)
            RawTouch?.Invoke(r.Value.Board, r.Value.V1, r.Value.V2, r.Value.Kind == RawKind.Down);
        var ev = InkEventMapper.Map(r.Value, Calibration[r.Value.Board]);
        if (ev is not null) Event?.Invoke(ev.Value);
    }

    public void ResetDecoder() { lock (_decoder) _decoder.Reset(); }

    public virtual void Start() { }
    public virtual void Stop() { }
    public virtual void Dispose() => Stop();
}
