using System.Text;
using System.Text.RegularExpressions;

namespace DraroNor.Core;

/// <summary>Turns recognised ink into plain maths text: ^2 becomes ², 'integral' → ∫,
/// and a word the recogniser could not place yields no text at all.</summary>
public static class MathText
{
    /// <summary>What may stand in the text: digits and the operators, <i>and the
    /// hand-drawn symbols</i> (√ π ∞ β∆…).</summary>
    private const string Plain = "0123456789+-×÷=.,()[]{}%<>/^!:;'\"|& ";
    private const string Unicode = "√π∞≤≥≠≈±→←↔↑↓⇒⇔⇐°∑∫∏∴∵∈∉⊂⊆∪∩∅"
        + "αβγδεθλμρσφωΔΣΩ∂∇∮≡∝⊥∥∠∀∃⊃⊇ηζξψχκντυΛΠΦΨΓΘΞ"
        + "′″²³⁴⁵⁶⁷⁸⁹¹⁰ⁿ٠١٢٣٤٥٦٧٨٩۰۱۲۳۴۵۶۷۸۹";

    /// <summary>The reading itself. null = a word that could not be read — no text
    /// beats a wrong text.</summary>
    public static string? Repair(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // FormKC folds compatibility forms first, so full-width digits and similar variants reach
        // the tables below as plain characters; what Unicode keeps, such as the exponent in x², stays.
        var t = Regex.Replace(text.Trim(), $"[^{Unicode}]+", m => m.Value.Normalize(NormalizationForm.FormKC));
        // An S, J or ∫ opening the line becomes ∫ only when an operand follows and the line ends
        // in a differential such as dx, so a lone S stays a letter.
        t = Regex.Replace(t, @"^[SJ∫](?=\s*[\dA-Za-z(\-])(?=.*\bd[xyztuvrs]$)", "∫");
        t = Regex.Replace(t, @"^f(?=\s+[\dA-Za-z\-])(?=.*\bd[xyztuvrs]$)", "∫");
        foreach (var (a, b) in new[] { ("<=>", "⇔"), ("<->", "↔"), ("<-->", "↔"), ("-->", "→"),
            ("==>", "⇒"), ("=>", "⇒"), ("->", "→"), ("<-", "←"), ("<=", "≤"), (">=", "≥"),
            ("!=", "≠"), ("=/=", "≠"), ("~=", "≈"), ("+-", "±"), ("+/-", "±"), ("sqrt", "√"),
            ("infinity", "∞"), ("inf", "∞"), ("pi", "π"), ("PI", "π"), ("deg", "°") })
            t = t.Replace(a, b);   // a word spoken as 'sqrt 5' is a symbol, not letters
        // oo is ∞ only away from digits: beside one, as in 1oo, it is two zeros for the look-alikes below.
        t = Regex.Replace(t, @"(?<!\d *)oo(?! *\d)", "∞");

        // symbols is counted but never read; total only guards against a reading with nothing in
        // it.
        var sb = new System.Text.StringBuilder();
        int symbols = 0, total = 0;
        for (int i = 0; i < t.Length;)
        {
            char c = t[i];
            if (char.IsLetter(c) && !Unicode.Contains(c))
            {
                int e = i;
                while (e < t.Length && char.IsLetter(t[e]) && !Unicode.Contains(t[e])) e++;
                // A word is the longest run of letters outside Unicode, so Greek letters that
                // stand in Unicode break a run and are copied one by one.
                string word = t[i..e], low = word.ToLowerInvariant();
                total += word.Length;
                const string ok = "0123456789+-×÷=<>≤≥≠≈±→←↔⇒⇔()/^,²³ ";
                char prev = i > 0 ? t[i - 1] : ' ', next = e < t.Length ? t[e] : ' ';
                // prevNonSpace and nextNonSpace are the nearest non-space neighbours, so "3 x 4" still
                // sees the digits around the x.
                int before = i - 1; while (before >= 0 && t[before] == ' ') before--;
                int after = e; while (after < t.Length && t[after] == ' ') after++;
                char prevNonSpace = before >= 0 ? t[before] : ' ', nextNonSpace = after < t.Length ? t[after] : ' ';
                bool safe = (char.IsDigit(prev) || ok.Contains(prev))
                         && (char.IsDigit(next) || ok.Contains(next));
                if (Words.Contains(low)) { sb.Append(low); symbols += word.Length; }
                else if (Differentials.Contains(low)) { sb.Append(low); symbols += word.Length; }
                else if (NamesUpper.TryGetValue(low, out var up) && char.IsUpper(word[0]))
                { sb.Append(up); symbols += word.Length; }
                else if (Names.TryGetValue(low, out var greek)) { sb.Append(greek); symbols += word.Length; }
                else if (word.Length == 1)
                {
                    // One drawn letter may be a digit — but only where digits stand
                    // beside it (1b3 reads 163); elsewhere it is the unknown, kept only
                    // between digits or operators.
                    char ch = word[0];
                    // O, o, D, Q, l, I, |, i and ! need a digit on only one side, while other
                    // look-alikes need digits on both. For example "1b3" becomes "163", but "ab"
                    // is not read as digits.
                    bool lead = char.IsDigit(prev), trail = char.IsDigit(next);
                    // X/x between digits is the multiplication sign, not the unknown.
                    bool multiplication = (ch == 'X' || ch == 'x')
                        && char.IsDigit(prevNonSpace) && char.IsDigit(nextNonSpace);
                    if (DigitLike.TryGetValue(ch, out char d) &&
                        ("OoDQlI|i!".Contains(ch) ? lead || trail : lead && trail))
                        sb.Append(d);
                    else if (multiplication)
                        sb.Append('×');
                    else if (safe) sb.Append(ch);   // 1b, a+b stay algebra
                    else return null;
                    symbols++;
                }
                else if (word.All(l => DigitLike.ContainsKey(l)) && (char.IsDigit(prevNonSpace) || char.IsDigit(nextNonSpace)))
                {
                    // A run made only of look-alikes next to a digit is read as digits, so "12Oo"
                    // becomes "1200".
                    foreach (char l in word) sb.Append(DigitLike[l]);
                }
                else return null;
                // i jumps past the whole word, so each letter is classed once as part of its word.
                i = e;
                continue;
            }
            total++;
            if (Plain.Contains(c) || Unicode.Contains(c)) { sb.Append(c); if (c != ' ') symbols++; }
            else if (Sign.TryGetValue(c, out char s)) sb.Append(s);
            else return null;
            i++;
        }
        if (total == 0) return null;
        var r = sb.ToString();
        // Exponents turn into superscripts before spacing is tidied. For example "x^-2" becomes
        // "x⁻²" and "a^n" becomes "aⁿ".
        r = Regex.Replace(r, @"\^(-?\d+|n)", m =>
            string.Concat(m.Groups[1].Value.Select(c => Super.TryGetValue(c, out var s) ? s : c)));
        r = Regex.Replace(r, @"\s+", " ").Trim();
        // Digits split by a gap are joined, so "1 2" reads 12. This runs before operators get
        // their padding, so "1 + 2" keeps its spaces.
        r = Regex.Replace(r, @"(?<=\d) (?=\d)", "");
        r = Regex.Replace(r, @"\s*([+\-×÷=<>/≤≥≠≈±→←↔⇒⇔])\s*", " $1 ").Trim();
        // A leading minus stays on its operand, so "-5" does not become "- 5".
        r = Regex.Replace(r, @"^- (?=[\dA-Za-z])", "-");
        r = Regex.Replace(r, @"(?<=[(\[]) | (?=[)\]])", "");   // no padding inside brackets
        r = Regex.Replace(r, @"\s+", " ");
        // Every append can be a space, so an all-space result is unreadable too.
        if (r.Length == 0 || r.All(c => c == ' ')) return null;
        return r;
    }

    private static readonly HashSet<string> Words = new() {
        "sin", "cos", "tan", "cot", "sec", "csc", "log", "ln", "lim", "exp",
        "max", "min", "mod", "deg", "rad", "sqrt", "pi", "inf", "abs", "det" };
    private static readonly Dictionary<string, string> Names = new() {
        ["integral"] = "∫", ["int"] = "∫", ["sum"] = "∑", ["sigma"] = "σ", ["prod"] = "∏", ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ",
        ["delta"] = "δ", ["epsilon"] = "ε", ["theta"] = "θ", ["lambda"] = "λ", ["mu"] = "μ", ["rho"] = "ρ", ["phi"] = "φ", ["omega"] = "ω",
        ["partial"] = "∂", ["nabla"] = "∇", ["infinity"] = "∞", ["eta"] = "η", ["tau"] = "τ" };
    /// <summary>Written capitalised these are the uppercase Greek letters.</summary>
    private static readonly Dictionary<string, string> NamesUpper = new() {
        ["delta"] = "Δ", ["sigma"] = "Σ", ["omega"] = "Ω", ["gamma"] = "Γ", ["theta"] = "Θ", ["lambda"] = "Λ", ["phi"] = "Φ" };
    private static readonly HashSet<string> Differentials = new() { "dx", "dy", "dz", "dt", "du", "dv", "dr", "ds", "dθ" };
    private static readonly Dictionary<char, char> DigitLike = new() {
        ['O'] = '0', ['o'] = '0', ['D'] = '0', ['Q'] = '0', ['l'] = '1', ['I'] = '1', ['|'] = '1', ['i'] = '1', ['!'] = '1',
        ['Z'] = '2', ['z'] = '2', ['S'] = '5', ['s'] = '5', ['b'] = '6', ['G'] = '6', ['T'] = '7', ['B'] = '8', ['g'] = '9', ['q'] = '9' };
    private static readonly Dictionary<char, char> Sign = new() {
        ['*'] = '×', ['·'] = '×', ['—'] = '-', ['–'] = '-', ['−'] = '-', ['_'] = '-', ['~'] = '-',
        ['\\'] = '/', ['÷'] = '÷', ['†'] = '+', ['«'] = '<', ['»'] = '>' };
    private static readonly Dictionary<char, char> Super = new() {
        ['0'] = '⁰', ['1'] = '¹', ['2'] = '²', ['3'] = '³', ['4'] = '⁴', ['5'] = '⁵',
        ['6'] = '⁶', ['7'] = '⁷', ['8'] = '⁸', ['9'] = '⁹', ['n'] = 'ⁿ', ['-'] = '⁻' };

    /// <summary>Does this look like maths at all? Used to gate picture fallbacks.</summary>
    public static bool Plausible(string? text, bool symbolsMode)
    {
        // A U+FFFD replacement character or a control character means the text did not decode
        // properly, so it is not taken as maths.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('�') ||
            text.Any(char.IsControl)) return false;
        var t = text.Trim();
        if (t.Any(char.IsLetterOrDigit))
            // A short reading passes; a longer one needs more than two distinct characters.
            return t.Length <= 6 || t.Distinct().Count() > 2;
        // No letter or digit at all: only a few symbols, a few more in symbol mode.
        return symbolsMode ? t.Length <= 8 : t.Length <= 3;
    }
}
