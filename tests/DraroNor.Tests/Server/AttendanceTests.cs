/*
 * Tests the attendance roll API. A teacher client with the API key creates a roll, reads /live for
 * the current code and people, and acts through add, out, remove and end. A phone client without
 * the key opens /a/{id}, reads the roll state and posts check with a name and code. An empty code
 * at creation gives a rotating four-digit code, and a given code stays fixed. Live maps the "open"
 * flag to rotating.
 */
using System.Net;
using System.Text.Json;

namespace DraroNor.Tests.Server;

public class AttendanceTests
{
    static async Task<string> Create(HttpClient app, string code)
    {
        // The $$ raw string lets {{code}} interpolate while single braces stay literal JSON.
        var r = await app.PostAsync("/api/att", TestServer.Json($$"""{"title":"Biology 3B","code":"{{code}}"}"""));
        r.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>/live read the way the app's ServerClient.AttendanceAsync reads it.</summary>
    static async Task<(string code, int left, bool rotating, bool ended, List<(string key, string name, long tin, long tout, bool manual)> people)> Live(HttpClient app, string id)
    {
        var e = JsonDocument.Parse(await app.GetStringAsync($"/api/att/{id}/live")).RootElement;
        return (e.GetProperty("code").GetString()!, e.GetProperty("secondsLeft").GetInt32(), e.GetProperty("open").GetBoolean(), e.GetProperty("ended").GetBoolean(),
            e.GetProperty("people").EnumerateArray().Select(p => (p.GetProperty("key").GetString()!, p.GetProperty("name").GetString()!,
                p.GetProperty("inTime").GetInt64(), p.GetProperty("outTime").GetInt64(), p.GetProperty("manual").GetBoolean())).ToList());
    }

    [Fact]
    public async Task StudentsCheckInWithTheCodeOnTheBoardUntilTheTeacherEnds()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        var id = await Create(app, "");
        var live = await Live(app, id);
        // With no code given, the code rotates, shows 1 to 30 seconds left, and is four digits.
        Assert.True(live.rotating);
        Assert.InRange(live.left, 1, 30);
        Assert.Matches("^[0-9]{4}$", live.code);

        using var phone = s.Client();
        Assert.Contains($"const id='{id}'", await phone.GetStringAsync("/a/" + id));
        var page = JsonDocument.Parse(await phone.GetStringAsync("/api/att/" + id)).RootElement;
        Assert.Equal("none", page.GetProperty("state").GetString());

        // Picks a code sure to differ from the one just read.
        var wrong = live.code == "0000" ? "1111" : "0000";
        var bad = await phone.PostAsync($"/api/att/{id}/check", TestServer.Json($$"""{"name":"Noor Haddad","code":"{{wrong}}"}"""));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // Refusals carry a short plain word as the body, such as "code" here and "wait" below.
        Assert.Equal("code", await bad.Content.ReadAsStringAsync());

        // The code is read again just before use, since it may have rotated.
        var code = (await Live(app, id)).code;
        var ok = await phone.PostAsync($"/api/att/{id}/check", TestServer.Json($$"""{"name":"Noor Haddad","code":"{{code}}"}"""));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var me = JsonDocument.Parse(await ok.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("in", me.GetProperty("state").GetString());
        Assert.Equal("Noor Haddad", me.GetProperty("name").GetString());
        Assert.True(me.GetProperty("in").GetInt64() > 0);
        Assert.Equal(0, me.GetProperty("out").GetInt64());

        // Checking out needs a minute in the room.
        var soon = await phone.PostAsync($"/api/att/{id}/check", TestServer.Json($$"""{"code":"{{(await Live(app, id)).code}}"}"""));
        // A second check without a name from the same client counts as a check-out, refused with
        // 409 "wait" so soon after checking in; the person stays on the roll.
        Assert.Equal(HttpStatusCode.Conflict, soon.StatusCode);
        Assert.Equal("wait", await soon.Content.ReadAsStringAsync());
        Assert.Equal("Noor Haddad", Assert.Single((await Live(app, id)).people).name);

        // After end, a check gets 410 Gone even with a code that was valid earlier.
        Assert.Equal(HttpStatusCode.OK, (await app.PostAsync($"/api/att/{id}/end", null)).StatusCode);
        Assert.True((await Live(app, id)).ended);
        using var late = s.Client();
        var closed = await late.PostAsync($"/api/att/{id}/check", TestServer.Json($$"""{"name":"Sami Aziz","code":"{{code}}"}"""));
        Assert.Equal(HttpStatusCode.Gone, closed.StatusCode);
    }

    [Fact]
    public async Task TheTeacherAddsRemovesAndChecksOutByHand()
    {
        using var s = new TestServer();
        using var app = s.Client(apiKey: true);
        var id = await Create(app, "4321");
        Assert.False((await Live(app, id)).rotating);
        Assert.Equal("4321", (await Live(app, id)).code);

        // The bodies the app's AttendanceWidget sends through ServerClient.AttendanceDoAsync.
        async Task Do(string what, object body) =>
            (await app.PostAsync($"/api/att/{id}/{what}", TestServer.Json(JsonSerializer.Serialize(body)))).EnsureSuccessStatusCode();
        // "x" is not added; only the two full names reach the roll.
        await Do("add", new { names = new[] { "Lea Roux", "x", "Sami Aziz" } });
        var people = (await Live(app, id)).people;
        Assert.Equal(["Lea Roux", "Sami Aziz"], people.Select(p => p.name));
        // People added by the teacher are marked manual.
        Assert.All(people, p => Assert.True(p.manual));

        await Do("out", new { key = people[0].key });
        await Do("remove", new { key = people[1].key });
        var after = Assert.Single((await Live(app, id)).people);
        Assert.Equal("Lea Roux", after.name);
        // Checking out by hand sets an out time no earlier than the in time.
        Assert.True(after.tout >= after.tin && after.tout > 0);
        // A second out for Lea, already checked out, answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await app.PostAsync($"/api/att/{id}/out", TestServer.Json(JsonSerializer.Serialize(new { key = people[0].key })))).StatusCode);
    }
}
