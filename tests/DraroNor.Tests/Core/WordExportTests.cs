/*
 * Tests WordExporter.Save by reading the .docx back with the Open XML SDK. Each WordPage carries a
 * title, text and picture bytes, with an optional pixel size. A blank title becomes "Page n", the
 * text gets one paragraph per line, and Arabic paragraphs are marked right to left with BiDi. The
 * includeText and includeImages switches drop either part.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DraroNor.Core.Storage;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace DraroNor.Tests.Core;

public class WordExportTests
{
    [Fact]
    public void DocxHoldsTitlePagesTextAndPictures()
    {
        using var d = new TempData();
        var path = Path.Combine(d.Dir, "a.docx");
        WordExporter.Save(path, "درس", new[]
        {
            new WordPage("", "line one\r\n\r\nسطر", new byte[] { 1, 2, 3 }),
            new WordPage("Two", "", new byte[] { 4 }, 900, 1600),
        });

        using var doc = WordprocessingDocument.Open(path, false);
        var paras = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ToList();
        // The blank middle line of the first page's text stays as its own empty paragraph.
        Assert.Equal(new[] { "درس", "Page 1", "line one", "", "سطر", "", "Two", "" }, paras.Select(p => p.InnerText));
        bool Rtl(int i) => paras[i].ParagraphProperties?.BiDi is not null;
        // The Arabic title, the blank line and the Arabic line are right to left; "Page 1" and
        // "line one" are not.
        Assert.Equal(new[] { true, false, false, true, true }, new[] { 0, 1, 2, 3, 4 }.Select(Rtl));
        Assert.Equal(2, doc.MainDocumentPart.ImageParts.Count());
        var sizes = doc.MainDocumentPart.Document!.Descendants<DW.Extent>().Select(e => (e.Cx!.Value, e.Cy!.Value));
        // Extents are in EMUs. The first picture has no size and fills 5760000 × 3240000, a 16:9
        // box. The 900 × 1600 picture is fitted to 7700000 high, and its width follows the ratio:
        // 7700000 × 900 / 1600 = 4331250.
        Assert.Equal(new[] { (5760000L, 3240000L), (4331250L, 7700000L) }, sizes);
    }

    [Fact]
    public void TextOrPicturesCanBeLeftOut()
    {
        using var d = new TempData();
        var path = Path.Combine(d.Dir, "b.docx");
        // Without text, the page text is gone but the picture stays; with includeImages false
        // below, it is the reverse.
        WordExporter.Save(path, "T", new[] { new WordPage("P", "text", new byte[] { 1 }) }, includeText: false);
        using (var doc = WordprocessingDocument.Open(path, false))
        {
            Assert.DoesNotContain("text", doc.MainDocumentPart!.Document!.Body!.InnerText);
            Assert.Single(doc.MainDocumentPart.ImageParts);
        }
        WordExporter.Save(path, "T", new[] { new WordPage("P", "text", new byte[] { 1 }) }, includeImages: false);
        using (var doc = WordprocessingDocument.Open(path, false))
        {
            Assert.Contains("text", doc.MainDocumentPart!.Document!.Body!.InnerText);
            Assert.Empty(doc.MainDocumentPart.ImageParts);
        }
    }
}
