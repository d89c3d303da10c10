/*
 * Exercises CastMonkeyReceiver on its own over HTTP. It covers form and JSON events, duplicates,
 * rejections, the rate limit, CORS preflights, the control route with its cache, the long-poll
 * state route, the event stream, file and gift serving, and overlay acks. Each test gets a fresh
 * receiver, and EventReceived collects events into a locked list. Events are raised before the
 * reply is sent, so the list is complete once an awaited request returns.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dorrotra.Games;
using Xunit;

namespace Dorrotra.Tests;

public sealed class ReceiverTests : IDisposable
{
    private readonly CastMonkeyReceiver receiver = new(0);
    private readonly List<ReceiverEvent> events = [];

    public ReceiverTests()
    {
        // Locked because the receiver raises the event on its connection tasks, not on the test's
        // thread.
        receiver.EventReceived += e => { lock (events) events.Add(e); };
        receiver.Start();
    }

    public void Dispose() => receiver.Dispose();

    private string Stream(string rest) => $"http://127.0.0.1:{receiver.Port}/stream/{receiver.StreamToken}/{rest}";

    [Fact]
    public async Task FormAndJsonEventsReachEventReceivedTyped()
    {
        // The form values come out typed: giftId 5655 as a number, 3.5 as a string and simulation
        // as a boolean. '+' and %C3%BC decode to a space and ü, and the unescaped & inside
        // giftImageUrl still stays in one field.
        var reply = await Web.Send("POST", receiver.Url, "giftId=5655&repeatCount=3.5&simulation=true&nickname=Nele+N%C3%BC" +
            "&giftImageUrl=https://img.example/g.png?a=1&b=2", Web.Form);
        Assert.Equal(200, reply.Status);
        // A simulated event leaves the status at its starting text.
        Assert.Contains("Lokaler Empfänger läuft · noch kein echtes Ereignis", receiver.Status);
        await Web.Send("POST", receiver.Url, "{\"eventId\":\"e-1\",\"giftId\":\"7\",\"isFollower\":true}");

        var form = JsonDocument.Parse(events[0].Json).RootElement;
        Assert.Equal(5655, form.GetProperty("giftId").GetInt64());
        Assert.Equal("3.5", form.GetProperty("repeatCount").GetString());
        Assert.Equal("Nele Nü", form.GetProperty("nickname").GetString());
        Assert.Equal("https://img.example/g.png?a=1&b=2", form.GetProperty("giftImageUrl").GetString());
        Assert.True(events[0].Simulation);
        // The form has no eventId, id or msgId, so its id is the 32-character hash, which the
        // reply echoes.
        Assert.Contains(events[0].Id, reply.Body);
        var json = JsonDocument.Parse(events[1].Json).RootElement;
        // eventId "e-1" is taken as it is, and a missing simulation field means false.
        Assert.Equal(("e-1", false), (events[1].Id, events[1].Simulation));
        Assert.Equal("7", json.GetProperty("giftId").GetString());
        Assert.True(json.GetProperty("isFollower").GetBoolean());
        // The real event rewrote the status with its time.
        Assert.Contains("letztes Ereignis", receiver.Status);
    }

    [Fact]
    public async Task RepeatsEmptyEventsAndWrongTokensAreRefused()
    {
        // GET works as well, with the event carried by the query alone.
        Assert.Equal(200, (await Web.Send("GET", receiver.Url + "?msgId=9&comment=hallo")).Status);
        // The same msgId within EventMemory is answered with 200 and duplicate true, and is not
        // forwarded.
        Assert.Contains("\"duplicate\":true", (await Web.Send("GET", receiver.Url + "?msgId=9&comment=hallo")).Body);
        // An empty body without a query gives no fields, so the answer is 400.
        Assert.Equal(400, (await Web.Send("POST", receiver.Url, "")).Status);
        // A wrong token matches no route and is not counted as received.
        Assert.Equal(404, (await Web.Send("GET", $"http://127.0.0.1:{receiver.Port}/castmonkey/falsch?msgId=1")).Status);
        Assert.Single(events);
        var stats = receiver.Stats.Snapshot();
        // Three received (the 404 excluded), and one each duplicate, rejected and forwarded.
        Assert.Equal((3, 1, 1, 1), (stats.Received, stats.Duplicate, stats.Rejected, stats.Forwarded));
    }

    [Fact]
    public async Task PastTheRateLimitEventsGet429()
    {
        // Two events per second. Eight quick requests must include both accepted and refused ones;
        // the test does not control when a second starts, so it only checks that both occur.
        using var limited = new CastMonkeyReceiver(0, maxEventsPerSecond: 2);
        limited.Start();
        var codes = new List<int>();
        // Distinct n values give distinct hashed ids, so no 200 here is a duplicate answer.
        for (var i = 0; i < 8; i++) codes.Add((await Web.Send("GET", limited.Url + "?n=" + i)).Status);
        Assert.Contains(200, codes);
        Assert.Contains(429, codes);
    }

    [Fact]
    public async Task CorsHeadersOnlyForTheThreeOrigins()
    {
        // "null" is the Origin a browser sends from a local file or a sandboxed page, and it is
        // allowed here.
        foreach (var (origin, allowed) in new[] { ("https://app.tiktory.com", true), ("https://app.castmonkey.com", true), ("null", true), ("https://evil.example", false) })
        {
            var preflight = await Web.Send("OPTIONS", receiver.Url, origin: origin);
            Assert.Equal(204, preflight.Status);
            // Every preflight gets 204; only the three allowed origins get the CORS and
            // private-network headers.
            Assert.Equal(allowed, preflight.Response.Headers.Contains("Access-Control-Allow-Origin"));
            Assert.Equal(allowed, preflight.Response.Headers.Contains("Access-Control-Allow-Private-Network"));
        }
    }

    [Fact]
    public async Task ControlChecksTheCallerAndAnswersRepeatsFromTheCache()
    {
        var url = $"http://127.0.0.1:{receiver.Port}/control/{receiver.ControlToken}";
        // Before ControlHandler is set, the control route answers 503.
        Assert.Equal(503, (await Web.Send("POST", url, Web.Command("abcdefgh", "next"))).Status);
        var calls = 0;
        receiver.ControlHandler = (_, _, _) => Task.FromResult($"{{\"n\":{++calls}}}");
        // A request carrying a web origin is refused with 403, even from an origin that CORS
        // allows.
        Assert.Equal(403, (await Web.Send("POST", url, Web.Command("abcdefgh", "next"), origin: "https://app.castmonkey.com")).Status);
        Assert.Equal(405, (await Web.Send("GET", url)).Status);
        // The four-character id "kurz" is rejected with 400, while "abcdefgh" passes.
        Assert.Equal(400, (await Web.Send("POST", url, Web.Command("kurz", "next"))).Status);
        // A set argument without a colon is refused before the handler runs, since the next answer
        // still shows n = 1.
        Assert.Equal(400, (await Web.Send("POST", url, Web.Command("abcdefgh", "set", "laut"))).Status);
        // Repeating an id returns the cached reply without calling the handler again, so n stays
        // 1.
        Assert.Equal("{\"n\":1}", (await Web.Send("POST", url, Web.Command("abcdefgh", "next"))).Body);
        Assert.Equal("{\"n\":1}", (await Web.Send("POST", url, Web.Command("abcdefgh", "next"))).Body);
        // status is never cached: the same id calls the handler on each request.
        Assert.Equal("{\"n\":2}", (await Web.Send("POST", url, Web.Command("status-1", "status"))).Body);
        Assert.Equal("{\"n\":3}", (await Web.Send("POST", url, Web.Command("status-1", "status"))).Body);

        // The control file holds the port and token as JSON protected for the current user, so a
        // program running as that user can find the control route.
        var control = JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(CastMonkeyReceiver.ControlFile),
            null, DataProtectionScope.CurrentUser)).RootElement;
        Assert.Equal(receiver.Port, control.GetProperty("port").GetInt32());
        Assert.Equal(receiver.ControlToken, control.GetProperty("token").GetString());
    }

    [Fact]
    public async Task StatePollAnswers204UntilTheNextSnapshot()
    {
        receiver.PublishSnapshot("{\"round\":1}");
        var first = JsonDocument.Parse((await Web.Send("GET", Stream("state?c=obs"))).Body).RootElement;
        var version = first.GetProperty("v").GetInt64();
        Assert.Equal(1, first.GetProperty("s").GetProperty("round").GetInt32());
        // Passing the current version means nothing is newer yet, so the poll ends with 204.
        Assert.Equal(204, (await Web.Send("GET", Stream($"state?v={version}&c=obs"))).Status);
        // This poll is left waiting; publishing during its wait answers it at once with version +
        // 1.
        var waiting = Web.Send("GET", Stream($"state?v={version}&c=obs"));
        await Task.Delay(300);
        receiver.PublishSnapshot("{\"round\":2}");
        Assert.Equal($"{{\"v\":{version + 1},\"s\":{{\"round\":2}}}}", (await waiting).Body);
        // All polls here used c=obs and count as one stream client.
        Assert.Equal(1, receiver.StreamClients);
    }

    [Fact]
    public async Task EventStreamSendsTheSnapshotAndThenTheNext()
    {
        receiver.PublishSnapshot("{\"round\":1}");
        // ResponseHeadersRead lets the open-ended stream be read line by line.
        using var response = await Web.Client.GetAsync(Stream("events"), HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        // Server-sent events framing: an event line, a data line and a blank line.
        Assert.Equal("event: livedeck-game|data: {\"round\":1}|",
            $"{await reader.ReadLineAsync()}|{await reader.ReadLineAsync()}|{await reader.ReadLineAsync()}");
        // Waits until the stream is counted, so the next publish reaches it.
        for (var i = 0; i < 100 && receiver.StreamClients == 0; i++) await Task.Delay(20);
        receiver.PublishSnapshot("{\"round\":2}");
        // Skips the event line of the second message.
        await reader.ReadLineAsync();
        Assert.Equal("data: {\"round\":2}", await reader.ReadLineAsync());

        // A change published while a large snapshot is still being written is sent after it.
        for (var i = 0; i < 100 && receiver.StreamClients == 0; i++) await Task.Delay(20);
        // A 32 MiB snapshot (32 << 20 characters) keeps the writer busy while the next change is
        // published.
        receiver.PublishSnapshot($"{{\"pad\":\"{new string('x', 32 << 20)}\"}}");
        for (var i = 0; i < 100 && receiver.StreamClients == 1; i++) await Task.Delay(20);
        await Task.Delay(300);
        receiver.PublishSnapshot("{\"round\":3}");
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        string? line;
        // Reads and discards lines until round 3 arrives. After 10 s, ReadLineAsync throws
        // OperationCanceledException instead.
        do line = await reader.ReadLineAsync(wait.Token); while (line is not null && line != "data: {\"round\":3}");
        Assert.NotNull(line);
    }

    [Fact]
    public async Task FilesAndGiftsServeOnlyGoodNames()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "web", "assets"));
        Directory.CreateDirectory(Path.Combine(root, "gifts"));
        File.WriteAllText(Path.Combine(root, "web", "assets", "a.css"), "b{}");
        // secret.css lies one level above the web root, outside it.
        File.WriteAllText(Path.Combine(root, "secret.css"), "geheim");
        File.WriteAllBytes(Path.Combine(root, "gifts", "42.png"), [1, 2, 3]);
        receiver.SetWebRoot(Path.Combine(root, "web"));
        receiver.SetGiftRoot(Path.Combine(root, "gifts"));

        Assert.Equal("b{}", (await Web.Send("GET", Stream("assets/a.css"))).Body);
        var gift = await Web.Send("GET", Stream("gifts/42.png"));
        Assert.Equal("image/png", gift.Response.Content.Headers.ContentType?.MediaType);
        // Encoded "../" in either form, a file outside the root, a traversal under gifts, an
        // unknown gift and a non-image extension must each get 404.
        foreach (var bad in new[] { "assets/..%2F..%2Fsecret.css", "assets/%2E%2E%2Fsecret.css", "secret.css", "gifts/..%2F42.png", "gifts/x.png", "gifts/42.exe" })
            Assert.Equal(404, (await Web.Send("GET", Stream(bad))).Status);
    }

    [Fact]
    public async Task OverlayAckCountsOnlyForTheLastEvent()
    {
        // Two events; only the ack for the latest one, "neu", is counted, although the stale ack
        // still gets 204.
        await Web.Send("GET", receiver.Url + "?msgId=alt");
        await Web.Send("GET", receiver.Url + "?msgId=neu");
        Assert.Equal(204, (await Web.Send("POST", Stream("ack?id=alt"), "")).Status);
        await Web.Send("POST", Stream("ack?id=neu"), "");
        Assert.Equal(1, receiver.Stats.Snapshot().AckedByOverlay);
    }
}
