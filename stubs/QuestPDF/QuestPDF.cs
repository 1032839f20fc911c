// Stand-in for the QuestPDF library, which no package registry here serves. It holds only the
// members the server's Reports.cs calls, under the same namespaces. It lays the pages out itself
// (text wraps, rows share the width, column items and table rows flow onto further pages, the
// header and footer repeat on every page) and hands the drawing to PDFsharp. Fonts: the families
// the caller names, from the Windows fonts folder on Windows; DejaVu Sans on Linux.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>
    /// The License value is stored but nothing in this stub reads it, so documents generate without
    /// it; QuestPDF throws when a document is generated and no licence has been set.
    /// </summary>
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Only Community exists here, while QuestPDF's LicenseType also has Professional and
    /// Enterprise.
    /// </summary>
    public enum LicenseType { Community }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> build);
    }

    public sealed record TextStyle(float? Size = null, string[]? Families = null, bool? Bold = null, string? Color = null)
    {
        internal static TextStyle Default { get; } = new();
    }

    /// <summary>What a page knows while it lays out and draws: the measuring surface, the drawing
    /// surface and the page's default text style.</summary>
    internal sealed class Ctx(TextStyle style)
    {
        public TextStyle Style { get; } = style;
        public XGraphics Measure { get; } = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        public XGraphics G { get; set; } = null!;
        /// <summary>True while nothing is placed yet on the sheet being filled.</summary>
        public bool Fresh { get; set; }
        readonly Dictionary<string, XFont> _fonts = [];

        public XFont Font(TextStyle s)
        {
            var family = FontFiles.Pick(s.Families ?? Style.Families ?? []);
            var size = s.Size ?? Style.Size ?? 12;
            var bold = s.Bold ?? Style.Bold ?? false;
            var key = $"{family}|{size}|{bold}";
            if (!_fonts.TryGetValue(key, out var f))
                _fonts[key] = f = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            return f;
        }

        public double Width(string s, XFont f) => Measure.MeasureString(s, f).Width;
    }

    /// <summary>Font files by family name; a family with no file here falls through to the next one
    /// the caller named, and last to DejaVu Sans.</summary>
    internal sealed class FontFiles : IFontResolver
    {
        static readonly string Dir = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
            : "/usr/share/fonts/truetype/dejavu";
        static readonly Dictionary<string, (string regular, string bold)> Files = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Segoe UI"] = ("segoeui.ttf", "segoeuib.ttf"),
            ["Arial"] = ("arial.ttf", "arialbd.ttf"),
            ["DejaVu Sans"] = ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf"),
        };

        public static string Pick(IEnumerable<string> families) =>
            families.Append("DejaVu Sans").Append("Arial")
                .FirstOrDefault(f => Files.TryGetValue(f, out var x) && File.Exists(Path.Combine(Dir, x.regular)))
            ?? throw new FileNotFoundException("No font file for the report in " + Dir);

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            Files.TryGetValue(familyName, out var x) ? new FontResolverInfo(Path.Combine(Dir, bold ? x.bold : x.regular)) : null;

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
    }

    /// <summary>A laid-out piece of a page.</summary>
    internal abstract class Element
    {
        /// <summary>Height at width w.</summary>
        public abstract double Measure(Ctx c, double w);
        /// <summary>Width wanted on one line, for auto items and centring; 0 when it takes any width.</summary>
        public virtual double Natural(Ctx c) => 0;
        public abstract void Draw(Ctx c, double x, double y, double w, double h);
        /// <summary>What fits in `room` (head) and what goes on the next page (tail). Head null: nothing
        /// fits; tail null: all of it fits.</summary>
        public virtual (Element? head, Element? tail) Split(Ctx c, double w, double room) => Whole(c, w, room);
        protected (Element? head, Element? tail) Whole(Ctx c, double w, double room) =>
            Measure(c, w) <= room + 0.01 ? (this, null) : (null, this);
    }

    /// <summary>The slot the fluent calls fill with one child.</summary>
    internal class Container : Element, IContainer
    {
        public Element? Child;
        public T Set<T>(T e) where T : Element { Child = e; return e; }
        public override double Measure(Ctx c, double w) => Child?.Measure(c, w) ?? 0;
        public override double Natural(Ctx c) => Child?.Natural(c) ?? 0;
        public override void Draw(Ctx c, double x, double y, double w, double h) => Child?.Draw(c, x, y, w, h);
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room) =>
            Child == null ? (this, null) : Child.Split(c, w, room);
    }

    internal sealed class Padding(double l, double t, double r, double b) : Container
    {
        public override double Measure(Ctx c, double w) => t + base.Measure(c, w - l - r) + b;
        public override double Natural(Ctx c) => base.Natural(c) + l + r;
        public override void Draw(Ctx c, double x, double y, double w, double h) => base.Draw(c, x + l, y + t, w - l - r, h - t - b);
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room)
        {
            if (Child == null) return Whole(c, w, room);
            var (head, tail) = Child.Split(c, w - l - r, room - t - b);
            if (head == null) return (null, this);
            return (new Padding(l, t, r, b) { Child = head }, tail == null ? null : new Padding(l, t, r, b) { Child = tail });
        }
    }

    internal sealed class Fixed(double height) : Container
    {
        public override double Measure(Ctx c, double w) => height;
        public override void Draw(Ctx c, double x, double y, double w, double h) => base.Draw(c, x, y, w, height);
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room) => Whole(c, w, room);
    }

    internal sealed class Fill(string color) : Container
    {
        public override void Draw(Ctx c, double x, double y, double w, double h)
        {
            c.G.DrawRectangle(new XSolidBrush(Colors.Parse(color)), x, y, w, h);
            base.Draw(c, x, y, w, h);
        }
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room)
        {
            if (Child == null) return Whole(c, w, room);
            var (head, tail) = Child.Split(c, w, room);
            return head == null ? (null, this) : (new Fill(color) { Child = head }, tail == null ? null : new Fill(color) { Child = tail });
        }
    }

    internal sealed class Underline(double width) : Container
    {
        public override void Draw(Ctx c, double x, double y, double w, double h)
        {
            base.Draw(c, x, y, w, h);
            c.G.DrawLine(new XPen(XColors.Black, width), x, y + h, x + w, y + h);
        }
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room) => Whole(c, w, room);
    }

    internal sealed class Centre : Container
    {
        double Inner(Ctx c, double w) { var n = base.Natural(c); return n > 0 ? Math.Min(n, w) : w; }
        public override double Measure(Ctx c, double w) => base.Measure(c, Inner(c, w));
        public override void Draw(Ctx c, double x, double y, double w, double h) { var iw = Inner(c, w); base.Draw(c, x + (w - iw) / 2, y, iw, h); }
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room) => Whole(c, w, room);
    }

    internal sealed class TextBlock(string text) : Element
    {
        public TextStyle Style = TextStyle.Default;

        /// <summary>Words are put on a line while they fit; a word wider than the line is cut.</summary>
        List<string> Lines(Ctx c, double w)
        {
            var f = c.Font(Style);
            var lines = new List<string>();
            foreach (var para in text.Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in para.Split(' '))
                {
                    var next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && c.Width(next, f) > w) { lines.Add(line); line = word; }
                    else line = next;
                    while (line.Length > 1 && c.Width(line, f) > w)
                    {
                        int k = line.Length - 1;
                        while (k > 1 && c.Width(line[..k], f) > w) k--;
                        lines.Add(line[..k]); line = line[k..];
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        public override double Measure(Ctx c, double w) => Lines(c, w).Count * c.Font(Style).GetHeight();
        public override double Natural(Ctx c) => text.Replace("\r", "").Split('\n').Max(l => c.Width(l, c.Font(Style))) + 0.5;
        public override void Draw(Ctx c, double x, double y, double w, double h)
        {
            var f = c.Font(Style);
            var brush = new XSolidBrush(Colors.Parse(Style.Color ?? c.Style.Color ?? "#000000"));
            foreach (var line in Lines(c, w))
            {
                c.G.DrawString(line, f, brush, x, y, XStringFormats.TopLeft);
                y += f.GetHeight();
            }
        }
    }

    /// <summary>Full width; a picture taller than a whole sheet is scaled down to fit the sheet.</summary>
    internal sealed class Picture(XImage img, double max = double.MaxValue) : Element
    {
        readonly XImage _img = img;
        public override double Measure(Ctx c, double w) => Math.Min(max, w * _img.PixelHeight / Math.Max(1, _img.PixelWidth));
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room) =>
            Measure(c, w) <= room + 0.01 ? (this, null) : c.Fresh ? (new Picture(_img, room), null) : (null, this);
        public override void Draw(Ctx c, double x, double y, double w, double h)
        {
            var ph = Measure(c, w);
            var pw = ph * _img.PixelWidth / Math.Max(1, _img.PixelHeight);
            c.G.DrawImage(_img, x + (w - pw) / 2, y, pw, ph);
        }
    }

    internal sealed class Stack(List<Container> items, double spacing) : Element
    {
        public readonly List<Container> Items = items;
        public double Spacing = spacing;

        public override double Measure(Ctx c, double w) => Items.Sum(i => i.Measure(c, w)) + Spacing * Math.Max(0, Items.Count - 1);
        public override void Draw(Ctx c, double x, double y, double w, double h)
        {
            foreach (var i in Items)
            {
                var ih = i.Measure(c, w);
                i.Draw(c, x, y, w, ih);
                y += ih + Spacing;
            }
        }
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room)
        {
            double used = 0;
            for (int n = 0; n < Items.Count; n++)
            {
                var gap = n > 0 ? Spacing : 0;
                var ih = Items[n].Measure(c, w);
                if (used + gap + ih <= room + 0.01) { used += gap + ih; c.Fresh = false; continue; }
                // This item does not fit whole: the part of it that fits stays, the rest moves on.
                var (head, tail) = Items[n].Split(c, w, room - used - gap);
                var first = Items.Take(n).ToList();
                var rest = Items.Skip(n + 1).ToList();
                if (head != null) first.Add(new Container { Child = head });
                if (tail != null || head == null) rest.Insert(0, head == null ? Items[n] : new Container { Child = tail });
                if (first.Count == 0) return (null, this);
                return (new Stack(first, Spacing), rest.Count == 0 ? null : new Stack(rest, Spacing));
            }
            return (this, null);
        }
    }

    internal sealed class Line : Element
    {
        /// <summary>Kind: 'r' relative weight, 'a' auto (its natural width), 'c' constant points.</summary>
        public readonly List<(char kind, double size, Container item)> Items = [];

        double[] Widths(Ctx c, double w)
        {
            var ws = Items.Select(i => i.kind == 'c' ? i.size : i.kind == 'a' ? i.item.Natural(c) : 0).ToArray();
            var weights = Items.Where(i => i.kind == 'r').Sum(i => i.size);
            var left = Math.Max(0, w - ws.Sum());
            for (int i = 0; i < ws.Length; i++)
                if (Items[i].kind == 'r') ws[i] = weights > 0 ? left * Items[i].size / weights : 0;
            return ws;
        }

        public override double Measure(Ctx c, double w)
        {
            var ws = Widths(c, w);
            return Items.Select((i, n) => i.item.Measure(c, ws[n])).DefaultIfEmpty(0).Max();
        }
        public override double Natural(Ctx c) => Items.Sum(i => i.kind == 'c' ? i.size : i.item.Natural(c));
        public override void Draw(Ctx c, double x, double y, double w, double h)
        {
            var ws = Widths(c, w);
            for (int n = 0; n < Items.Count; n++) { Items[n].item.Draw(c, x, y, ws[n], h); x += ws[n]; }
        }
    }

    internal sealed class Grid : Element
    {
        /// <summary>Constant columns in points, relative columns by weight (relative true).</summary>
        public List<(bool relative, double size)> Columns = [];
        public List<Container> Cells = [];

        double[] Widths(double w)
        {
            var fixedW = Columns.Where(x => !x.relative).Sum(x => x.size);
            var weights = Columns.Where(x => x.relative).Sum(x => x.size);
            return Columns.Select(x => x.relative ? Math.Max(0, w - fixedW) * x.size / Math.Max(0.0001, weights) : x.size).ToArray();
        }

        /// <summary>Cells fill the columns left to right, row after row.</summary>
        IEnumerable<List<Container>> Rows() => Cells.Chunk(Math.Max(1, Columns.Count)).Select(r => r.ToList());

        double RowHeight(Ctx c, double[] ws, List<Container> row) => row.Select((cell, n) => cell.Measure(c, ws[n])).DefaultIfEmpty(0).Max();

        public override double Measure(Ctx c, double w) { var ws = Widths(w); return Rows().Sum(r => RowHeight(c, ws, r)); }
        public override void Draw(Ctx c, double x, double y, double w, double h)
        {
            var ws = Widths(w);
            foreach (var row in Rows())
            {
                var rh = RowHeight(c, ws, row);
                double cx = x;
                for (int n = 0; n < row.Count; n++) { row[n].Draw(c, cx, y, ws[n], rh); cx += ws[n]; }
                y += rh;
            }
        }
        public override (Element? head, Element? tail) Split(Ctx c, double w, double room)
        {
            var ws = Widths(w);
            var rows = Rows().ToList();
            double used = 0; int fit = 0;
            while (fit < rows.Count && used + RowHeight(c, ws, rows[fit]) <= room + 0.01) { used += RowHeight(c, ws, rows[fit++]); c.Fresh = false; }
            if (fit == rows.Count) return (this, null);
            if (fit == 0) return (null, this);
            return (new Grid { Columns = Columns, Cells = rows.Take(fit).SelectMany(r => r).ToList() },
                    new Grid { Columns = Columns, Cells = rows.Skip(fit).SelectMany(r => r).ToList() });
        }
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.4f, 842f);
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Darken1 = "#757575";
            public const string Lighten3 = "#EEEEEE";
        }

        public static class Blue
        {
            public const string Medium = "#2196F3";
        }

        internal static XColor Parse(string hex)
        {
            // Only the last six hex digits become red, green and blue, so an alpha given as
            // #AARRGGBB is dropped and the colour is drawn opaque, unlike QuestPDF, which honours
            // the alpha.
            var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return XColor.FromArgb((int)((v >> 16) & 0xFF), (int)((v >> 8) & 0xFF), (int)(v & 0xFF));
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        readonly List<PageDescriptor> _pages = [];

        static Document()
        {
            GlobalFontSettings.FontResolver ??= new FontFiles();
        }

        public static Document Create(Action<IDocumentContainer> build)
        {
            var d = new Document();
            build(d);
            return d;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> build)
        {
            var p = new PageDescriptor();
            build(p);
            _pages.Add(p);
        }

        /// <summary>Each page descriptor gives as many sheets as its content needs; header and footer
        /// are drawn on each.</summary>
        public byte[] GeneratePdf()
        {
            using var pdf = new PdfDocument();
            foreach (var p in _pages)
            {
                var c = new Ctx(p.Style);
                double m = p.MarginPt, pw = p.PageSize.Width, ph = p.PageSize.Height, w = pw - 2 * m;
                double hh = p.HeaderSlot.Measure(c, w), fh = p.FooterSlot.Measure(c, w), room = ph - 2 * m - hh - fh;
                Element? rest = p.ContentSlot;
                do
                {
                    c.Fresh = true;
                    // When content cannot fit even on an empty sheet, QuestPDF stops with a layout
                    // exception. This stub never fails that way: it falls back to drawing the
                    // piece whole on its own sheet, cut at the page edge.
                    var (head, tail) = rest.Split(c, w, room);
                    // Something taller than an empty page is drawn whole and cut at the page edge.
                    if (head == null) (head, tail) = (rest, null);
                    var page = pdf.AddPage();
                    page.Width = XUnit.FromPoint(pw);
                    page.Height = XUnit.FromPoint(ph);
                    using var g = XGraphics.FromPdfPage(page);
                    c.G = g;
                    p.HeaderSlot.Draw(c, m, m, w, hh);
                    head.Draw(c, m, m + hh, w, room);
                    p.FooterSlot.Draw(c, m, ph - m - fh, w, fh);
                    rest = tail;
                } while (rest != null);
            }
            using var ms = new MemoryStream();
            pdf.Save(ms, false);
            return ms.ToArray();
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal double MarginPt;
        internal TextStyle Style = TextStyle.Default;
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginPt = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Stack Stack = new([], 0);
        public void Spacing(float value) => Stack.Spacing = value;
        public IContainer Item() { var c = new Container(); Stack.Items.Add(c); return c; }
    }

    public sealed class RowDescriptor
    {
        internal readonly Line Line = new();
        public IContainer RelativeItem(float size = 1) => Add('r', size);
        public IContainer AutoItem() => Add('a', 0);
        IContainer Add(char kind, double size) { var c = new Container(); Line.Items.Add((kind, size, c)); return c; }
    }

    public sealed class TableDescriptor
    {
        internal readonly Grid Grid = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> build) => build(new TableColumnsDefinitionDescriptor(Grid));
        public IContainer Cell() { var c = new Container(); Grid.Cells.Add(c); return c; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        readonly Grid _grid;
        internal TableColumnsDefinitionDescriptor(Grid grid) => _grid = grid;
        public void RelativeColumn(float size = 1) => _grid.Columns.Add((true, size));
        public void ConstantColumn(float size) => _grid.Columns.Add((false, size));
    }

    public sealed class TextBlockDescriptor
    {
        readonly TextBlock _text;
        internal TextBlockDescriptor(TextBlock text) => _text = text;
        public TextBlockDescriptor FontSize(float value) { _text.Style = _text.Style with { Size = value }; return this; }
        /// <summary>
        /// SemiBold only switches on the bold face here, because the font table has just a regular
        /// and a bold file per family; QuestPDF asks for weight 600 instead.
        /// </summary>
        public TextBlockDescriptor SemiBold() { _text.Style = _text.Style with { Bold = true }; return this; }
        public TextBlockDescriptor FontColor(string color) { _text.Style = _text.Style with { Color = color }; return this; }
    }

    public sealed class ImageDescriptor
    {
        /// <summary>The picture always takes the full width, its height following its proportions.</summary>
        public ImageDescriptor FitWidth() => this;
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle s, float value) => s with { Size = value };
        public static TextStyle FontFamily(this TextStyle s, params string[] families) => s with { Families = families };
    }

    public static class ContainerExtensions
    {
        static Container Slot(IContainer c) => (Container)c;

        public static void Column(this IContainer c, Action<ColumnDescriptor> build)
        {
            var d = new ColumnDescriptor();
            build(d);
            Slot(c).Set(d.Stack);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> build)
        {
            var d = new RowDescriptor();
            build(d);
            Slot(c).Set(d.Line);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> build)
        {
            var d = new TableDescriptor();
            build(d);
            Slot(c).Set(d.Grid);
        }

        public static TextBlockDescriptor Text(this IContainer c, string text) => new(Slot(c).Set(new TextBlock(text)));
        public static ImageDescriptor Image(this IContainer c, byte[] bytes) { Slot(c).Set(new Picture(XImage.FromStream(new MemoryStream(bytes)))); return new(); }

        public static IContainer Padding(this IContainer c, float v) => Slot(c).Set(new Padding(v, v, v, v));
        public static IContainer PaddingVertical(this IContainer c, float v) => Slot(c).Set(new Padding(0, v, 0, v));
        public static IContainer PaddingTop(this IContainer c, float v) => Slot(c).Set(new Padding(0, v, 0, 0));
        public static IContainer Height(this IContainer c, float v) => Slot(c).Set(new Fixed(v));
        public static IContainer Background(this IContainer c, string color) => Slot(c).Set(new Fill(color));
        public static IContainer BorderBottom(this IContainer c, float width) => Slot(c).Set(new Underline(width));
        public static IContainer AlignCenter(this IContainer c) => Slot(c).Set(new Centre());
    }
}
