using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using DraroNor.Core.Model;
using DraroNor.Core.Storage;

namespace DraroNor.App.Tools;

/// ink stored inside a pdf: a tagged content stream for legibility, the exact notebook as payload, box as truth. viewers see the page with the ink drawn on it
public static class PdfInkFile
{
    const string Mark = "/SolvInk";
    const string Data = "/SolvInkData", BoxKey = "/SolvInkBox", Xo = "/SolvInkXObjects", Gs = "/SolvInkGStates";
    static System.Globalization.CultureInfo Inv => System.Globalization.CultureInfo.InvariantCulture;
    static PdfItem Deref(PdfItem i) => i is PdfReference r ? r.Value : i; //follows indirect references

    /// removes everything the mark names. runs of content are whole or absent, resources are keyed by ours, and our keys are out of the source
    public static Dictionary<int, PdfPageInk> Unwrap(string src, string clean)
    {
        var kept = new Dictionary<int, PdfPageInk>();
        // Files that never contain the payload key are copied byte for byte, without being parsed
        // or saved again.
        if (!Mentions(src))
        {
            File.Copy(src, clean, true);
            return kept;
        }
        using (var doc = PdfReader.Open(src, PdfDocumentOpenMode.Modify))
        {
            for (int p = 0; p < doc.PageCount; p++)
            {
                var el = doc.Pages[p].Elements;
                if (Deref(el[Data]) is PdfDictionary d && d.Stream != null)
                {
                    var tmp = Path.Combine(Path.GetTempPath(), "solvink-" + Guid.NewGuid().ToString("N") + ".sbnote");
                    try
                    {
                        File.WriteAllBytes(tmp, d.Stream.UnfilteredValue!);
                        // A payload that fails to load is logged and skipped for that page. Its
                        // marked streams are still removed.
                        var n = NoteStore.Load(tmp); //images come back in Assets so they survive for editing
                        var ink = new PdfPageInk { Objects = n.Board1.FirstOrDefault()?.Objects.ToList() ?? new() };
                        foreach (var a in n.Assets) ink.Assets[a.Key] = a.Value;
                        if (Deref(el[BoxKey]) is PdfArray bx && bx.Elements.Count == 4)
                        {
                            var b = Enumerable.Range(0, 4).Select(i => bx.Elements.GetReal(i)).ToArray();
                            // A box without positive width and height is ignored, and the ink
                            // keeps its default box.
                            if (b[2] > 0 && b[3] > 0) ink.Box = b;
                        }
                        kept[p] = ink;
                    }
                    catch (Exception e) { Svc.Log("pdf unwrap page " + p + ": " + e.Message); }
                    finally { try { File.Delete(tmp); } catch { } }
                }
                if (Deref(el["/Contents"]) is PdfArray arr)
                {
                    // Going backwards keeps the indices still to visit valid after each removal.
                    for (int i = arr.Elements.Count - 1; i >= 0; i--)
                        if (Deref(arr.Elements[i]) is PdfDictionary e && e.Elements.GetBoolean(Mark)) arr.Elements.RemoveAt(i);
                }
                else if (Deref(el["/Contents"]) is PdfDictionary s && s.Elements.GetBoolean(Mark)) el.Remove("/Contents");
                var res = Deref(el["/Resources"]) as PdfDictionary;
                foreach (var (key, cat) in new[] { (Xo, "/XObject"), (Gs, "/ExtGState") })
                {
                    // Only names this code recorded are removed, so the page's own resources stay.
                    if (Deref(el[key]) is PdfArray names && Deref(res?.Elements[cat]) is PdfDictionary sub)
                        foreach (var n in names.Elements.OfType<PdfName>()) sub.Elements.Remove(n.Value);
                }
                foreach (var k in new[] { Data, BoxKey, Xo, Gs }) el.Remove(k);
            }
            doc.Save(clean);
            return kept;
        }
    }

    /// appends a drawn overlay as a tagged content stream. q and Q are self balanced so the page is whole again however the last stream was cut
    public static void Write(string clean, string dest, IReadOnlyDictionary<int, PdfPageInk> pages)
    {
        using (var doc = PdfReader.Open(clean, PdfDocumentOpenMode.Modify))
        {
            foreach (var (p, ink) in pages)
            {
                // Pages out of range or with no objects get no content and no payload.
                if (p < 0 || p >= doc.PageCount || ink.Objects.Count == 0) continue;
                var page = doc.Pages[p];
                var el = page.Elements;
                var draw = ink.Objects.OfType<StrokeObj>().Where(s => s.Tool != ToolKind.Laser && s.Points.Length > 0).ToList();
                var gsNames = new PdfArray(doc);
                var xos = new PdfArray(doc);
                if (draw.Count > 0 || ink.Overlay != null)
                {
                    string? img = null;
                    if (ink.Overlay != null) //whole screen backdrop becomes one image, drawn under the strokes
                    {
                        if (Deref(el["/Resources"]) is not PdfDictionary res) el["/Resources"] = res = new PdfDictionary(doc);
                        if (Deref(res.Elements["/XObject"]) is not PdfDictionary xo) res.Elements["/XObject"] = xo = new PdfDictionary(doc);
                        // This picks the first /SolvImN name not already in the page's XObjects,
                        // so existing resources are never overwritten.
                        for (int i = 0; xo.Elements.ContainsKey(img = "/SolvIm" + i++);) { }
                        // The stream is made publicly visible over the overlay bytes without
                        // copying them.
                        var im = new PdfImage(doc, XImage.FromStream(new MemoryStream(ink.Overlay, 0, ink.Overlay.Length, false, true)));
                        // The image must be an indirect object before its reference can be stored.
                        if (im.Reference == null) doc.Internals.AddObject(im);
                        xo.Elements[img] = im.Reference;
                        xos.Elements.Add(new PdfName(img));
                    }
                    var byAlpha = new Dictionary<int, string>();
                    string gs(int alpha)
                    {
                        if (byAlpha.TryGetValue(alpha, out var g)) return g;
                        if (Deref(el["/Resources"]) is not PdfDictionary res) el["/Resources"] = res = new PdfDictionary(doc);
                        if (Deref(res.Elements["/ExtGState"]) is not PdfDictionary extg) res.Elements["/ExtGState"] = extg = new PdfDictionary(doc);
                        // Each distinct alpha gets one state per page, and byAlpha reuses it for
                        // later strokes.
                        for (int i = 0; extg.Elements.ContainsKey(g = "/SolvGS" + i++);) { } //their dictionaries are not ours
                        var x = new PdfDictionary(doc);
                        x.Elements.SetName("/Type", "/ExtGState");
                        x.Elements.SetReal("/CA", alpha / 255.0);
                        doc.Internals.AddObject(x);
                        extg.Elements[g] = x.Reference;
                        gsNames.Elements.Add(new PdfName(g));
                        return byAlpha[alpha] = g;
                    }
                    var body = Draw(page, ink.Box, draw, gs, img);
                    // The prepended q and the appended Q wrap all older content, so any matrix,
                    // colour or clip it leaves set cannot leak into the ink. The body after Q is
                    // drawn in the untouched default page space.
                    var pre = page.Contents.PrependContent(); //our q opens the older streams and our Q closes last
                    pre.CreateStream(Encoding.ASCII.GetBytes("q\n"));
                    pre.Elements.SetBoolean(Mark, true);
                    var post = page.Contents.AppendContent();
                    post.CreateStream(Encoding.ASCII.GetBytes("Q\n" + body));
                    post.Elements.SetBoolean(Mark, true);
                }
                // Both name lists are written even when empty, so Unwrap finds exactly the
                // resources added here.
                el[Xo] = xos;
                el[Gs] = gsNames;
                var note = new Note { Name = "pdfink" };
                // The note keeps a single page holding every object. Unwrap reads back only the
                // first page.
                note.Board1.Clear(); //a new note starts with a blank page that must not ride along as an empty archived page
                var pg = new Page();
                pg.SetNoCheckpoint(ink.Objects.ToList());
                note.Board1.Add(pg);
                note.Board2.Clear();
                // Only assets referenced by an image object are archived.
                foreach (var im in ink.Objects.OfType<ImageObj>())
                    if (ink.Assets.TryGetValue(im.AssetId, out var a)) note.Assets[a.Id] = a;
                var arch = Path.Combine(Path.GetTempPath(), "solvink-" + Guid.NewGuid().ToString("N") + ".sbnote");
                try
                {
                    NoteStore.Save(note, arch, null, true);
                    var str = new PdfDictionary(doc);
                    str.CreateStream(File.ReadAllBytes(arch));
                    doc.Internals.AddObject(str);
                    el[Data] = str.Reference;
                    var box = new PdfArray(doc);
                    foreach (var v in ink.Box) box.Elements.Add(new PdfReal(v));
                    el[BoxKey] = box;
                }
                finally { try { File.Delete(arch); } catch { } }
            }
            doc.Save(dest);
        }
    }

    /// page space, y up from the bottom to match pdf. rotated pages map pdf space onto the visible frame
    static string Draw(PdfPage page, double[] box, List<StrokeObj> strokes, Func<int, string> gsName, string? image)
    {
        var ed = page.Elements;
        var crop = ed.GetRectangle("/CropBox");
        if (crop is null || crop.IsEmpty || crop.Width <= 0 || crop.Height <= 0) crop = ed.GetRectangle("/MediaBox");
        double wP = crop.Width, hP = crop.Height, x0P = Math.Min(crop.X1, crop.X2), y0P = Math.Min(crop.Y1, crop.Y2);
        // A negative /Rotate is brought into 0..359, so -90 becomes 270.
        int rot = ((ed.GetInteger("/Rotate") % 360) + 360) % 360;
        // The visible frame height: on a page rotated 90 or 270 this is the pdf width.
        double hV = rot is 90 or 270 ? wP : hP; //the frame strokes were drawn in
        (double, double) Pdf(double u, double v) => rot switch //visible to pdf space
        {
            90 => (x0P + v * wP, y0P + u * hP),
            180 => (x0P + (1 - u) * wP, y0P + v * hP),
            270 => (x0P + (1 - v) * wP, y0P + (1 - u) * hP),
            _ => (x0P + u * wP, y0P + (1 - v) * hP)
        };
        (double, double) Map(Pt p) => Pdf((p.X - box[0]) / box[2], (p.Y - box[1]) / box[3]);
        var sb = new StringBuilder();
        if (image != null) //matrix in pdf space, three corners on the visible frame
        {
            // The image unit square maps its origin to the visible bottom left, its x axis to the
            // visible bottom right and its y axis to the visible top left. This keeps the image
            // upright on rotated pages.
            var (ox, oy) = Pdf(0, 1); var (ax, ay) = Pdf(1, 1); var (bx, by) = Pdf(0, 0);
            sb.Append("q ").Append(N(ax - ox)).Append(' ').Append(N(ay - oy)).Append(' ')
              .Append(N(bx - ox)).Append(' ').Append(N(by - oy)).Append(' ').Append(N(ox)).Append(' ').Append(N(oy))
              .Append(" cm ").Append(image).Append(" Do Q\n");
        }
        foreach (var s in strokes)
        {
            var pts = s.Points.Select(Map).ToList();
            var c = Theme.Parse(s.Color);
            bool hl = s.Tool == ToolKind.Highlighter;
            sb.Append("q\n");
            // The highlighter always uses alpha 112, which gives /CA 112/255, about 0.44. A pen
            // only needs a graphics state when its colour is not opaque.
            if (hl || c.A < 255) sb.Append(gsName(hl ? 112 : c.A)).Append(" gs\n");
            sb.Append(N(c.R / 255.0)).Append(' ').Append(N(c.G / 255.0)).Append(' ').Append(N(c.B / 255.0)).Append(" RG\n");
            // Width is scaled from a 1080 unit box height to the visible frame height. For
            // example, width 6 with box height 1 on an 842 high frame gives 6/1080*842, about
            // 4.68. The width never drops below 0.3. The highlighter gets butt caps and the pen
            // gets round ones.
            sb.Append(N(Math.Max(0.3, s.Width / (box[3] * 1080.0) * hV))).Append(" w ").Append(hl ? 0 : 1).Append(" J 1 j\n");
            int n = pts.Count;
            // A stroke counts as a dot when every point lies within 0.05 of the first.
            bool dot = n < 2 || pts.All(p => Math.Abs(p.Item1 - pts[0].Item1) < .05 && Math.Abs(p.Item2 - pts[0].Item2) < .05); //a zero length path may draw nothing, so a lone point gets a tiny round capped segment
            // The dot's round cap is set before the path starts; J is not allowed inside a path.
            sb.Append(dot ? "1 J\n" : "").Append(N(pts[0].Item1)).Append(' ').Append(N(pts[0].Item2)).Append(" m\n");
            if (dot) sb.Append(N(pts[0].Item1 + .01)).Append(' ').Append(N(pts[0].Item2)).Append(" l\n");
            else if (n == 2 || s.Shape != null)
                for (int i = 1; i < n; i++) sb.Append(N(pts[i].Item1)).Append(' ').Append(N(pts[i].Item2)).Append(" l\n");
            else //quadratic smoothing through the midpoints
            {
                double px = pts[0].Item1, py = pts[0].Item2;
                for (int i = 1; i < n - 1; i++)
                {
                    double cx = pts[i].Item1, cy = pts[i].Item2, mx = (cx + pts[i + 1].Item1) / 2, my = (cy + pts[i + 1].Item2) / 2;
                    // Each quadratic from the previous midpoint through pts[i] to the next
                    // midpoint is written as a cubic. Its control points sit two thirds of the way
                    // from each end toward pts[i].
                    sb.Append(N(px + (cx - px) * 2 / 3)).Append(' ').Append(N(py + (cy - py) * 2 / 3)).Append(' ')
                      .Append(N(mx + (cx - mx) * 2 / 3)).Append(' ').Append(N(my + (cy - my) * 2 / 3)).Append(' ')
                      .Append(N(mx)).Append(' ').Append(N(my)).Append(" c\n");
                    px = mx; py = my;
                }
                sb.Append(N(pts[n - 1].Item1)).Append(' ').Append(N(pts[n - 1].Item2)).Append(" l\n"); //to the end itself
            }
            sb.Append("S\nQ\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Three decimals at most with no trailing zeros, so 1.23456 becomes 1.235 and 2.0 becomes 2.
    /// </summary>
    static string N(double v) => Math.Round(v, 3).ToString("0.###", Inv); //invariant, a comma decimal would break the content stream
    static bool Mentions(string path) => File.ReadAllBytes(path).AsSpan().IndexOf(Encoding.ASCII.GetBytes(Data)) >= 0;

    /// round trips sample ink through write and unwrap twice and reports object counts and file sizes
    public static string SelfCheck(string src, string dest, Func<PdfPageInk, byte[]?>? overlay = null)
    {
        // The same clean path is reused as scratch output by every Unwrap below.
        var clean = dest + ".clean.pdf";
        var kept = Unwrap(src, clean);
        // The two strokes take the smoothed path and the two point path. The text object is only
        // carried in the payload.
        var ink = new PdfPageInk { Objects = { //one stroke per Draw path, so the manual check still separates the cases
            new StrokeObj { Color = "#FFE53935", Width = 6, Points = [new(.1, .1), new(.5, .3), new(.9, .1)] },
            new StrokeObj { Color = "#FFFACC15", Width = 30, Tool = ToolKind.Highlighter, Points = [new(.1, .5), new(.9, .5)] },
            new TextObj { Text = "Digital Panel", X = .2, Y = .7, W = .5, H = .1, Color = "#FF2882FF", FontSize = 40 } } };
        ink.Overlay = overlay?.Invoke(ink);
        Write(clean, dest, new Dictionary<int, PdfPageInk> { [0] = ink });
        var back = Unwrap(dest, clean);
        // The overlay is rebuilt from the ink that was read back, because Unwrap does not restore
        // it.
        foreach (var v in back.Values) v.Overlay = overlay?.Invoke(v);
        Write(clean, dest + ".again.pdf", back);
        var again = Unwrap(dest + ".again.pdf", clean);
        long built = new FileInfo(dest).Length, rebuilt = new FileInfo(dest + ".again.pdf").Length;
        // "written 3" is the number of sample objects above. The read back counts should match it
        // both times.
        return $"PDF kept before {kept.Count}; written 3, read back {back.GetValueOrDefault(0)?.Objects.Count ?? 0}, again {again.GetValueOrDefault(0)?.Objects.Count ?? 0}; sizes {built} {rebuilt}; clean {new FileInfo(clean).Length} of {new FileInfo(src).Length}";
    }
}
