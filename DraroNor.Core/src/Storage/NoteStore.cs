/*
 * Writes a note model to a zip package and reads it back. Save builds an XML manifest of the note,
 * its used image assets and both boards' pages, writes it beside the asset bytes and an optional
 * journal into a temp file, then moves that file over the target. Load parses the same manifest,
 * filling defaults for missing attributes and making sure each board has at least one page.
 * ReadMeta and IsLegacy open only content.xml to classify a file for a picker. ImportLegacy turns
 * a zip of plain images into one background page per image.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using DraroNor.Core.Model;

namespace DraroNor.Core.Storage;

/// <summary>
/// Core IO for the .sbnote package (zip): content.xml (manifest+pages) + assets/ + journal.json.
/// Image assets are kept as raw PNG/JPEG bytes; decoding is left to the caller.
/// Legacy zips without a note manifest are detected and can be imported as
/// background-image pages.
/// </summary>
public static class NoteStore
{
    public const string Extension = ".sbnote";
    /// <summary>
    /// Written into every saved manifest; Load rejects files with a higher version and treats a
    /// missing version as 1.
    /// </summary>
    public const int SchemaVersion = 2;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------- save ----------

    public static void Save(Note note, string path, IDictionary<string, byte[]>? extras = null, bool markClean = true)
    {
        // The package is built in a sibling temp file named with the process id, so the file at
        // path is not touched until the final move.
        var tmp = path + "." + Environment.ProcessId + ".tmp";   // pid, not GUID
        using (var fs = File.Create(tmp))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Note-level metadata lives in root attributes; dates use the round-trip "o" format so
            // Load can parse them with RoundtripKind. The modified stamp is the save time, not
            // note.Modified.
            var root = new XElement("note",
                new XAttribute("version", SchemaVersion),
                new XAttribute("id", note.Id),
                new XAttribute("name", note.Name),
                new XAttribute("class", note.ClassName),
                new XAttribute("created", note.Created.ToString("o", Inv)),
                new XAttribute("modified", DateTime.Now.ToString("o", Inv)),
                new XAttribute("background", note.Background),
                new XAttribute("pure", note.PureColor));
            // The custom background goes under a fixed entry name and is referenced by bgfile;
            // Load reads it only when both the attribute and the entry exist.
            if (note.CustomBackground is { } bg)
            {
                Put(zip, "assets/background.png", bg);
                root.Add(new XAttribute("bgfile", "assets/background.png"));
            }

            // Only assets referenced by an image object on either board are written, so
            // unreferenced entries in note.Assets are dropped from the file. Example: Assets {a,
            // b} with one image using a writes only a's entry.
            var used = new HashSet<string>(note.Board1.Concat(note.Board2).SelectMany(p => p.Objects)
                .OfType<ImageObj>().Select(i => i.AssetId));
            var assetsEl = new XElement("assets");
            foreach (var a in note.Assets.Values.Where(a => used.Contains(a.Id)))
            {
                var rel = "assets/" + a.Id + "." + a.Ext;
                Put(zip, rel, a.Data);
                assetsEl.Add(new XElement("asset", new XAttribute("id", a.Id),
                    new XAttribute("ext", a.Ext), new XAttribute("file", rel)));
            }
            root.Add(assetsEl);

            // Boards are tagged with index 1 and 2; Load maps 2 to Board2 and any other value,
            // including a missing index, to Board1.
            foreach (var (idx, board) in new[] { (1, note.Board1), (2, note.Board2) })
            {
                var bel = new XElement("board", new XAttribute("index", idx));
                foreach (var page in board) bel.Add(PageXml(page));
                root.Add(bel);
            }

            if (note.Journal != null)
                Put(zip, "journal.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(note.Journal));

            // Entry order inside the zip does not matter for reading, because Load looks every
            // entry up by name.
            using (var s = zip.CreateEntry("content.xml").Open())
                new XDocument(root).Save(s);

            // Each extras key is used verbatim as an entry name, so callers choose the path inside
            // the package.
            if (extras != null)
                foreach (var (relName, data) in extras) Put(zip, relName, data);
        }
        // The move runs only after the using blocks have disposed the archive and file stream, so
        // the temp file is complete when it replaces the target.
        File.Move(tmp, path, overwrite: true);
        // Autosave passes markClean:false so the note's flags are left alone.
        if (markClean)
        {
            // The in-memory Modified is set to a fresh clock reading here, separate from the stamp
            // written into the manifest.
            note.Modified = DateTime.Now;
            note.Dirty = false;
        }
    }

    // Invariant-culture decimals for coordinates.
    static string F(double v) => v.ToString("0.####", Inv);

    /// <summary>
    /// Creates a new entry per call and disposes its stream before returning, since Create mode
    /// allows only one entry stream open at a time.
    /// </summary>
    static void Put(ZipArchive zip, string name, byte[] data)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(data, 0, data.Length);
    }

    static XElement PageXml(Page p)
    {
        var el = new XElement("page", new XAttribute("id", p.Id), new XAttribute("template", p.Template));
        foreach (var o in p.Objects)
        {
            XElement oe;
            switch (o)
            {
                case StrokeObj s:
                    var sb = new System.Text.StringBuilder();
                    // Points are flattened into "x,y;" pairs with up to four decimals, e.g. (0.5,
                    // 0.25) and (1, 2) become "0.5,0.25;1,2;", the form ReadPage splits on ';'
                    // then ','.
                    foreach (var q in s.Points) sb.Append(F(q.X)).Append(',').Append(F(q.Y)).Append(';');
                    var se = new XElement("stroke",
                        new XAttribute("color", s.Color),
                        new XAttribute("width", s.Width.ToString("0.##", Inv)),
                        new XAttribute("tool", s.Tool), sb.ToString());
                    if (s.Shape != null) se.Add(new XAttribute("shape", s.Shape)); // round-trip auto-shape
                    oe = se; break;
                case ImageObj im:
                    oe = new XElement("image", new XAttribute("asset", im.AssetId),
                        new XAttribute("x", F(im.X)), new XAttribute("y", F(im.Y)),
                        new XAttribute("w", F(im.W)), new XAttribute("h", F(im.H)),
                        new XAttribute("bg", im.IsBackground), new XAttribute("rot", F(im.Rotation))); break;
                case TextObj t:
                    oe = new XElement("text",
                        new XAttribute("x", F(t.X)), new XAttribute("y", F(t.Y)),
                        new XAttribute("w", F(t.W)), new XAttribute("h", F(t.H)),
                        new XAttribute("color", t.Color), new XAttribute("size", t.FontSize.ToString(Inv)),
                        new XAttribute("sticky", t.Sticky), new XAttribute("fill", t.Fill),
                        new XAttribute("rot", F(t.Rotation)), t.Text);
                    break;
                // Objects that are not strokes, images or text are not written at all.
                default: continue;
            }
            // Id and locked are added after the switch for every written type; locked appears only
            // when true, because Flag reads a missing attribute as false.
            oe.Add(new XAttribute("id", o.Id));
            if (o.Locked) oe.Add(new XAttribute("locked", true));
            el.Add(oe);
        }
        return el;
    }

    // ---------- load ----------

    /// <summary>Parsed metadata only, without a whole note's pages.
    /// Legacy = zip without a note manifest.</summary>
    public sealed record NoteMeta(string Path, string Name, string ClassName, DateTime Modified, int Pages, bool Legacy);

    public static Note Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        XDocument doc;
        // A missing content.xml throws instead of falling back to legacy import; IsLegacy reports
        // such files as legacy.
        using (var s = (zip.GetEntry("content.xml") ?? throw new InvalidDataException("content.xml missing")).Open())
            doc = XDocument.Load(s);
        var root = doc.Root!;
        if (root.Name != "note") throw new InvalidDataException("not a DraroNor note");
        // A manifest without a version attribute is read as schema 1; anything above SchemaVersion
        // is refused before any field is read.
        int version = (int?)root.Attribute("version") ?? 1;
        if (version > SchemaVersion) throw new InvalidDataException($"note schema {version} is newer than this app ({SchemaVersion})");

        // Missing root attributes fall back to defaults: a fresh Guid, the file name without
        // extension, an empty class, the Greenboard background and a fixed pure colour.
        var note = new Note
        {
            Id = Guid.TryParse((string?)root.Attribute("id"), out var id) ? id : Guid.NewGuid(),
            Name = (string?)root.Attribute("name") ?? Path.GetFileNameWithoutExtension(path),
            ClassName = (string?)root.Attribute("class") ?? "",
            Background = Enum.TryParse<BackgroundKind>((string?)root.Attribute("background"), out var bg) ? bg : BackgroundKind.Greenboard,
            PureColor = (string?)root.Attribute("pure") ?? "#FF1E3A5F",
            Board1 = new(), Board2 = new(),
        };
        // Dates are applied only when they parse; otherwise the Note's own defaults for Created
        // and Modified stay.
        if (DateTime.TryParse((string?)root.Attribute("created"), Inv, DateTimeStyles.RoundtripKind, out var cr)) note.Created = cr;
        if (DateTime.TryParse((string?)root.Attribute("modified"), Inv, DateTimeStyles.RoundtripKind, out var md)) note.Modified = md;
        if ((string?)root.Attribute("bgfile") is { } bgf && zip.GetEntry(bgf) is { } bge) note.CustomBackground = ReadAll(bge);
        if (zip.GetEntry("journal.json") is { } je)
            try { note.Journal = System.Text.Json.JsonSerializer.Deserialize<Journal>(ReadAll(je)); } catch { }

        // Asset elements lacking file or id, or whose entry is absent from the zip, are skipped;
        // ext defaults to "png". A repeated id overwrites the earlier asset.
        foreach (var a in root.Element("assets")?.Elements("asset") ?? Enumerable.Empty<XElement>())
        {
            var rel = (string?)a.Attribute("file"); var aid = (string?)a.Attribute("id");
            if (rel == null || aid == null) continue;
            if (zip.GetEntry(rel) is { } ae)
                note.Assets[aid] = new Asset(aid, ReadAll(ae), (string?)a.Attribute("ext") ?? "png");
        }

        foreach (var bel in root.Elements("board"))
        {
            int idx = (int?)bel.Attribute("index") ?? 1;
            var target = idx == 2 ? note.Board2 : note.Board1;
            // Pages from several board elements with the same index are appended in document
            // order.
            foreach (var pe in bel.Elements("page")) target.Add(ReadPage(pe, zip, note));
        }
        // Each board always ends with at least one page, so an empty or missing board loads as a
        // single blank page.
        if (note.Board1.Count == 0) note.Board1.Add(new());
        if (note.Board2.Count == 0) note.Board2.Add(new());
        return note;
    }

    static byte[] ReadAll(ZipArchiveEntry e) { using var s = e.Open(); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }

    /// <summary>Object id from "id" attr; missing/unparseable falls back to a fresh guid.</summary>
    static Guid IdOf(XElement e) =>
        Guid.TryParse((string?)e.Attribute("id"), out var g) ? g : Guid.NewGuid();
    /// <summary>
    /// The bool? cast accepts "true", "false", "1" and "0"; a missing attribute gives false.
    /// </summary>
    static bool Flag(XElement e, string a) => (bool?)e.Attribute(a) ?? false;

    static Page ReadPage(XElement pe, ZipArchive zip, Note note)
    {
        // Page id falls back to a new Guid and the template to "blank" when absent.
        var page = new Page { Id = IdOf(pe), Template = (string?)pe.Attribute("template") ?? "blank" };
        var objs = new List<PageObject>();
        foreach (var el in pe.Elements())
        {
            switch (el.Name.LocalName)
            {
                case "stroke":
                    var pts = new List<Pt>();
                    foreach (var seg in el.Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A segment that does not split into exactly two fields is skipped, so a
                        // trailing ';' or a stray fragment adds no point.
                        var xy = seg.Split(','); if (xy.Length != 2) continue;
                        pts.Add(new Pt(double.Parse(xy[0], Inv), double.Parse(xy[1], Inv)));
                    }
                    // Missing stroke attributes default to opaque white, width 4 and the Pen tool;
                    // an unknown tool name also falls back to Pen.
                    objs.Add(new StrokeObj { Id = IdOf(el), Locked = Flag(el, "locked"),
                        Color = (string?)el.Attribute("color") ?? "#FFFFFFFF",
                        Width = D(el, "width", 4), Tool = Enum.TryParse<ToolKind>((string?)el.Attribute("tool"), out var tk) ? tk : ToolKind.Pen,
                        Shape = (string?)el.Attribute("shape"), // round-trip
                        Points = pts.ToArray() });
                    break;
                case "image":
                {
                    string? aid = (string?)el.Attribute("asset");
                    // An image with no asset id but a file attribute has that entry's bytes
                    // registered through note.AddAsset, and the returned id is used. If neither
                    // resolves, the image is dropped.
                    if (aid == null && (string?)el.Attribute("file") is { } rel && zip.GetEntry(rel) is { } ae)
                        aid = note.AddAsset(ReadAll(ae), Path.GetExtension(rel));
                    if (aid == null) break;
                    objs.Add(new ImageObj { Id = IdOf(el), Locked = Flag(el, "locked"), AssetId = aid,
                        X = D(el, "x", 0), Y = D(el, "y", 0),
                        W = D(el, "w", 1), H = D(el, "h", 1),
                        IsBackground = Flag(el, "bg"), Rotation = D(el, "rot", 0) });
                    break;
                }
                case "text":
                    // Text defaults are a 0.25 by 0.12 box at the origin, size 28, white text and
                    // the stated fill colour, with the element's inner text as content.
                    objs.Add(new TextObj { Id = IdOf(el), Locked = Flag(el, "locked"), Text = el.Value,
                        X = D(el, "x", 0), Y = D(el, "y", 0), W = D(el, "w", 0.25), H = D(el, "h", 0.12),
                        Color = (string?)el.Attribute("color") ?? "#FFFFFFFF",
                        FontSize = D(el, "size", 28), Sticky = Flag(el, "sticky"),
                        Fill = (string?)el.Attribute("fill") ?? "#FFFFE680", Rotation = D(el, "rot", 0) });
                    break;
            }
        }
        page.SetNoCheckpoint(objs);  // load: no checkpoint yet
        return page;
    }

    /// <summary>
    /// Parses with NumberStyles.Float in the invariant culture, so "1.5e-3" works; a missing or
    /// unparseable attribute yields def, e.g. an image without w gets 1.
    /// </summary>
    static double D(XElement e, string a, double def) =>
        double.TryParse((string?)e.Attribute(a), NumberStyles.Float, Inv, out var v) ? v : def;

    // ---------- picker metadata ----------

    public static NoteMeta ReadMeta(string path)
    {
        // The FileInfo is created before the try so LastWriteTime is still available in the catch;
        // the reported date comes from the file system, not the manifest.
        var fi = new FileInfo(path);
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var ce = zip.GetEntry("content.xml");
            if (ce == null) return new NoteMeta(path, Path.GetFileNameWithoutExtension(path), "", fi.LastWriteTime, 0, true); // no content.xml ⇒ legacy zip
            using var s = ce.Open();
            var root = XDocument.Load(s).Root!;
            if (root.Name != "note") return new NoteMeta(path, Path.GetFileNameWithoutExtension(path), "", fi.LastWriteTime, 0, true);
            return new NoteMeta(path,
                (string?)root.Attribute("name") ?? Path.GetFileNameWithoutExtension(path),
                (string?)root.Attribute("class") ?? "",
                fi.LastWriteTime, root.Descendants("page").Count(), false);
        }
        catch
        {
            // Any failure opening the zip or parsing the XML yields an entry marked non-legacy
            // with zero pages, the same outcome IsLegacy gives for such files.
            return new NoteMeta(path, Path.GetFileNameWithoutExtension(path), "", fi.LastWriteTime, 0, false);
        }
    }

    // ---------- legacy zips ----------

    /// <summary>Each image entry (ordered by path) becomes one page holding a locked
    /// background image; paths containing "2-" or "board2" go to Board 2.</summary>
    public static Note ImportLegacy(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var note = new Note { Name = Path.GetFileNameWithoutExtension(zipPath), Board1 = new(), Board2 = new() };
        // Extensions are matched case-insensitively, and entries are ordered by full path ignoring
        // case, which sets page order on each board.
        foreach (var e in zip.Entries
            .Where(e => e.Name.EndsWith(".png", true, Inv) || e.Name.EndsWith(".jpg", true, Inv)
                     || e.Name.EndsWith(".jpeg", true, Inv) || e.Name.EndsWith(".bmp", true, Inv))
            .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase))
        {
            // The "2-" test is a case-sensitive substring match anywhere in the path, so both
            // "scan2-1.png" and "photos/12-3.jpg" go to Board2.
            bool board2 = e.FullName.Contains("2-") || e.FullName.Contains("board2", StringComparison.OrdinalIgnoreCase);
            var page = new Page();
            var aid = note.AddAsset(ReadAll(e), Path.GetExtension(e.Name));
            // Each page holds one image, locked and flagged as background, with every other field
            // at its ImageObj default.
            page.SetNoCheckpoint(new PageObject[] { new ImageObj { AssetId = aid, IsBackground = true, Locked = true } });
            (board2 ? note.Board2 : note.Board1).Add(page);
        }
        if (note.Board1.Count == 0) note.Board1.Add(new());
        if (note.Board2.Count == 0) note.Board2.Add(new());
        return note;
    }

    public static bool IsLegacy(string path)
    {
        // Any failure opening or parsing the file returns false, so unreadable files are not
        // offered for legacy import.
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var ce = zip.GetEntry("content.xml");
            // A zip without content.xml, or with a root other than note, is legacy, as ReadMeta
            // reports it.
            if (ce == null) return true;
            using var s = ce.Open();
            // A document with no root compares null against "note" and therefore counts as legacy.
            return XDocument.Load(s).Root?.Name != "note";
        }
        catch { return false; }
    }
}
