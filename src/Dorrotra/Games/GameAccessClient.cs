/*
 * Signs the games collection in with a device-code flow and checks access with the resulting
 * session. Login asks for a code, hands the verification page to the caller's callback, and polls
 * until approval or expiry. It then stores the session encrypted for the current Windows user and
 * calls Check. Restore reloads that file on a later start. Check sends the session as a bearer
 * token, dropping it on 401 and setting NeedsPremium on 403.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace Dorrotra.Games;

/// <summary>
/// Meldet die Spielesammlung mit dem LiveDeck-Konto an und prüft die Freischaltung.
/// </summary>
internal sealed class GameAccessClient
{
    private const string Origin = "https://account.example";

    /// <summary>
    /// Filled by ReadFromJsonAsync, which uses web defaults, so camelCase names such as deviceCode
    /// and expiresIn match. Interval and ExpiresIn are used as seconds.
    /// </summary>
    private sealed record DeviceGrant(string DeviceCode, string VerificationUri, int Interval, int ExpiresIn);
    private sealed record DeviceSession(string Session);

    private readonly HttpClient http;
    private string? session;

    public GameAccessClient(HttpMessageHandler? handler = null)
    {
        // Redirects are off in the default handler, so a 3xx answer reaches
        // EnsureSuccessStatusCode and throws rather than being followed.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        http = new(handler) { BaseAddress = new Uri(Origin), Timeout = TimeSpan.FromSeconds(20) };
    }

    public string UpgradeUrl => Origin + "/premium";
    public bool HasSession => session is not null;
    /// <summary>
    /// True only after a 403 from Check; every Check starts by resetting it.
    /// </summary>
    public bool NeedsPremium { get; private set; }

    /// <summary>
    /// The session file is the one LiveDeck keeps, so a user signed in there needs no second
    /// sign-in here.
    /// </summary>
    private static string SessionFile => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Dorrotra LiveDeck", "session.dat");

    /// <summary>
    /// Any failure leaves session null, so HasSession reads false.
    /// </summary>
    public void Restore()
    {
        session = null;
        try
        {
            // Unprotect only succeeds for data protected under the same Windows user. Foreign or
            // damaged bytes raise CryptographicException and the file is deleted.
            if (File.Exists(SessionFile))
                session = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SessionFile),
                    null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or DecoderFallbackException)
        {
            // An unreadable session file is deleted, as LoadKey does with key files.
            try { File.Delete(SessionFile); } catch (IOException) { }
        }
    }

    public async Task Login(Action<Uri> openBrowser, CancellationToken cancel)
    {
        // A non-success answer throws HttpRequestException here, before any browser opens.
        using var start = await http.PostAsync("/api/device/code", null, cancel);
        start.EnsureSuccessStatusCode();
        var code = await start.Content.ReadFromJsonAsync<DeviceGrant>(cancel)
            ?? throw new InvalidDataException("Der Anmeldeserver hat ungültige Daten geliefert.");
        openBrowser(new Uri(code.VerificationUri));
        // Past the code's lifetime the wait ends with OperationCanceledException, which the window
        // reports as taking too long.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // ExpiresIn is in seconds. For example, 600 gives a ten-minute window that covers both the
        // polls and the delays between them.
        lifetime.CancelAfter(TimeSpan.FromSeconds(code.ExpiresIn));
        while (true)
        {
            // PostAsJsonAsync also uses web defaults, so the body is {"deviceCode": ...}.
            using var poll = await http.PostAsJsonAsync("/api/device/token", new { code.DeviceCode }, lifetime.Token);
            // 202 means the PC is not approved yet.
            if (poll.StatusCode != HttpStatusCode.Accepted)
            {
                poll.EnsureSuccessStatusCode();
                var approved = await poll.Content.ReadFromJsonAsync<DeviceSession>(lifetime.Token)
                    ?? throw new InvalidDataException("Der Anmeldeserver hat ungültige Daten geliefert.");
                session = approved.Session;
                break;
            }
            // Waits at least one second between polls, even if the server sends an Interval of 0
            // or less.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, code.Interval)), lifetime.Token);
        }
        // Reached only after approval. The file is written before the access check, so a refused
        // account still keeps its session for the next Restore.
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
        File.WriteAllBytes(SessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(session), null,
            DataProtectionScope.CurrentUser));
        // Uses the caller's token, not the expiring one, so a slow check is not cut short by the
        // code's lifetime.
        await Check(cancel);
    }

    public async Task Check(CancellationToken cancel)
    {
        // Reset first, so a network failure or a 401 never leaves an earlier true behind.
        NeedsPremium = false;
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/games/access");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        using var response = await http.SendAsync(request, cancel);
        // A 401 clears both the field and the shared file, so a later Restore also finds no
        // session.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            session = null;
            try { File.Delete(SessionFile); } catch (IOException) { }
            throw new InvalidOperationException("Deine Anmeldung ist abgelaufen. Bitte melde dich im Browser neu an.");
        }
        // 403: the account is signed in but has no access to the games collection.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            NeedsPremium = true;
            throw new InvalidOperationException("Dein Konto hat keinen Zugang zur Spielesammlung. Premium, die 72-Stunden-Testphase, ein Empfehlungsmonat oder eine Admin-Freigabe schalten sie frei.");
        }
        response.EnsureSuccessStatusCode();
    }
}
