/*
 * Builds a Word .docx file from a title and a sequence of pages using the Open XML SDK. Save
 * writes one heading paragraph for the document, then for each page a heading, optional text lines
 * and an optional centred PNG image. Para produces every text paragraph, switching to
 * right-to-left layout when IsArabic finds Arabic characters. ImagePara embeds each PNG as its own
 * image part and sizes it by the page's pixel dimensions. A page size and margins section closes
 * the body.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using D = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DrawingPicture = DocumentFormat.OpenXml.Drawing.Pictures;

namespace DraroNor.Core.Storage;

public static class WordExporter
{
    /// <summary>
    /// True if any character falls in the Arabic (U+0600–06FF) or Arabic Supplement (U+0750–077F)
    /// blocks; an empty string gives false.
    /// </summary>
    public static bool IsArabic(string s) => s.Any(c =>
        (c >= 0x0600 && c <= 0x06FF) || (c >= 0x0750 && c <= 0x077F));

    // صفحة عنوان + نص (RTL) + صورة للورقة كاملة في نفس المستند.
    public static void Save(string path, string title, IEnumerable<WordPage> pages,
        bool includeText = true, bool includeImages = true)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document();
        var body = main.Document.AppendChild(new Body());

        // Sizes are half-points: 36 is 18 pt for the document title, 26 is 13 pt for page headings
        // and 24 is 12 pt for body lines.
        body.AppendChild(Para(title, 36, true, IsArabic(title)));
        int n = 0;
        foreach (var p in pages)
        {
            n++;
            // n counts pages from 1, so an empty title becomes "Page 1", "Page 2" and so on, laid
            // out left-to-right because IsArabic("") is false.
            body.AppendChild(Para(p.Title.Length == 0 ? $"Page {n}" : p.Title, 26, true, IsArabic(p.Title)));
            if (includeText && !string.IsNullOrWhiteSpace(p.Text))
            {
                // Removing '\r' first lets CRLF text split cleanly on '\n'. Blank lines still
                // become empty paragraphs and take RTL if the page text contains Arabic, so they
                // match the surrounding lines.
                foreach (var line in p.Text.Replace("\r", "").Split('\n'))
                    body.AppendChild(Para(line, 24, false,
                        IsArabic(line) || (line.Length == 0 && IsArabic(p.Text))));
            }
            // Pages with a null or zero-length PNG get no image paragraph.
            if (includeImages && p.Png != null && p.Png.Length > 0)
                body.AppendChild(ImagePara(main, p.Png, p.ImgW, p.ImgH, n));
        }

        // A4 عمودي + هوامش.
        body.AppendChild(new SectionProperties(
            new PageSize { Width = 11906U, Height = 16838U },
            new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U, Header = 708U, Footer = 708U }));
        main.Document.Save();
    }

    private static Paragraph Para(string text, int halfPoints, bool bold, bool rtl)
    {
        var rpr = new RunProperties(
            new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Arial" });
        // Bold and font size are set for both normal and complex-script runs, so Arabic text,
        // which uses the ComplexScript font, is styled the same.
        if (bold) rpr.Append(new Bold(), new BoldComplexScript());
        rpr.Append(new FontSize { Val = halfPoints.ToString() },
                   new FontSizeComplexScript { Val = halfPoints.ToString() });
        if (rtl)
        {
            rpr.Append(new RightToLeftText());
            rpr.Append(new Languages { Bidi = "ar-SA" });
        }

        var ppr = new ParagraphProperties();
        if (rtl) ppr.Append(new BiDi());
        // After is in twentieths of a point, so 120 gives 6 pt after each paragraph.
        ppr.Append(new SpacingBetweenLines { After = "120" });

        var run = new Run(rpr);
        // Preserve keeps leading and trailing spaces in the line.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return new Paragraph(ppr, run);
    }

    private static Paragraph ImagePara(MainDocumentPart main, byte[] png, int w, int h, int idx)
    {
        var part = main.AddImagePart(ImagePartType.Png);
        using (var ms = new MemoryStream(png)) part.FeedData(ms);
        // This relationship id is what the Blip's Embed points to, linking the drawing to the
        // image part.
        string rid = main.GetIdOfPart(part);

        if (w <= 0 || h <= 0) { w = 1600; h = 900; }
        long cx = 5760000L;                       // ≈ 6.3 بوصة عرضًا
        // Height follows the aspect ratio in EMU. For example, 1600×900 gives cy = 3,240,000. If a
        // tall 1000×2000 image would give 11,520,000, it is capped at 7,700,000 and cx shrinks to
        // 3,850,000.
        long cy = (long)((double)cx * h / w);
        if (cy > 7700000L) { cy = 7700000L; cx = (long)((double)cy * w / h); }

        var drawing = new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = (uint)idx, Name = $"Page {idx}", Description = $"Handwritten page {idx}" },
                new DW.NonVisualGraphicFrameDrawingProperties(new D.GraphicFrameLocks { NoChangeAspect = true }),
                new D.Graphic(new D.GraphicData(
                    new DrawingPicture.Picture(
                        new DrawingPicture.NonVisualPictureProperties(
                            new DrawingPicture.NonVisualDrawingProperties { Id = 0U, Name = $"page{idx}.png" },
                            new DrawingPicture.NonVisualPictureDrawingProperties()),
                        new DrawingPicture.BlipFill(
                            new D.Blip { Embed = rid },
                            new D.Stretch(new D.FillRectangle())),
                        new DrawingPicture.ShapeProperties(
                            new D.Transform2D(new D.Offset { X = 0L, Y = 0L }, new D.Extents { Cx = cx, Cy = cy }),
                            new D.PresetGeometry(new D.AdjustValueList()) { Preset = D.ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });

        return new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
            new Run(drawing));
    }
}
