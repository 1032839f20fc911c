/*
 * Checks that Loc.Set changes both Loc.T's text and IsRtl, raising Changed once per call even when
 * the code repeats, and that unknown keys come back unchanged.
 */
using DraroNor.Core;

namespace DraroNor.Tests.Core;

public class LocTests
{
    [Fact]
    public void LanguageSwitchChangesTextDirectionAndTellsWindows()
    {
        var seen = new List<(string, bool)>();
        void On() => seen.Add((Loc.T("about"), Loc.IsRtl));
        Loc.Changed += On;
        // Loc is static, so the handler and English are restored in finally even when an assert
        // fails.
        try
        {
            Loc.Set("ar"); Loc.Set("fr"); Loc.Set("en"); Loc.Set("en");
            Assert.Equal(new[] { ("حول", true), ("À propos", false), ("About", false), ("About", false) }, seen);
            Loc.Set("AR");                                   // codes are exact: anything else reads English
            Assert.Equal(("About", false), (Loc.T("about"), Loc.IsRtl));
            Assert.Equal("no-such-key", Loc.T("no-such-key"));
        }
        finally { Loc.Changed -= On; Loc.Set("en"); }
    }
}
