/*
 * Drives a whole poll through the HTTP API. The key holder creates the poll and saves a board
 * image. Key-less clients then open the vote page, cast ballots and follow the tally over a
 * server-sent event stream, while the key holder lists ballots, removes one and ends the poll.
 * Along the way the tests check the server's rules: blank options dropped, one ballot per client,
 * one choice, 401 for the voter list without the key, 410 after the end, and names required and
 * normalised in named polls. One event stream is read across the whole first test, so events must
 * be consumed in the order they were sent.
 */
using System.Net;
using System.Text.Json;

namespace DraroNor.Tests.Server;

public class VoteTests
{
    [Fact]
    public async Task AClassVotesSeesLiveResultsAndTheTeacherEndsIt()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        // The blank " " option is dropped, leaving three options, so "Pear" becomes index 1 and
        // "Plum" index 2.
        var r = await app.PostAsync("/api/vote", TestServer.Json("""{"question":"Best fruit?","options":["Apple"," ","Pear","Plum"]}"""));
        r.EnsureSuccessStatusCode();
        var id = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        // Saving the board returns 200, and the poll info later reports boardSaved as true.
        Assert.Equal(HttpStatusCode.OK, (await app.PostAsync($"/api/vote/{id}/board", new ByteArrayContent(TestServer.Png))).StatusCode);

        using var phone1 = s.Client();
        using var phone2 = s.Client();
        // The vote page embeds the poll id as a script constant.
        Assert.Contains($"const id='{id}'", await phone1.GetStringAsync("/v/" + id));
        Assert.Equal(TestServer.Png, await phone1.GetByteArrayAsync($"/v/{id}/board.png"));
        var v = JsonDocument.Parse(await phone1.GetStringAsync("/api/vote/" + id)).RootElement;
        Assert.Equal(["Apple", "Pear", "Plum"], v.GetProperty("options").EnumerateArray().Select(x => x.GetString()));
        // voted is tracked per client, and phone1 has not cast yet.
        Assert.False(v.GetProperty("voted").GetBoolean());
        Assert.True(v.GetProperty("boardSaved").GetBoolean());

        // The live stream sends the tally at once and again after each ballot.
        using var events = await phone2.GetAsync($"/api/vote/{id}/events", HttpCompletionOption.ResponseHeadersRead);
        // The event response never finishes, so the request above returns as soon as the headers
        // arrive, and lines are read from the stream as they come.
        using var stream = new StreamReader(await events.Content.ReadAsStreamAsync());
        // Skips lines until one starts with "data: " and parses the JSON after those six
        // characters. Each call has its own ten-second timeout, after which ReadLineAsync throws
        // and the test fails. If the stream closes first, line is null and the slice throws.
        async Task<JsonElement> NextEvent()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            string? line;
            while ((line = await stream.ReadLineAsync(cts.Token)) != null && !line.StartsWith("data: ")) { }
            return JsonDocument.Parse(line![6..]).RootElement;
        }
        // The first event arrives straight away, with zero voters, before any ballot is cast.
        Assert.Equal(0, (await NextEvent()).GetProperty("voters").GetInt32());

        // Index 2 is "Plum" once the blank option has been dropped.
        Assert.Equal(HttpStatusCode.OK, (await phone1.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[2]}"""))).StatusCode);
        Assert.Equal(1, (await NextEvent()).GetProperty("counts")[2].GetInt32());
        // A second cast from the same client gets 409 even with a different choice.
        Assert.Equal(HttpStatusCode.Conflict, (await phone1.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[0]}"""))).StatusCode);
        // Two choices in a one-choice poll get 400. This refusal does not count as phone2's
        // ballot, since its next cast succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await phone2.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[0,1]}"""))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await phone2.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[0]}"""))).StatusCode);
        Assert.True(JsonDocument.Parse(await phone1.GetStringAsync("/api/vote/" + id)).RootElement.GetProperty("voted").GetBoolean());

        var result = JsonDocument.Parse(await phone1.GetStringAsync($"/api/vote/{id}/result")).RootElement;
        // The tally reads Apple 1, Pear 0, Plum 1 from the two ballots.
        Assert.Equal([1, 0, 1], result.GetProperty("counts").EnumerateArray().Select(x => x.GetInt32()));
        Assert.Equal(2, result.GetProperty("voters").GetInt32());

        // The teacher removes one ballot; that device still cannot vote again.
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone1.GetAsync($"/api/vote/{id}/voters")).StatusCode);
        // The voter list needs the API key. Each entry carries its choices and a device id, which
        // is the value the remove call takes.
        var voters = JsonDocument.Parse(await app.GetStringAsync($"/api/vote/{id}/voters")).RootElement.EnumerateArray().ToList();
        Assert.Equal(2, voters.Count);
        // Picks the ballot whose first choice is index 2, which is phone1's.
        var pear = voters.Single(x => x.GetProperty("choices")[0].GetInt32() == 2).GetProperty("device").GetString();
        Assert.Equal(HttpStatusCode.OK, (await app.PostAsync($"/api/vote/{id}/remove", TestServer.Json($$"""{"device":"{{pear}}"}"""))).StatusCode);
        result = JsonDocument.Parse(await phone1.GetStringAsync($"/api/vote/{id}/result")).RootElement;
        // Once that ballot is removed, Plum's count falls back to 0 and only phone2's Apple ballot
        // remains.
        Assert.Equal([1, 0, 0], result.GetProperty("counts").EnumerateArray().Select(x => x.GetInt32()));
        Assert.Equal(HttpStatusCode.Conflict, (await phone1.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[1]}"""))).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await app.PostAsync($"/api/vote/{id}/end", null)).StatusCode);
        // Skips the tally events sent for the second ballot and the removal until one has "ended"
        // true; GetProperty throws if any event lacks "ended".
        while (!(await NextEvent()).GetProperty("ended").GetBoolean()) { }
        using var late = s.Client();
        // This client has never voted, so the 410 comes from the ended poll, not from a device
        // already having a ballot.
        Assert.Equal(HttpStatusCode.Gone, (await late.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[1]}"""))).StatusCode);
    }

    [Fact]
    public async Task ANamedVoteNeedsANameAndTooFewOptionsAreRefused()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        // Dropping the blank leaves only "Only", and a poll with a single option is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.PostAsync("/api/vote", TestServer.Json("""{"question":"Q?","options":["Only"," "]}"""))).StatusCode);
        var r = await app.PostAsync("/api/vote", TestServer.Json("""{"question":"Q?","options":["A","B"],"names":true}"""));
        var id = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        using var phone = s.Client();
        // A name of " x " is refused with 400, and the body "name" tells the caller which field
        // failed.
        var refused = await phone.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[0],"name":" x "}"""));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("name", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await phone.PostAsync($"/api/vote/{id}/cast", TestServer.Json("""{"choices":[0],"name":"Ann  Lee"}"""))).StatusCode);
        // The stored name is "Ann Lee": the double space in "Ann  Lee" is collapsed to one.
        Assert.Equal("Ann Lee", JsonDocument.Parse(await app.GetStringAsync($"/api/vote/{id}/voters")).RootElement[0].GetProperty("name").GetString());
    }
}
