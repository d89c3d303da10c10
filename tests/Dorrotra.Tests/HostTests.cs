/*
 * Drives a real GameHost over HTTP on the port it ends up with. Control commands, an incoming
 * event and the overlay page are checked through the published snapshot, and GameLog rotation is
 * checked on disk. Control posts to the control route with the receiver's own tokens, and Snapshot
 * reads the "s" member of a state reply.
 */
using System.Text.Json;
using Dorrotra.Games;
using Xunit;

namespace Dorrotra.Tests;

public sealed class HostTests : IDisposable
{
    /// <summary>
    /// 0 is passed as the preferred port; every URL reads the actual one from Receiver.Port.
    /// </summary>
    private readonly GameHost host = new(0);

    public void Dispose() => host.Dispose();

    private string Stream(string rest) => $"http://127.0.0.1:{host.Receiver.Port}/stream/{host.Receiver.StreamToken}/{rest}";

    private async Task<JsonElement> Control(string id, string command, string game = "") =>
        JsonDocument.Parse((await Web.Send("POST", $"http://127.0.0.1:{host.Receiver.Port}/control/{host.Receiver.ControlToken}",
            Web.Command(id, command, game))).Body).RootElement;

    private async Task<JsonElement> Snapshot() =>
        JsonDocument.Parse((await Web.Send("GET", Stream("state?c=test"))).Body).RootElement.GetProperty("s");

    [Fact]
    public async Task ControlCommandsChangeThePublishedState()
    {
        // Each call uses its own id, because the receiver answers a repeated id from its cache. No
        // game is chosen yet, so a start with no argument must be refused.
        var refused = await Control("start-00", "start");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("Kein Spiel ausgewählt.", refused.GetProperty("message").GetString());
        var started = await Control("start-01", "start", "quiz");
        Assert.True(started.GetProperty("ok").GetBoolean());
        Assert.Equal("{\"game\":\"quiz\",\"running\":true,\"round\":1}", Pick(started.GetProperty("state")));
        await Control("next-0001", "next");
        await Control("set-00001", "set", "volume:80");
        // "lang" is not a number, so time fails and seconds keeps its default of 60.
        Assert.False((await Control("time-0001", "time", "lang")).GetProperty("ok").GetBoolean());
        var state = await Snapshot();
        // Round 2 after a start and one next.
        Assert.Equal("{\"game\":\"quiz\",\"running\":true,\"round\":2}", Pick(state));
        Assert.Equal("80", state.GetProperty("settings").GetProperty("volume").GetString());
        Assert.Equal(60, state.GetProperty("seconds").GetInt32());
        await Control("hub-00001", "hub");
        Assert.Equal("{\"game\":\"\",\"running\":false,\"round\":0}", Pick(await Snapshot()));
    }

    /// <summary>
    /// Reduces a state to three fields, so the asserts don't depend on settings, seconds or event
    /// fields.
    /// </summary>
    private static string Pick(JsonElement state) => JsonSerializer.Serialize(new
    {
        game = state.GetProperty("game").GetString(), running = state.GetProperty("running").GetBoolean(),
        round = state.GetProperty("round").GetInt32()
    });

    [Fact]
    public async Task AnEventReachesTheSnapshotAndIsAckedByTheGame()
    {
        // msgId becomes the event id, since neither eventId nor id is present.
        await Web.Send("POST", host.Receiver.Url, "{\"msgId\":\"m-1\",\"nickname\":\"Nele\",\"giftId\":5655}");
        var state = await Snapshot();
        Assert.Equal("m-1", state.GetProperty("eventId").GetString());
        Assert.Equal("Nele", state.GetProperty("lastEvent").GetProperty("nickname").GetString());
        // OnEvent runs inside the event callback before the POST is answered, so the ack is
        // already counted.
        Assert.Equal(1, host.Receiver.Stats.Snapshot().AckedByGame);
    }

    [Fact]
    public async Task TheOverlayPageComesFromTheShippedFolder()
    {
        var page = await Web.Send("GET", host.Receiver.StreamUrl);
        Assert.Equal("text/html", page.Response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("state?v=", page.Body);
    }

    [Fact]
    public void GameLogWritesALineAndRotatesPastOneMebibyte()
    {
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dorrotra LiveDeck", "Spielesammlung", "logs", "games.log");
        GameLog.Write("Test", "erste\nZeile");
        // The newline in the message comes out as a space, so each entry stays on one line.
        Assert.EndsWith("[Test] erste Zeile", File.ReadAllLines(log)[^1]);
        // Pushes the file past 1 MiB (1,048,576 bytes). The next Write must move it to games.log.1
        // and start a fresh file with a single line.
        File.AppendAllText(log, new string('x', 1_048_576));
        GameLog.Write("Test", "neu");
        Assert.Single(File.ReadAllLines(log));
        Assert.True(new FileInfo(log + ".1").Length > 1_048_576);
    }
}
