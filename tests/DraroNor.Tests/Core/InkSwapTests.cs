/*
 * Checks the swap the smart pen uses. ReplaceStrokes removes the listed strokes and puts a text
 * object in their place, and RestoreInk reverses that. Both return false and change nothing when
 * an id is missing or the page belongs to a note no longer open.
 */
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class InkSwapTests
{
    [Fact]
    public void SmartPenSwapsInkForTextAndItsUndoPutsTheInkBack()
    {
        using var d = new TempData();
        var c = Board();
        Draw(c, 0, Line(0.1, 0.1, 0.3, 0.1));
        Draw(c, 0, Line(0.1, 0.2, 0.3, 0.2));
        var page = c.ActivePage;
        var ink = page.Objects.ToList();
        var text = new TextObj { Text = "hi" };

        Assert.True(c.ReplaceStrokes(1, page, ink.Select(o => o.Id).ToList(), text));
        Assert.Equal(text, Assert.Single(page.Objects));
        Assert.True(c.RestoreInk(1, page, text.Id, ink));
        // RestoreInk puts the strokes back in their original order.
        Assert.Equal(ink, page.Objects);
    }

    [Fact]
    public void SwapIsRefusedForMissingInkMissingTextOrAPageOfAnOldNote()
    {
        using var d = new TempData();
        var c = Board();
        Draw(c, 0, Line(0.1, 0.1, 0.3, 0.1));
        var page = c.ActivePage;
        var ink = page.Objects.ToList();
        // One unknown id refuses the whole swap; the forms without a page act on the active page.
        Assert.False(c.ReplaceStrokes(1, ink.Select(o => o.Id).Append(Guid.NewGuid()).ToList(), new TextObj()));
        Assert.Equal(ink, page.Objects);                 // nothing removed
        Assert.False(c.RestoreInk(1, Guid.NewGuid(), ink));

        c.NewNote();
        // After NewNote the old page is rejected, even though its ink ids still match.
        Assert.False(c.ReplaceStrokes(1, page, ink.Select(o => o.Id).ToList(), new TextObj()));
        Assert.Equal(ink, page.Objects);
    }
}
