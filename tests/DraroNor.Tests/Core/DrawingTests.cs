/*
 * Exercises drawing through BoardController.Handle and supplies helpers that the other board tests
 * import. Board builds a controller with DualMode off, Draw turns a list of points into Down, Move
 * and Up events on one pointer, and Line gives evenly spaced points. The tests then read the
 * active page's objects and strokes to check pens, erasing, shapes, joined boards and discarded
 * input.
 */
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Model;

namespace DraroNor.Tests.Core;

public class DrawingTests
{
    /// <summary>
    /// The callback edits the settings before the controller is built, so the controller sees them
    /// from the start.
    /// </summary>
    internal static BoardController Board(Action<AppSettings>? set = null)
    {
        var s = new AppSettings { DualMode = false };
        set?.Invoke(s);
        return new BoardController(s, new ButtonMap());
    }

    internal static void Draw(BoardController c, int pointer, params (double x, double y)[] pts)
    {
        // Every event goes to board 1. The first point opens the stroke and the last closes it, so
        // two points give three events.
        c.Handle(new InkEvent(InkKind.Down, 1, pts[0].x, pts[0].y, Pointer: pointer));
        foreach (var p in pts.Skip(1)) c.Handle(new InkEvent(InkKind.Move, 1, p.x, p.y, Pointer: pointer));
        c.Handle(new InkEvent(InkKind.Up, 1, pts[^1].x, pts[^1].y, Pointer: pointer));
    }

    /// <summary>
    /// n segments give n + 1 points, so Line(0.1, 0.2, 0.9, 0.2) yields x = 0.1, 0.18 and so on up
    /// to 0.9.
    /// </summary>
    internal static (double, double)[] Line(double x0, double y0, double x1, double y1, int n = 10) =>
        Enumerable.Range(0, n + 1).Select(i => (x0 + (x1 - x0) * i / n, y0 + (y1 - y0) * i / n)).ToArray();

    /// <summary>
    /// Span gives a stroke's leftmost and rightmost X, rounded to two places.
    /// </summary>
    static (double, double) Span(StrokeObj s) => (Math.Round(s.Points.Min(p => p.X), 2), Math.Round(s.Points.Max(p => p.X), 2));

    [Fact]
    public void PenHighlighterEraserAndShapeToolThroughHandle()
    {
        using var d = new TempData();
        var c = Board();
        StrokeObj? committed = null;
        c.StrokeCommitted += (_, s) => committed = s;

        Draw(c, 0, Line(0.1, 0.2, 0.9, 0.2));
        var pen = Assert.IsType<StrokeObj>(Assert.Single(c.ActivePage.Objects));
        // Slot 0 starts as a white pen of width 4.
        Assert.Equal((ToolKind.Pen, "#FFFFFFFF", 4.0), (pen.Tool, pen.Color, pen.Width));
        Assert.Same(pen, committed);

        c.Execute(BoardAction.Highlighter);
        Draw(c, 0, Line(0.1, 0.6, 0.9, 0.6));
        var hl = (StrokeObj)c.ActivePage.Objects[1];
        Assert.Equal((ToolKind.Highlighter, 18.0), (hl.Tool, hl.Width));

        // The eraser cuts the pen line in two; one undo brings the whole sweep back.
        c.Execute(BoardAction.Eraser);
        Draw(c, 0, Line(0.5, 0.1, 0.5, 0.3));
        // The two pen halves plus the highlighter make three objects.
        Assert.Equal(3, c.ActivePage.Objects.Count);
        Assert.DoesNotContain(c.ActivePage.Strokes.SelectMany(s => s.Points), p => Math.Abs(p.X - 0.5) < 0.02 && p.Y < 0.3);
        c.Execute(BoardAction.Undo);
        Assert.Equal(2, c.ActivePage.Objects.Count);

        // A hand (contact size on Down) erases whatever the pen tool is.
        c.Execute(BoardAction.Slot1);
        // Contact on Down marks a hand. It cuts the highlighter line at x 0.3, so two objects
        // become three.
        c.Handle(new InkEvent(InkKind.Down, 1, 0.3, 0.6, Contact: 0.05));
        c.Handle(new InkEvent(InkKind.Up, 1, 0.3, 0.6));
        Assert.Equal(3, c.ActivePage.Objects.Count);

        c.ShapeTool = "rect";
        Draw(c, 0, (0.2, 0.7), (0.4, 0.9));
        Assert.Equal("rect", c.ActivePage.Strokes.Last().Shape);
        // This second rectangle would be only 0.005 wide, so it is dropped and the count stays at
        // 4.
        Draw(c, 0, (0.2, 0.7), (0.205, 0.7));          // a tap with the shape tool adds nothing
        Assert.Equal(4, c.ActivePage.Objects.Count);
    }

    [Fact]
    public void JoinedBoardPensWriteIntoTheirOwnHalf()
    {
        using var d = new TempData();
        var c = Board(s => { s.DualMode = true; s.JoinedBoards = true; s.BoardsSwapped = false; });
        var sides = new List<bool>();
        c.SideInk += sides.Add;
        // Pointer 11 writes into the left half and pointer 12 into the right, so 0.2 to 0.8
        // becomes 0.1 to 0.4 and 0.6 to 0.9.
        Draw(c, 11, Line(0.2, 0.5, 0.8, 0.5));
        Draw(c, 12, Line(0.2, 0.3, 0.8, 0.3));
        Assert.Equal(new[] { (0.1, 0.4), (0.6, 0.9) }, c.ActivePage.Strokes.Select(Span));
        // SideInk reports true for the stroke on the left and false for the one on the right.
        Assert.Equal(new[] { true, false }, sides);
    }

    [Fact]
    public void LineLeavingTheFoldIsCarriedOnByTheOtherPenAsOneStroke()
    {
        using var d = new TempData();
        var c = Board(s => { s.DualMode = true; s.JoinedBoards = true; s.BoardsSwapped = false; });
        // The first pen ends at 0.495 on the joined board and the second starts at 0.505. The two
        // pieces join into one stroke spanning 0.3 to 0.7, and a single undo removes it.
        Draw(c, 11, Line(0.6, 0.5, 0.99, 0.5));
        Draw(c, 12, Line(0.01, 0.51, 0.4, 0.51));
        Assert.Equal((0.3, 0.7), Span(Assert.Single(c.ActivePage.Strokes)));
        c.Execute(BoardAction.Undo);
        Assert.Empty(c.ActivePage.Objects);
    }

    [Fact]
    public void IdleBoardIgnoresInkAndATapLeavesADot()
    {
        using var d = new TempData();
        // With AlwaysRecord off, ink is ignored until a slot is chosen.
        var c = Board(s => s.AlwaysRecord = false);
        Draw(c, 0, (0.5, 0.5), (0.6, 0.5));
        Assert.Empty(c.ActivePage.Objects);
        c.Execute(BoardAction.Slot1);
        Draw(c, 0, (0.5, 0.5), (0.5, 0.5));
        // A tap records all three events as points, which leaves a dot.
        Assert.Equal(3, Assert.Single(c.ActivePage.Strokes).Points.Length);
    }

    [Fact]
    public void EraserSparesLockedInkAndWipesStickyAndUnconvertedText()
    {
        using var d = new TempData();
        var c = Board();
        c.AddObject(new StrokeObj { Locked = true, Points = new[] { new Pt(0.1, 0.5), new Pt(0.9, 0.5) } }, false);
        c.AddObject(new TextObj { Text = "a", X = 0.1, Y = 0.1, W = 0.2, H = 0.1 }, false);
        c.AddObject(new TextObj { Text = "b", X = 0.6, Y = 0.1, W = 0.2, H = 0.1, Sticky = true }, false);
        c.Execute(BoardAction.Eraser);
        // The forty-step sweep at y 0.15 crosses both text boxes, plain and sticky. The second
        // sweep crosses the locked stroke, which stays.
        Draw(c, 0, Line(0.1, 0.15, 0.9, 0.15, 40));
        Draw(c, 0, Line(0.5, 0.4, 0.5, 0.6));
        Assert.True(Assert.Single(c.ActivePage.Objects).Locked);
    }

    [Fact]
    public void AFarLastPointIsAJumpNotInk()
    {
        using var d = new TempData();
        var c = Board();
        var pts = Line(0.1, 0.1, 0.13, 0.1, 8);
        c.Handle(new InkEvent(InkKind.Down, 1, 0.1, 0.1));
        foreach (var (x, y) in pts) c.Handle(new InkEvent(InkKind.Move, 1, x, y));
        // The lift at (0.8, 0.8) is far from the last point at x 0.13, so it is not added to the
        // stroke.
        c.Handle(new InkEvent(InkKind.Up, 1, 0.8, 0.8));
        Assert.True(Assert.Single(c.ActivePage.Strokes).Points.Max(p => p.X) < 0.2);
    }
}
