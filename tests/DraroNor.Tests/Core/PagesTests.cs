/*
 * Checks the page commands on BoardController. These cover adding, deleting with undo,
 * duplicating, moving, inserting and clearing pages, the page arrows on separate boards, and
 * moving one half of a joined spread on its own.
 */
using DraroNor.Core;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class PagesTests
{
    [Fact]
    public void AddDeleteUndoMoveDuplicateInsertAndClearPages()
    {
        using var d = new TempData();
        var c = Board();
        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        var first = c.ActivePage;
        first.Template = "grid";
        c.Execute(BoardAction.NewPage);
        // A new page takes the current page's template; labels are board and page, two digits
        // each, counting from 1.
        Assert.Equal(("01-02", "grid"), (c.PageLabel(1), c.ActivePage.Template));

        c.DeletePage(1, 0);
        Assert.Equal(("01-01", 1), (c.PageLabel(1), c.Note.Board1.Count));
        c.Execute(BoardAction.Undo);                    // the page comes back before any ink undo
        Assert.Same(first, c.Note.Board1[0]);
        Assert.Equal(2, c.Note.Board1.Count);           // the blank page beside it stays
        Assert.Single(first.Objects);

        // The duplicate is placed after the source and becomes active, so Cur[1] is 1.
        c.DuplicatePage(1, 0);
        Assert.Equal(first.Objects, c.ActivePage.Objects);
        Assert.Equal(1, c.Cur[1]);
        c.MovePage(1, 0, 2);                            // the reader stays on the page it was reading
        Assert.Equal(0, c.Cur[1]);
        Assert.Same(first, c.Note.Board1[2]);

        // After the move, index 2 holds the first page; InsertBlank(1, 2) puts a grid page there
        // and makes it active, and the first page moves to index 3.
        c.InsertBlank(1, 2);
        Assert.Equal(("grid", 2, 4), (c.ActivePage.Template, c.Cur[1], c.Note.Board1.Count));

        // ClearPage clears the page at index 3; the test goes to that page before Undo and Redo.
        c.ClearPage(1, 3);
        Assert.Empty(first.Objects);
        c.GoTo(1, 3);
        c.Execute(BoardAction.Undo);
        Assert.Single(first.Objects);
        c.Execute(BoardAction.Redo);
        Assert.Empty(first.Objects);
    }

    [Fact]
    public void DeletingTheOnlyPageLeavesABlankThatUndoReplaces()
    {
        using var d = new TempData();
        var c = Board();
        var only = c.ActivePage;
        c.DeletePage(1, 0);
        Assert.NotSame(only, Assert.Single(c.Note.Board1));
        Assert.True(c.UndoDelete());
        Assert.Same(only, Assert.Single(c.Note.Board1));
        Assert.False(c.UndoDelete());

        c.DeletePage(1, 0);
        c.NewNote();                                    // a page of the old note never comes back into a new one
        Assert.False(c.UndoDelete());
    }

    [Fact]
    public void ArrowsStopAtTheEndsAndStayOnTheirBoard()
    {
        using var d = new TempData();
        // With board 2 active, NewPage and NextPage touch only Board2; NextPage on the last page
        // stays at index 1, and PrevPage stops at index 0.
        var c = Board(s => { s.DualMode = true; s.JoinedBoards = false; });
        c.ActiveBoard = 2;
        c.Execute(BoardAction.NewPage);
        c.Execute(BoardAction.NextPage);
        Assert.Equal((1, 2, 1), (c.Note.Board1.Count, c.Note.Board2.Count, c.Cur[2]));
        c.Execute(BoardAction.PrevPage);
        c.Execute(BoardAction.PrevPage);
        Assert.Equal(("02-01", "01-01"), (c.PageLabel(2), c.PageLabel(1)));
    }

    [Fact]
    public void SplitSpreadMovesOnlyTheActiveHalf()
    {
        using var d = new TempData();
        // Both halves start on page 2; GoToHalf(0, 0) moves only the left half, which makes Split
        // true, and GoToBoth(1) puts both halves back together.
        var c = Board(s => { s.DualMode = true; s.JoinedBoards = true; });
        c.Execute(BoardAction.NewPage);
        c.Execute(BoardAction.NewPage);                 // pages 0 1 2, both halves on 2
        Assert.False(c.Split);
        c.GoToHalf(0, 0);
        Assert.Equal((0, 2, true), (c.HalfIdx(0), c.HalfIdx(1), c.Split));
        c.Execute(BoardAction.NextPage);
        Assert.Equal((1, 2), (c.HalfIdx(0), c.HalfIdx(1)));
        c.Execute(BoardAction.NewPage);                 // inserted after the left page; the right keeps its page
        Assert.Equal((2, 3, 4), (c.HalfIdx(0), c.HalfIdx(1), c.Note.Board1.Count));
        c.GoToHalf(1, 0);
        c.Execute(BoardAction.NewPage);                 // inserted after the right page; the left keeps its page
        Assert.Equal((3, 1, 5), (c.HalfIdx(0), c.HalfIdx(1), c.Note.Board1.Count));
        c.GoToBoth(1);
        Assert.Equal((1, 1, false), (c.HalfIdx(0), c.HalfIdx(1), c.Split));
    }
}
