/*
 * Checks that OfflineSummarizer, given mixed English, French and Arabic text, returns at least one
 * point and keeps common function words of all three languages out of its keywords, comparing them
 * lower-cased.
 */
using DraroNor.Core.TextTools;

namespace DraroNor.Tests.Core;

public class SummaryTests
{
    [Fact]
    public void OfflineSummaryLeavesFunctionWordsOutOfKeywords()
    {
        var text = "The plants need the light of the sun. The plants make their food with the light. " +
                   "Les plantes ont besoin de la lumière. النباتات تحتاج إلى الضوء من الشمس.";
        var s = OfflineSummarizer.Summarize(text);

        Assert.NotEmpty(s.Points);
        var keywords = s.Keywords.Select(k => k.ToLowerInvariant()).ToList();
        Assert.Contains("plants", keywords);
        foreach (var w in new[] { "the", "of", "with", "les", "de", "la", "إلى", "من" })
            Assert.DoesNotContain(w, keywords);
    }
}
