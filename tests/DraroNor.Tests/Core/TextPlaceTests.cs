/*
 * Tests TextPlace.Place, which picks the position and size for recognized text. Measure gives a
 * size s a width of s × 0.004 and a height of s / 1000. Row is one existing line at X 0.1 with W
 * 0.2 and Size 40. Place passes the same box, starting at inkX and 0.39, as both of its first two
 * arguments. Worked case: size 40 measures 0.04 high, so centring it in the 0.07 box gives Y 0.39
 * + 0.015 = 0.405.
 */
using DraroNor.Core.TextTools;

namespace DraroNor.Tests.Core;

public class TextPlaceTests
{
    static (double, double) Measure(double s) => (s * 0.004, s / 1000);
    static readonly TextPlace.Line Row = new(0.1, 0.4, 0.2, 0.05, 40, false);

    static TextPlace.Placed Place(double inkX, double size0, bool rtl = false, bool fixedSize = false, params TextPlace.Line[] lines)
    {
        var box = (inkX, 0.39, 0.1, 0.07);
        return TextPlace.Place(box, box, size0, rtl, 1, lines, Measure, 0.01, fixedSize);
    }

    static void Near(TextPlace.Placed want, TextPlace.Placed got)
    {
        Assert.Equal(want.X, got.X, 6); Assert.Equal(want.Y, got.Y, 6); Assert.Equal(want.Size, got.Size, 6);
    }

    [Fact]
    public void TextJoinsTheLineBesideItAtThatLinesSize()
    {
        // Ink at 0.35 starts beyond Row's end at 0.3, so the text joins that line at Row's size 40
        // instead of 50; with fixedSize it keeps 50 and takes Y 0.4.
        Near(new(0.35, 0.405, 40), Place(0.35, 50, lines: Row));
        Near(new(0.35, 0.4, 50), Place(0.35, 50, fixedSize: true, lines: Row));
    }

    [Fact]
    public void WithoutANeighbourTheBlockIsCentredOnTheBody()
    {
        Near(new(0.35, 0.405, 40), Place(0.35, 40));
        // Right to left, the block is 40 × 0.004 = 0.16 wide and ends at the box's right edge
        // 0.45, so X is 0.29.
        Near(new(0.45 - 0.16, 0.405, 40), Place(0.35, 40, rtl: true));
        Near(new(0.35, 0.405, 40), Place(0.35, 40, lines: Row with { Size = 10 }));    // sizes too far apart
        Near(new(0.35, 0.405, 40), Place(0.35, 40, lines: Row with { X = 0.0, W = 0.1 })); // too far away
    }

    [Fact]
    public void TextOverItsNeighbourStepsPastItAndStaysInTheFrame()
    {
        Near(new(0.29 + 0.3 * 40 / 1080d, 0.405, 40), Place(0.25, 40, lines: Row));
        var wide = Row with { X = 0.5, W = 0.45 };
        Near(new(0.8, 0.39 + (0.07 - 0.04) / 2, 40), Place(0.8, 40, lines: wide));   // past the edge: centred fallback, kept inside
    }
}
