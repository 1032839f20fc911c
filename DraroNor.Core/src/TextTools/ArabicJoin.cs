using System.Text;

namespace DraroNor.Core.TextTools;

/// <summary>
/// A recogniser may return Arabic letters in their presentation forms (isolated, initial, final,
/// the lam-alef ligatures), which the renderer does not join. Fix maps them back to the base
/// letters and leaves everything else as it is.
/// </summary>
public static class ArabicJoin
{
    public static string Fix(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c is (< '\uFB50' or > '\uFDFF') and (< '\uFE70' or > '\uFEFE')) { sb.Append(c); continue; }
            // The compatibility form of a presentation form is its base letter(s); an isolated
            // haraka (U+FE70 …) comes back after a space, which is dropped.
            var s = c.ToString().Normalize(NormalizationForm.FormKC);
            sb.Append(s.Length > 1 && s[0] == ' ' ? s[1..] : s);
        }
        return sb.ToString();
    }
}
