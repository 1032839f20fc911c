/*
 * Checks the text tools on lesson notes: SentenceSegmenter splits text into tagged units,
 * MinutesExtractor pulls meeting minutes out of notes, and OfflineSummarizer picks key points
 * while keeping formulas apart.
 */
using DraroNor.Core.TextTools;

namespace DraroNor.Tests.Core;

public class MinutesSegmentTests
{
    [Fact]
    public void SegmenterSplitsSentencesAndTagsHeadingsBulletsAndPages()
    {
        // The "Page 1-2" line becomes no unit but sets Page on every unit. CRLF and the blank line
        // are absorbed, an Arabic question mark ends a sentence like "?", and a line ending in a
        // colon counts as a heading like "#". Index numbers the units from 0.
        var u = SentenceSegmenter.Units("Page 1-2\n# Plants\r\n- water them daily\nPlants need light. Do they need soil? Yes!\n\nالنباتات تحتاج ماء؟ نعم.\nSoil types:");
        Assert.Equal(new[] { "# Plants", "- water them daily", "Plants need light.", "Do they need soil?", "Yes!", "النباتات تحتاج ماء؟", "نعم.", "Soil types:" },
            u.Select(x => x.Text));
        Assert.Equal(new[] { true, false, false, false, false, false, false, true }, u.Select(x => x.Heading));
        Assert.True(u[1].Bullet);
        Assert.All(u, x => Assert.Equal("1-2", x.Page));
        Assert.Equal(Enumerable.Range(0, 8), u.Select(x => x.Index));
    }

    [Fact]
    public void MinutesFindAttendeesDateDecisionsActionsAndQuestions()
    {
        var m = MinutesExtractor.Extract("""
            Science meeting 2026-03-04
            Attendees: Sara Ali, Omar, Lee
            Decision: the trip is on Friday
            Sara: book the bus by Thursday
            Action: print the forms @Omar due 12/03
            Omar will call the museum
            ## Budget
            Who pays the entrance?
            """, "en");
        Assert.Equal(("Science meeting 2026-03-04", "2026-03-04"), (m.Title, m.Date));
        Assert.Equal(new[] { "Sara Ali", "Omar", "Lee" }, m.Attendees);
        Assert.Equal(new[] { "the trip is on Friday" }, m.Decisions);
        // Owners come from a "name:" prefix, an @ mention or "name will"; a first name is matched
        // to the full attendee name, "by" and "due" give the due text, and a missing due stays
        // null.
        Assert.Equal(new (string?, string?)[] { ("Sara Ali", "Thursday"), ("Omar", "12/03"), ("Omar", null) }, m.Actions.Select(a => (a.Owner, a.Due)));
        Assert.Equal("print the forms @Omar due 12/03", m.Actions[1].Task);
        Assert.Equal(new[] { "Budget" }, m.Topics);
        Assert.Equal(new[] { "Who pays the entrance?" }, m.OpenQuestions);
        // ToText in French labels the owner and due, and writes "sans date" for a null due.
        Assert.Contains("Omar will call the museum  |  Responsable: Omar  |  Échéance: sans date", m.ToText("fr"));
    }

    [Fact]
    public void EmptyNotesStillGiveTodaysDate()
    {
        // Passing the day explicitly makes Date fixed; empty notes still produce minutes whose
        // text says "(not listed)".
        var m = MinutesExtractor.Extract("\n  \n", null, new DateTime(2026, 1, 2));
        Assert.Equal("2026-01-02", m.Date);
        Assert.Contains("(not listed)", m.ToText("en"));
    }

    [Fact]
    public void SummaryKeepsFormulasApartAndHonoursThePointCap()
    {
        var text = "Energy is stored in the moving body.\nE = m × c²\nThe moving body keeps energy while it moves.\n" +
                   "Energy changes form but is never lost.\nHeat is a form of energy too.";
        // The cap of 2 limits Points; the formula line goes to Formulas and never into Points, and
        // input that is only a formula gives no points.
        var s = OfflineSummarizer.Summarize(text, 2);
        Assert.Equal(new[] { "E = m × c²" }, s.Formulas);
        Assert.Equal(2, s.Points.Count);
        Assert.DoesNotContain("E = m × c²", s.Points);
        Assert.StartsWith("Résumé (hors ligne)", OfflineSummarizer.Format(s, "fr"));
        Assert.Empty(OfflineSummarizer.Summarize("x = 2").Points);
    }
}
