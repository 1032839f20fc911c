using System.Text.RegularExpressions;

namespace DraroNor.Core.Ai;

/// <summary>
/// Figures out which pages of the teacher's materials a message is about, from the raw
/// message text. Two spellings are recognised:
///
///   "page 23"            page 23 of board 1
///   "page 02-05"         board 2, page 5, after the word "page"
///   "01-23"              the numbering the thumbnails already use
///
/// The word "page" may be written in English or in Arabic. A number in prose on its own
/// ("25 صفحة كاملة") is deliberately NOT a reference. References that point outside the
/// boards or their pages are reported as errors.
/// </summary>
public static class PageRefParser
{
	static readonly Regex WithWord = new(
		@"(?:\bpages?\b|\bp\.|صفح(?:ة|ه|ات)|الصفح(?:ة|ه|ات))\s*(?:رقم\s*)?(\d{1,9})(?:\s*-\s*(\d{1,9}))?",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// The lookarounds stop a match inside longer digit runs or dash chains, so "2023-01-05" yields
	/// nothing; only a leading zero board makes this form count.
	/// </summary>
	static readonly Regex Padded = new(@"(?<![\d\-])(0\d)-(\d{2})(?![\d\-])", RegexOptions.Compiled);

	public static (List<PageRef> Found, List<string> Errors) Parse(string message,
		int boardCount, Func<int, int> pageCount)
	{
		var found = new List<PageRef>();
		var errors = new List<string>();
		var bad = new List<PageRef>();

		void add(int board, int page, string raw)
		{
			// Board bounds use at least 1 so a bare "page 23" is still checked when no board count
			// is known; pageCount is only called once the board is in range.
			var r = new PageRef(board, page);
			if (board < 1 || board > Math.Max(1, boardCount) || page < 1 || page > pageCount(board))
			{
				// A bad page named in both spellings is reported once, as a good one is kept once.
				if (!bad.Contains(r)) { bad.Add(r); errors.Add(raw.Trim()); }
				return;
			}
			// A page named twice, or in both spellings, is kept once, in order of first mention.
			if (!found.Contains(r)) found.Add(r);
		}

		foreach (Match m in WithWord.Matches(message ?? ""))
		{
			// Both groups are at most nine digits, so int.Parse cannot overflow here.
			var n = int.Parse(m.Groups[1].Value);
			if (m.Groups[2].Success)            // board-page
				add(n, int.Parse(m.Groups[2].Value), m.Value);
			else
				add(1, n, m.Value);              // bare "page 23" means page 23 of board 1
		}

		// Runs after the worded pass, so "page 02-05" also matches here and is collapsed by the
		// duplicate check.
		foreach (Match m in Padded.Matches(message ?? ""))
			add(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Value);

		return (found, errors);
	}
}
