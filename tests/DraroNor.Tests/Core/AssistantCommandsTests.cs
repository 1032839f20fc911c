/*
 * Tests AssistantCommands. It pulls an ACTIONS line of JSON out of an AI answer and keeps only
 * known actions. Authorised then lets the teacher's own message decide which of those may run.
 * Typed words are read by FromWords without any AI.
 */
using DraroNor.Core.Ai;

namespace DraroNor.Tests.Core;

public class AssistantCommandsTests
{
    [Fact]
    public void ModelActionsRunOnlyWhenTheTeacherAskedAndAVoteKeepsItsQuestion()
    {
        const string message = "Make a vote: which fruit is red? apple, pear";
        // The ACTIONS line is split off from the spoken text, and the unknown format_disk action
        // is dropped.
        var (spoken, proposed) = AssistantCommands.FromAnswer(
            "Here is your vote.\n" +
            "ACTIONS: [{\"do\":\"calculator\"},{\"do\":\"format_disk\"}," +
            "{\"do\":\"vote\",\"question\":\"Which fruit is red?\",\"options\":[\"apple\",\"pear\"],\"multiple\":true}]\n");

        Assert.Equal("Here is your vote.", spoken);
        Assert.Equal(new[] { "calculator", "vote" }, proposed.Select(c => c.Do));
        var authorised = AssistantCommands.Authorised(message);
        // The message asks only for a vote, so of the proposed calculator and vote, just the vote
        // is authorised.
        var vote = Assert.Single(proposed, c => authorised.Contains(c.Do));
        Assert.Equal(new[] { "apple", "pear" }, vote.Options);
        Assert.True(vote.Multiple);
        // VoteText puts the question first, then the options numbered from 1.
        Assert.Equal("Which fruit is red?\n1. apple\n2. pear", AssistantCommands.VoteText(vote));
    }

    [Fact]
    public void ABrokenActionsLineGivesNoActions()
    {
        // The ACTIONS JSON is cut off, so no actions come back, but the spoken part is kept.
        var (spoken, proposed) = AssistantCommands.FromAnswer("Done.\nACTIONS: [{\"do\":\"ruler\"");
        Assert.Equal("Done.", spoken);
        Assert.Empty(proposed);
    }

    [Theory]
    [InlineData("open the calculator", "calculator")]
    [InlineData("افتح الحاسبة", "calculator")]
    [InlineData("écris la date", "write")]
    [InlineData("اعمل تصويت", "vote")]
    public void TheTeachersWordsAuthorise(string message, string id) => Assert.Contains(id, AssistantCommands.Authorised(message));

    [Fact]
    public void TypedCommandsAreReadBeforeAnyAi()
    {
        // "smart ar" becomes smartpen_on with the language code as its argument.
        Assert.Equal(new BoardCommand("smartpen_on", "ar"), Assert.Single(AssistantCommands.FromWords("smart ar")));
        Assert.Equal("calculator", Assert.Single(AssistantCommands.FromWords("calc")).Do);
        Assert.Empty(AssistantCommands.FromWords("what is photosynthesis"));
        // A plain question neither yields a command nor authorises one.
        Assert.DoesNotContain("calculator", AssistantCommands.Authorised("what is photosynthesis"));
    }
}
