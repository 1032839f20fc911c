/*
 * Checks MathText.Repair, which turns read-in ink text into maths notation, and
 * MathText.Plausible, which filters readings. It also checks SymbolDetector.Arrow, which names an
 * arrow from a set of strokes.
 */
using DraroNor.Core;
using DraroNor.Core.Model;

namespace DraroNor.Tests.Core;

public class MathTextTests
{
    /// <summary>
    /// The cases show letters read as digits (b to 6, o to 0), x between numbers becoming ×, S
    /// becoming ∫, sqrt becoming √, Delta becoming Δ, full-width digits folded to ASCII, carets
    /// turned into superscripts and spaces put around binary operators, while a leading minus stays
    /// attached.
    /// </summary>
    [Theory]
    [InlineData("x^2+1=5", "x² + 1 = 5")]
    [InlineData("1b3", "163")]
    [InlineData("3 x 4", "3 × 4")]
    [InlineData("S 2x dx", "∫ 2x dx")]
    [InlineData("sqrt5", "√5")]
    [InlineData("Delta x", "Δ x")]
    [InlineData("-5 + 2", "-5 + 2")]
    [InlineData("１２", "12")]
    [InlineData("x²+1", "x² + 1")]
    [InlineData("1oo", "100")]
    public void RepairReadsInkAsMaths(string raw, string want) => Assert.Equal(want, MathText.Repair(raw));

    /// <summary>
    /// Plain words, blank input and characters outside the maths set all give null rather than an
    /// empty string.
    /// </summary>
    [Theory]
    [InlineData("hello")]
    [InlineData("   ")]
    [InlineData("a€b")]
    public void RepairGivesNothingForWhatIsNotMaths(string raw) => Assert.Null(MathText.Repair(raw));

    [Fact]
    public void PlausibleGatesGarbledOrOverlongReadings()
    {
        Assert.True(MathText.Plausible("x+1", false));
        Assert.False(MathText.Plausible("1111111", false));          // long and only one kind of character
        Assert.False(MathText.Plausible("a\u0001", false));
        Assert.False(MathText.Plausible("+-+-", false));
        // The same operator-only string is rejected with false and accepted with true as the
        // second argument.
        Assert.True(MathText.Plausible("+-+-", true));
    }

    /// <summary>
    /// Pairs a flat coordinate list into points, so S(0.2, 0.5, 0.5, 0.5) gives (0.2, 0.5) and
    /// (0.5, 0.5); integer division drops an odd trailing value.
    /// </summary>
    static IReadOnlyList<Pt> S(params double[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new Pt(xy[2 * i], xy[2 * i + 1])).ToList();

    [Fact]
    public void ArrowIsAStraightShaftWithAHeadAtOneOrBothEnds()
    {
        var shaft = S(0.2, 0.5, 0.5, 0.5, 0.8, 0.5);
        var head = S(0.72, 0.44, 0.8, 0.5, 0.72, 0.56);
        var tail = S(0.28, 0.44, 0.2, 0.5, 0.28, 0.56);
        // The direction comes from the end the head stroke sits at: a head near x 0.8 gives →, one
        // near x 0.2 gives ←, both give ↔, and a head near the lower end of a vertical shaft gives
        // ↓.
        Assert.Equal("→", SymbolDetector.Arrow(new[] { shaft, head }, 1));
        Assert.Equal("←", SymbolDetector.Arrow(new[] { shaft, tail }, 1));
        Assert.Equal("↔", SymbolDetector.Arrow(new[] { shaft, head, tail }, 1));
        Assert.Equal("↓", SymbolDetector.Arrow(new[] { S(0.5, 0.2, 0.5, 0.8), S(0.44, 0.72, 0.5, 0.8, 0.56, 0.72) }, 1));
        Assert.Null(SymbolDetector.Arrow(new[] { shaft }, 1));                                   // a lone line
        Assert.Null(SymbolDetector.Arrow(new[] { S(0.2, 0.5, 0.5, 0.2, 0.8, 0.5), head }, 1));   // bent shaft
        Assert.Null(SymbolDetector.Arrow(new[] { shaft, S(0.2, 0.6, 0.8, 0.6) }, 1));            // two lines
        Assert.Null(SymbolDetector.Arrow(new[] { shaft, S(0.4, 0.2, 0.45, 0.25) }, 1));          // far from both ends
    }
}
