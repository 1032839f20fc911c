using DraroNor.Core.TextTools;

namespace DraroNor.Tests.Core;

public class ArabicJoinTests
{
    [Fact]
    public void IsolatedArabicFormsAreJoinedBackAndOtherTextIsLeft()
    {
        // ﻣﺮﺣﺒﺎ in presentation forms, the lam-alef ligature, then Latin, digits and ² untouched.
        Assert.Equal("مرحبا لا x² 12", ArabicJoin.Fix("\uFEE3\uFEAE\uFEA3\uFE92\uFE8E \uFEFB x² 12"));
    }
}
