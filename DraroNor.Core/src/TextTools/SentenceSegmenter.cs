/*
 * Turns raw text into an ordered list of units. Each non-empty line either sets the current page
 * (which later units carry), becomes one whole bullet or heading unit, or is split into sentences
 * after terminal punctuation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraroNor.Core.TextTools;

/// <summary>
/// Splits text into sentence/bullet/heading units for summarization and study.
/// </summary>
public static class SentenceSegmenter
{
    /// <summary>
    /// Splits only on whitespace that follows a terminal mark, so the mark stays with its sentence.
    /// </summary>
    private static readonly Regex Split = new(@"(?<=[.!?؟؛…])\s+", RegexOptions.Compiled);
    private static readonly Regex Bullet = new(@"^\s*([-•*·▪●–]|\d{1,2}[.)]|[a-zA-Z][.)])\s+", RegexOptions.Compiled);
    private static readonly Regex Word = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    public sealed record Unit(string Text, bool Heading, bool Bullet, string? Page, int Index);

    public static List<Unit> Units(string text)
    {
        var units = new List<Unit>();
        string? page = null;
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var pg = OfflineSummarizer.PageMarker(line);
            if (pg != null) { page = pg; continue; }
            var bul = Bullet.IsMatch(line);
            // Bullets are checked first, so a unit is never flagged as both bullet and heading.
            var head = !bul && IsHeading(line);
            if (bul || head)
            {
                // Index is the unit's position in the returned list, counting across all lines.
                units.Add(new Unit(line, head, bul, page, units.Count));
                continue;
            }
            foreach (var s in Split.Split(line))
            {
                var t = s.Trim();
                if (t.Length > 0) units.Add(new Unit(t, false, false, page, units.Count));
            }
        }
        return units;
    }

    /// <summary>A line starting with '#', or a short line (≤ 6 words) that ends in ':' or has no terminal punctuation.</summary>
    public static bool IsHeading(string line)
    {
        if (line.StartsWith('#')) return true;
        if (line.Length > 60 || line.Length < 3) return false;
        var tail = line[^1];
        // A line ending in punctuation counts as a heading only when that mark is a colon, as in
        // "Causes:".
        if (".!?؟,،;؛:".IndexOf(tail) >= 0) return tail == ':';
        int words = Words(line).Count;
        return words is >= 1 and <= 6 && !OfflineSummarizer.IsFormula(line);
    }

    public static List<string> Words(string s) => Word.Matches(s).Select(m => m.Value).ToList();
}
