/*
 * Shared helpers for tests that call the app over HTTP. All requests go through one HttpClient,
 * tests run one at a time, and the app data folder is moved to a fresh temporary directory before
 * any test starts.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorrotra.Tests;

internal static class Web
{
    public const string Form = "application/x-www-form-urlencoded";
    /// <summary>
    /// The proxy is turned off so that requests go straight to the address given and not through a
    /// system proxy.
    /// </summary>
    public static readonly HttpClient Client = new(new SocketsHttpHandler { UseProxy = false });

    // LocalApplicationData (XDG_DATA_HOME) points at a fresh folder before any test runs.
    [ModuleInitializer]
    internal static void UseTempData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dorrotra-tests").FullName);

    /// <summary>
    /// The response is returned undisposed, so callers can still read its headers after taking the
    /// status and body.
    /// </summary>
    public static async Task<(int Status, string Body, HttpResponseMessage Response)> Send(
        string method, string url, string? body = null, string type = "application/json", string? origin = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, type);
        if (origin is not null) request.Headers.Add("Origin", origin);
        var response = await Client.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(), response);
    }

    /// <summary>
    /// Builds a JSON command body; game is an empty string when not given.
    /// </summary>
    public static string Command(string id, string command, string game = "") =>
        $"{{\"id\":\"{id}\",\"command\":\"{command}\",\"game\":\"{game}\"}}";
}
