/*
 * Merges a note's two separate boards into one list of spread pages. Each board's page objects are
 * shrunk to half width and shifted into the left or right half.
 */
namespace DraroNor.Core.Model;

public static class Spreads
{
    public static PageObject ToHalf(PageObject o, bool right)
    {
        double off = right ? 0.5 : 0;
        return o switch
        {
            StrokeObj s => s with { Points = s.Points.Select(p => new Pt(off + p.X / 2, p.Y)).ToArray() },
            TextObj t => t with { X = off + t.X / 2, W = t.W / 2 },
            ImageObj i => i with { X = off + i.X / 2, W = i.W / 2 },
            _ => o,
        };
    }

    public static bool MergeSeparateBoards(Note n, bool boardsSwapped)
    {
        // Returns false without changing the note when no Board2 page holds objects.
        if (!n.Board2.Any(p => p.Objects.Count > 0)) return false;
        var left = boardsSwapped ? n.Board2 : n.Board1;
        var right = boardsSwapped ? n.Board1 : n.Board2;
        int count = Math.Max(left.Count, right.Count);
        var merged = new List<Page>();
        for (int i = 0; i < count; i++)
        {
            var lp = i < left.Count ? left[i] : null;
            var rp = i < right.Count ? right[i] : null;
            // At least one of lp and rp exists because i < count; the left page's template is used
            // when it is present.
            var page = new Page { Template = (lp ?? rp)!.Template };
            var objs = new List<PageObject>();
            if (lp != null) objs.AddRange(lp.Objects.Select(o => ToHalf(o, false)));
            if (rp != null) objs.AddRange(rp.Objects.Select(o => ToHalf(o, true)));
            page.SetNoCheckpoint(objs);
            merged.Add(page);
        }
        n.Board1 = merged;
        // Board2 is replaced with a single empty page, so a later merge returns false.
        n.Board2 = new List<Page> { new() };
        n.Dirty = true;
        return true;
    }
}
