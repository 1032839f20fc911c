using System.Text;
using System.Text.RegularExpressions;

namespace DraroNor.Core.TextTools;

/// <summary>Offline extractive summarizer, keyword extractor and minutes composer
/// — LexRank-style centrality ranking over bilingual sentences, formula-aware so
/// equations survive intact.</summary>
public static class OfflineSummarizer
{
    /// <summary>
    /// The pattern is anchored at both ends, so the marker must fill the whole line. It is static
    /// and compiled because it is matched once per dictated line.
    /// </summary>
    static readonly Regex PageRx = new(@"^[—\-=\s]*(?:page|صفحة|صفحه)?\s*(\d{1,2}-\d{1,2})\s*[—\-=\s]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Recognises an in-dictation slide-change marker — a line of at most 24
    /// characters holding a page number in "n-m" form, optionally wrapped in dashes/equals
    /// and preceded by a page/صفحة word. Returns the matched number or null.</summary>
    public static string? PageMarker(string line)
    {
        // The length check runs before the regex, so long prose lines that merely end in "3-4" are
        // rejected cheaply and never count as markers.
        if (line.Length > 24 || PageRx.Match(line) is not { Success: true } m) return null;
        return m.Groups[1].Value;
    }

    /// <summary>Normalize one word for stopword checks and frequency counting: lowercases
    /// (Arabic has no case, so this is a no-op for it), strips tashkeel and tatweel, folds
    /// the alef/ya/ta-marbuta variants into one form, and drops the definite article and a
    /// plural 's' suffix when the word is long enough that doing so can't collapse a
    /// short word into something else entirely. Kept deliberately conservative: a false
    /// positive merge hurts ranking more than a missed one does.</summary>
    public static string Normalize(string token)
    {
        var sb = new StringBuilder(token.Length);
        var s = token.ToLowerInvariant();
        for (int i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch is >= '\u064B' and <= '\u0652') continue;
            if (ch == 'ـ') continue;
            sb.Append(ch switch { 'آ' or 'أ' or 'إ' => 'ا', 'ة' => 'ه', 'ى' => 'ي', _ => ch });
        }
        var t = sb.ToString();
        if (t.Length > 4 && (t.StartsWith("ال") || t.StartsWith("وال") || t.StartsWith("بال") || t.StartsWith("فال")))
            t = t[(t.IndexOf("ال", StringComparison.Ordinal) + 2)..];
        // A word ending in "ss" keeps its final letter, so "class" stays "class" while "graphs"
        // becomes "graph".
        if (t.Length > 4 && t[^1] == 's' && t[^2] != 's') t = t[..^1];
        return t;
    }

    public static List<string> Tokens(string s) =>
        SentenceSegmenter.Words(s).Select(Normalize).Where(t => t.Length > 1 && !Stopwords.Is(t) && !t.All(char.IsDigit)).ToList();

    /// <summary>True for lines whose characters are mostly mathematical/numeric
    /// symbols and digits — a display equation ("x = (−b ± √(b²−4ac)) / 2a") or an
    /// enumerated list of them. Called on the raw (un-normalised) sentence, so it
    /// measures the sentence's own characters; only words longer than three letters
    /// without digits count as prose, so a bare equation's variable names ("a", "b")
    /// are not mistaken for it.</summary>
    public static bool IsFormula(string line)
    {
        if (line.Length < 3) return false;
        // Both the Unicode minus "−" and the ASCII hyphen count as maths characters.
        int mathChars = line.Count(ch => "=+−-×÷*/^√∑∫<>≤≥≠±()²³πθ".IndexOf(ch) >= 0);
        int digits    = line.Count(char.IsDigit);
        int wordChars = SentenceSegmenter.Words(line).Count(w => w.Length > 3 && !w.Any(char.IsDigit));
        // An assignment/comparison symbol makes it a formula — UNLESS it also has
        // 3+ word tokens of real length, which means it's a prose sentence that explains and
        // illustrates the equation in passing, strictly more informative than the bare
        // equation and kept as a candidate sentence.
        if (line.Contains('=')) return wordChars <= 2;
        // No "=": require more than 40% maths/digit characters, and 1 or fewer real word
        // tokens — bare equations and their variable names count as maths, prose as words.
        return mathChars + digits > line.Length * 0.4 && wordChars <= 1;
    }

    /// <param name="maxPoints">Hard cap on narrative points; 0 = auto (~30% of sentences,
    /// floor 3, ceiling 8) — the ceiling is deliberately low: a summary that is allowed
    /// to be short is easier to read.</param>
    public static Summary Summarize(string text, int maxPoints = 0)
    {
        var units = SentenceSegmenter.Units(text);
        // Every distinct equation (up to six) gets its own standalone formula entry; formula
        // units are kept out of the ranked candidates — see the candidate split below.
        var formulas = units.Where(u => IsFormula(u.Text)).Select(u => u.Text).Distinct().Take(6).ToList();
        // Units without any content token — slide-number dividers, codes, units — are left
        // out of the sentence graph, as are formulas.
        var cand = units.Where(u => !IsFormula(u.Text) && Tokens(u.Text).Count > 0).Take(500).ToList();
        // With no candidates, n would be 0 and the scoring below would divide by it, so the method
        // returns early with the formulas only.
        if (cand.Count == 0) return new(new(), formulas, new(), units.Count);

        var toks = cand.Select(u => Tokens(u.Text)).ToList();
        int n = cand.Count;
        var df = new Dictionary<string, int>();
        foreach (var t in toks) foreach (var w in t.Distinct()) df[w] = df.GetValueOrDefault(w) + 1;
        // tf-idf vectors and norms (cosine similarity between sentences)
        Dictionary<string, double> TfIdf(List<string> t)
        {
            var tf = new Dictionary<string, double>();
            foreach (var w in t) tf[w] = tf.GetValueOrDefault(w) + 1;
            // t.Count is never zero here, because every candidate has at least one token. Example:
            // with n = 10, a word in 2 sentences gets idf ln(1 + 10/2) ≈ 1.79. Appearing twice in
            // a 4-token sentence, it weighs 0.5 × 1.79 ≈ 0.90.
            foreach (var w in tf.Keys.ToList()) tf[w] = (tf[w] / t.Count) * Math.Log(1 + (double)n / df[w]);
            return tf;
        }
        var vecs = toks.Select(TfIdf).ToList();
        var norms = vecs.Select(v => Math.Sqrt(v.Values.Sum(x => x * x))).ToArray();
        var sim = new double[n, n];
        for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++)
        {
            double s = 0;
            if (norms[i] > 0 && norms[j] > 0)
            {
                // The loop walks the smaller vector and probes the larger one, so the dot product
                // costs the size of the shorter sentence.
                var (a, b) = vecs[i].Count < vecs[j].Count ? (vecs[i], vecs[j]) : (vecs[j], vecs[i]);
                foreach (var kv in a) if (b.TryGetValue(kv.Key, out var w2)) s += kv.Value * w2;
                s /= norms[i] * norms[j];
            }
            // The matrix is symmetric with a zero diagonal, so a sentence never votes for itself.
            sim[i, j] = sim[j, i] = s;
        }
        // LexRank-style power iteration on the weighted sentence graph
        var scores = Enumerable.Repeat(1.0 / n, n).ToArray();
        var rowSum = new double[n];
        for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) rowSum[i] += sim[i, j];
        // The iteration runs a fixed 40 times with no convergence test, which keeps the cost
        // predictable.
        for (int iter = 0; iter < 40; iter++)
        {
            var ns = new double[n];
            for (int i = 0; i < n; i++)
            {
                double acc = 0;
                // Sentences sharing no term with any other have a zero row sum and pass on no
                // score. They keep only the 0.15/n base.
                for (int j = 0; j < n; j++) if (rowSum[j] > 0) acc += sim[j, i] / rowSum[j] * scores[j];
                ns[i] = 0.15 / n + 0.85 * acc;
            }
            scores = ns;
        }
        // Position/structural boosts and cue-word boosts on top of raw centrality
        var sal = new Regex(@"\b(important|key|conclusion|summary|therefore|decided|must|remember|note|définition|important|donc|retenir|conclusion)\b|مهم|خلاصه|الخلاصة|نتيجه|النتيجة|تعريف|تذكر|يجب|إذن|اذن", RegexOptions.IgnoreCase);
        var rank = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Multiplying by n puts the average score near 1, so the fixed boost factors below
            // weigh the same whatever the sentence count.
            double r = scores[i] * n;
            if (cand[i].Heading) r *= 1.25;   // the slide's own title/heading is the safest pick of all
            if (cand[i].Index < 3) r *= 1.15;
            if (sal.IsMatch(cand[i].Text)) r *= 1.3;
            if (toks[i].Count < 2) r *= 0.6;
            rank[i] = r;
        }
        // Examples: n = 20 gives ceil(6) = 6 points, n = 40 gives 12 and is capped at 8, and n = 2
        // gives 2, because the floor is min(3, n). An explicit maxPoints is still limited to n by
        // the loop.
        int k = maxPoints > 0 ? maxPoints : Math.Clamp((int)Math.Ceiling(n * 0.3), Math.Min(3, n), 8);
        // MMR selection: take the best not too similar to those already chosen
        var chosen = new List<int>();
        while (chosen.Count < Math.Min(k, n))
        {
            int best = -1; double bestG = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (chosen.Contains(i)) continue;
                double maxSim = chosen.Count == 0 ? 0 : chosen.Max(j => sim[i, j]);
                // A sentence more than 85% similar to one already chosen is never taken. If every
                // remaining sentence is that close, selection stops early with fewer than k
                // points.
                if (maxSim > 0.85) continue;
                // The redundancy penalty is scaled by the top rank, so it stays comparable to rank
                // values of any magnitude.
                double g = 0.7 * rank[i] - 0.3 * maxSim * rank.Max();
                if (g > bestG) { bestG = g; best = i; }
            }
            if (best < 0) break;
            chosen.Add(best);
        }
        // Chosen points are emitted in source order, not rank order, so the summary reads in
        // sequence.
        var points = chosen.OrderBy(i => cand[i].Index).Select(i => cand[i].Text).ToList();
        // Keywords: top terms in the combined centroid, keeping one inflected surface
        // form per term (first sentence wins) so multilingual plurals read naturally.
        var centroid = new Dictionary<string, double>();
        for (int i = 0; i < n; i++) foreach (var kv in vecs[i]) centroid[kv.Key] = centroid.GetValueOrDefault(kv.Key) + kv.Value;
        // First sentence wins per normalized term → a readable inflected surface form.
        // Built from the candidates only, so standalone formula units (never candidates —
        // see the `cand` split above) can't displace a real prose form that shares the
        // same normalized key.
        var surface = new Dictionary<string, string>();
        foreach (var u in cand) foreach (var w in SentenceSegmenter.Words(u.Text))
        {
            var key = Normalize(w);
            if (!surface.ContainsKey(key)) surface[key] = w;
        }
        // A term must occur in at least two candidate sentences, except when there are fewer than
        // 4 candidates. If a key has no recorded surface form, the normalized key itself is shown.
        var keywords = centroid.Where(x => df.GetValueOrDefault(x.Key) >= 2 || n < 4).OrderByDescending(x => x.Value)
                               .Take(8).Select(x => surface.GetValueOrDefault(x.Key, x.Key)).ToList();
        return new(points, formulas, keywords, units.Count);
    }

    public static string Format(Summary s, string lang)
    {
        var sb = new StringBuilder();
        // Any lang other than "ar" or "fr" falls back to English.
        sb.AppendLine(lang == "ar" ? "ملخص (بدون إنترنت)" : lang == "fr" ? "Résumé (hors ligne)" : "Summary (offline)");
        foreach (var p in s.Points) sb.AppendLine("• " + p);
        if (s.Formulas.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(lang == "ar" ? "القوانين" : lang == "fr" ? "Formules clés" : "Key formulas");
            foreach (var f in s.Formulas) sb.AppendLine("  " + f);
        }
        if (s.Keywords.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine((lang == "ar" ? "كلمات مفتاحية: " : lang == "fr" ? "Mots clés : " : "Key words: ")
                          + string.Join(lang == "ar" ? "، " : ", ", s.Keywords));
        }
        // TrimEnd removes the final newline left by AppendLine.
        return sb.ToString().TrimEnd();
    }

    public sealed record Summary(List<string> Points, List<string> Formulas, List<string> Keywords, int SourceSentences);
}

/// <summary>One action item of the meeting minutes: task, owner, due date and
/// linked page.</summary>
public sealed record ActionItem(string Task, string? Owner, string? Due, string? Page);

public sealed class MeetingMinutes
{
    public string Title { get; set; } = "";
    public string Date { get; set; } = "";
    public List<string> Attendees { get; } = new();
    public List<string> Topics { get; } = new();
    public List<string> Decisions { get; } = new();
    public List<ActionItem> Actions { get; } = new();
    public List<string> OpenQuestions { get; } = new();

    public string ToText(string lang)
    {
        var sb = new StringBuilder();
        // The arguments are ordered English, Arabic, French. Any other lang yields English.
        string T(string en, string ar, string fr) => lang == "ar" ? ar : lang == "fr" ? fr : en;
        sb.AppendLine(T("Minutes of meeting", "محضر اجتماع", "Compte rendu de réunion") + (Title.Length > 0 ? ": " + Title : ""));
        sb.AppendLine(T("Date", "التاريخ", "Date") + ": " + Date);
        // An empty attendee list prints a placeholder instead of an empty line.
        sb.AppendLine(T("Attendees", "الحضور", "Participants") + ": " + (Attendees.Count > 0 ? string.Join(lang == "ar" ? "، " : ", ", Attendees) : T("(not listed)", "(غير مذكور)", "(non indiqués)")));
        void Section(string head, List<string> items)
        {
            // Empty sections are omitted entirely, heading included.
            if (items.Count == 0) return;
            sb.AppendLine();
            sb.AppendLine(head);
            foreach (var i in items) sb.AppendLine("• " + i);
        }
        Section(T("Topics discussed", "المواضيع", "Sujets abordés"), Topics);
        Section(T("Decisions", "القرارات", "Décisions"), Decisions);
        if (Actions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(T("Action items", "المهام", "Actions"));
            foreach (var a in Actions) sb.AppendLine("• " + a.Task
                + "  |  " + T("Owner", "المسؤول", "Responsable") + ": " + (a.Owner ?? T("unassigned", "غير محدد", "non assigné"))
                + "  |  " + T("Due", "الموعد", "Échéance") + ": " + (a.Due ?? T("no date", "بدون موعد", "sans date"))
                + (a.Page != null ? "  |  " + a.Page : ""));
        }
        Section(T("Open questions", "أسئلة مفتوحة", "Questions ouvertes"), OpenQuestions);
        return sb.ToString().TrimEnd();
    }
}
