using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Dorrotra.Games;
using Dorrotra.Stubs;
using Xunit;

namespace Dorrotra.Tests;

/// <summary>Points HttpClient.DefaultProxy at the https stand-in before any https request.</summary>
public sealed class HttpsFixture : IDisposable
{
    public HttpsStandIn Https { get; } = new();
    public UpdateServer Updates { get; }

    public HttpsFixture()
    {
        HttpClient.DefaultProxy = new WebProxy(Https.ProxyUri, BypassOnLocal: true);
        using var key = new StreamReader(typeof(HttpsFixture).Assembly.GetManifestResourceStream("UpdateSigningKey")!);
        // The key read from the embedded UpdateSigningKey resource goes to UpdateServer, which
        // signs what Publish places in the feed.
        Updates = new UpdateServer(Https, key.ReadToEnd());
    }

    public void Dispose() => Https.Dispose();
}

public sealed class HttpsTests(HttpsFixture fixture) : IClassFixture<HttpsFixture>
{
    private sealed class Recorder : IProgress<int>
    {
        public List<int> Seen { get; } = [];
        public void Report(int value) => Seen.Add(value);
    }

    private int Count(string key) => fixture.Https.Requests.Count(x => x == key);

    [Fact]
    public async Task CheckFindsANewerSignedRelease()
    {
        // A 204 feed with an empty body must make CheckAsync return null.
        fixture.Https.Files[UpdateServer.Feed] = (204, "application/json", []);
        Assert.Null(await GameUpdater.CheckAsync("1.0.0"));
        fixture.Updates.Publish("1.2.0", [1, 2, 3], "Neue Spiele");
        var release = await GameUpdater.CheckAsync("1.0.0");
        Assert.Equal(("1.2.0", 3L, "Neue Spiele"), (release!.Version, release.Size, release.Notes));
        // Checking from the published version itself gives null; only a newer release counts.
        Assert.Null(await GameUpdater.CheckAsync("1.2.0"));
    }

    [Fact]
    public async Task AFeedWithAForeignSignatureIsRefusedAtOnce()
    {
        // Builds a feed whose signature and payload come from two different publishes, so they
        // don't match.
        fixture.Updates.Publish("2.0.0", [1, 2, 3]);
        var signature = JsonDocument.Parse(fixture.Https.Files[UpdateServer.Feed].Body).RootElement.GetProperty("signature").GetString();
        fixture.Updates.Publish("3.0.0", [1, 2, 3]);
        var payload = JsonDocument.Parse(fixture.Https.Files[UpdateServer.Feed].Body).RootElement.GetProperty("payload").GetString();
        fixture.Https.Files[UpdateServer.Feed] = (200, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { payload, signature }));
        var before = Count(UpdateServer.Feed);
        await Assert.ThrowsAsync<InvalidDataException>(() => GameUpdater.CheckAsync("1.0.0"));
        // Exactly one more feed request, so the mismatch is refused without a retry.
        Assert.Equal(before + 1, Count(UpdateServer.Feed));
    }

    [Fact]
    public async Task DownloadChecksTheHashAndReusesAGoodFile()
    {
        // 300,000 random bytes, enough to produce several progress reports ending at 100.
        var file = RandomNumberGenerator.GetBytes(300_000);
        var path = fixture.Updates.Publish("4.0.0", file);
        var release = (await GameUpdater.CheckAsync("1.0.0"))!;
        var progress = new Recorder();
        var target = await GameUpdater.DownloadAsync(release, progress);
        Assert.Equal(file, File.ReadAllBytes(target));
        Assert.Equal(100, progress.Seen[^1]);
        // The second call returns the same path, and the count below shows the file was not
        // fetched again.
        Assert.Equal(target, await GameUpdater.DownloadAsync(release));
        Assert.Equal(1, Count(path));

        path = fixture.Updates.Publish("4.0.1", file);
        release = (await GameUpdater.CheckAsync("1.0.0"))!;
        // Random bytes of the same length replace the file, so only the hash can catch the change.
        // The failed download must leave the 4.0.1 folder empty.
        fixture.Https.Files[path] = (200, "application/octet-stream", RandomNumberGenerator.GetBytes(file.Length));
        await Assert.ThrowsAsync<InvalidDataException>(() => GameUpdater.DownloadAsync(release));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!.Replace("4.0.0", "4.0.1")));
    }

    [Fact]
    public async Task AGiftImageIsFetchedOnceAndServedToTheOverlay()
    {
        // Keyed by host, path and query without the scheme, and Requests is matched the same way
        // below.
        fixture.Https.Files["gifts.example/img/5655.png?x=1&y=2"] = (200, "image/png", [137, 80, 78, 71]);
        using var host = new GameHost(0);
        var stream = $"http://127.0.0.1:{host.Receiver.Port}/stream/{host.Receiver.StreamToken}/";
        await Web.Send("POST", host.Receiver.Url, "msgId=g1&giftId=5655&giftImageUrl=https://gifts.example/img/5655.png?x=1&y=2", Web.Form);
        string? image = null;
        // Polls up to 100 times, 50 ms apart (about 5 s), because the image is fetched after the
        // event has been answered.
        for (var i = 0; i < 100 && image is null; i++, await Task.Delay(50))
            image = JsonDocument.Parse((await Web.Send("GET", stream + "state?c=t")).Body).RootElement.GetProperty("s").GetProperty("giftImage").GetString();
        Assert.Equal("gifts/5655.png", image);
        Assert.Equal([137, 80, 78, 71], await (await Web.Send("GET", stream + image)).Response.Content.ReadAsByteArrayAsync());
        await Web.Send("POST", host.Receiver.Url, "msgId=g2&giftId=5655&giftImageUrl=https://gifts.example/img/5655.png?x=1&y=2", Web.Form);
        Assert.Single(fixture.Https.Requests, x => x.StartsWith("gifts.example"));
    }
}
