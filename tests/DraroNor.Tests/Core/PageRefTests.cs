/*
 * PageRefParser.Parse with 2 boards of 10 pages reads "page 3" as 01-03, lists each label once,
 * and returns "page 40", which lies past the last page, as an error.
 */
using DraroNor.Core.Ai;

namespace DraroNor.Tests.Core;

public class PageRefTests
{
    [Fact]
    public void ParseGivesLabelsOnceEachAndReportsPagesOutsideTheBoards()
    {
        var (found, errors) = PageRefParser.Parse("see page 3, page 02-05 and 02-05 again, page 40", 2, b => 10);

        Assert.Equal(new[] { "01-03", "02-05" }, found.Select(p => p.Label));
        Assert.Equal(new[] { "page 40" }, errors);
    }
}
