/*
 * Keeps the game state behind one lock and publishes it to the receiver as a JSON snapshot after
 * each change. The state covers game, running, round, seconds, settings, and the last LIVE event
 * with its gift image. Control applies commands, OnEvent records each forwarded event, and
 * FetchGift downloads a missing gift image in the background before publishing again. State
 * serializes under the same lock, so a snapshot never mixes two updates. The constructor wires the
 * handler and the event and publishes a first snapshot before starting the receiver, so the first
 * overlay already finds a state.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Dorrotra.Games;

/// <summary>
/// Owns the receiver and the small game state that LiveDeck's commands and LIVE events change.
/// Holds no WPF types, so it runs without a window.
/// </summary>
internal sealed class GameHost : IDisposable
{
    /// <summary>
    /// 2 MiB cap on a downloaded gift image. It is checked while reading, so a larger body is never
    /// buffered in full.
    /// </summary>
    private const long MaxGiftBytes = 2 * 1024 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Maps an accepted Content-Type to a file extension; any other type stores nothing. The values
    /// are also the extensions OnEvent looks for on disk.
    /// </summary>
    private static readonly Dictionary<string, string> GiftTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = "png", ["image/jpeg"] = "jpg", ["image/webp"] = "webp", ["image/gif"] = "gif"
    };

    /// <summary>
    /// Guards every mutable field below; Control, OnEvent, FetchGift and State all take it.
    /// </summary>
    private readonly object gate = new();
    private readonly string giftRoot;
    private string game = "";
    private bool running;
    private int round;
    private int seconds = 60;
    private readonly Dictionary<string, string> settings = [];
    private JsonElement? lastEvent;
    private string? eventId;
    private string? giftImage;

    public CastMonkeyReceiver Receiver { get; }

    public GameHost(int preferredPort = CastMonkeyReceiver.DefaultPort)
    {
        Receiver = new CastMonkeyReceiver(preferredPort);
        // Overlay files are served from an overlay folder next to the executable.
        Receiver.SetWebRoot(Path.Combine(AppContext.BaseDirectory, "overlay"));
        giftRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dorrotra LiveDeck", "Spielesammlung", "gifts");
        Directory.CreateDirectory(giftRoot);
        Receiver.SetGiftRoot(giftRoot);
        Receiver.ControlHandler = Control;
        Receiver.EventReceived += OnEvent;
        Receiver.PublishSnapshot(State());
        Receiver.Start();
    }

    /// <summary>
    /// Applies one command under the lock and answers with ok, a message and the resulting state.
    /// Unknown commands, status among them, change nothing. Every command except status that sets
    /// no error is republished, even if it changed nothing.
    /// </summary>
    private Task<string> Control(string id, string command, string argument)
    {
        string? error = null;
        lock (gate)
        {
            switch (command)
            {
                // This guarded case must precede the plain "start". That way, an empty argument
                // with no game selected errors instead of starting, while "start" with an argument
                // also switches the game and sets round 1.
                case "start" when argument.Length == 0 && game.Length == 0:
                    error = "Kein Spiel ausgewählt.";
                    break;
                case "start":
                    if (argument.Length > 0) game = argument;
                    (running, round) = (true, 1);
                    break;
                case "switch":
                    (game, running, round) = (argument, false, 0);
                    break;
                case "next":
                    (running, round) = (true, round + 1);
                    break;
                case "resolve":
                    running = false;
                    break;
                // For example, "90" sets 90 s, while "lang", "0" or "-5" fall through to the next
                // case and error, leaving seconds unchanged.
                case "time" when int.TryParse(argument, out var value) && value > 0:
                    seconds = value;
                    break;
                case "time":
                    error = "Bitte die Rundenzeit in Sekunden angeben.";
                    break;
                case "hub":
                    (game, running, round) = ("", false, 0);
                    break;
                case "set":
                    // Splits at the first colon only: "volume:80" stores volume = "80", and
                    // "a:b:c" stores a = "b:c".
                    var pair = argument.Split(':', 2);
                    settings[pair[0]] = pair[1];
                    break;
            }
        }
        var state = State();
        // The state is taken once, outside the lock, so the reply and the published snapshot are
        // the same string.
        if (command != "status" && error is null) Receiver.PublishSnapshot(state);
        // The message goes through JsonSerializer for escaping, while state is already JSON and is
        // spliced in as it is.
        return Task.FromResult("{\"ok\":" + (error is null ? "true" : "false") + ",\"message\":" +
            JsonSerializer.Serialize(error ?? "Erledigt.") + ",\"state\":" + state + "}");
    }

    /// <summary>
    /// Called from the receiver's event callback, before the receiver replies. It records the
    /// event, acks it to Stats and republishes, then starts a download if the gift image is not
    /// cached.
    /// </summary>
    private void OnEvent(ReceiverEvent received)
    {
        using var document = JsonDocument.Parse(received.Json);
        var fields = document.RootElement;
        string? fetch = null;
        // Only a non-negative integral JSON number counts as a gift id, so the file name built
        // from it is digits only. For example, 5655 gives "5655", while the string "7" or 3.5
        // gives none.
        var giftId = fields.TryGetProperty("giftId", out var g) && g.ValueKind == JsonValueKind.Number &&
            g.TryGetInt64(out var number) && number >= 0 ? number.ToString() : null;
        lock (gate)
        {
            (lastEvent, eventId) = (fields.Clone(), received.Id);
            // Tries "<id>.<ext>" for each known extension in giftRoot and takes the first file
            // that exists. A gift without a cached image clears giftImage until its download
            // completes.
            giftImage = giftId is null ? null : GiftTypes.Values.Select(x => giftId + "." + x)
                .FirstOrDefault(x => File.Exists(Path.Combine(giftRoot, x)));
            // A download starts only for an absolute https URL and only when no cached file
            // exists, so repeat gifts with one id fetch it once.
            if (giftId is not null && giftImage is null && fields.TryGetProperty("giftImageUrl", out var u) &&
                u.ValueKind == JsonValueKind.String && Uri.TryCreate(u.GetString(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                fetch = uri.AbsoluteUri;
        }
        Receiver.Stats.AckGame(received.Id);
        Receiver.PublishSnapshot(State());
        // Not awaited; FetchGift catches and logs its expected errors itself.
        if (fetch is not null) _ = FetchGift(received.Id, giftId!, fetch);
    }

    private async Task FetchGift(string id, string giftId, string url)
    {
        try
        {
            // ResponseHeadersRead lets the Content-Type check below run before the body is read.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // For example, "image/png" gives "png". A missing or unlisted type returns without
            // saving or logging.
            if (!GiftTypes.TryGetValue(response.Content.Headers.ContentType?.MediaType ?? "", out var extension))
                return;
            await using var input = await response.Content.ReadAsStreamAsync();
            using var image = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                // For example, with 2,050,000 bytes held, a further 81,920-byte chunk would pass
                // 2,097,152 and abort the download.
                if (image.Length + read > MaxGiftBytes) throw new InvalidDataException("Geschenkbild zu groß.");
                image.Write(buffer, 0, read);
            }
            var name = giftId + "." + extension;
            var path = Path.Combine(giftRoot, name);
            // Written to a .tmp file and then moved over the target, so the overlay never reads a
            // half-written image.
            await File.WriteAllBytesAsync(path + ".tmp", image.ToArray());
            File.Move(path + ".tmp", path, true);
            // Set only if the triggering event is still the latest; a newer event keeps its own
            // image.
            lock (gate)
                if (eventId == id) giftImage = name;
            // Republishes even when giftImage was left unchanged.
            Receiver.PublishSnapshot(State());
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
            or OperationCanceledException or UnauthorizedAccessException)
        {
            GameLog.Write("Geschenke", "Geschenkbild nicht geladen: " + ex.Message);
        }
    }

    /// <summary>
    /// Serialized inside the lock so all fields belong together. giftImage is given relative to the
    /// stream route, for example "gifts/5655.png", which HandleStream passes to ServeGift.
    /// </summary>
    private string State()
    {
        lock (gate)
            return JsonSerializer.Serialize(new
            {
                game, running, round, seconds, settings, lastEvent, eventId,
                giftImage = giftImage is null ? null : "gifts/" + giftImage
            });
    }

    public void Dispose() => Receiver.Dispose();
}
