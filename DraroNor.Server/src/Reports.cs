/*
 * Builds vote and attendance reports as byte arrays, PDF through QuestPDF and Excel through
 * ClosedXML. Each export method reads its rows from the Db it is given, lays them out in one pass,
 * and returns the finished file. The static constructor sets the QuestPDF license before any
 * document is generated. The attendance exports share Hm and Mins, so sign-in times and minutes
 * are formatted the same way in both files.
 */
namespace DraroNor.Server;

using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

/// <summary>PDF + Excel exports. Requires two NuGet packages on the server machine (fetched once online):
/// QuestPDF and ClosedXML.</summary>
public static class Reports
{
    /// <summary>
    /// A static constructor runs before the first use of any member of the class, so the license is
    /// already set when Pdf or AttendancePdf calls Document.Create.
    /// </summary>
    static Reports() { QuestPDF.Settings.License = LicenseType.Community; }

    public static byte[] Pdf(VoteRow v, Db db)
    {
        var counts = db.Counts(v);
        // The divisor is clamped to 1 so a vote with no ballots gives 0% instead of dividing by
        // zero. realVoters keeps the true count for the summary line.
        var voters = Math.Max(1, db.Voters(v.Id));
        var realVoters = db.Voters(v.Id);
        return Document.Create(doc =>
        {
            doc.Page(p =>
            {
                p.Size(PageSizes.A4); p.Margin(40); p.DefaultTextStyle(t => t.FontSize(14).FontFamily("Segoe UI", "Arial"));
                p.Header().Column(c =>
                {
                    c.Item().Text("Digital Panel — Vote report").FontSize(24).SemiBold();
                    c.Item().Text(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).FontColor(Colors.Grey.Darken1);
                });
                // Padding inside the spacing column: a Column directly inside Page.Content()
                // steals its width and leaves empty space on the right.
                p.Content().PaddingVertical(20).Column(c =>
                {
                    c.Spacing(10);
                    // The board image at the top (when there is one), then the question.
                    var img = db.BoardImage(v.Id);
                    // A missing or unreadable image file is ignored, and the report is still
                    // produced without it.
                    if (img != null) { try { c.Item().Image(File.ReadAllBytes(img)).FitWidth(); } catch { /* decorative */ } }
                    c.Item().Text(v.Question).FontSize(20).SemiBold();
                    c.Item().Text($"{(v.Multiple ? "Multiple choice" : "Single choice")} · {realVoters} voters · {(v.Ended ? "ended" : "open")}").FontColor(Colors.Grey.Darken1);
                    for (int i = 0; i < v.Options.Length; i++)
                    {
                        // The share is taken against voters, not against the sum of counts. For
                        // example, 3 votes out of 12 voters gives 25, which is printed as "25%".
                        double pct = 100.0 * counts[i] / voters;
                        c.Item().Column(col =>
                        {
                            col.Item().Row(r => { r.RelativeItem().Text(v.Options[i]); r.AutoItem().Text($"{counts[i]}  ·  {pct:0}%").SemiBold(); });
                            col.Item().Height(14).Background(Colors.Grey.Lighten3).Row(r =>
                            {
                                // The bar is two relative items whose weights add up to 100. A
                                // weight of 25 gives a quarter filled and 75 left empty.
                                // Zero-width parts are skipped, so at 0% only the empty part is
                                // added, and at 100% or more only the filled part.
                                if (pct > 0) r.RelativeItem((float)pct).Background(Colors.Blue.Medium);
                                if (pct < 100) r.RelativeItem((float)(100 - pct));
                            });
                        });
                    }
                    // The WHOLE list of who voted and for what - an election's paper trail.
                    var people = db.BallotRows(v.Id);
                    // The voter table is left out entirely when there are no ballot rows.
                    if (people != null && people.Count > 0)
                    {
                        c.Item().PaddingTop(16).Text($"Who voted ({people.Count})").FontSize(18).SemiBold();
                        c.Item().Table(t =>
                        {
                            // The four columns match the four headers. Cells fill the table row by
                            // row, so every person must add exactly four cells or the rows shift.
                            t.ColumnsDefinition(d => { d.RelativeColumn(3); d.RelativeColumn(3); d.RelativeColumn(2); d.RelativeColumn(1); });
                            foreach (var h in new[] { "Name", "Choice", "Phone address", "Time" })
                                t.Cell().BorderBottom(1).Padding(3).Text(h).SemiBold();
                            int n = 0;
                            foreach (var w in people)
                            {
                                n++;
                                // A blank name is replaced by the row's position, such as "#3".
                                t.Cell().Padding(3).Text(w.Name.Length > 0 ? w.Name : $"#{n}");
                                // Each stored choice index is mapped to its option text. An index
                                // outside the options array prints as "?" instead of throwing.
                                t.Cell().Padding(3).Text(string.Join(", ", w.Choices.Select(x => x >= 0 && x < v.Options.Length ? v.Options[x] : "?")));
                                // The phone address is printed only when the vote records names.
                                // Otherwise the cell is empty, but it is still added to keep the
                                // row aligned.
                                t.Cell().Padding(3).Text(v.Names ? w.Ip : "").FontSize(11);
                                // Ts is in Unix seconds and is shown as local wall-clock time,
                                // without the date.
                                t.Cell().Padding(3).Text(DateTimeOffset.FromUnixTimeSeconds(w.Ts).LocalDateTime.ToString("HH:mm:ss")).FontSize(11);
                            }
                        });
                    }
                });
                // The footer is repeated on every page.
                p.Footer().AlignCenter().Text("Digital Panel by DrabeTra — thedrabetra.example").FontSize(10).FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf();
    }
    // ----- Attendance: sign-in list (PDF + Excel) ---------------------------------

    private static string Hm(long t) => t == 0 ? "—" : DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("HH:mm");
    /// <summary>
    /// Whole minutes between sign-in and sign-out, rounded to the nearest minute by adding 30
    /// seconds before integer division. For example, 89 s gives 119/60 = 1, and 90 s gives 2. A row
    /// with no sign-out (Out of 0) gives an empty string.
    /// </summary>
    private static string Mins(CheckRow p) => p.Out == 0 ? "" : (((p.Out - p.In) + 30) / 60).ToString();

    public static byte[] AttendancePdf(AttRow a, Db db)
    {
        var people = db.Checks(a.Id);
        return Document.Create(doc =>
        {
            doc.Page(p =>
            {
                p.Size(PageSizes.A4); p.Margin(40); p.DefaultTextStyle(t => t.FontSize(12).FontFamily("Segoe UI", "Arial"));
                p.Header().Column(c =>
                {
                    c.Item().Text("Digital Panel — Attendance").FontSize(22).SemiBold();
                    c.Item().Text(a.Title).FontSize(18);
                    // "in" counts every row, and "out" counts only the rows that have a sign-out
                    // time.
                    c.Item().Text($"{DateTimeOffset.FromUnixTimeSeconds(a.Created).LocalDateTime:yyyy-MM-dd HH:mm} · {people.Count} in · {people.Count(x => x.Out != 0)} out").FontColor(Colors.Grey.Darken1);
                });
                p.Content().PaddingVertical(16).Table(t =>
                {
                    // There are six columns, a fixed-width row number plus five relative ones, and
                    // each person below must add exactly six cells.
                    t.ColumnsDefinition(d => { d.ConstantColumn(28); d.RelativeColumn(4); d.RelativeColumn(1.2f); d.RelativeColumn(1.2f); d.RelativeColumn(1.2f); d.RelativeColumn(2.4f); });
                    foreach (var h in new[] { "#", "Name", "In", "Out", "Minutes", "Phone address" })
                        t.Cell().BorderBottom(1).Padding(3).Text(h).SemiBold();
                    int i = 0;
                    foreach (var x in people)
                    {
                        t.Cell().Padding(3).Text((++i).ToString()).FontColor(Colors.Grey.Darken1);
                        t.Cell().Padding(3).Text(x.Name);
                        t.Cell().Padding(3).Text(Hm(x.In));
                        t.Cell().Padding(3).Text(Hm(x.Out));
                        t.Cell().Padding(3).Text(Mins(x));
                        // Hand-written entries have their phone address replaced by a label.
                        t.Cell().Padding(3).Text(x.Manual ? "written by hand" : x.Ip).FontSize(10);
                    }
                });
                p.Footer().AlignCenter().Text("Digital Panel by DrabeTra — thedrabetra.example").FontSize(10).FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf();
    }

    public static byte[] AttendanceXlsx(AttRow a, Db db)
    {
        var people = db.Checks(a.Id);
        // The workbook is disposed when the method returns, after it has been saved to the stream.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Attendance");
        ws.Cell(1, 1).Value = a.Title;
        ws.Cell(1, 2).Value = DateTimeOffset.FromUnixTimeSeconds(a.Created).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        var hdr = new[] { "Name", "Date", "In", "Out", "Minutes", "Phone address", "How" };
        for (int i = 0; i < hdr.Length; i++) ws.Cell(3, i + 1).Value = hdr[i];
        for (int i = 0; i < people.Count; i++)
        {
            // Rows 1 to 3 hold the title, a blank row and the headers, so person i goes on row 4 +
            // i.
            var x = people[i]; int r = 4 + i;
            ws.Cell(r, 1).Value = x.Name;
            ws.Cell(r, 2).Value = DateTimeOffset.FromUnixTimeSeconds(x.In).LocalDateTime.ToString("yyyy-MM-dd");
            ws.Cell(r, 3).Value = Hm(x.In);
            // Without this check the sheet would show Hm's dash. Here a missing sign-out leaves
            // the cell blank.
            ws.Cell(r, 4).Value = x.Out == 0 ? "" : Hm(x.Out);
            ws.Cell(r, 5).Value = Mins(x);
            ws.Cell(r, 6).Value = x.Ip;
            ws.Cell(r, 7).Value = x.Manual ? "by hand" : "QR";
        }

        ws.Row(3).Style.Font.Bold = true;
        // Columns are sized after all the rows are written, so the widths fit the longest value.
        ws.Columns().AdjustToContents();
        // The workbook is saved to memory and copied out as the returned byte array.
        using var ms = new MemoryStream(); wb.SaveAs(ms); return ms.ToArray();
    }

    // ----- Vote report: Excel ------------------------------------------------------

    public static byte[] Xlsx(VoteRow v, Db db)
    {
        var counts = db.Counts(v);
        var ballots = db.Ballots(v.Id);
        // Here the divisor comes from the ballot list rather than the voter count. It is clamped
        // to 1 for the same zero case, while row 2 still shows the real count.
        var voters = Math.Max(1, ballots.Count);
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Results");
        ws.Cell(1, 1).Value = "Question"; ws.Cell(1, 2).Value = v.Question;
        ws.Cell(2, 1).Value = "Voters"; ws.Cell(2, 2).Value = ballots.Count;
        ws.Cell(4, 1).Value = "Option"; ws.Cell(4, 2).Value = "Votes"; ws.Cell(4, 3).Value = "Percent";
        for (int i = 0; i < v.Options.Length; i++)
        {
            ws.Cell(5 + i, 1).Value = v.Options[i];
            ws.Cell(5 + i, 2).Value = counts[i];
            // Percent is stored as a number rounded to one decimal place, such as 3 of 8 giving
            // 37.5.
            ws.Cell(5 + i, 3).Value = Math.Round(100.0 * counts[i] / voters, 1);
        }
        ws.Row(4).Style.Font.Bold = true; ws.Columns().AdjustToContents();
        // Who voted what - sheet 2.
        var people = db.BallotRows(v.Id);
        // Name and phone-address columns are filled only for a vote with names; an anonymous
        // vote's sheet keeps the choices and times alone.
        var ballotSheet = wb.AddWorksheet(v.Names ? "Ballots" : "Ballots (anonymous)");
        // The same five headers are written for named and anonymous votes, so the column layout
        // never changes. Only the Name and address cells are emptied.
        ballotSheet.Cell(1, 1).Value = "Voter #"; ballotSheet.Cell(1, 2).Value = "Choices"; ballotSheet.Cell(1, 3).Value = "Name";
        ballotSheet.Cell(1, 4).Value = "Phone address"; ballotSheet.Cell(1, 5).Value = "Time";
        for (int i = 0; i < people.Count; i++)
        {
            ballotSheet.Cell(2 + i, 1).Value = i + 1;
            ballotSheet.Cell(2 + i, 2).Value = string.Join(", ", people[i].Choices.Select(x => x >= 0 && x < v.Options.Length ? v.Options[x] : "?"));
            ballotSheet.Cell(2 + i, 3).Value = v.Names ? people[i].Name : "";
            ballotSheet.Cell(2 + i, 4).Value = v.Names ? people[i].Ip : "";
            // Unlike the PDF, this sheet keeps the full date together with the seconds.
            ballotSheet.Cell(2 + i, 5).Value = DateTimeOffset.FromUnixTimeSeconds(people[i].Ts).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        ballotSheet.Row(1).Style.Font.Bold = true; ballotSheet.Columns().AdjustToContents();
        using var ms = new MemoryStream(); wb.SaveAs(ms); return ms.ToArray();
    }
}
