// Stand-in for the update server at updates.example, which can't be had. It publishes a release
// as the real one does: the release's JSON is the payload, signed (RSA, SHA-256, PKCS#1) with the
// private key in stubs/UpdateSigningKey.pem, the pair of the embedded GameUpdatePublicKey. It
// serves the feed and the file through HttpsStandIn; before the first release the feed is 204.
using System.Security.Cryptography;
using System.Text.Json;

namespace Dorrotra.Stubs;

public sealed class UpdateServer
{
    public const string Feed = "updates.example/updates/games/latest.json";
    private readonly HttpsStandIn https;
    private readonly string signingKey;

    public UpdateServer(HttpsStandIn https, string signingKeyPem)
    {
        this.https = https;
        signingKey = signingKeyPem;
        https.Files[Feed] = (204, "application/json", []);
    }

    /// <summary>Publishes file as the given version and returns the key it is served under.</summary>
    public string Publish(string version, byte[] file, string notes = "")
    {
        var path = $"updates.example/updates/games/{version}/Dorrotra-Spielesammlung.exe";
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, platform = "games-windows-x64", url = "https://" + path, size = file.LongLength,
            sha256 = Convert.ToHexString(SHA256.HashData(file)), notes, publishedAt = DateTimeOffset.UtcNow
        });
        using var rsa = RSA.Create();
        rsa.ImportFromPem(signingKey);
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        https.Files[path] = (200, "application/octet-stream", file);
        https.Files[Feed] = (200, "application/json", JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature)
        }));
        return path;
    }
}
