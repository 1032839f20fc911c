/*
 * Turns free-form meeting notes into a MeetingMinutes record using fixed regular-expression
 * markers only. Extract first flattens the text into trimmed, non-empty lines, each tagged with
 * the most recent page marker. It then runs ordered passes that share a set of claimed line
 * indexes: attendees, then title, then actions, decisions and questions. Attendees must come first
 * because action detection and owner lookup read m.Attendees. Lines left unclaimed become topics,
 * taken either from headings or from an offline summary.
 */
using System.Text.RegularExpressions;

namespace DraroNor.Core.TextTools;

/// <summary>
/// Heuristic meeting-minutes extractor. Takes a transcript / notes text and returns a
/// MeetingMinutes structure (attendees, date, topics, decisions, action items with owners/due dates, open
/// questions). Language-independent: it looks for cross-language markers — section labels, name+colon action
/// lines, dates — together with question marks for open questions. No AI, no network.
/// </summary>
public static class MinutesExtractor
{
    /// <summary>
    /// Every pattern except NameTo uses these options; NameTo stays case-sensitive so its leading
    /// capital-letter test keeps its meaning.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
    private static readonly Regex Attend = new(@"^\s*(attendees|attendance|present|participants|présents?|participants|الحضور|الحاضرون|الحاضرين)\s*[:：\-]\s*(.+)$", Options);
    private static readonly Regex Decision = new(@"^\s*(decision|decided|décision)\s*[:：\-]\s*|\b(decided|agreed|approved|we will|décidé|convenu|approuvé)\b|^\s*قرار\s*[:：\-]?|تقرر|تم الاتفاق|اتفقنا|وافق|الموافقة على", Options);
    private static readonly Regex ActionPrefix = new(@"^\s*(action( item)?|task|à faire|tâche|مهمه|مهمة|إجراء|اجراء|مطلوب)\s*[:：\-]\s*|^\s*(todo|to-do)\b\s*[:：\-]?\s*|^\s*(->|→|=>)\s*|^\s*\[\s?\]\s*", Options);
    // owner marker (`owner:` / `@name` / ...) followed by a one- or two-word name
    private static readonly Regex OwnerRx = new(@"(?:\b(?:owner|responsible|responsable|by whom)\s*[:：]\s*|@|المسؤول\s*[:：]?\s*)([\p{L}][\p{L}\-']{1,30}(?:\s[\p{L}][\p{L}\-']{1,30})?)", Options);
    private static readonly Regex DueRx = new(@"(?:\b(?:due|deadline|by|before|until|échéance|avant le|pour le)\s*[:：]?\s*|(?:الموعد|حتى|قبل|بحلول)\s*[:：]?\s*)((?:\d{1,4}[/.\-]\d{1,2}(?:[/.\-]\d{1,4})?)|(?:monday|tuesday|wednesday|thursday|friday|saturday|sunday|tomorrow|next week|lundi|mardi|mercredi|jeudi|vendredi|samedi|dimanche|demain|الأحد|الاثنين|الإثنين|الثلاثاء|الأربعاء|الخميس|الجمعة|السبت|غدا|غداً|الأسبوع القادم)(?:\s+\d{1,2})?|\d{1,2}\s+(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec|janv|févr|mars|avr|mai|juin|juil|août|sept|oct|nov|déc)[a-zé]*\.?(?:\s+\d{2,4})?)", Options);
    private static readonly Regex DateRx = new(@"\b(\d{4}-\d{2}-\d{2}|\d{1,2}[/.\-]\d{1,2}[/.\-]\d{2,4})\b", Options);
    /// <summary>
    /// Group 1 is a capitalised word and group 2 is whatever follows the connector word, so "sara
    /// to call" does not match but "Sara to call" does.
    /// </summary>
    private static readonly Regex NameTo = new(@"^([\p{Lu}][\p{L}\-']{1,20})\s+(?:to|will|va|doit)\s+(.+)$", RegexOptions.Compiled);

    public static MeetingMinutes Extract(string text, string? lang, DateTime? today = null)
    {
        var m = new MeetingMinutes();
        var lines = new List<(string Text, string? Source)>();
        // Holds the last page marker seen, and each later line carries it as Source until the next
        // marker replaces it.
        string? page = null;
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var l = raw.Trim();
            if (l.Length == 0) continue;
            var marker = OfflineSummarizer.PageMarker(l);
            if (marker != null) { page = marker; continue; }
            lines.Add((l, page));
        }
        // Null, empty or whitespace-only input still returns minutes, dated today in yyyy-MM-dd
        // form with every list left empty.
        if (lines.Count == 0) { m.Date = (today ?? DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); return m; }
        var used = new HashSet<int>();

        for (int i = 0; i < lines.Count; i++)
        {
            var mat = Attend.Match(lines[i].Text);
            if (mat.Success)
            {
                // For example, "Present: Ana, Bo / C." yields "Ana" and "Bo". "C" is dropped by
                // the length filter, and repeated names are skipped.
                foreach (var n in mat.Groups[2].Value.Split(new[] { ',', '،', ';', '؛', '/', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim(' ', '.', '-')).Where(x => x.Length > 1))
                    if (!m.Attendees.Contains(n)) m.Attendees.Add(n);
                used.Add(i);
            }
        }

        // Searches every line, including attendee lines. The first match is kept exactly as
        // written and is not normalised to yyyy-MM-dd.
        var dm = lines.Select(l => DateRx.Match(l.Text)).FirstOrDefault(x => x.Success);
        m.Date = dm?.Value ?? (today ?? DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // title: first short non-keyword line in the first 3 lines
        for (int i = 0; i < Math.Min(3, lines.Count); i++)
        {
            if (used.Contains(i)) continue;
            var l = lines[i].Text;
            // Only lines of 80 characters or fewer that look like neither an action nor a decision
            // qualify, so a notes file opening with "Action: ..." gets no title from that line.
            if (l.Length <= 80 && !ActionPrefix.IsMatch(l) && !Decision.IsMatch(l))
            { m.Title = l.TrimStart('#', ' '); used.Add(i); break; }
        }

        for (int i = 0; i < lines.Count; i++)
        {
            if (used.Contains(i)) continue;
            var (l, src) = lines[i];
            // Because && binds tighter than ||, the line counts as an action if it has an action
            // prefix, or if its NameTo name matches an attendee's first name.
            bool forced = ActionPrefix.IsMatch(l) || NameTo.Match(l) is { Success: true } nt && IsAttendee(m, nt.Groups[1].Value);
            if (forced || StartsWithAttendee(m, l, out _))
            {
                var item = ActionPrefix.Replace(l, "").Trim();
                string? owner = OwnerRx.Match(item) is { Success: true } om ? (CutOwner(om.Groups[1].Value)) : null;
                // When no attendees were found, any capitalised NameTo name is accepted as the
                // owner.
                if (owner == null && NameTo.Match(item) is { Success: true } nm && (IsAttendee(m, nm.Groups[1].Value) || m.Attendees.Count == 0)) owner = nm.Groups[1].Value;
                // Here the owner becomes the full attendee entry, such as "Ana Ruiz", rather than
                // only the first name that matched.
                if (owner == null && StartsWithAttendee(m, item, out var who)) owner = who;
                // For example, "send report by Friday" gives a due value of "Friday". Dates
                // written as digits, such as "by 12/05", are kept as written.
                string? due = DueRx.Match(item) is { Success: true } dd ? dd.Groups[1].Value.Trim() : null;
                m.Actions.Add(new ActionItem(item, owner, due, src));
                used.Add(i);
                continue;
            }
            // Only a leading decision label is stripped, so a keyword match inside a sentence such
            // as "we agreed to ship" keeps the whole line.
            if (Decision.IsMatch(l)) { m.Decisions.Add(Regex.Replace(l, @"^\s*(decision|décision|قرار)\s*[:：\-]\s*", "", RegexOptions.IgnoreCase)); used.Add(i); continue; }
            // Questions are found only after the action and decision checks fail, so a question
            // line that starts with "Ana:" is recorded as an action instead.
            if (l.EndsWith('?') || l.EndsWith('؟')) { m.OpenQuestions.Add(l); used.Add(i); continue; }
        }

        var rest = lines.Select((l, i) => (l.Text, i)).Where(x => !used.Contains(x.i)).ToList();
        foreach (var h in rest.Where(x => SentenceSegmenter.IsHeading(x.Text))) m.Topics.Add(h.Text.TrimStart('#', ' ').TrimEnd(':'));
        // The summary point count is rest/3, kept between 1 and 5. For example, 10 leftover lines
        // give 3 points, 20 give 5, and 2 give 1.
        if (m.Topics.Count == 0 && rest.Count > 0)
            m.Topics.AddRange(OfflineSummarizer.Summarize(string.Join("\n", rest.Select(x => x.Text)), Math.Min(5, Math.Max(1, rest.Count / 3))).Points);

        return m;
    }

    /// <summary>Trim trailing date/condition words the owner pattern grabbed ("Name by Thursday" → "Name").</summary>
    private static string CutOwner(string o)
    {
        var parts = o.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] stop = { "حتى", "قبل", "بحلول", "الموعد", "due", "by", "before", "until", "avant", "pour" };
        // For example, "Omar by" from "@Omar by Thursday" becomes "Omar". A second word that is
        // not a stop word is kept, as in "Omar Said".
        return parts.Length > 1 && stop.Contains(parts[1].ToLowerInvariant()) ? parts[0] : string.Join(" ", parts);
    }

    /// <summary>True if <paramref name="name"/> equals an attendee’s first name (case-insensitive).</summary>
    private static bool IsAttendee(MeetingMinutes m, string name)
        => m.Attendees.Any(a => a.Split(' ')[0].Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>True if the line starts with an attendee’s first name followed by a colon (cross-language register).</summary>
    private static bool StartsWithAttendee(MeetingMinutes m, string line, out string? who)
    {
        // Accepts both "Name:" and "Name :" and compares only the attendee's first word. The first
        // matching attendee in list order wins.
        who = m.Attendees.FirstOrDefault(a => line.StartsWith(a.Split(' ')[0] + ":", StringComparison.OrdinalIgnoreCase)
                                           || line.StartsWith(a.Split(' ')[0] + " :", StringComparison.OrdinalIgnoreCase));
        return who != null;
    }
}
