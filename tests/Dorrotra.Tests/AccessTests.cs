/*
 * Checks the account sign-in against AccountServer. It covers the device flow, reuse of the stored
 * session by a new client, the drop on 401, and deletion of an unreadable session file. Both tests
 * use the real per-user session path, so they read and remove the same file LiveDeck uses.
 */
using Dorrotra.Games;
using Dorrotra.Stubs;
using Xunit;

namespace Dorrotra.Tests;

public sealed class AccessTests
{
    private static string SessionFile => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Dorrotra LiveDeck", "session.dat");

    [Fact]
    public async Task LoginStoresASessionAndTheAccessCheckRefuses()
    {
        var server = new AccountServer();
        Uri? opened = null;
        var client = new GameAccessClient(server);
        // Login itself completes; only the access check that follows throws, because this server
        // refuses the games with 403.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Login(u => opened = u, CancellationToken.None));
        Assert.StartsWith("https://account.example/device", opened!.AbsoluteUri);
        Assert.True(client.NeedsPremium);
        Assert.Contains("Premium", refused.Message);

        // A second client on the same server reads the file that Login wrote.
        var restored = new GameAccessClient(server);
        restored.Restore();
        Assert.True(restored.HasSession);
        await Assert.ThrowsAsync<InvalidOperationException>(() => restored.Check(CancellationToken.None));
        Assert.True(restored.NeedsPremium);

        // A server that doesn't know the session answers 401: the session is dropped.
        var expired = new GameAccessClient(new AccountServer());
        expired.Restore();
        await Assert.ThrowsAsync<InvalidOperationException>(() => expired.Check(CancellationToken.None));
        Assert.False(expired.HasSession || expired.NeedsPremium || File.Exists(SessionFile));
    }

    [Fact]
    public void AnUnreadableSessionFileIsDeleted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
        // Thirty arbitrary bytes that Unprotect cannot decrypt.
        File.WriteAllBytes(SessionFile, [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30]);
        var client = new GameAccessClient(new AccountServer());
        client.Restore();
        Assert.False(client.HasSession);
        Assert.False(File.Exists(SessionFile));
    }
}
