/*
 * Creates polls through the API, casts ballots from separate key-less clients, and downloads the
 * XLSX and PDF reports. The reports are opened with ClosedXML and PdfPig so their cells and text
 * can be checked. The first test uses a named poll with a saved board image. The second uses an
 * anonymous poll and checks its ballot sheet and that no loopback address appears in the PDF.
 */
using System.Text.Json;
using ClosedXML.Excel;
using UglyToad.PdfPig;

namespace DraroNor.Tests.Server;

public class VoteReportTests
{
    [Fact]
    public async Task ReportsCarryTheCountsAndWhoVoted()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        // "names": true makes this a named poll, which is why every ballot below sends a name.
        var r = await app.PostAsync("/api/vote", TestServer.Json("""{"question":"Which planet is largest?","options":["Mars","Jupiter"],"names":true}"""));
        var id = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        await app.PostAsync($"/api/vote/{id}/board", new ByteArrayContent(TestServer.Png));
        // Two of the three ballots pick index 1 ("Jupiter") and one picks index 0, so the reports
        // should show 3 voters, with Jupiter on 2.
        foreach (var (name, pick) in new[] { ("Noor Haddad", 1), ("Sami Aziz", 1), ("Lea Roux", 0) })
        {
            // A fresh client per ballot gives each one its own cookie jar; VoteTests shows that a
            // second cast from the same client gets 409.
            using var phone = s.Client();
            (await phone.PostAsync($"/api/vote/{id}/cast", TestServer.Json($$"""{"choices":[{{pick}}],"name":"{{name}}"}"""))).EnsureSuccessStatusCode();
        }

        using var wb = new XLWorkbook(new MemoryStream(await app.GetByteArrayAsync($"/api/vote/{id}/report.xlsx")));
        var sheet = wb.Worksheet("Results");
        // Cell B2 of the "Results" sheet holds the voter count, 3 here.
        Assert.Equal(3, sheet.Cell(2, 2).GetValue<int>());
        // Jupiter, the option at index 1, is expected in column A of row 6.
        Assert.Equal("Jupiter", sheet.Cell(6, 1).GetString());
        Assert.Equal(2, sheet.Cell(6, 2).GetValue<int>());
        // The percentage is 2 of 3 voters, 66.666…, shown as 66.7; the assert compares the cell's
        // double exactly, so the stored value must already be rounded to one decimal.
        Assert.Equal(66.7, sheet.Cell(6, 3).GetValue<double>());
        // Rows 2 to 4 of "Ballots" hold the three ballots beneath a header row, and column C holds
        // the voter name; only membership is checked, not order.
        Assert.Contains("Noor Haddad", Enumerable.Range(2, 3).Select(row => wb.Worksheet("Ballots").Cell(row, 3).GetString()));

        var pdf = await app.GetByteArrayAsync($"/api/vote/{id}/report.pdf");
        using var doc = PdfDocument.Open(pdf);
        // Each page's text is rebuilt by joining PdfPig words with spaces, so a multi-word phrase
        // matches only if its words are extracted in sequence on one page.
        var text = string.Join("\n", doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        Assert.Contains("Which planet is largest?", text);
        Assert.Contains("Noor Haddad", text);
        // The voter list heading carries the ballot count in parentheses, 3 here.
        Assert.Contains("Who voted (3)", text);
    }

    [Fact]
    public async Task AnonymousReportsKeepNoPhoneAddress()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        var r = await app.PostAsync("/api/vote", TestServer.Json("""{"question":"Tea or coffee?","options":["Tea","Coffee"]}"""));
        var id = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        // The using block disposes the client as soon as its single anonymous ballot has been
        // cast.
        using (var phone = s.Client())
            (await phone.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[0]}"""))).EnsureSuccessStatusCode();

        using var wb = new XLWorkbook(new MemoryStream(await app.GetByteArrayAsync($"/api/vote/{id}/report.xlsx")));
        // Anonymous ballots go to a sheet named "Ballots (anonymous)", and column B of the first
        // ballot row holds the chosen option's text.
        Assert.Equal("Tea", wb.Worksheet("Ballots (anonymous)").Cell(2, 2).GetString());
        // Column D of that row must be empty for this anonymous ballot.
        Assert.Equal("", wb.Worksheet("Ballots (anonymous)").Cell(2, 4).GetString());
        using var doc = PdfDocument.Open(await app.GetByteArrayAsync($"/api/vote/{id}/report.pdf"));
        Assert.DoesNotContain("127.0.0.1", string.Join(" ", doc.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text)));
    }
}
