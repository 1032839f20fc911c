/*
 * Checks select mode on BoardController: dragging, the edit menu commands, lasso picking, corner
 * scaling, snapped rotation, and opening the editor for text. WithLine and Bounds are the shared
 * setup and readout.
 */
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class SelectionTests
{
    /// <summary>
    /// Draws a horizontal line from (0.2, 0.5) to (0.4, 0.5), returns it, and switches to select
    /// mode.
    /// </summary>
    static BoardController WithLine(out StrokeObj line)
    {
        var c = Board();
        Draw(c, 0, Line(0.2, 0.5, 0.4, 0.5));
        line = c.ActivePage.Strokes.Single();
        c.Execute(BoardAction.Select);
        return c;
    }

    /// <summary>
    /// Returns the last object's bounds rounded to 3 decimals, so sums such as 0.2 + 0.05 compare
    /// exactly.
    /// </summary>
    static Box Bounds(BoardController c) => c.ActivePage.Objects[^1].Bounds is var b
        ? new(Math.Round(b.X, 3), Math.Round(b.Y, 3), Math.Round(b.W, 3), Math.Round(b.H, 3)) : default;

    [Fact]
    public void SelectDragMovesAndTheEditMenuCopiesDuplicatesLocksOrdersAndDeletes()
    {
        using var d = new TempData();
        var c = WithLine(out var line);
        // A drag that starts on the line from (0.3, 0.5) to (0.35, 0.6) moves it by (0.05, 0.1),
        // to X 0.25, Y 0.6, W 0.2, H 0; Undo restores it.
        Draw(c, 0, (0.3, 0.5), (0.35, 0.6));
        Assert.Contains(line.Id, c.Selection);
        Assert.Equal(new Box(0.25, 0.6, 0.2, 0), Bounds(c));
        c.Execute(BoardAction.Undo);
        Assert.Equal(line, c.ActivePage.Objects.Single());

        c.SelectAll();
        c.CopySelection();
        c.Paste();
        c.Paste();                                    // each paste lands 0.03 further on
        // Two pastes put the copy at 0.2 + 2 × 0.03 = 0.26.
        Assert.Equal(0.26, c.ActivePage.Objects[^1].Bounds.X, 6);
        c.DuplicateSelection();
        Assert.Equal(4, c.ActivePage.Objects.Count);
        c.CutSelection();
        Assert.Equal(3, c.ActivePage.Objects.Count);

        c.Selection.Clear(); c.Selection.Add(line.Id);
        c.BringToFront();
        Assert.Equal(line.Id, c.ActivePage.Objects[^1].Id);
        c.SendToBack();
        Assert.Equal(line.Id, c.ActivePage.Objects[0].Id);

        // Once locked, the line survives DeleteSelection as the only object and does not move
        // under the drag.
        c.ToggleLockSelection();
        c.SelectAll();
        c.DeleteSelection();
        Assert.True(Assert.Single(c.ActivePage.Objects).Locked);
        Draw(c, 0, (0.3, 0.5), (0.4, 0.7));           // a locked object does not move
        Assert.Equal(line.Points, ((StrokeObj)c.ActivePage.Objects[0]).Points);
    }

    [Fact]
    public void LassoTakesInkWithAnyPointInsideAndOtherObjectsByTheirCentre()
    {
        using var d = new TempData();
        var c = WithLine(out var line);
        var inside = new TextObj { Text = "in", X = 0.5, Y = 0.45, W = 0.1, H = 0.1 };
        var half = new TextObj { Text = "out", X = 0.62, Y = 0.45, W = 0.3, H = 0.1 };
        c.AddObject(inside, false); c.AddObject(half, false);
        // The lasso spans x 0.35–0.65 and y 0.4–0.6. The line's end at (0.4, 0.5) is inside and
        // the first text's centre (0.55, 0.5) is inside, but the second text's centre (0.77, 0.5)
        // is outside even though its edge overlaps. LassoPoints is cleared afterwards.
        Draw(c, 0, (0.35, 0.4), (0.65, 0.4), (0.65, 0.6), (0.35, 0.6), (0.35, 0.4));
        Assert.Equal(new[] { line.Id, inside.Id }.Order(), c.Selection.Order());
        Assert.Null(c.LassoPoints);
    }

    [Fact]
    public void CornerDragScalesFromTheOppositeCornerAndRotateHandleSnapsTo15Degrees()
    {
        using var d = new TempData();
        var c = Board();
        Draw(c, 0, Line(0.2, 0.2, 0.4, 0.4));
        c.SelectAll();
        // Dragging the corner at (0.4, 0.4) to (0.6, 0.6) scales from the fixed (0.2, 0.2),
        // doubling the box to 0.4 × 0.4.
        Draw(c, 0, (0.4, 0.4), (0.6, 0.6));
        Assert.Equal(new Box(0.2, 0.2, 0.4, 0.4), Bounds(c));

        var r = WithLine(out _);
        r.SelectAll();
        var h = r.RotateHandle()!.Value;
        Draw(r, 0, (h.X, h.Y), (0.37, 0.503));         // 92.5° raw, snapped to 90°
        Assert.Equal(new Box(0.3, 0.4, 0, 0.2), Bounds(r));
    }

    [Fact]
    public void RotatedTextCannotBeResizedAndTappingSelectedTextOpensItsEditor()
    {
        using var d = new TempData();
        var c = Board();
        var t = new TextObj { Text = "x", X = 0.3, Y = 0.3, W = 0.2, H = 0.1 };
        c.AddObject(t);
        Assert.True(c.CanResizeSelection);
        // RotateSelection(30) makes CanResizeSelection false; Undo turns it back before the tap
        // test.
        c.RotateSelection(30);
        Assert.False(c.CanResizeSelection);
        c.Execute(BoardAction.Undo);

        (TextObj, bool)? asked = null;
        c.RequestEdit += (o, isNew) => asked = (o, isNew);
        c.Execute(BoardAction.Select);
        c.Selection.Add(t.Id);
        // A zero-length tap inside the selected text raises RequestEdit with isNew false and
        // leaves the text in place as the only object.
        Draw(c, 0, (0.4, 0.35), (0.4, 0.35));
        Assert.Equal((t, false), asked);
        Assert.Equal(t, c.ActivePage.Objects.Single());
    }
}
