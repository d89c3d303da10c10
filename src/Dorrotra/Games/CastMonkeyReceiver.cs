/*
 * Runs a small HTTP/1.1 server on the loopback address that parses form-encoded live event fields,
 * serves an overlay page with its assets and gift images, pushes game snapshots to overlays and
 * accepts control commands. Start binds the first free port in a short range, writes an encrypted
 * control file and starts AcceptLoop, which hands each connection to Handle with at most 32
 * running at once. PublishSnapshot is the only writer of the shared snapshot and version.
 * StreamEvents (server-sent events) and ReplyState (long polling) read them under streamGate and
 * wait on the TaskCompletionSource it swaps. HandleControl validates control requests,
 * deduplicates them by id and forwards them to ControlHandler. Dispose removes the control file
 * and stops the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO;

namespace Dorrotra.Games;

/// <summary>
/// Nimmt die LIVE-Ereignisse von CastMonkey ausschließlich auf 127.0.0.1 entgegen.
/// </summary>
internal sealed partial class CastMonkeyReceiver : IDisposable
{
    /// <summary>Standard-Port für /castmonkey/&lt;token&gt;.</summary>
    public const int DefaultPort = 18765;
    public static readonly TimeSpan EventMemory = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Only these command names pass HandleControl's validation; "status" is never cached and is
    /// answered live every time.
    /// </summary>
    public static readonly string[] ControlCommands = ["status", "start", "switch", "next", "resolve", "time", "hub", "set"];
    /// <summary>
    /// Start tries the preferred port plus this many following ports, ten in total; with 18765 that
    /// is 18765 through 18774.
    /// </summary>
    private const int FallbackPorts = 9;
    private const int MaxStreamClients = 8;
    private readonly int maxEventsPerSecond;
    private const int MaxRecentEvents = 5000;

    /// <summary>
    /// Maps a file extension, matched case-insensitively, to the Content-Type sent by ServeFile and
    /// ServeGift; an extension missing here is answered with 404 even if the file exists.
    /// </summary>
    private static readonly Dictionary<string, string> FileTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".css"] = "text/css; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8", [".png"] = "image/png",
        [".svg"] = "image/svg+xml", [".webp"] = "image/webp", [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".woff2"] = "font/woff2"
    };
    /// <summary>
    /// AddForm stores these keys as JSON numbers when the value parses as a long, otherwise as
    /// strings.
    /// </summary>
    private static readonly HashSet<string> NumberKeys = new(StringComparer.Ordinal)
    {
        "repeatCount", "count", "giftId", "diamondCount", "coins", "giftCount", "coinValue",
        "streakCoinValue", "totalLikes", "likesStream", "likesToday", "likesYear", "viewerCount",
        "userLevel", "gifterLevel", "teamMemberLevel"
    };
    /// <summary>
    /// AddForm stores these keys as JSON booleans when bool.TryParse accepts the value, so "true"
    /// and "False" both work, otherwise as strings.
    /// </summary>
    private static readonly HashSet<string> BoolKeys = new(StringComparer.Ordinal)
        { "simulation", "repeatEnd", "isFinal", "isModerator", "isFollower", "isSubscriber" };

    private readonly int preferredPort;
    private readonly CancellationTokenSource stop = new();
    private TcpListener? listener;
    /// <summary>
    /// Limits concurrent connection handlers to 32; AcceptLoop takes a slot after accepting and the
    /// handler task releases it in finally.
    /// </summary>
    private readonly SemaphoreSlim connections = new(32, 32);
    private Task? loop;
    private readonly ConcurrentDictionary<string, DateTimeOffset> recentEvents = new();
    private readonly object rateGate = new();
    /// <summary>
    /// Together with rateCount this forms a fixed one-second window keyed on whole seconds of
    /// Environment.TickCount64, guarded by rateGate.
    /// </summary>
    private long rateSecond;
    private int rateCount;
    private readonly object streamGate = new();
    /// <summary>
    /// Raw JSON text spliced unquoted into SSE frames and poll responses, so it must itself be
    /// valid JSON; it starts as the JSON literal null.
    /// </summary>
    private string streamSnapshot = "null";
    /// <summary>
    /// Increased once per PublishSnapshot; pollers send it back as v to learn whether they already
    /// hold the latest snapshot.
    /// </summary>
    private long streamVersion;
    /// <summary>
    /// Completed and replaced on each publish; waiters that captured the old task wake, and
    /// RunContinuationsAsynchronously keeps their continuations off the publishing thread.
    /// </summary>
    private TaskCompletionSource streamChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Jeder Polling-Browser liefert seine Kennung (?c=…) mit; meldet er sich
    // 5 s lang nicht, fällt er heraus.
    private readonly Dictionary<string, long> pollers = [];
    /// <summary>
    /// Cached pollers.Count, kept under streamGate so StreamClients can add it to streamClients
    /// without touching the dictionary.
    /// </summary>
    private int pollCount;
    /// <summary>
    /// Created lazily by the first NotePoll and then runs every 2 s until Dispose.
    /// </summary>
    private System.Threading.Timer? pollTimer;
    private int streamClients;
    private string? webRoot;
    private string? giftRoot;
    private readonly string controlFile;
    /// <summary>
    /// Results of executed control commands by request id, kept about five minutes so a retried
    /// request returns the same answer instead of running again.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, string Result)> recentControl = new();


    public event Action<ReceiverEvent>? EventReceived;
    public event Action? StreamClientsChanged;
    public ReceiverStats Stats { get; } = new();
    public int Port { get; private set; }
    public string Url => $"http://127.0.0.1:{Port}/castmonkey/{Token}";
    public string Token { get; }
    public string StreamToken { get; }
    public string StreamUrl => $"http://127.0.0.1:{Port}/stream/{StreamToken}/overlay.html";
    public string ControlToken { get; }
    public Func<string, string, string, Task<string>>? ControlHandler { get; set; }
    /// <summary>
    /// Sum of SSE connections currently waiting for a change and browsers that polled within the
    /// last few seconds.
    /// </summary>
    public int StreamClients { get { lock (streamGate) return streamClients + pollCount; } }
    public string Status { get; private set; } = "Lokaler Empfänger läuft · noch kein echtes Ereignis";
    /// <summary>
    /// Location under the user's local application data folder where PublishControl writes the
    /// encrypted port and control token.
    /// </summary>
    public static string ControlFile => System.IO.Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.LocalApplicationData), "Dorrotra LiveDeck", "Spielesammlung", "control.dat");

    /// <summary>
    /// Serializes port, control token, process id and a format number, encrypts them with DPAPI for
    /// the current Windows user, and writes them; failures are only logged, so Start continues
    /// without a control file.
    /// </summary>
    private void PublishControl()
    {
        try
        {
            var secret = new
            {
                port = Port,
                token = ControlToken,
                pid = Environment.ProcessId,
                version = 1
            };
            var json = JsonSerializer.Serialize(secret);
            var temp = controlFile + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null,
                DataProtectionScope.CurrentUser));
            // Writing to a temporary file first and then replacing the target means a reader sees
            // either the old file or the complete new one, never a half-written file.
            File.Move(temp, controlFile, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            GameLog.Write("Receiver", "Steuerdatei nicht geschrieben: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the key stored DPAPI-encrypted at path, or creates, stores and returns a new one
    /// when the file is missing or cannot be decrypted or decoded.
    /// </summary>
    private static string LoadKey(string path)
    {
        try
        {
            if (File.Exists(path))
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),
                    null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or DecoderFallbackException)
        {
            // An unreadable key file is removed and a fresh key written below; anyone holding the
            // old key then has to obtain the new one.
            try { File.Delete(path); } catch (IOException) { }
        }
        // 24 random bytes give exactly 32 Base64 characters with no padding; '+' and '/' become
        // '-' and '_' so the key can sit in a URL path unescaped.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null,
            DataProtectionScope.CurrentUser));
        return key;
    }
    public void SetWebRoot(string path) => webRoot = Path.GetFullPath(path);
    public void SetGiftRoot(string path) => giftRoot = Path.GetFullPath(path);

    public string LiveStudioUrl(string bridgeOrigin) =>
        bridgeOrigin.TrimEnd('/') + "/live-source/#" + Uri.EscapeDataString(
            $"http://localhost:{Port}/stream/{StreamToken}/overlay.html");

    /// <summary>
    /// Records a poll from the browser id c; a new id raises StreamClientsChanged, while a repeat
    /// only refreshes its timestamp.
    /// </summary>
    private void NotePoll(string client)
    {
        // Empty or longer than 40 characters: such ids all share the bucket "?", so they count as
        // one client.
        if (client.Length is 0 or > 40) client = "?";
        var now = Environment.TickCount64;
        bool changed;
        lock (streamGate)
        {
            bool known = pollers.ContainsKey(client);
            pollers[client] = now;
            changed = !known;
            if (changed) pollCount = pollers.Count;
        }
        // Raised outside the lock so handlers may read StreamClients, which takes streamGate,
        // without deadlocking.
        if (changed) StreamClientsChanged?.Invoke();
        // The ??= under the lock creates exactly one timer even when polls arrive concurrently.
        lock (streamGate) pollTimer ??= new(_ => ExpirePollers(), null,
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Timer callback: drops pollers silent for more than 5 s, checked every 2 s, so a closed
    /// browser disappears 5 to 7 s after its last poll.
    /// </summary>
    private void ExpirePollers()
    {
        var now = Environment.TickCount64;
        bool changed;
        lock (streamGate)
        {
            // ToList copies the keys first because the dictionary cannot be modified while it is
            // being enumerated.
            foreach (var c in pollers.Where(x => now - x.Value > 5_000).Select(x => x.Key).ToList())
                pollers.Remove(c);
            changed = pollers.Count != pollCount;
            pollCount = pollers.Count;
        }
        if (changed) StreamClientsChanged?.Invoke();
    }

    /// <summary>
    /// Replaces the snapshot, bumps the version and wakes every SSE stream and long poll waiting on
    /// the previous task.
    /// </summary>
    public void PublishSnapshot(string json)
    {
        TaskCompletionSource changed;
        lock (streamGate)
        {
            streamSnapshot = json;
            streamVersion++;
            changed = streamChanged;
            // The old task is completed after the lock is released, so woken waiters can take
            // streamGate at once to read the new snapshot.
            streamChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Eine neue TaskCompletionSource verpasst keine Zustände zwischen zwei
        // Long-Polls: Version und Snapshot werden weiterhin aus streamGate gelesen.
        changed.TrySetResult();
    }

    /// <summary>
    /// Binds loopback only, on the first free port of the range; preferredPort 0 lets the operating
    /// system choose one. On success it publishes the control file and starts AcceptLoop, otherwise
    /// it reports every port as busy.
    /// </summary>
    public void Start()
    {
        foreach (var port in preferredPort == 0 ? new[] { 0 } : Enumerable.Range(preferredPort, FallbackPorts + 1))
        {
            var candidate = new TcpListener(IPAddress.Loopback, port);
            try { candidate.Start(); }
            catch (SocketException) { continue; }
            listener = candidate;
            // Reads back the real port, needed when port 0 was requested and the system assigned
            // one.
            Port = ((IPEndPoint)candidate.LocalEndpoint).Port;
            Status = Port == preferredPort || preferredPort == 0
                ? "Lokaler Empfänger läuft · noch kein echtes Ereignis"
                : $"Port {preferredPort} war belegt · Empfänger läuft jetzt auf Port {Port}. Adresse in CastMonkey und OBS neu kopieren.";
            if (Port != preferredPort && preferredPort != 0)
                GameLog.Write("Receiver", $"Port {preferredPort} belegt, Ausweichport {Port}");
            Stats.SetListening(true, null);
            PublishControl();
            loop = Task.Run(AcceptLoop);
            return;
        }
        // With 18765 the message reads "Ports 18765–18774"; Port stays unset and no loop runs.
        Status = $"Ports {preferredPort}–{preferredPort + FallbackPorts} sind alle belegt. Andere Programme schließen oder den PC neu starten.";
        Stats.SetListening(false, Status);
    }

    /// <summary>
    /// Accepts connections until stop is cancelled; each runs Handle on the thread pool, and only
    /// cancellation-related exceptions end the loop.
    /// </summary>
    private async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var client = await listener!.AcceptTcpClientAsync(stop.Token);
                // A 33rd connection is accepted but waits here until a running handler finishes.
                await connections.WaitAsync(stop.Token);
                _ = Task.Run(async () =>
                {
                    try { await Handle(client); }
                    finally { connections.Release(); }
                }, stop.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) when (stop.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Accepts a POST with a small JSON body {id, command, game}, validates it, answers repeats of
    /// an id from the cache and otherwise forwards it to ControlHandler with a 4 s limit.
    /// </summary>
    private async Task HandleControl(NetworkStream stream, string method, Dictionary<string, string> headers, string origin, CancellationToken cancel)
    {
        // Steuerbefehle werden nur ohne Origin angenommen, also nicht aus Browsern.
        if (!string.IsNullOrEmpty(origin) || headers.ContainsKey("Origin"))
        {
            await Reply(stream, 403, "{\"ok\":false,\"message\":\"Steuerung nur aus dem LiveDeck.\"}");
            return;
        }
        if (method != "POST")
        {
            await Reply(stream, 405, "{\"ok\":false,\"message\":\"POST erwartet.\"}");
            return;
        }
        // A missing or non-numeric Content-Length becomes -1 and is rejected; the body must be 1
        // to 4096 bytes.
        var length = headers.TryGetValue("Content-Length", out var value) && int.TryParse(value, out var parsed) ? parsed : -1;
        if (length is < 1 or > 4096)
        {
            await Reply(stream, 400, "{\"ok\":false,\"message\":\"Ungültiger Befehl.\"}");
            return;
        }
        // Reads exactly Content-Length bytes; this relies on ReadHeader having consumed nothing
        // past the blank line.
        var body = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            var n = await stream.ReadAsync(body.AsMemory(offset, length - offset), cancel);
            if (n == 0) throw new IOException("Verbindung beendet");
            offset += n;
        }
        string id, command, game;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A property that is missing or not a string becomes "", which the id length check
            // below rejects and an empty game allows.
            id = root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
            command = root.TryGetProperty("command", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : "";
            game = root.TryGetProperty("game", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString()! : "";
        }
        catch (JsonException)
        {
            await Reply(stream, 400, "{\"ok\":false,\"message\":\"Ungültiger Befehl.\"}");
            return;
        }
        // Id: 8–64 letters, digits, '-' or '_'. For "set", game must look like "quiz:12" (1–10
        // lowercase letters, colon, 1–4 lowercase letters or digits); otherwise ASCII letters and
        // digits only, possibly empty.
        if (id.Length is < 8 or > 64 || id.Any(ch => !char.IsLetterOrDigit(ch) && ch is not '-' and not '_') ||
            !ControlCommands.Contains(command) || game.Length > 20 ||
            (command == "set" ? !System.Text.RegularExpressions.Regex.IsMatch(game, @"^[a-z]{1,10}:[a-z0-9]{1,4}$")
             : game.Any(ch => !char.IsAsciiLetterOrDigit(ch))))
        {
            await Reply(stream, 400, "{\"ok\":false,\"message\":\"Ungültiger Befehl.\"}");
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // Purges cache entries older than five minutes before the lookup, so an id retried after
        // that runs again.
        foreach (var old in recentControl.Where(x => now - x.Value.At > TimeSpan.FromMinutes(5)))
            recentControl.TryRemove(old.Key, out _);
        // Eine erneute Abfrage mit identischer Kennung wird nicht erneut ausgeführt;
        // Statusbefehle bleiben absichtlich live.
        if (command != "status" && recentControl.TryGetValue(id, out var previous))
        {
            await Reply(stream, 200, previous.Result);
            return;
        }
        // Hard cap: above 500 entries the oldest 250 by time are dropped.
        if (recentControl.Count > 500)
            foreach (var oldest in recentControl.OrderBy(x => x.Value.At).Take(250))
                recentControl.TryRemove(oldest.Key, out _);
        var handler = ControlHandler;
        if (handler is null)
        {
            await Reply(stream, 503, "{\"ok\":false,\"message\":\"Die Spielesammlung startet gerade. Bitte kurz warten.\"}");
            return;
        }
        string result;
        // WaitAsync stops waiting after 4 s but does not cancel the handler, which may still
        // finish later; cancellation of cancel propagates as an exception.
        try { result = await handler(id, command, game).WaitAsync(TimeSpan.FromSeconds(4), cancel); }
        catch (TimeoutException)
        {
            await Reply(stream, 504, "{\"ok\":false,\"message\":\"Die Spielesammlung antwortet nicht. Ist das Fenster geöffnet?\"}");
            return;
        }
        // The result is cached before replying, so a retry after a lost reply gets the same text.
        if (command != "status") recentControl[id] = (now, result);
        GameLog.Write("Steuerung", command + (game.Length > 0 ? " " + game : ""));
        await Reply(stream, 200, result);
    }

    /// <summary>
    /// Allows at most maxEventsPerSecond calls per wall-clock second, e.g. with a limit of 20 the
    /// 21st call in the same second returns false and the count resets in the next second.
    /// </summary>
    private bool TakeRateSlot()
    {
        var second = Environment.TickCount64 / 1000;
        lock (rateGate)
        {
            if (second != rateSecond)
            {
                rateSecond = second;
                rateCount = 0;
            }
            return ++rateCount <= maxEventsPerSecond;
        }
    }

    /// <summary>
    /// Server-sent event stream: sends the current snapshot at once, then a new frame after each
    /// publish, and ends after 15 s without a change or on stop.
    /// </summary>
    private async Task StreamEvents(NetworkStream stream)
    {
        const string header = "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(header), stop.Token);
            long version;
            string payload;
            lock (streamGate)
            {
                payload = "event: livedeck-game\ndata: " + streamSnapshot + "\n\n";
                version = streamVersion;
            }
            await stream.WriteAsync(Encoding.UTF8.GetBytes(payload), stop.Token);
            await stream.FlushAsync(stop.Token);
            while (!stop.IsCancellationRequested)
            {
                // The 15 s delay is created per wait, so it counts from the last frame, not from
                // the connection start.
                var drain = Task.Delay(TimeSpan.FromSeconds(15), stop.Token);
                Task<Task> changed;
                lock (streamGate)
                {
                    // Exchange returns the previous value, so first is true when this stream
                    // raises the count from 0 to 1.
                    var first = Interlocked.Exchange(ref streamClients, streamClients + 1) == 0;
                    if (first) StreamClientsChanged?.Invoke();
                    // A snapshot published since the last payload was read is sent at once.
                    changed = Task.WhenAny(streamVersion == version ? streamChanged.Task : Task.CompletedTask, drain);
                }
                // WhenAny only reports which task finished first; a cancelled delay comes back
                // here as a completed task.
                var wake = await changed;
                lock (streamGate)
                    if (Interlocked.Decrement(ref streamClients) == 0)
                        StreamClientsChanged?.Invoke();
                // A timeout without a change ends the response, since the header announced
                // Connection: close.
                if (wake == drain)
                    break;
                lock (streamGate)
                {
                    payload = "event: livedeck-game\ndata: " + streamSnapshot + "\n\n";
                    version = streamVersion;
                }
                await stream.WriteAsync(Encoding.UTF8.GetBytes(payload), stop.Token);
                await stream.FlushAsync(stop.Token);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Long-poll endpoint: with c the browser id and v the last version it holds, it waits up to 4
    /// s for a newer snapshot and answers 204 if nothing changed, otherwise JSON
    /// {"v":version,"s":snapshot}.
    /// </summary>
    private async Task ReplyState(NetworkStream stream, string query, CancellationToken cancel)
    {
        // Splits the query into key/value pairs; for "c=ab&v=7&v=9" it yields c="ab", v="7",
        // because only the first value of a repeated key is kept.
        var args = query.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2))
            .Where(x => x.Length == 2).GroupBy(x => x[0]).ToDictionary(x => x.Key, x => Uri.UnescapeDataString(x.First()[1]));
        NotePoll(args.TryGetValue("c", out var c) ? c : "");
        string snapshot;
        long current;
        Task changed;
        lock (streamGate)
        {
            snapshot = streamSnapshot;
            current = streamVersion;
            changed = streamChanged.Task;
        }
        // Only a client already at the current version waits; one that is behind or sends no v
        // gets the snapshot immediately.
        if (args.TryGetValue("v", out var known) && long.TryParse(known, out var seen) && seen == current)
        {
            try { await Task.WhenAny(changed, Task.Delay(TimeSpan.FromSeconds(4), cancel)); }
            catch (OperationCanceledException) { }
            lock (streamGate) { snapshot = streamSnapshot; current = streamVersion; }
        }
        // Compares again after the wait; e.g. v=7 with streamVersion still 7 gives 204, while 8
        // gives 200 with v 8.
        if (args.TryGetValue("v", out var seenAgain) && long.TryParse(seenAgain, out var unchanged) && unchanged == current)
        {
            await stream.WriteAsync("HTTP/1.1 204 No Content\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"u8.ToArray(), cancel);
            return;
        }
        var content = Encoding.UTF8.GetBytes("{\"v\":" + current + ",\"s\":" + snapshot + "}");
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {content.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancel);
        await stream.WriteAsync(content, cancel);
    }

    /// <summary>
    /// Serves a gift image from giftRoot by file name, cached by the browser for one hour.
    /// </summary>
    private async Task ServeGift(NetworkStream stream, string name, CancellationToken cancel)
    {
        name = Uri.UnescapeDataString(name);
        // The name must be 1–20 digits plus an image extension, e.g. "5655.png", so it contains no
        // separators and Path.Combine stays inside giftRoot.
        if (giftRoot is null || !System.Text.RegularExpressions.Regex.IsMatch(name, @"^[0-9]{1,20}\.(png|jpg|jpeg|webp|gif)$"))
        {
            await Reply(stream, 404, "{\"error\":\"Nicht gefunden\"}");
            return;
        }
        var path = Path.Combine(giftRoot, name);
        if (!File.Exists(path) || !FileTypes.TryGetValue(Path.GetExtension(path), out var type))
        {
            await Reply(stream, 404, "{\"error\":\"Nicht gefunden\"}");
            return;
        }
        var content = await File.ReadAllBytesAsync(path, cancel);
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: {type}\r\nContent-Length: {content.Length}\r\nCache-Control: max-age=3600\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancel);
        await stream.WriteAsync(content, cancel);
    }

    /// <summary>
    /// Serves overlay.html or one file directly inside assets/ from webRoot, never cached.
    /// </summary>
    private async Task ServeFile(NetworkStream stream, string file, CancellationToken cancel)
    {
        var decoded = Uri.UnescapeDataString(file);
        // An asset name is one segment of 1–81 characters that does not start with a dot; "..", a
        // second slash or any other character makes the request unsafe.
        var safe = webRoot is not null && (decoded == "overlay.html" || decoded.StartsWith("assets/", StringComparison.Ordinal) &&
            System.Text.RegularExpressions.Regex.IsMatch(decoded[7..], @"^[A-Za-z0-9_-][A-Za-z0-9._-]{0,80}$") &&
            !decoded.Contains("..", StringComparison.Ordinal));
        var path = safe ? Path.GetFullPath(Path.Combine(
            webRoot!, decoded.Replace('/', Path.DirectorySeparatorChar))) : "";
        // The resolved full path must still lie under webRoot; e.g. "assets/app.js" resolves to
        // webRoot\assets\app.js and is served as text/javascript.
        if (!safe || !path.StartsWith(webRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !FileTypes.TryGetValue(Path.GetExtension(path), out var type) || !File.Exists(path))
        {
            await Reply(stream, 404, "{\"error\":\"Nicht gefunden\"}");
            return;
        }
        var content = await File.ReadAllBytesAsync(path, cancel);
        var head = $"HTTP/1.1 200 OK\r\nContent-Type: {type}\r\nContent-Length: {content.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancel);
        await stream.WriteAsync(content, cancel);
        await stream.FlushAsync(cancel);
    }

    /// <summary>
    /// Parses form-encoded text into target, with '+' as space; keys must be 1–64 characters,
    /// values are cut to 1000 characters, and a repeated key keeps its last value.
    /// </summary>
    private static void AddForm(Dictionary<string, JsonElement> target, string text)
    {
        var words = text.Split('&', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var parts = words[i].Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
            if (key.Length is 0 or > 64) continue;
            var raw = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            // giftImageUrl nimmt den ganzen Rest mit, damit ein '&' in der
            // Bildadresse sie nicht zerlegt.
            if (key == "giftImageUrl")
            {
                // Rejoins this and all later pairs, so "giftImageUrl=a&b=c" stores "a&b=c"; the
                // method then returns, so no later key is parsed.
                var full = string.Join("&", words.Skip(i));
                var seg = full.IndexOf('=') is var cut and >= 0 ? full[(cut + 1)..] : "";
                // Truncation happens before unescaping here, so the limit counts escaped
                // characters, unlike the other values.
                if (seg.Length > 1000) seg = seg[..1000];
                string val;
                try { val = Uri.UnescapeDataString(seg); }
                catch (UriFormatException) { val = seg; }
                target[key] = JsonSerializer.SerializeToElement(val);
                return;
            }
            if (raw.Length > 1000) raw = raw[..1000];
            // Typed values fall back to the raw string when parsing fails, e.g. count=abc stays
            // "abc".
            target[key] = NumberKeys.Contains(key) && long.TryParse(raw, out var number) ? JsonSerializer.SerializeToElement(number)
                : BoolKeys.Contains(key) && bool.TryParse(raw, out var flag) ? JsonSerializer.SerializeToElement(flag)
                : JsonSerializer.SerializeToElement(raw);
        }
    }

    /// <summary>
    /// Reads one byte at a time up to the blank line ending the header, so no body bytes are
    /// consumed and HandleControl can read them next; 16 KiB without a terminator or an early end
    /// throws IOException.
    /// </summary>
    private static async Task<string> ReadHeader(NetworkStream stream, CancellationToken cancel)
    {
        var bytes = new List<byte>(1024);
        var one = new byte[1];
        while (bytes.Count < 16 * 1024)
        {
            var n = await stream.ReadAsync(one, cancel);
            if (n == 0) break;
            bytes.Add(one[0]);
            var c = bytes.Count;
            if (c >= 4 && bytes[c - 4] == '\r' && bytes[c - 3] == '\n' && bytes[c - 2] == '\r' && bytes[c - 1] == '\n')
                return Encoding.ASCII.GetString(bytes.ToArray());
        }
        throw new IOException("HTTP-Kopf fehlt");
    }

    /// <summary>
    /// Writes a complete JSON response with Content-Length and Connection: close; CORS headers are
    /// added only for an allowed origin.
    /// </summary>
    private static async Task Reply(NetworkStream stream, int code, string body, string? origin = null)
    {
        var content = Encoding.UTF8.GetBytes(body);
        // Only two fixed HTTPS origins and the literal origin "null" are echoed back; any other
        // origin gets no Access-Control-Allow-Origin header.
        var cors = origin == "https://app.tiktory.com" || origin == "https://app.castmonkey.com" || origin == "null"
            ? $"Access-Control-Allow-Origin: {origin}\r\n" : "";
        var pna = string.IsNullOrEmpty(cors) ? "" : "Access-Control-Allow-Private-Network: true\r\n";
        // The status text is "OK" below 300 and "Error" otherwise, whatever the exact code.
        var head = $"HTTP/1.1 {code} {(code < 300 ? "OK" : "Error")}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {content.Length}\r\nAccess-Control-Allow-Methods: POST, OPTIONS\r\nAccess-Control-Allow-Headers: content-type\r\n{cors}{pna}Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (content.Length > 0) await stream.WriteAsync(content);
        await stream.FlushAsync();
    }

    /// <summary>
    /// Deletes the control file first, then stops polling, cancels, closes the listener and waits
    /// up to 1 s for AcceptLoop before disposing the token source.
    /// </summary>
    public void Dispose()
    {
        try { if (System.IO.File.Exists(controlFile)) System.IO.File.Delete(controlFile); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
        pollTimer?.Dispose();
        stop.Cancel();
        // Stopping the listener also ends a pending accept, which then leaves the loop through one
        // of its catch clauses.
        listener?.Stop();
        try { loop?.Wait(TimeSpan.FromSeconds(1)); } catch { }
        stop.Dispose();
    }
}
