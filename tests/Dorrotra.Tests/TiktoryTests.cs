/*
 * Exercises TiktoryClient against two back ends: the TiktoryApiStub, which reads account data from
 * tiktory-account.json next to the test binary and records every run, and Canned, which returns
 * one fixed status and body. The tests cover key checks, parsing of nested flow folders, flow
 * runs, the stream list, cleaning of stream statistics, the wording of failures and the display
 * line of a stream summary.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LiveDeck.Core;
using LiveDeck.Stubs;
using Xunit;

namespace Dorrotra.Tests;

public sealed class TiktoryTests
{
    private const string Key = "cm-stand-in-key-2026";
    private readonly TiktoryApiStub api = new(Path.Combine(AppContext.BaseDirectory, "tiktory-account.json"));

    /// <summary>
    /// Ignores the request and answers every call with the same status and body, so a test can feed
    /// the client any HTTP reply.
    /// </summary>
    private sealed class Canned(HttpStatusCode status, byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public void ValidateKeyTrimsAndRefusesBadKeys()
    {
        // Surrounding spaces and the newline are trimmed; the three rejected keys are too short,
        // contain a space, or contain a non-ASCII letter.
        Assert.Equal("abcdefgh", TiktoryClient.ValidateKey("  abcdefgh \n"));
        foreach (var bad in new[] { "kurz", "mit leer", "schlüssel-123" })
            Assert.Throws<InvalidDataException>(() => TiktoryClient.ValidateKey(bad));
    }

    [Fact]
    public void ParseWalksFoldersAndStopsAtTheDepthCap()
    {
        var flows = TiktoryClient.Parse(JsonDocument.Parse("""
            [{"id":7,"name":"A","eventNodes":[{"id":1,"name":"S"}]},
             {"id":"f","name":"Show","isFolder":true,"children":[{"id":"i","name":"Intro","eventNodes":[{"id":"n","name":"N"}]}]}]
            """).RootElement);
        // The numeric id 7 comes back as the string "7", and the folder "Show" is not listed
        // itself; its child appears with the folder name joined by " / ".
        Assert.Equal(["7:A:1", "i:Show / Intro:n"], flows.Select(f => $"{f.Id}:{f.Name}:{f.Nodes.Single().Id}"));
        var deep = "[]";
        // Wraps the empty array 25 times, so each flow holds the next one under "children", with
        // ids running from 24 outermost down to 0.
        for (var i = 0; i < 25; i++) deep = $"[{{\"id\":{i},\"name\":\"x\",\"children\":{deep}}}]";
        // Only 21 of the 25 nested levels are returned, so parsing stops descending at the depth
        // cap.
        Assert.Equal(21, TiktoryClient.Parse(JsonDocument.Parse(deep).RootElement).Count);
    }

    [Fact]
    public async Task FlowsAndRunsGoThroughTheApi()
    {
        using var client = new TiktoryClient(api);
        var flows = await client.Flows(Key);
        Assert.Equal(["Begrüßung", "Show / Intro", "Show / Abspann"], flows.Select(f => f.Name));
        Assert.Equal("12", flows[0].Id);
        await client.Run(Key, "f-intro", "n-curtain", true);
        await client.Run(Key, "12", "1", false);
        Assert.Equal([("f-intro", "n-curtain", true), ("12", "1", false)], api.Runs);
        // A blank node id throws before any request is sent, which is why the stub still holds
        // only two runs afterwards.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.Run(Key, "12", " ", false));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Run(Key, "12", "99", false));
        // A node the stub does not know comes back as 404, and the status shows up in the
        // exception text.
        Assert.Contains("HTTP 404", missing.Message);
        Assert.Equal(2, api.Runs.Count);
    }

    [Fact]
    public async Task StreamsComeNewestFirstWithoutRowsLackingAnId()
    {
        using var client = new TiktoryClient(api);
        // The stub's data also holds a row without an id, which is dropped; the rest come back
        // newest first.
        Assert.Equal(["s-1208", "s-1201"], (await client.Streams(Key)).Select(s => s.Id));
        // With 1 as the second argument, only s-1201 comes back.
        Assert.Equal(["s-1201"], (await client.Streams(Key, 1)).Select(s => s.Id));
    }

    [Fact]
    public async Task StreamStatsAreCleaned()
    {
        using var client = new TiktoryClient(api);
        var report = await client.StreamStats(Key, "s-1201");
        Assert.Equal(DateTimeOffset.Parse("2026-12-01T18:00:00Z"), report.StartedAt);
        Assert.Equal(DateTimeOffset.Parse("2026-12-08T18:00:00Z"), (await client.StreamStats(Key, "s-1208")).StartedAt);
        // The second gifter has no avatar, so its AvatarUrl is null rather than empty.
        Assert.Equal(("https://p16.example/avatar/nele.webp", null), (report.TopGifters[0].AvatarUrl, report.TopGifters[1].AvatarUrl));
        Assert.Equal("MaxMustermann", report.TopGifters[1].Name);
        var chatter = Assert.Single(report.ChatLeaderboard);
        Assert.Equal(("Kommentarkönigin Katharina von und zu Plauderhausen, Erste ihres Namens, Herrin", 0L), (chatter.Name, chatter.Likes));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.StreamStats(Key, "s-unbekannt"));
        using var loose = new TiktoryClient(new Canned(HttpStatusCode.OK, """
            {"id":"u","streams":[{"id":"s","peakViewers":null,"avgViewers":"41"}],
             "stats":{"startedAt":"2026-12-01","counters":{"likes":"12"},"avgViewers":null}}
            """u8.ToArray()));
        // A null peak and a number sent as a string both end up as zero; string values are not
        // parsed into numbers.
        Assert.Equal((0L, 0.0), (await loose.Streams(Key)).Select(s => (s.PeakViewers, s.AverageViewers)).Single());
        var looseReport = await loose.StreamStats(Key, "s");
        // A date without a time yields UnixEpoch, and string or null counters yield zero.
        Assert.Equal((DateTimeOffset.UnixEpoch, 0L, 0.0), (looseReport.StartedAt, looseReport.Counters.Likes, looseReport.AverageViewers));
    }

    [Fact]
    public async Task FailuresAreWorded()
    {
        using (var client = new TiktoryClient(api))
            Assert.Contains("Zugriff abgelehnt", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.Flows("falscher-key"))).Message);
        using (var client = new TiktoryClient(new Canned(HttpStatusCode.Forbidden, [])))
            Assert.Contains("Zugriff abgelehnt", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.Flows(Key))).Message);
        using (var client = new TiktoryClient(new Canned(HttpStatusCode.BadGateway, [])))
            Assert.Contains("HTTP 502", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.Flows(Key))).Message);
        using (var client = new TiktoryClient(new Canned(HttpStatusCode.OK, "{kaputt"u8.ToArray())))
            await Assert.ThrowsAsync<InvalidDataException>(() => client.Flows(Key));
        // A body of just over 2 MiB, made of whitespace inside an array, is refused by size before
        // it is parsed.
        using (var client = new TiktoryClient(new Canned(HttpStatusCode.OK, Encoding.ASCII.GetBytes("[" + new string(' ', 2 * 1024 * 1024) + "]"))))
            Assert.Contains("zu groß", (await Assert.ThrowsAsync<InvalidDataException>(() => client.Flows(Key))).Message);
    }

    [Fact]
    public void DisplayWordsAStream()
    {
        var start = DateTimeOffset.UtcNow.AddMinutes(-30);
        // With no end time the line starts with LIVE and counts the 30 minutes up to now.
        Assert.Matches(@"^LIVE · .* · 30 Min\. · ", new TiktoryStreamSummary("s", start, null, 5, 0, 0, 0).Display);
        // 89.8 minutes shows as 89, so the minutes are truncated rather than rounded.
        Assert.Contains(" · 89 Min. · ", new TiktoryStreamSummary("s", start, start.AddSeconds(89.8 * 60), 0, 0, 0, 0).Display);
        // An end five minutes before the start shows 0 minutes, not a negative count.
        Assert.Contains(" · 0 Min. · ", new TiktoryStreamSummary("s", start, start.AddMinutes(-5), 0, 0, 0, 0).Display);
    }
}
