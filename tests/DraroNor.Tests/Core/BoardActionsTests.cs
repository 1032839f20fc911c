/*
 * Checks BoardController.Execute. Undo and redo, tool and slot choice, pen width, board swap and
 * sidebar are handled inside the controller and saved. Actions it leaves to the UI are raised
 * through UiAction.
 */
using DraroNor.Core;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class BoardActionsTests
{
    [Fact]
    public void ExecuteRunsUndoToolsWidthsSwapAndSidebarAndPassesTheRestOn()
    {
        using var d = new TempData();
        var c = Board();
        var ui = new List<BoardAction>();
        c.UiAction += ui.Add;

        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        c.Execute(BoardAction.Undo);
        Assert.Empty(c.ActivePage.Objects);
        c.Execute(BoardAction.Redo);
        Assert.Single(c.ActivePage.Objects);

        c.Execute(BoardAction.Eraser);
        Assert.Equal(ToolKind.Eraser, c.Tool);
        c.Execute(BoardAction.Slot3);
        // Slot3 selects the zero-based slot 2, switches back to the pen and clears any tool
        // override.
        Assert.Equal((2, ToolKind.Pen, (ToolKind?)null), (c.ActiveSlot, c.Tool, c.ToolOverride));

        c.Execute(BoardAction.WidthUp);
        c.Execute(BoardAction.SwapBoards);
        c.Execute(BoardAction.ToggleSidebar);
        var saved = AppSettings.Load();
        // The width step on slot 2 and the two toggles are written straight to the saved settings.
        Assert.Equal(5, saved.Slots[2].Width);
        Assert.False(saved.BoardsSwapped);
        Assert.False(saved.SidebarVisible);

        c.Execute(BoardAction.Save);
        c.Execute(BoardAction.Export);
        c.Execute(BoardAction.None);
        // Save and Export reach UiAction and None raises nothing; none of the handled actions
        // appear there.
        Assert.Equal(new[] { BoardAction.Save, BoardAction.Export }, ui);
    }

    [Fact]
    public void WidthStaysBetweenOneAndForty()
    {
        using var d = new TempData();
        var c = Board();
        // Slot 0 at width 40 cannot grow further, and slot 1 at width 1 cannot shrink.
        c.Slot.Width = 40; c.Execute(BoardAction.WidthUp);
        c.Settings.Slots[1].Width = 1; c.SelectSlot(1); c.Execute(BoardAction.WidthDown);
        Assert.Equal((40.0, 1.0), (c.Settings.Slots[0].Width, c.Slot.Width));
    }

    [Fact]
    public void UndoDropsSelectedObjectsThatNoLongerExistAndANewEditClearsRedo()
    {
        using var d = new TempData();
        var c = Board();
        Draw(c, 0, Line(0.1, 0.1, 0.5, 0.1));
        c.SelectAll();
        Assert.True(c.HasSelection);
        c.Execute(BoardAction.Undo);
        // Undoing the selected stroke also clears the selection.
        Assert.False(c.HasSelection);

        c.Execute(BoardAction.Slot1);
        Draw(c, 0, Line(0.1, 0.3, 0.5, 0.3));
        // A new stroke after an undo empties the redo history, so Redo adds nothing and one object
        // remains.
        c.Execute(BoardAction.Redo);
        Assert.Single(c.ActivePage.Objects);
    }
}
