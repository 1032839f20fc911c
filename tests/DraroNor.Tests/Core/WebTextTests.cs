/*
 * Tests WebText's handling of recognized text. PreferAddress picks the candidate that reads as an
 * email or web address, or returns null. Phone keeps a phone number, with runs of spaces
 * collapsed, and gives null for sums and bare years. Tidy fixes spacing around punctuation and
 * joins split addresses while leaving decimal commas and points alone.
 */
using DraroNor.Core;

namespace DraroNor.Tests.Core;

public class WebTextTests
{
    [Fact]
    public void AnAddressAmongTheCandidatesIsPreferred()
    {
        Assert.Equal("ali @ mail. com", WebText.PreferAddress(new[] { "ali a mail com", "ali @ mail. com" }));
        Assert.Equal("www. site. org", WebText.PreferAddress(new[] { "Hello.", "www. site. org" }));
        Assert.Null(WebText.PreferAddress(new[] { "hello world", "end. Then" }));
    }

    [Theory]
    [InlineData("+212 6 12  34 56 78", "+212 6 12 34 56 78")]
    [InlineData("3 + 4 = 7", null)]
    [InlineData("2026", null)]
    public void APhoneNumberIsKeptAsWritten(string text, string? phone) => Assert.Equal(phone, WebText.Phone(text));

    [Theory]
    [InlineData("Hello ,world ( yes ) .", "Hello, world (yes).")]
    [InlineData("see www. site. com/a?b=1 now", "see www.site.com/a?b=1 now")]
    [InlineData("mail ali @ mail. fr , thanks", "mail ali@mail.fr, thanks")]
    [InlineData("3,5 and 1.5", "3,5 and 1.5")]
    public void TidySpacesPunctuationAndJoinsAddresses(string text, string tidy) => Assert.Equal(tidy, WebText.Tidy(text));
}
