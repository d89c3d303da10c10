// Stand-in for the LiveDeck account server (account.example), a sign-in and licence service that
// is not rebuilt: an HttpMessageHandler for GameAccessClient. It issues device codes, approves the
// PC at once, hands out a session, and answers the access question with a refusal, always.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dorrotra.Stubs;

public sealed class AccountServer : HttpMessageHandler
{
    private readonly ConcurrentDictionary<string, bool> codes = new();
    private readonly ConcurrentDictionary<string, bool> sessions = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        switch (request.RequestUri!.AbsolutePath)
        {
            case "/api/device/code":
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                codes[code] = true;
                return Json(HttpStatusCode.OK, new
                {
                    deviceCode = code, verificationUri = "https://account.example/device?code=" + code[..6],
                    interval = 1, expiresIn = 600
                });
            case "/api/device/token":
                using (var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)))
                {
                    if (!body.RootElement.TryGetProperty("deviceCode", out var given) || !codes.TryRemove(given.GetString()!, out _))
                        return new HttpResponseMessage(HttpStatusCode.BadRequest);
                }
                var session = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                sessions[session] = true;
                return Json(HttpStatusCode.OK, new { session });
            case "/api/games/access":
                var bearer = request.Headers.Authorization?.Parameter;
                // No account here has access: the licence answer is always a refusal.
                return new HttpResponseMessage(bearer is not null && sessions.ContainsKey(bearer)
                    ? HttpStatusCode.Forbidden : HttpStatusCode.Unauthorized);
            default:
                return new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, object value) =>
        new(status) { Content = JsonContent.Create(value) };
}
