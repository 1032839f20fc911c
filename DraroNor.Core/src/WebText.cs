using System.Text.RegularExpressions;

namespace DraroNor.Core;

/// <summary>Web and e-mail addresses and phone numbers in a recogniser's reading, and its spacing.</summary>
public static class WebText
{
    private static readonly Regex Address = new(
        @"^(?:(?:https?://|www\.)[^\s@]+\.[a-z]{2,}\S*" +
        @"|[\w.+\-]+@[\w\-]+(?:\.[\w\-]+)*\.[a-z]{2,}" +
        @"|[\w\-]+(?:\.[\w\-]+)*\.(?:com|org|net|edu|gov|info|io|co|me|app|dev|fr|ma|dz|tn|eg|sa|ae|uk|de|be|ch|ca|us)(?:/\S*)?)$",
        RegexOptions.IgnoreCase);

    /// <summary>The text, without sentence punctuation at its end, is one address.</summary>
    private static bool IsAddress(string s) => Address.IsMatch(s.TrimEnd('.', ',', ';', '!', '?', ')'));

    /// <summary>The first candidate that reads as a web or e-mail address (spaces left out), else null.</summary>
    public static string? PreferAddress(IReadOnlyList<string> candidates)
        => candidates.FirstOrDefault(c => IsAddress(Regex.Replace(c ?? "", @"\s+", "")));

    /// <summary>The number, spaced as written, when the whole text is a phone number (8 to 15 digits,
    /// an optional leading +, and spaces, dots, dashes or brackets between them), else null.</summary>
    public static string? Phone(string text)
    {
        var t = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
        if (!Regex.IsMatch(t, @"^\+?[\d\s.\-()]+$")) return null;
        var digits = t.Count(char.IsDigit);
        return digits is >= 8 and <= 15 ? t : null;
    }

    /// <summary>
    /// Cleans a reading: one space between words, none before , . ) or after (, one after , ; ! ?
    /// before a letter, and an address the recogniser split ("www. site. com", "ali @ mail.com")
    /// written in one piece.
    /// </summary>
    public static string Tidy(string text)
    {
        var w = Regex.Replace((text ?? "").Trim(), @"\s+", " ").Split(' ');
        var words = new List<string>();
        for (int i = 0; i < w.Length; i++)
        {
            // The longest run of words that meet at . @ / or : and together make one address.
            int end = i;
            for (int j = i + 1; j < w.Length && j < i + 8 && (".@/:".Contains(w[j - 1][^1]) || ".@/:".Contains(w[j][0])); j++)
                if (IsAddress(string.Concat(w[i..(j + 1)]))) end = j;
            var word = string.Concat(w[i..(end + 1)]);
            words.Add(IsAddress(word) ? word : Regex.Replace(word, @"([,;!?])(?=\p{L})", "$1 "));
            i = end;
        }
        var t = Regex.Replace(string.Join(" ", words), @"\s+([,.)])", "$1");
        return Regex.Replace(t, @"\(\s+", "(");
    }
}
