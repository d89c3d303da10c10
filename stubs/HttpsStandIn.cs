// Stand-in for the https hosts the games program names and can't reach here (updates.example, gift
// image hosts). A local CONNECT proxy: set it as HttpClient.DefaultProxy before the first request
// (new WebProxy(ProxyUri, BypassOnLocal: true), so 127.0.0.1 stays direct). It terminates TLS for
// the requested host with a certificate from a CA it makes and adds to X509Store(Root, CurrentUser),
// and removes again on Dispose. It serves what Files holds, keyed by host + path and query, and
// notes each request in Requests.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Dorrotra.Stubs;

public sealed class HttpsStandIn : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 authority;
    private readonly RSA authorityKey = RSA.Create(2048);
    private readonly ConcurrentDictionary<string, X509Certificate2> leaves = new();

    public ConcurrentDictionary<string, (int Status, string Type, byte[] Body)> Files { get; } = new();
    public ConcurrentQueue<string> Requests { get; } = new();
    public Uri ProxyUri { get; }

    public HttpsStandIn()
    {
        var request = new CertificateRequest("CN=Dorrotra Stand-in CA", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(2));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(authority.RawData));
        }
        listener.Start();
        ProxyUri = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        _ = Task.Run(Accept);
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                try { await Tunnel(client); }
                catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException) { }
                finally { client.Dispose(); }
            });
        }
    }

    private async Task Tunnel(TcpClient client)
    {
        var stream = client.GetStream();
        // "CONNECT updates.example:443 HTTP/1.1"
        var host = (await ReadHead(stream)).Split(' ')[1].Split(':')[0];
        await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
        await using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(leaves.GetOrAdd(host, Leaf));
        // One request per tunnel: the answer closes the connection.
        var target = (await ReadHead(tls)).Split(' ')[1];
        Requests.Enqueue(host + target);
        var (status, type, body) = Files.TryGetValue(host + target, out var file) ? file : (404, "text/plain", "Nicht gefunden"u8.ToArray());
        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Stand-in\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await tls.WriteAsync(body);
        await tls.FlushAsync();
    }

    private X509Certificate2 Leaf(string host)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), RandomNumberGenerator.GetBytes(8));
        // TLS on Linux takes the key only through a PKCS#12 round trip.
        using var withKey = certificate.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }

    private static async Task<string> ReadHead(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (!(bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("Verbindung beendet");
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    public void Dispose()
    {
        listener.Stop();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(authority);
    }
}
