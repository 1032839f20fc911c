/*
 * Creates an attendance roll with a fixed code and checks one student in from a second client. It
 * then downloads the roll with the API key as an Excel sheet and as a PDF. A client without the
 * key is refused with 401. The Attendance sheet has the title in A1 and the first person in row 4.
 * The PDF text is rebuilt word by word to find the header, the name and the in/out counts.
 */
using System.Net;
using System.Text.Json;
using ClosedXML.Excel;
using UglyToad.PdfPig;

namespace DraroNor.Tests.Server;

public class AttendanceReportTests
{
    [Fact]
    public async Task TheRollComesOutInExcelAndPdf()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        var r = await app.PostAsync("/api/att", TestServer.Json("""{"title":"Biology 3B","code":"2468"}"""));
        var id = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        using var phone = s.Client();
        (await phone.PostAsync($"/api/att/{id}/check", TestServer.Json("""{"name":"Noor Haddad","code":"2468"}"""))).EnsureSuccessStatusCode();

        using var stranger = s.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync($"/api/att/{id}/report.xlsx")).StatusCode);

        using var wb = new XLWorkbook(new MemoryStream(await app.GetByteArrayAsync($"/api/att/{id}/report.xlsx")));
        var ws = wb.Worksheet("Attendance");
        Assert.Equal("Biology 3B", ws.Cell(1, 1).GetString());
        Assert.Equal("Noor Haddad", ws.Cell(4, 1).GetString());
        // A check-in made from the phone is marked QR in column 7.
        Assert.Equal("QR", ws.Cell(4, 7).GetString());

        using var pdf = PdfDocument.Open(await app.GetByteArrayAsync($"/api/att/{id}/report.pdf"));
        var text = string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        Assert.Contains("Digital Panel — Attendance", text);
        Assert.Contains("Noor Haddad", text);
        Assert.Contains("1 in · 0 out", text);
    }
}
