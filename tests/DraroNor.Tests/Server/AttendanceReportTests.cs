using System.Net;
using System.Text.Json;
using ClosedXML.Excel;
using UglyToad.PdfPig;

namespace DraroNor.Tests.Server;

public class AttendanceReportTests
{
    [Fact]
    public async Task ALongRollComesOutInExcelAndOnSeveralPdfPages()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        var r = await app.PostAsync("/api/att", TestServer.Json("""{"title":"Biology 3B","code":"2468"}"""));
        var id = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        using var phone = s.Client();
        (await phone.PostAsync($"/api/att/{id}/check", TestServer.Json("""{"name":"Noor Haddad","code":"2468"}"""))).EnsureSuccessStatusCode();
        var names = Enumerable.Range(1, 70).Select(i => $"Pupil {i:00}").ToArray();
        (await app.PostAsync($"/api/att/{id}/add", TestServer.Json(JsonSerializer.Serialize(new { names })))).EnsureSuccessStatusCode();

        using var stranger = s.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync($"/api/att/{id}/report.xlsx")).StatusCode);

        using var wb = new XLWorkbook(new MemoryStream(await app.GetByteArrayAsync($"/api/att/{id}/report.xlsx")));
        var ws = wb.Worksheet("Attendance");
        Assert.Equal("Biology 3B", ws.Cell(1, 1).GetString());
        Assert.Equal("Noor Haddad", ws.Cell(4, 1).GetString());
        Assert.Equal("QR", ws.Cell(4, 7).GetString());
        Assert.Equal("Pupil 70", ws.Cell(74, 1).GetString());
        Assert.Equal("by hand", ws.Cell(74, 7).GetString());

        using var pdf = PdfDocument.Open(await app.GetByteArrayAsync($"/api/att/{id}/report.pdf"));
        var pages = pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
        Assert.True(pages.Count >= 2);
        Assert.All(pages, p => Assert.Contains("Digital Panel — Attendance", p));
        Assert.Contains("Noor Haddad", pages[0]);
        Assert.Contains("Pupil 70", pages[^1]);
        Assert.Contains("71 in · 0 out", pages[0]);
    }
}
