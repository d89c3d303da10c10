/*
 * Checks a signed update feed for a newer game build, downloads and verifies the executable, then
 * hands control to that executable so it can replace the running program. CheckAsync fetches the
 * feed, verifies an RSA signature over the payload with an embedded public key, validates the
 * metadata and returns a release only when its version is newer. DownloadAsync streams that
 * release into a per-version folder through a ".partial" file, checks its size and SHA-256 hash,
 * then renames it into place. StartInstaller launches the downloaded file, and in that new process
 * ApplyDownloadedUpdate waits for the old process, copies itself over it and restarts it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Dorrotra.Games;

/// <summary>
/// Feed envelope holding two base64 strings; the payload is parsed into a GameRelease only after
/// its signature has been verified.
/// </summary>
internal sealed record SignedGameRelease(string Payload, string Signature);

/// <summary>
/// Release metadata carried inside the signed payload; Validate checks it before it is used.
/// </summary>
internal sealed record GameRelease(
    string Version, string Platform, string Url, long Size,string Sha256, string Notes, DateTimeOffset PublishedAt);

internal static class GameUpdater
{
    private const string Origin = "https://updates.example";

    /// <summary>
    /// The shared client has no timeout of its own; each call bounds its time with a linked
    /// cancellation source instead.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 120 MiB (125,829,120 bytes), the upper bound for both the announced size and the bytes
    /// actually streamed.
    /// </summary>
    private const long MaxBytes = 120L * 1024 * 1024;

    public static async Task<GameRelease?> CheckAsync(string current, CancellationToken ct = default)
    {
        // At most three attempts, waiting 2 s and then 4 s. The filter lets the third failure,
        // non-transient errors and caller cancellation propagate, and the delay itself throws if
        // the caller cancels while waiting.
        for (var attempt = 1; ; attempt++)
        {
            try { return await CheckOnceAsync(current, ct); }
            catch (Exception error) when (attempt < 3 && !ct.IsCancellationRequested && IsTransient(error))
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
        }
    }

    private static async Task<GameRelease?> CheckOnceAsync(string current, CancellationToken userCancel)
    {
        // Cancels on either the caller's token or a 20 s deadline; the deadline surfaces as
        // OperationCanceledException, which IsTransient treats as retryable.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(userCancel);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        var ct = limit.Token;
        using var response = await Http.GetAsync(
            $"{Origin}/updates/games/latest.json",
            ct);
        // 204 No Content means that no release is published, so the result is null rather than an
        // error.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        var signed = JsonSerializer.Deserialize<SignedGameRelease>(
            await response.Content.ReadAsStringAsync(ct), Json)
            ?? throw new InvalidDataException("Der Update-Feed ist leer.");

        // Malformed base64 throws FormatException, which is not transient, so it is not retried.
        var payload = Convert.FromBase64String(signed.Payload);
        var signature = Convert.FromBase64String(signed.Signature);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(ReadPublicKey());
        // The signature covers the raw payload bytes (SHA-256, PKCS#1 v1.5 padding), so it is
        // checked before the payload is parsed.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Die Update-Signatur ist ungültig.");

        var release = JsonSerializer.Deserialize<GameRelease>(payload, Json)
            ?? throw new InvalidDataException("Die Update-Daten sind ungültig.");
        Validate(release);

        // Version compares numerically by component, so "1.2.10" beats "1.2.9". An unparsable
        // current version yields null.
        return Version.TryParse(release.Version, out var latest) &&
            Version.TryParse(current, out var installed) && latest > installed
            ? release : null;
    }

    public static async Task<string> DownloadAsync(
        GameRelease release, IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Same retry scheme as CheckAsync with waits of 3 s and 6 s; each retry starts the
        // download from scratch.
        for (var attempt = 1; ; attempt++)
        {
            try { return await DownloadOnceAsync(release, progress, ct); }
            catch (Exception error) when (attempt < 3 && !ct.IsCancellationRequested && IsTransient(error))
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt * 3), ct);
            }
        }
    }

    /// <summary>
    /// Retryable means a connection failure (no status), a 5xx, 429 or 408 response, any
    /// IOException, or any cancellation. InvalidDataException derives from SystemException rather
    /// than IOException, so size and hash mismatches are not retried.
    /// </summary>
    private static bool IsTransient(Exception error)
        => error is HttpRequestException { StatusCode: null or >= System.Net.HttpStatusCode.InternalServerError
            or System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.RequestTimeout } or IOException or OperationCanceledException;
    internal static string FriendlyError(Exception error)
        => error switch
        {
            HttpRequestException { StatusCode: System.Net.HttpStatusCode.TooManyRequests } => "Der Server ist gerade stark ausgelastet. Bitte in einer Minute erneut versuchen.",
            HttpRequestException => "Der Update-Server ist gerade nicht erreichbar. Bitte prüfe dein Internet und versuche es erneut.",
            OperationCanceledException => "Das Laden hat zu lange gedauert. Bitte versuche es erneut.",
            InvalidDataException => "Die geladene Datei war unvollständig. Beim nächsten Versuch wird sie neu geladen.",
            IOException => "Die Update-Datei konnte nicht gespeichert oder gestartet werden. Bitte prüfe den freien Speicherplatz und versuche es erneut.",
            _ => "Das Update konnte nicht geladen werden. Bitte versuche es erneut."
        };

    private static async Task<string> DownloadOnceAsync(
        GameRelease release, IProgress<int>? progress, CancellationToken userCancel)
    {
        // Starts at 45 s and is reset after every chunk, so it limits idle time rather than total
        // download time.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(userCancel);
        stall.CancelAfter(TimeSpan.FromSeconds(45));
        var ct = stall.Token;
        // Checked again here because a caller may pass any release, not only one returned by
        // CheckAsync.
        Validate(release);

        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dorrotra LiveDeck", "Spielesammlung", "Updates", release.Version);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, "Dorrotra-Spielesammlung.exe");
        // A complete, matching file from an earlier run is reused without downloading.
        if (File.Exists(target) && await MatchesAsync(target, release, ct))
        {
            progress?.Report(100);
            return target;
        }

        var partial = target + ".partial";
        // Cleared first because FileMode.CreateNew below fails if the file exists.
        if (File.Exists(partial)) File.Delete(partial);
        // The finally block removes the partial file on any failure; after the successful move it
        // no longer exists.
        try
        {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead of
        // buffered in memory.
        using var response = await Http.GetAsync(
            release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        await using (var input = await response.Content.ReadAsStreamAsync(ct))
        await using (var output = new FileStream(
            partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 17, true))
        {
            var buffer = new byte[1 << 17];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                stall.CancelAfter(TimeSpan.FromSeconds(45));
                total += read;
                // Aborts as soon as the running total passes the announced size or the cap,
                // without reading further.
                if (total > release.Size || total > MaxBytes)
                    throw new InvalidDataException("Das Update ist größer als angekündigt.");

                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                // Held at 99 until the hash is verified. For example, 25,000,000 of 50,000,000
                // bytes reports 50. Math.Max guards against division by zero.
                progress?.Report((int)Math.Min(99, total * 100 / Math.Max(1, release.Size)));
            }
            await output.FlushAsync(ct);
            // A stream that ends early throws IOException, which makes the attempt retryable.
            if (total != release.Size)
                throw new IOException("Der Download wurde vorzeitig beendet.");
        }

        // Uses the caller's token so that hashing a large file is not cut off by the stall timer.
        if (!await MatchesAsync(partial, release, userCancel))
            throw new InvalidDataException("Das heruntergeladene Update ist unvollständig oder verändert.");

            File.Move(partial, target, true);
            progress?.Report(100);
            return target;
        }
        finally
        {
            if (File.Exists(partial))
                try { File.Delete(partial); } catch (IOException) { }
        }
    }

    public static void StartInstaller(string downloadedPath, string currentPath, int currentPid)
    {
        var startInfo = new ProcessStartInfo(downloadedPath)
        {
            UseShellExecute = true
        };
        startInfo.ArgumentList.Add("--apply-update");
        startInfo.ArgumentList.Add(currentPath);
        // Invariant formatting lets the new process parse the id regardless of locale; the
        // argument order matches ApplyDownloadedUpdate's parameters.
        startInfo.ArgumentList.Add(currentPid.ToString(CultureInfo.InvariantCulture));

        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Das Update konnte nicht gestartet werden.");
    }

    /// <summary>
    /// Runs inside the downloaded executable, whose own file (ProcessPath) is the copy source. All
    /// failures end in a message box instead of an exception.
    /// </summary>
    public static void ApplyDownloadedUpdate(string targetPath, string pidText)
    {
        try
        {
            var target = Path.GetFullPath(targetPath);
            // The trailing separator stops a sibling folder whose name merely begins with the
            // profile folder's name from passing the prefix test.
            var allowed = Path.GetFullPath(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile)) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) ||
                !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Das Installationsziel ist nicht erlaubt.");

            if (int.TryParse(pidText, out var pid))
            {
                // Waits up to 30 s for the old process to release its file. ArgumentException,
                // raised when that process is already gone, is ignored, and an unparsable id skips
                // the wait.
                try { Process.GetProcessById(pid).WaitForExit(30000); }
                catch (ArgumentException) { }
            }

            var source = Environment.ProcessPath
                ?? throw new InvalidOperationException("Update-Datei nicht gefunden.");
            // The copy goes to a sibling ".new" file first, so the target is replaced by a single
            // rename rather than written in place.
            var temp = target + ".new";
            Exception? lastError = null;
            // Up to 30 tries 350 ms apart (about 10.5 s) while the file stays locked; a success
            // clears lastError.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                try
                {
                    File.Copy(source, temp, true);
                    File.Move(temp, target, true);
                    lastError = null;
                    break;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    lastError = error;
                    Thread.Sleep(350);
                }
            }
            if (lastError is not null) throw lastError;

            TryUpdateInstalledVersion(target);
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            MessageBox.Show(
                "Das Update konnte nicht eingesetzt werden. Bitte lade die aktuelle EXE über download.example herunter.\n\n" + error.Message,
                "Dorrotra Spielesammlung", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Best effort: the uninstall entry is changed only when its DisplayIcon points to this same
    /// file, and every error is swallowed.
    /// </summary>
    private static void TryUpdateInstalledVersion(string target)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorrotraSpielesammlung", true);
            if (key is null || !string.Equals(Path.GetFullPath(target),
                Path.GetFullPath(key.GetValue("DisplayIcon") as string ?? ""),
                StringComparison.OrdinalIgnoreCase)) return;
            // Drops build metadata after '+', so "2.3.1+abc" becomes "2.3.1".
            var version = FileVersionInfo.GetVersionInfo(target).ProductVersion?.Split('+')[0];
            if (!string.IsNullOrWhiteSpace(version)) key.SetValue("DisplayVersion", version);
        }
        catch { }
    }

    private static void Validate(GameRelease release)
    {
        // 64 characters fits a hex SHA-256 (32 bytes); the characters are not checked here, but a
        // non-hex value can never match in MatchesAsync.
        if (!Version.TryParse(release.Version, out _) ||
            release.Platform != "games-windows-x64" ||
            release.Size is < 2 or > MaxBytes || release.Sha256.Length != 64)
            throw new InvalidDataException("Die Update-Metadaten sind ungültig.");

        // The URL must be HTTPS on the fixed host, under /updates/games/, and name the expected
        // executable.
        if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != "updates.example" ||
            !uri.AbsolutePath.StartsWith("/updates/games/", StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith("/Dorrotra-Spielesammlung.exe", StringComparison.Ordinal))
            throw new InvalidDataException("Die Update-Adresse ist nicht freigegeben.");
    }

    private static async Task<bool> MatchesAsync(
        string path,
        GameRelease release,
        CancellationToken ct)
    {
        var file = new FileInfo(path);
        // The cheap length check runs first, so a file of the wrong size is never hashed.
        if (!file.Exists || file.Length != release.Size) return false;
        await using var stream = file.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Case-insensitive because ToHexString returns uppercase while the feed may use lowercase.
        return Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the PEM text embedded in the assembly; a missing resource throws
    /// InvalidDataException.
    /// </summary>
    private static string ReadPublicKey()
    {
        using var stream = typeof(GameUpdater).Assembly
            .GetManifestResourceStream("GameUpdatePublicKey")
            ?? throw new InvalidDataException("Update-Schlüssel fehlt.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
