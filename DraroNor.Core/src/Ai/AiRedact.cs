using System;
using System.Text.RegularExpressions;

namespace DraroNor.Core.Ai;

/// <summary>
/// Scrubs error text headed for the student of the API key, key-shaped tokens and image data blobs,
/// and bounds the length.
/// </summary>
public static class AiRedact
{
    /// <summary>
    /// Line breaks become spaces so the message fits on one line. Keys shorter than 6 characters
    /// are not replaced, which avoids masking common short words.
    /// </summary>
    public static string Clean(string? text, string? key = null)
    {
        var s = (text ?? "").Replace("\r", " ").Replace("\n", " ");
        if (!string.IsNullOrEmpty(key) && key.Length >= 6) s = s.Replace(key, "***");
        // Catches key-like tokens with these prefixes and at least 12 following characters, even
        // when they are not the current key.
        s = Regex.Replace(s, @"(sk|pk|gsk|xai|or)-[A-Za-z0-9_\-]{12,}", "***");
        s = Regex.Replace(s, @"data:image/[a-z]+;base64,[A-Za-z0-9+/=]{20,}", "[image]");
        // Output is at most 300 characters plus an ellipsis.
        return s.Length > 300 ? s[..300] + "…" : s;
    }
}
