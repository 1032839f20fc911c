/*
 * Recognizes shortcut commands typed in the assistant bar before any question is sent to the AI.
 * Every lookup compares Norm-normalized text against the aliases in All. Id finds an exact alias
 * match. Commands turns that match, or a two-word smart pen form, into a validated BoardCommand,
 * and Tool picks out the read, summary and minutes shortcuts that Commands rejects. Suggest offers
 * prefix completions, and Similar offers typo corrections scored with Distance.
 */
using System.Text.RegularExpressions;

namespace DraroNor.Core.Ai;

// Raccourcis saisis dans la barre de l'assistant : on reconnait la commande
// AVANT d'interroger l'IA.
public static class Shortcuts
{
    // Liste centrale des raccourcis : identifiant + alias (arabe, francais, anglais).
    public static readonly Entry[] All =
    {
        new("calculator",    new[] { "calc", "cal", "calculator", "حاسبة", "الحاسبة", "calculatrice" }),
        new("ruler",         new[] { "ruler", "rul", "مسطرة", "المسطرة", "règle", "regle" }),
        new("protractor",    new[] { "prot", "protractor", "منقلة", "المنقلة", "rapporteur" }),
        new("setsquare",     new[] { "sq", "setsquare", "set square", "مثلث", "ضلع", "équerre", "equerre" }),
        new("compass",       new[] { "comp", "compass", "فرجار", "الفرجار", "compas" }),
        new("timer",         new[] { "timer", "tm", "مؤقت", "تايمر", "minuteur" }),
        new("picker",        new[] { "pick", "picker", "عشوائي", "اختار", "tirage" }),
        new("spotlight",     new[] { "spot", "spotlight", "كشاف", "projecteur" }),
        new("curtain",       new[] { "cur", "curtain", "ستارة", "rideau" }),
        new("periodic",      new[] { "pt", "periodic", "الجدول", "جدول دوري", "tableau" }),
        new("new_page",      new[] { "new", "np", "جديدة", "صفحة جديدة", "nouvelle" }),
        new("next_page",     new[] { "next", "n", "التالية", "التالي", "suivante" }),
        new("prev_page",     new[] { "prev", "p", "السابقة", "السابق", "précédente", "precedente" }),
        new("pen",           new[] { "pen", "قلم", "stylo" }),
        new("eraser",        new[] { "er", "eraser", "ممحاة", "ممحا", "gomme" }),
        new("highlighter",   new[] { "hl", "highlighter", "هايلايت", "تظليل", "surligneur" }),
        new("laser",         new[] { "laser", "ليزر" }),
        new("select",        new[] { "sel", "select", "تحديد", "sélection", "selection" }),
        new("smartpen_on",   new[] { "smart", "smartpen", "ذكي", "القلم الذكي", "intelligent" }),
        new("read",          new[] { "read", "rd", "اقرأ", "قراءة", "lire" }),
        new("summary",       new[] { "sum", "summary", "ملخص", "تلخيص", "résumé", "resume" }),
        new("minutes",       new[] { "min", "minutes", "محضر", "compte rendu", "cr" }),
    };

    /// <summary>
    /// Aliases are stored as written and only normalized when compared, so Suggest and Similar
    /// return them in their original spelling.
    /// </summary>
    public sealed record Entry(string Id, string[] Aliases);

    // Identifiant du raccourci dont un alias correspond exactement au message.
    public static string? Id(string message)
    {
        // Entries are scanned in All order and the first matching entry wins. Blank input yields
        // null.
        var m = Norm(message);
        if (m.Length == 0) return null;
        foreach (var d in All)
            if (d.Aliases.Any(a => Norm(a) == m)) return d.Id;
        return null;
    }

    // Parser assez tolerant : « smart ar », « smartpen off » ; sinon le raccourci
    // seul, valide avant d'etre renvoye.
    public static List<BoardCommand> Commands(string message)
    {
        var words = Norm(message).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a two-word message whose first word is a smart pen alias reaches the language
        // switch: "smart fr" gives smartpen_on with argument fr, and "smartpen off" gives
        // smartpen_off. An unknown second word falls through to the whole-message lookup, which
        // matches no alias and returns an empty list.
        if (words.Length == 2 && Id(words[0]) == "smartpen_on")
        {
            var lang = words[1] switch
            {
                "off" or "اقفل" or "وقف" or "stop" => "off",
                "ar" or "عربي" or "arabe" => "ar",
                "en" or "english" or "انجليزي" or "anglais" => "en",
                "fr" or "فرنسي" or "french" or "français" or "francais" => "fr",
                "math" or "maths" or "رياضيات" => "math",
                _ => null
            };
            if (lang == "off")
                return [new BoardCommand("smartpen_off")];
            if (lang != null)
                return [new BoardCommand("smartpen_on", lang)];
        }
        var id = Id(message);
        // Tool handles the assistant tools, so they are excluded here. A null result from Validate
        // becomes an empty list.
        if (id is null or "read" or "summary" or "minutes") return [];
        var validated = AssistantCommands.Validate(new BoardCommand(id));
        return validated is null ? [] : [validated];
    }

    // Raccourcis traites par l'assistant : lecture, resume, compte rendu.
    public static string? Tool(string message)
        => Id(message) is "read" or "summary" or "minutes" ? Id(message) : null;

    // Complétion : les raccourcis commençant par ce que l'utilisateur a tape, l'alias
    // le plus court d'abord. Des 2 lettres, ou 1 seule en arabe.
    public static List<(string Id, string Alias)> Suggest(string typed, int max = 5)
    {
        var t = Norm(typed);
        var res = new List<(string, string)>();
        // One character is enough when the text contains a character from the Arabic Unicode block
        // (1536 to 1791, U+0600 to U+06FF); otherwise two are needed. So "c" gives nothing, while
        // "ca" suggests cal for calculator.
        if (t.Length < (t.Any(ch => ch >= 1536 && ch <= 1791) ? 1 : 2) || t.Contains("  ")) return res;
        foreach (var k in All)
        {
            // An alias equal to the text is skipped. The shortest prefix match per entry is kept,
            // and results stay in All order before being cut to max.
            var best = k.Aliases.Where(a => Norm(a).StartsWith(t) && Norm(a) != t)
                .OrderBy(a => a.Length).FirstOrDefault();
            if (best != null) res.Add((k.Id, best));
        }
        return res.Take(max).ToList();
    }

    // Anti-faute de frappe : alias les plus proches du texte saisi.
    public static List<(string Id, string Typo)> Similar(string typed, int max = 6)
    {
        var t = Norm(typed);
        var res = new List<(string Id, string Typo, double R)>();
        // Only single words of 3 to 20 characters are checked. Aliases shorter than 3 characters,
        // or equal to the text, are never proposed.
        if (t.Length < 3 || t.Length > 20 || t.Contains(' ')) return [];
        foreach (var k in All)
        {
            string? best = null;
            double bestR = 0;
            foreach (var a in k.Aliases)
            {
                var al = Norm(a);
                if (al.Length < 3 || al == t) continue;
                var d = Distance(t, al);
                // The score is one minus the distance over the longer length, so "rular" against
                // "ruler" gives 1 - 1/5 = 0.8. A prefix relation in either direction lifts the
                // score to at least 0.8. A candidate needs a distance of at most 3 and a score of
                // at least 0.5, and the best alias per entry is kept.
                var r = 1.0 - (double)d / Math.Max(t.Length, al.Length);
                if (al.StartsWith(t) || t.StartsWith(al)) r = Math.Max(r, 0.8);
                if (d <= 3 && r >= 0.5 && r > bestR)
                {
                    best = a;
                    bestR = r;
                }
            }
            if (best != null) res.Add((k.Id, best, bestR));
        }
        return res.OrderByDescending(r => r.R).Take(max).Select(r => (r.Id, r.Typo)).ToList();
    }

    // Distance d'edition Damerau-Levenshtein AVEC TRANSPOSITION.
    private static int Distance(string a, string b)
    {
        // d[i, j] holds the cost of turning the first i characters of a into the first j of b. The
        // extra check counts swapping two adjacent characters as 1, so "ab" to "ba" costs 1 rather
        // than 2.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Trims, lowercases invariantly, folds some Arabic letter variants into one form and collapses
    /// whitespace runs to a single space. Null becomes an empty string.
    /// </summary>
    internal static string Norm(string s)
        => Regex.Replace(
            (s ?? "").Trim().ToLowerInvariant().Replace("أ", "ا").Replace("إ", "ا").Replace("ة", "ه"),
            @"\s+", " ");
}
