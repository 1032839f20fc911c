/*
 * Checks shape measurement labels from ShapeMeasure and the share labels that the controller's
 * Measured event raises when a straight line cuts a closed figure on a page with a known size.
 */
using DraroNor.Core;
using DraroNor.Core.Model;
using static DraroNor.Tests.Core.DrawingTests;

namespace DraroNor.Tests.Core;

public class MeasureTests
{
    /// <summary>
    /// Draws a rectangle from (0.2, 0.2) to (0.6, 0.6) on a 100 × 100 cm page, a 40 cm square of
    /// 1600 cm². It then clears ShapeTool so later strokes are freehand, and collects each Measured
    /// label list.
    /// </summary>
    static (BoardController, List<IReadOnlyList<MeasureLabel>>) SquareOnA100cmPage()
    {
        var c = Board();
        var got = new List<IReadOnlyList<MeasureLabel>>();
        c.PageCm = _ => (100, 100);
        c.Measured += (_, l) => got.Add(l);
        c.ShapeTool = "rect";
        Draw(c, 0, (0.2, 0.2), (0.6, 0.6));
        c.ShapeTool = null;
        return (c, got);
    }

    [Fact]
    public void ALineAcrossAClosedFigureGivesTwoShares()
    {
        using var d = new TempData();
        var (c, got) = SquareOnA100cmPage();
        Draw(c, 0, Line(0.3, 0.1, 0.3, 0.7));
        var labels = Assert.Single(got);
        // The line at x 0.3 cuts the square 10 cm from its left side: 10 × 40 = 400 cm² (25%) and
        // 1200 cm² (75%).
        Assert.Equal(new[] { "25%  ·  400 cm²", "75%  ·  1200 cm²" }, labels.Select(l => l.Text).Order());
    }

    [Fact]
    public void NoSharesForATouchACurveOrAPageWithoutSize()
    {
        using var d = new TempData();
        var (c, got) = SquareOnA100cmPage();
        Draw(c, 0, Line(0.3, 0.1, 0.3, 0.4));                       // ends inside
        Draw(c, 0, (0.3, 0.1), (0.5, 0.4), (0.3, 0.7));              // not straight
        c.PageCm = _ => (0, 0);
        Draw(c, 0, Line(0.3, 0.1, 0.3, 0.7));
        Assert.Empty(got);
    }

    [Fact]
    public void LabelsForEachKindOfShape()
    {
        Pt a = new(0.2, 0.2), b = new(0.6, 0.4);
        string L(string k) => ShapeMeasure.For(k, ShapeGallery.Outline(k, a, b, 1), 100, 100)?.Text ?? "-";
        // From a (0.2, 0.2) to b (0.6, 0.4) on 100 cm is 40 × 20 cm; the diagonal is √(1600 + 400)
        // ≈ 44.7, so lines read 45 cm and the rectangle 800 cm²; 10000 cm² is shown as 1.00 m²,
        // and 9.94 is shown to one decimal.
        Assert.Equal(("45 cm", "45 cm"), (L("line"), L("numline")));
        Assert.Equal("40 cm × 20 cm  ·  800 cm²", L("rect"));
        Assert.Equal("⌀ 30 cm  ·  707 cm²", L("circle"));
        Assert.Equal("-", L("heart"));
        Assert.Equal("1.00 m²", ShapeMeasure.Area(10000));
        Assert.Equal("9.9 cm", ShapeMeasure.Cm(9.94));
        // 0.001 of a 100 cm page is 1 mm, too short for a label; a cut 0.5 cm inside the
        // rectangle's edge also gives null.
        Assert.Null(ShapeMeasure.For("line", new[] { a, new Pt(0.201, 0.2) }, 100, 100));   // under 3 mm
        Assert.Null(ShapeMeasure.Split(ShapeGallery.Outline("rect", a, b, 1), new(0.205, 0.1), new(0.205, 0.5), 100, 100));
    }
}
