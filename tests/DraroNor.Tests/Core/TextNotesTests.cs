/*
 * Tests how text objects reach a page through an edit request. The controller raises RequestEdit
 * with a draft TextObj and a flag for a new item, and the page changes only when CommitText is
 * called. On commit, blank text adds nothing for a new item and deletes an existing one.
 */
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class TextNotesTests
{
    [Fact]
    public void StickyNotePlacedByATapIsAddedOnlyWhenCommittedWithText()
    {
        using var d = new TempData();
        var c = Board(s => s.AlwaysRecord = false);
        var asked = new List<(TextObj t, bool isNew)>();
        c.RequestEdit += (t, n) => asked.Add((t, n));

        c.Execute(BoardAction.StickyTool);
        Draw(c, 0, (0.95, 0.95), (0.5, 0.5));          // the drag after the tap draws nothing
        var (note, isNew) = Assert.Single(asked);
        Assert.True(isNew && note.Sticky);
        Assert.Equal((0.76, 0.76), (note.X, note.Y));  // the whole note stays on the page
        Assert.Empty(c.ActivePage.Objects);
        // Placing a sticky note hands the board back to the Select tool.
        Assert.Equal(ToolKind.Select, c.Tool);

        // Committing with true adds the note and selects it.
        c.CommitText(note with { Text = "hello" }, true);
        Assert.Equal("hello", ((TextObj)Assert.Single(c.ActivePage.Objects)).Text);
        Assert.Contains(note.Id, c.Selection);
    }

    [Fact]
    public void EditingChangesTextBlankDeletesItAndBlankNewTextAddsNothing()
    {
        using var d = new TempData();
        var c = Board();
        TextObj? asked = null;
        c.RequestEdit += (t, _) => asked = t;
        c.BeginInsert("text");
        c.Handle(new InkEvent(InkKind.Down, 1, 0.3, 0.3, Contact: 0.05));   // a hand places it too
        // A new text draft takes the colour of the current slot.
        Assert.Equal(c.Slot.Color, asked!.Color);
        c.CommitText(asked with { Text = "  " }, true);
        Assert.Empty(c.ActivePage.Objects);

        // The later commits pass false, so they edit the object this commit added instead of
        // adding another.
        c.CommitText(asked with { Text = "a" }, true);
        c.CommitText(asked with { Text = "b" }, false);
        Assert.Equal("b", ((TextObj)Assert.Single(c.ActivePage.Objects)).Text);
        c.CommitText(asked with { Text = "" }, false);
        Assert.Empty(c.ActivePage.Objects);
    }
}
