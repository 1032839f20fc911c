/*
 * Exercises shape recognition on freehand ink. ShapeRecognizer names point lists. BoardController
 * snaps a held stroke into a figure that then follows the pen, or tidies a figure on lift.
 * ShapeGallery builds outlines from a drag box. Circle and Poly build sample paths in board
 * coordinates. Hold sends a Down and then Moves with no Up, so a test can call SnapLive
 * mid-stroke, and Lift ends with a last Move and an Up at a chosen point. Board, Draw and Line
 * come from DrawingTests through the static using.
 */
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class ShapesTests
{
    /// <summary>
    /// Range(0, n + 1) makes the last sample repeat the first so the ring closes; with the default
    /// n = 48 that is 49 points, one every 7.5 degrees.
    /// </summary>
    internal static (double, double)[] Circle(double cx, double cy, double r, int n = 48) =>
        Enumerable.Range(0, n + 1).Select(i => (cx + r * Math.Cos(2 * Math.PI * i / n), cy + r * Math.Sin(2 * Math.PI * i / n))).ToArray();

    /// <summary>
    /// Each edge is sampled by Line; Skip(1) drops each edge's first point because it repeats the
    /// previous edge's last, and Prepend puts the very first corner back once.
    /// </summary>
    internal static (double, double)[] Poly(params (double, double)[] corners) =>
        corners.Zip(corners.Skip(1)).SelectMany(p => Line(p.First.Item1, p.First.Item2, p.Second.Item1, p.Second.Item2, 12).Skip(1))
            .Prepend(corners[0]).ToArray();

    static Pt[] Pts((double x, double y)[] p) => p.Select(q => new Pt(q.x, q.y)).ToArray();

    /// <summary>Pen down and moving, not yet lifted.</summary>
    static void Hold(BoardController c, (double x, double y)[] p)
    {
        c.Handle(new InkEvent(InkKind.Down, 1, p[0].x, p[0].y));
        foreach (var (x, y) in p.Skip(1)) c.Handle(new InkEvent(InkKind.Move, 1, x, y));
    }

    static void Lift(BoardController c, double x, double y)
    {
        c.Handle(new InkEvent(InkKind.Move, 1, x, y));
        c.Handle(new InkEvent(InkKind.Up, 1, x, y));
    }

    [Fact]
    public void RecognizerNamesDrawnFigures()
    {
        Assert.Equal("circle", ShapeRecognizer.Recognize(Pts(Circle(0.5, 0.5, 0.2)), 1)?.Kind);
        Assert.Equal("rectangle", ShapeRecognizer.Recognize(Pts(Poly((0.2, 0.2), (0.7, 0.2), (0.7, 0.5), (0.2, 0.5), (0.2, 0.2))), 1)?.Kind);
        Assert.Equal("triangle", ShapeRecognizer.Recognize(Pts(Poly((0.5, 0.2), (0.8, 0.7), (0.2, 0.7), (0.5, 0.2))), 1)?.Kind);
        Assert.Equal("line", ShapeRecognizer.Recognize(Pts(Line(0.1, 0.1, 0.6, 0.4)), 1)?.Kind);
        Assert.Null(ShapeRecognizer.Recognize(Pts(Line(0.1, 0.1, 0.6, 0.4, 4)), 1));      // too few samples
        Assert.Null(ShapeRecognizer.Recognize(Pts(Circle(0.5, 0.5, 0.01)), 1));           // a dot
    }

    [Fact]
    public void HoldSnapsLiveInkThenTheShapeFollowsThePenAndCanBeReverted()
    {
        using var d = new TempData();
        var c = Board();
        (Guid id, Pt[] orig)? snapped = null;
        c.ShapeSnapped += (id, o) => snapped = (id, o);
        var ring = Circle(0.5, 0.5, 0.2);
        Hold(c, ring);
        // SnapLive turns the still-held ring into a circle before any Up arrives.
        Assert.True(c.SnapLive(51));                    // the mouse on board 1
        // Lifting at (0.8, 0.5), 0.3 from the centre, stretches the radius from 0.2 to 0.3, which
        // is why the width checked below is 0.6.
        Lift(c, 0.8, 0.5);

        var s = c.ActivePage.Strokes.Single();
        Assert.Equal("circle", s.Shape);
        Assert.Equal(0.6, s.Bounds.W, 2);               // the radius grew with the pen
        Assert.Equal(s.Id, snapped!.Value.id);
        // RevertSnap puts back the points delivered through ShapeSnapped, clearing Shape, so the
        // stroke again has every sample of the ring.
        c.RevertSnap(s.Id, snapped.Value.orig);
        var back = c.ActivePage.Strokes.Single();
        Assert.Null(back.Shape);
        Assert.Equal(ring.Length, back.Points.Length);
    }

    [Fact]
    public void SnappedLineFollowsThePenAndLocksNearHorizontal()
    {
        using var d = new TempData();
        var c = Board();
        // The stroke rises only 0.02 over 0.4 across, close enough to level for the snapped line
        // to lock horizontal.
        Hold(c, Line(0.2, 0.5, 0.6, 0.52));
        Assert.True(c.SnapLive(51));
        Lift(c, 0.7, 0.52);
        var s = c.ActivePage.Strokes.Single().Points;
        // A snapped line keeps two points: the end's Y equals the start's, and its X has followed
        // the pen to 0.7.
        Assert.Equal((2, s[0].Y, 0.7), (s.Length, s[1].Y, Math.Round(s[1].X, 2)));
    }

    [Fact]
    public void SnapRefusesHandwritingOtherToolsAndUnknownPointers()
    {
        using var d = new TempData();
        var c = Board();
        // With no stroke held, there is nothing to snap.
        Assert.False(c.SnapLive(51));
        Hold(c, Circle(0.5, 0.5, 0.02));
        Assert.False(c.SnapLive(51));                   // small like a letter
        // Dropping the small held stroke lets the next Hold start fresh.
        c.CancelAllLive();
        // Under the highlighter, even a ring the size of the one that snapped earlier is refused.
        c.Execute(BoardAction.Highlighter);
        Hold(c, Circle(0.5, 0.5, 0.2));
        Assert.False(c.SnapLive(51));
    }

    [Fact]
    public void AutoShapesTidyAPenFigureOnLift()
    {
        using var d = new TempData();
        // The lambda sets AutoShapes on the settings, so the figure is tidied when the pen lifts,
        // without any SnapLive call.
        var c = Board(s => s.AutoShapes = true);
        Guid? snapped = null;
        c.ShapeSnapped += (id, _) => snapped = id;
        Draw(c, 0, Poly((0.2, 0.2), (0.7, 0.2), (0.7, 0.5), (0.2, 0.5), (0.2, 0.2)));
        var s = c.ActivePage.Strokes.Single();
        Assert.Equal(("rectangle", s.Id), (s.Shape, snapped));
    }

    [Fact]
    public void GalleryOutlinesFollowTheDragBox()
    {
        Pt a = new(0.2, 0.2), b = new(0.6, 0.4);
        // The corners are passed in reverse order, and the rectangle still starts at a, runs
        // clockwise and closes back at a.
        var rect = ShapeGallery.Outline("rect", b, a, 1);
        Assert.Equal(new[] { a, new(0.6, 0.2), b, new(0.2, 0.4), a }, rect);
        Assert.Equal(6, ShapeGallery.Outline("arrow", a, b, 1).Length);
        // An unknown kind falls back to the straight segment between the two corners.
        Assert.Equal(new[] { a, b }, ShapeGallery.Outline("nosuch", a, b, 1));
        Assert.All(ShapeGallery.All, k => Assert.NotEmpty(ShapeGallery.Outline(k.Kind, a, b, 1.6)));
        // Every point of the heart stays within the box's vertical span, 0.2 to 0.4.
        Assert.All(ShapeGallery.Outline("heart", a, b, 1), p => Assert.InRange(p.Y, 0.2, 0.4));
    }

    [Fact]
    public void HoldingStillDuringAShapeToolDragKeepsTheChosenFigure()
    {
        using var data = new TempData();
        var c = Board();
        // With a gallery shape tool chosen, the drag is a box for that figure, not freehand ink.
        c.BoardAspect = 2; c.ShapeTool = "circle";
        c.Handle(new InkEvent(InkKind.Down, 1, 0.2, 0.2));
        c.Handle(new InkEvent(InkKind.Move, 1, 0.5, 0.6));

        // The view's hold timer fires for the mouse (key 50 + board) while the pen rests.
        Assert.False(c.SnapLive(51));
        // The pen moves on after the hold, and the figure keeps following the drag.
        c.Handle(new InkEvent(InkKind.Move, 1, 0.55, 0.65));
        c.Handle(new InkEvent(InkKind.Up, 1, 0.55, 0.65));

        // One circle with more than two points shows the hold neither cancelled the tool's figure
        // nor turned it into a two-point line.
        var shape = Assert.IsType<StrokeObj>(Assert.Single(c.ActivePage.Objects));
        Assert.Equal("circle", shape.Shape);
        Assert.True(shape.Points.Length > 2);
    }
}
