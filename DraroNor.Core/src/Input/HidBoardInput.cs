/*
 * Finds HID devices with the protocol's vendor ID, an accepted product ID and a vendor usage page,
 * checking every three seconds, and starts one reading task per device path. Each task passes the
 * reports it reads to the decoder it inherits from PacketInput. _readers records the live reader
 * tasks under _lock. _streams holds each open stream so Stop, called on another thread, can
 * dispose it. A reader's finally block removes both entries, so a later scan can open that device
 * again.
 */
using System.Collections.Concurrent;
using HidSharp;
using HidSharp.Reports;
using DraroNor.Core.Protocol;

namespace DraroNor.Core.Input;

/// HidSharp 版 HID 入力。対象デバイスを定期的に探し、デバイスごとの読み取りタスクでパケットを流す。
/// ・レポート長は最低 64 を確保する
public sealed class HidBoardInput : PacketInput
{
    private readonly Dictionary<string, Task> _readers = new();
    private readonly ConcurrentDictionary<string, IDisposable> _streams = new();
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    public override string Name => "HID";
    public int ConnectedCount { get { lock (_lock) return _readers.Count; } }
    public event Action<string>? Log;
    public event Action<string, byte[]>? RawPacket;   // 診断用：オープン中のデバイスの生パケットを全部流す

    public override void Start()
    {
        // Start does nothing while a scan loop exists; Stop clears _cts so Start can begin a new
        // loop.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // A failed scan is only logged, and the loop waits and tries again.
                try { Scan(ct); } catch (Exception e) { Log?.Invoke("scan: " + e.Message); }
                // Task.Delay throws once the token is cancelled, and that exception ends the loop.
                try { await Task.Delay(3000, ct); } catch { break; }
            }
        }, ct);
    }

    public override void Stop()
    {
        _cts?.Cancel(); _cts = null;
        // Each Dispose is wrapped separately, so one failing stream still lets the rest be
        // disposed.
        foreach (var s in _streams.Values) { try { s.Dispose(); } catch { } }
        _streams.Clear();
    }

    private void Scan(CancellationToken ct)
    {
        foreach (var dev in DeviceList.Local.GetHidDevices(vendorID: BoardProtocol.VendorId))
        {
            if (!BoardProtocol.ProductIds.Contains(dev.ProductID)) continue;
            // A device that exposes several collections is only taken on the one carrying the
            // protocol's usage page.
            if (!IsVendorCollection(dev)) continue;            // 汎用Desktopコレクションは獲らない
            string path = dev.DevicePath;
            // Skips devices that already have a reader, keyed by device path. The entry is stored
            // under the lock the reader's cleanup takes, and the reader runs even once cancelled,
            // so its cleanup always removes the entry.
            lock (_lock)
            {
                if (_readers.ContainsKey(path)) continue;
                _readers[path] = Task.Run(() => ReadLoop(dev, path, ct));
            }
        }
    }

    private static bool IsVendorCollection(HidDevice dev)
    {
        try
        {
            var desc = dev.GetReportDescriptor();
            // Each usage value holds its usage page in the upper 16 bits; the device counts as
            // vendor as soon as any usage is on BoardProtocol.UsagePage.
            foreach (var item in desc.DeviceItems)
                foreach (uint usage in item.Usages.GetAllValues())
                    if ((usage >> 16) == BoardProtocol.UsagePage) return true;
            return false;
        }
        catch { return true; }   // 記述子が読めなければ受け入れる
    }

    private void ReadLoop(HidDevice dev, string path, CancellationToken ct)
    {
        try
        {
            if (!dev.TryOpen(out var stream)) return;
            _streams[path] = stream;
            using (stream)
            {
                Log?.Invoke($"opened {dev.ProductID:X4}");
                // The buffer is at least ReportLength long, even when the device reports a shorter
                // maximum input report.
                var buf = new byte[Math.Max(dev.GetMaxInputReportLength(), BoardProtocol.ReportLength)];
                stream.ReadTimeout = System.Threading.Timeout.Infinite;
                while (!ct.IsCancellationRequested)
                {
                    int n = stream.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    // The read bytes are copied, so RawPacket handlers and Feed keep a packet that
                    // the next Read cannot overwrite.
                    var pkt = buf.AsSpan(0, n).ToArray();
                    RawPacket?.Invoke(path, pkt);
                    Feed(pkt, n);
                }
            }
        }
        catch (Exception e) { Log?.Invoke("read: " + e.Message); }
        finally
        {
            _streams.TryRemove(path, out _);
            // Every device shares one decoder, so this reset also affects packets in progress from
            // other devices.
            ResetDecoder();
            lock (_lock) _readers.Remove(path);
        }
    }
}
