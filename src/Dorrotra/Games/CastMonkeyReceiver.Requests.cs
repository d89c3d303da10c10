/*
 * Answers the receiver's HTTP requests read straight off a TcpClient. Handle parses the request
 * line and headers, then dispatches by path to the event intake, the control route or the overlay
 * stream routes, each matched against its own token. ReceiveEvent merges the query and a JSON or
 * form body into one field map. It rejects events that exceed the rate, are too large or are
 * empty, drops repeats seen within EventMemory, and raises EventReceived for the rest. The
 * constructor must run before any request, because it loads the three tokens that the routes
 * compare against.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dorrotra.Games;

internal sealed partial class CastMonkeyReceiver
{
    /// <summary>
    /// Upper bound on an event body (65,536 bytes). A Content-Length above it is answered with 413
    /// before any body byte is read.
    /// </summary>
    private const int MaxEventBytes = 64 * 1024;

    public CastMonkeyReceiver(int preferredPort = DefaultPort, int maxEventsPerSecond = 20)
    {
        this.preferredPort = preferredPort;
        this.maxEventsPerSecond = maxEventsPerSecond;
        controlFile = ControlFile;
        // The key files sit in the control file's folder, which is created here so they have
        // somewhere to live on first start.
        var folder = Path.GetDirectoryName(controlFile)!;
        Directory.CreateDirectory(folder);
        // The keys stay the same from one start to the next, since the user pastes Url into
        // CastMonkey and StreamUrl into OBS only once.
        Token = LoadKey(Path.Combine(folder, "receiver.key"));
        StreamToken = LoadKey(Path.Combine(folder, "stream.key"));
        ControlToken = LoadKey(Path.Combine(folder, "control.key"));
    }

    /// <summary>
    /// Serves one request per connection and disposes the client on return. IO, socket and
    /// cancellation errors end the exchange silently, so a dropped or slow caller only costs its
    /// own task.
    /// </summary>
    private async Task Handle(TcpClient client)
    {
        using var _ = client;
        // The long poll waits 4 s and the event stream runs on stop alone, so 15 s leave room.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        limit.CancelAfter(TimeSpan.FromSeconds(15));
        var cancel = limit.Token;
        try
        {
            var stream = client.GetStream();
            // Only the header block is read here; any body stays in the stream for the chosen
            // route to read.
            var lines = (await ReadHeader(stream, cancel)).Split("\r\n");
            var request = lines[0].Split(' ');
            // A request line with fewer than three parts (method, target, version) is malformed
            // and gets no reply at all.
            if (request.Length < 3) return;
            var (method, target) = (request[0], request[1]);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Header lines with no colon, or with a colon at position 0, are skipped. A repeated
            // header keeps its last value.
            foreach (var line in lines.Skip(1))
                if (line.IndexOf(':') is var colon and > 0)
                    headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            var origin = headers.TryGetValue("Origin", out var o) ? o : "";
            var cut = target.IndexOf('?');
            var path = cut < 0 ? target : target[..cut];
            // For example, "/castmonkey/abc?msgId=9" gives path "/castmonkey/abc" and query
            // "msgId=9", without the question mark.
            var query = cut < 0 ? "" : target[(cut + 1)..];
            // "/stream/<token>/<rest>" splits into "", "stream", the token and the rest.
            var parts = path.Split('/', 4);
            // OPTIONS is answered with 204 on any path, before any token is checked, so CORS
            // preflights succeed. A target that matches no token gets 404, and "/stream/<token>"
            // with nothing after it splits into only 3 parts, so it also gets 404.
            if (method == "OPTIONS")
                await Reply(stream, 204, "", origin);
            else if (path == "/castmonkey/" + Token)
                await ReceiveEvent(stream, query, headers, origin, cancel);
            else if (path == "/control/" + ControlToken)
                await HandleControl(stream, method, headers, origin, cancel);
            else if (parts.Length == 4 && parts[1] == "stream" && parts[2] == StreamToken)
                await HandleStream(stream, method, parts[3], query, cancel);
            else
                await Reply(stream, 404, "{\"error\":\"Nicht gefunden\"}");
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
    }

    /// <summary>
    /// Routes overlay requests under the stream token. "gifts/" is cut off before ServeGift, and
    /// any other name is served as a file.
    /// </summary>
    private async Task HandleStream(NetworkStream stream, string method, string file, string query, CancellationToken cancel)
    {
        if (file == "events")
        {
            bool full;
            // The count is read under streamGate. With MaxStreamClients overlays already
            // connected, a further one gets 503 instead of a stream.
            lock (streamGate) full = streamClients >= MaxStreamClients;
            if (full) await Reply(stream, 503, "{\"error\":\"Zu viele Overlay-Verbindungen\"}");
            else await StreamEvents(stream);
        }
        else if (file == "state")
            await ReplyState(stream, query, cancel);
        else if (file == "ack" && method == "POST")
        {
            // Takes the first "id=" pair in the query. For example, "id=m%2D1&x=2" yields "m%2D1",
            // which is unescaped to "m-1". A missing id still gets 204.
            var id = query.Split('&').Select(x => x.Split('=', 2)).FirstOrDefault(x => x.Length == 2 && x[0] == "id");
            if (id is not null) Stats.AckOverlay(Uri.UnescapeDataString(id[1]));
            await Reply(stream, 204, "");
        }
        else if (file.StartsWith("gifts/", StringComparison.Ordinal))
            await ServeGift(stream, file[6..], cancel);
        else
            await ServeFile(stream, file, cancel);
    }

    private async Task ReceiveEvent(NetworkStream stream, string query, Dictionary<string, string> headers, string origin, CancellationToken cancel)
    {
        // Counted before the rate check, so duplicates, rejections and over-rate calls all count
        // as received, while wrong tokens never reach this point.
        Stats.Request();
        // The rate is checked before the body is read, so an over-limit sender costs no read.
        if (!TakeRateSlot())
        {
            Stats.Reject("Zu viele Ereignisse pro Sekunde");
            await Reply(stream, 429, "{\"ok\":false,\"error\":\"Zu viele Ereignisse\"}", origin);
            return;
        }
        // A missing, unparsable or negative Content-Length counts as 0, leaving the query as the
        // only source of fields. For example, "-5" gives 0.
        var length = headers.TryGetValue("Content-Length", out var value) && int.TryParse(value, out var parsed) ? Math.Max(0, parsed) : 0;
        if (length > MaxEventBytes)
        {
            Stats.Reject("Ereignis zu groß");
            await Reply(stream, 413, "{\"ok\":false,\"error\":\"Ereignis zu groß\"}", origin);
            return;
        }
        var body = new byte[length];
        // Loops because one ReadAsync may return fewer bytes than asked. An early close throws
        // IOException, which Handle swallows, so no reply is sent.
        for (var offset = 0; offset < length;)
        {
            var n = await stream.ReadAsync(body.AsMemory(offset, length - offset), cancel);
            if (n == 0) throw new IOException("Verbindung beendet");
            offset += n;
        }
        var text = Encoding.UTF8.GetString(body).Trim();
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Query fields go in first, so a body field with the same name overwrites them.
        AddForm(fields, query);
        // A body starting with '{' is read as JSON; invalid JSON is ignored and leaves only the
        // query fields. Any other body is parsed as a form.
        if (text.StartsWith('{'))
        {
            try
            {
                // Each value is cloned because elements of a disposed JsonDocument can no longer
                // be read.
                using var document = JsonDocument.Parse(text);
                foreach (var property in document.RootElement.EnumerateObject())
                    fields[property.Name] = property.Value.Clone();
            }
            catch (JsonException) { }
        }
        else AddForm(fields, text);
        if (fields.Count == 0)
        {
            Stats.Reject("Ereignis ohne Felder");
            await Reply(stream, 400, "{\"ok\":false,\"error\":\"Ereignis ohne Felder\"}", origin);
            return;
        }
        // The event's own id where it has one, else a hash of what the request carried.
        var own = new[] { "eventId", "id", "msgId" }.Select(k => fields.TryGetValue(k, out var x) ? x : default)
            .FirstOrDefault(x => x.ValueKind is JsonValueKind.String or JsonValueKind.Number);
        // The first of eventId, id and msgId that is a string or number wins. A numeric msgId 9
        // gives "9" via GetRawText. With none of them, query "n=1" and an empty body hash "n=1\n",
        // keeping the first 32 hex characters.
        var id = own.ValueKind == JsonValueKind.String ? own.GetString()! : own.ValueKind == JsonValueKind.Number ? own.GetRawText()
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(query + "\n" + text)))[..32];
        var now = DateTimeOffset.UtcNow;
        // Pruning starts only once the map exceeds MaxRecentEvents. Below that size, expired
        // entries stay in the map but count as new again in the update below.
        if (recentEvents.Count > MaxRecentEvents)
            foreach (var old in recentEvents.Where(x => now - x.Value > EventMemory))
                recentEvents.TryRemove(old.Key, out _);
        var fresh = true;
        // A first-time add never runs the lambda, so fresh stays true. A known id sets fresh to
        // false only if it was seen within EventMemory; an older entry is refreshed to now and
        // passes as new.
        recentEvents.AddOrUpdate(id, now, (_, seen) => (fresh = now - seen > EventMemory) ? now : seen);
        if (!fresh)
        {
            Stats.Duplicate();
            await Reply(stream, 200, "{\"ok\":true,\"duplicate\":true}", origin);
            return;
        }
        // Only a JSON boolean true marks a simulation; a string "true" does not.
        var simulation = fields.TryGetValue("simulation", out var flag) && flag.ValueKind == JsonValueKind.True;
        Stats.Forward(id, simulation);
        // The status is only rewritten while it still starts with the running text, so any other
        // status stays, and simulations never touch it.
        if (!simulation && Status.StartsWith("Lokaler Empfänger läuft", StringComparison.Ordinal))
            Status = $"Lokaler Empfänger läuft · letztes Ereignis um {DateTime.Now:HH:mm:ss}";
        // Handlers get the merged fields re-serialized as one JSON object, not the raw body, and
        // they run before the reply is sent.
        EventReceived?.Invoke(new ReceiverEvent(JsonSerializer.Serialize(fields), id, simulation));
        await Reply(stream, 200, JsonSerializer.Serialize(new { ok = true, id }), origin);
    }
}
