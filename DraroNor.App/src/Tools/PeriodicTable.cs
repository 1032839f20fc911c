using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DraroNor.App.Rendering;

namespace DraroNor.App.Tools;

/// <summary>
/// The periodic table as a picture for the board: the 118 elements with number, symbol and the
/// colour of their category, in the standard 18-column layout with the lanthanides and actinides
/// in two rows below.
/// </summary>
public static class PeriodicTable
{
    /// <summary>The symbols in order of atomic number; each starts with a capital.</summary>
    const string Symbols =
        "HHeLiBeBCNOFNeNaMgAlSiPSClArKCaScTiVCrMnFeCoNiCuZnGaGeAsSeBrKrRbSrYZrNbMoTcRuRhPdAgCdInSnSbTeIXe" +
        "CsBaLaCePrNdPmSmEuGdTbDyHoErTmYbLuHfTaWReOsIrPtAuHgTlPbBiPoAtRnFrRaAcThPaUNpPuAmCmBkCfEsFmMdNoLr" +
        "RfDbSgBhHsMtDsRgCnNhFlMcLvTsOg";

    /// <summary>
    /// One letter per element, by atomic number: a alkali metal, e alkaline earth metal,
    /// t transition metal, p post-transition metal, m metalloid, n reactive nonmetal, h halogen,
    /// g noble gas, l lanthanide, c actinide, u unknown properties.
    /// </summary>
    const string Kinds =
        "ngaemnnnhgaepmnnhgaettttttttttpmmnhgaettttttttttppmmhgaelllllllllllllllttttttttt" +
        "pppphgaeccccccccccccccctttttuuuuuuuuuu";

    const string KindKeys = "aetpmnhglcu";
    static readonly string[] Colours =
    [
        "#FFF87171", "#FFFB923C", "#FFFACC15", "#FF94A3B8", "#FF2DD4BF", "#FF4ADE80",
        "#FF38BDF8", "#FFA78BFA", "#FFF472B6", "#FFE879F9", "#FFD1D5DB",
    ];

    const double CellSize = 96, Gap = 4, Pad = 8;

    public static byte[] RenderPng()
    {
        var symbols = Regex.Matches(Symbols, "[A-Z][a-z]?").Select(m => m.Value).ToArray();
        int w = (int)(18 * CellSize + 2 * Pad), h = (int)(9.4 * CellSize + 2 * Pad);
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            for (int z = 1; z <= symbols.Length; z++)
            {
                var (row, col) = Place(z);
                Box(dc, row, col, Kinds[z - 1], z.ToString(CultureInfo.InvariantCulture), symbols[z - 1], 40);
            }
            // Where the two rows below belong in the table.
            Box(dc, 5, 2, 'l', "", "57–71", 22);
            Box(dc, 6, 2, 'c', "", "89–103", 22);
        }
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(vis);
        bmp.Freeze();
        return PageRenderer.ToPng(bmp);
    }

    /// <summary>Row and column (from 0) of an element; rows 7 and 8 are the lanthanides and actinides.</summary>
    static (int Row, int Col) Place(int z) => z switch
    {
        1 => (0, 0),
        2 => (0, 17),
        <= 4 => (1, z - 3),
        <= 10 => (1, z + 7),
        <= 12 => (2, z - 11),
        <= 18 => (2, z - 1),
        <= 36 => (3, z - 19),
        <= 54 => (4, z - 37),
        <= 56 => (5, z - 55),
        <= 71 => (7, z - 55),
        <= 86 => (5, z - 69),
        <= 88 => (6, z - 87),
        <= 103 => (8, z - 87),
        _ => (6, z - 101),
    };

    static void Box(DrawingContext dc, int row, int col, char kind, string number, string symbol, double symbolSize)
    {
        // The two rows below stand apart from the main table by a little less than half a cell.
        double x = Pad + col * CellSize, y = Pad + (row < 7 ? row : row + 0.4) * CellSize;
        var r = new Rect(x + Gap / 2, y + Gap / 2, CellSize - Gap, CellSize - Gap);
        dc.DrawRoundedRectangle(Theme.BrushOf(Colours[KindKeys.IndexOf(kind)]), null, r, 8, 8);
        var ink = Theme.BrushOf("#FF111827");
        if (number.Length > 0) dc.DrawText(Text(number, 20, FontWeights.Normal, ink), new Point(r.X + 7, r.Y + 4));
        var s = Text(symbol, symbolSize, FontWeights.SemiBold, ink);
        dc.DrawText(s, new Point(r.X + (r.Width - s.Width) / 2, r.Y + (r.Height - s.Height) / 2 + (number.Length > 0 ? 8 : 0)));
    }

    static FormattedText Text(string s, double size, FontWeight weight, Brush brush) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Theme.Ui, FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1.0);
}
