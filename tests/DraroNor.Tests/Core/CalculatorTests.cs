/*
 * Checks CalcEngine: evaluation in degrees or radians, operator precedence, accepted spellings,
 * number formatting, and the plain messages that CalcException carries. LastAnswer is static, so
 * its value is shared across calls.
 */
using DraroNor.Core;

namespace DraroNor.Tests.Core;

public class CalculatorTests
{
    [Fact]
    public void EvaluatesAndFormatsWithTheLastAnswer()
    {
        // 2 × (3 + 4) − 1 = 13 is stored as the answer that Ans refers to.
        CalcEngine.LastAnswer = CalcEngine.Evaluate("2 × (3 + 4) − 1", true);
        Assert.Equal("13", CalcEngine.Format(CalcEngine.LastAnswer));
        // 2Ans multiplies without a sign: 2 × 13 = 26.
        Assert.Equal("26", CalcEngine.Format(CalcEngine.Evaluate("2Ans", true)));
        Assert.Equal("1.5E20", CalcEngine.Format(1.5e20));
        Assert.Equal("1E-5", CalcEngine.Format(0.00001));
        // 1/3 prints with twelve digits rather than the full double.
        Assert.Equal("0.333333333333", CalcEngine.Format(CalcEngine.Evaluate("1/3", true)));
    }

    /// <summary>
    /// -2^2 is -(2^2) = -4, 2^3^2 is 2^(3^2) = 2^9 = 512, and 5!+50% is 120 + 0.5.
    /// </summary>
    [Theory]
    [InlineData("sin(30)", true, 0.5)]
    [InlineData("sin(pi/6)", false, 0.5)]
    [InlineData("acos(-1)", true, 180)]
    [InlineData("-2^2", true, -4)]
    [InlineData("2^3^2", true, 512)]
    [InlineData("2^-1", true, 0.5)]
    [InlineData("5!+50%", true, 120.5)]
    [InlineData("√(16)+2π-2pi", true, 4)]
    [InlineData("1.5E3", true, 1500)]
    [InlineData("2e", true, 2 * Math.E)]
    public void PrecedenceUnitsAndSpellings(string expr, bool deg, double want) =>
        Assert.Equal(want, CalcEngine.Evaluate(expr, deg), 10);

    /// <summary>
    /// Each bad input raises CalcException with a short message. tan(90) is undefined in degrees,
    /// and 171! exceeds the double range.
    /// </summary>
    [Theory]
    [InlineData("1/0", "Cannot divide by zero")]
    [InlineData("(2+3", "Missing )")]
    [InlineData("2)", "Invalid expression")]
    [InlineData("2+", "Incomplete expression")]
    [InlineData("tan(90)", "Undefined")]
    [InlineData("asin(2)", "Out of range")]
    [InlineData("sqrt(-1)", "Not a real number")]
    [InlineData("(-8)^(1/3)", "Result is not a real number")]
    [InlineData("2.5!", "Factorial needs a whole number, 0 or more")]
    [InlineData("171!", "Overflow")]
    [InlineData("10^400", "Overflow")]
    [InlineData("foo(1)", "Unknown function foo")]
    [InlineData("1.2.3", "Invalid number")]
    public void BadInputGivesAPlainMessage(string expr, string message) =>
        Assert.Equal(message, Assert.Throws<CalcException>(() => CalcEngine.Evaluate(expr, true)).Message);
}
