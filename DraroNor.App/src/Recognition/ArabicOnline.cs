using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using DraroNor.Core;
using DraroNor.Core.Model;

namespace DraroNor.App.Recognition;

/// <summary>On-device Arabic handwriting recognition from the ink itself. Stroke points go into an ONNX
/// model, and a CTC beam search turns its per-step scores into words. There is no rendering step.</summary>
public static class ArabicOnline
{
    static readonly object Lock = new();
    static InferenceSession? _session;
    static string[] _chars = Array.Empty<string>();
    /// <summary>Resample step used at training. It is read from the model's JSON sidecar when present
    /// (the ink in <c>Features</c> is in normalised units).</summary>
    static double _step = 0.04;

    static string Dir
    {
        get
        {
            var dev = Path.Combine(AppContext.BaseDirectory, "models");
            // Models next to the executable take precedence over the per-user AppData folder.
            return File.Exists(Path.Combine(dev, "ar_online.onnx")) ? dev : Path.Combine(Paths.AppData, "models");
        }
    }
    public static bool Available => File.Exists(Path.Combine(Dir, "ar_online.onnx")) && File.Exists(Path.Combine(Dir, "ar_online.json"));

    /// <summary>Release the recogniser.</summary>
    public static void Unload()
    {
        lock (Lock) { _session?.Dispose(); _session = null; _lastTry = 0; }
    }

    // A failed load is retried at most every five seconds, not on every request.
    static long _lastTry;
    static bool Load()
    {
        lock (Lock)
        {
            if (_session != null) return true;
            // TickCount64 is monotonic, so the five-second back-off is unaffected by clock
            // changes. Unload resets it to allow an immediate retry.
            if (!Available || Environment.TickCount64 - _lastTry < 5000) return false;
            _lastTry = Environment.TickCount64;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "ar_online.json")));
                _chars = doc.RootElement.GetProperty("chars").EnumerateArray().Select(c => c.GetString() ?? "").ToArray();
                // If the sidecar has no "step", the previous value stays, which is 0.04 on first
                // load.
                if (doc.RootElement.TryGetProperty("step", out var st)) _step = st.GetDouble();
                _session = new InferenceSession(Path.Combine(Dir, "ar_online.onnx"), new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, IntraOpNumThreads = 2 });
                return true;
            }
            catch (Exception ex) { Svc.Log("arabic online: " + ex.Message); return false; }
        }
    }

    /// <summary>Features [T,4] float32: (Δx, Δy, stroke start, y relative to the mean y) of the resampled
    /// ink, scaled by height = max(y95 − y5, (max x − min x)/12). x0 is the overall min x.</summary>
    public static float[,] Features(IReadOnlyList<IReadOnlyList<(double x, double y)>> strokes, double step)
    {
        var pts = strokes.SelectMany(s => s).ToList();
        if (pts.Count == 0) return new float[0, 4];
        var ys = pts.Select(p => p.y).OrderBy(v => v).ToArray();
        // Linear-interpolated percentile over the sorted ys. For 11 points, Q(95) sits at index
        // 9.5, halfway between ys[9] and ys[10].
        double Q(double q) { var i = q / 100.0 * (ys.Length - 1); var lo = (int)Math.Floor(i); var hi = (int)Math.Ceiling(i); return ys[lo] + (ys[hi] - ys[lo]) * (i - lo); }
        // The 5–95% band ignores outlying dots and descenders. Width/12 sets a floor for flat ink,
        // and 1e-4 blocks division by zero when all points coincide.
        double h = Math.Max(1e-4, Math.Max(Q(95) - Q(5), (pts.Max(p => p.x) - pts.Min(p => p.x)) / 12.0));
        double x0 = pts.Min(p => p.x), y0 = ys[0];
        var resampled = new List<List<(double, double)>>();
        foreach (var s in strokes)
        {
            var q = s.Select(p => ((p.x - x0) / h, (p.y - y0) / h)).ToList();
            resampled.Add(Resample(q, step));
        }
        // last channel: y minus the mean y of all resampled points
        double meanY = resampled.SelectMany(s => s).Average(p => p.Item2);
        var rows = new float[resampled.Sum(s => s.Count), 4];
        int n = 0;
        (double, double)? prev = null;
        foreach (var s in resampled)
            for (int i = 0; i < s.Count; i++)
            {
                var (x, y) = s[i];
                // Deltas run across stroke boundaries, so the first point of a stroke carries the
                // pen-up jump from the end of the previous stroke. Only the very first row is
                // zero.
                rows[n, 0] = prev == null ? 0 : (float)(x - prev.Value.Item1);
                rows[n, 1] = prev == null ? 0 : (float)(y - prev.Value.Item2);
                rows[n, 2] = i == 0 ? 1f : 0f;
                rows[n, 3] = (float)(y - meanY);
                prev = (x, y);
                n++;
            }
        return rows;
    }

    static List<(double, double)> Resample(List<(double, double)> s, double step)
    {
        if (s.Count < 2) return s;
        var cum = new double[s.Count];
        for (int i = 1; i < s.Count; i++) cum[i] = cum[i - 1] + Math.Sqrt(Math.Pow(s[i].Item1 - s[i - 1].Item1, 2) + Math.Pow(s[i].Item2 - s[i - 1].Item2, 2));
        // A stroke shorter than one step still keeps both ends, so a dot or tap gives two rows
        // rather than none.
        if (cum[^1] < step) return new List<(double, double)> { s[0], s[^1] };
        var outp = new List<(double, double)>();
        int j = 0; double t = 0;
        // Points come every `step` along the arc from length 0. The final endpoint is only emitted
        // when the length is an exact multiple.
        while (t < cum[^1])
        {
            while (j < s.Count - 2 && cum[j + 1] < t) j++;
            var span = cum[j + 1] - cum[j];
            var a = span <= 0 ? 0 : (t - cum[j]) / span;
            outp.Add((s[j].Item1 + (s[j + 1].Item1 - s[j].Item1) * a, s[j].Item2 + (s[j + 1].Item2 - s[j].Item2) * a));
            t += step;
        }
        return outp;
    }

    /// <summary>Run on word/line ink (strokes' X multiplied by the view aspect).</summary>
    public static Task<ArabicReading> ReadAsync(IReadOnlyList<StrokeObj> strokes, double aspect, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            if (!Load()) throw new InvalidOperationException("The Arabic stroke model is not installed.");
            var feats = Features(strokes.Where(s => s.Points.Any()).Select(s => (IReadOnlyList<(double, double)>)s.Points.Select(p => (p.X * aspect, p.Y)).ToList()).ToList(), _step);
            int T = feats.GetLength(0); if (T == 0) return new ArabicReading("", 0, Array.Empty<string>());
            var x = new DenseTensor<float>(new[] { 1, T, 4 });
            for (int t = 0; t < T; t++) for (int f = 0; f < 4; f++) x[0, t, f] = feats[t, f];
            float[] flat; int C;
            // The session is shared and reached only under Lock, so concurrent reads run one at a
            // time; one unloaded since the check above is loaded again.
            lock (Lock)
            {
                if (!Load()) throw new InvalidOperationException("The Arabic stroke model is not installed.");
                using var res = _session!.Run(new[] { NamedOnnxValue.CreateFromTensor("points", x) });
                var output = res.First().AsTensor<float>();
                C = output.Dimensions[2]; flat = output.ToArray();
            }
            ct.ThrowIfCancellationRequested();
            // T is taken from the output length, so the model may emit a different number of steps
            // than it received.
            return Decode(flat, flat.Length / C, C, _chars, 8);
        }, ct);

    // ---- CTC prefix beam search in log-space. ----
    internal static double LogAdd(double a, double b)
        => a == double.NegativeInfinity ? b : b == double.NegativeInfinity ? a : Math.Max(a, b) + Math.Log(1 + Math.Exp(-Math.Abs(a - b)));

    public static ArabicReading Decode(float[] logits, int T, int C, string[] chars, int beam = 8)
    {
        // Log-softmax per step with the row max subtracted first, so Math.Exp never overflows on
        // large logits. Column 0 of each row is the CTC blank.
        var lp = new double[T * C];
        for (int t = 0; t < T; t++)
        {
            double mx = double.MinValue; for (int c = 0; c < C; c++) mx = Math.Max(mx, logits[t * C + c]);
            double sum = 0; for (int c = 0; c < C; c++) sum += Math.Exp(logits[t * C + c] - mx);
            for (int c = 0; c < C; c++) lp[t * C + c] = logits[t * C + c] - mx - Math.Log(sum);
        }
        // Each prefix keeps two log scores, one for paths ending in blank (pb) and one for paths
        // ending in its last character (pnb). The empty prefix starts at log 1 = 0 for blank.
        var beams = new Dictionary<string, (double pb, double pnb)> { [""] = (0, double.NegativeInfinity) };
        for (int t = 0; t < T; t++)
        {
            var next = new Dictionary<string, (double pb, double pnb)>();
            void Put(string a, double pb, double pnb)
            {
                var cur = next.TryGetValue(a, out var q) ? q : (double.NegativeInfinity, double.NegativeInfinity);
                next[a] = (LogAdd(cur.Item1, pb), LogAdd(cur.Item2, pnb));
            }
            foreach (var (a, (pb, pnb)) in beams)
            {
                var tot = LogAdd(pb, pnb);
                Put(a, tot + lp[t * C], double.NegativeInfinity); // stay (blank)
                for (int c = 1; c < C; c++)
                {
                    // Classes below log-probability −12 (about 6e-6) are skipped to keep the
                    // search cheap. They can never start a beam.
                    double p = lp[t * C + c]; if (p < -12) continue;
                    var ch = chars[c - 1]; var na = a + ch;
                    // A repeated character only starts a new symbol after a blank, so it extends
                    // from pb. From pnb it merges into the same prefix, as CTC collapses repeats.
                    if (a.EndsWith(ch)) { Put(na, double.NegativeInfinity, pb + p); Put(a, double.NegativeInfinity, pnb + p); }
                    else Put(na, double.NegativeInfinity, tot + p);
                }
            }
            // Prefixes are pruned to the top `beam` by total score after every step. Ties keep
            // dictionary order.
            beams = next.OrderByDescending(kv => LogAdd(kv.Value.pb, kv.Value.pnb)).Take(beam).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        var final = beams.Select(kv => (t: kv.Key, s: LogAdd(kv.Value.pb, kv.Value.pnb))).OrderByDescending(x => x.s).ToList();
        if (final.Count == 0) return new ArabicReading("", 0, Array.Empty<string>());
        // Confidence: the top score against the logsumexp of all surviving beams.
        double total = final.Aggregate(double.NegativeInfinity, (a, x) => LogAdd(a, x.s));
        // This is a softmax over surviving beams only. With 3 beams at log scores −1, −2 and −3,
        // conf ≈ 0.67. It is relative to what survived, not an absolute probability.
        double conf = Math.Exp(final[0].s - total);
        // Up to three alternates are returned in score order, and an empty prefix is never one of
        // them.
        return new ArabicReading(final[0].t, conf, final.Skip(1).Select(x => x.t).Where(x => x.Length > 0).Take(3).ToList());
    }
}
