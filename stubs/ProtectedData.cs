// Stand-in for Windows' data protection (DPAPI, System.Security.Cryptography.ProtectedData), which
// exists only on Windows. Off Windows the games program compiles this file instead: AES-GCM under a
// random per-user key kept in a file that only the user can read. Altered or foreign data throws
// CryptographicException, as DPAPI does.
using System.IO;

namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(NonceSize + TagSize),
            result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Die Daten sind nicht geschützt.");
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        // A wrong tag throws AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }

    private static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ".dataprotection", "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
#pragma warning disable CA1416 // This file is compiled only off Windows.
        using (var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        }))
            file.Write(key);
#pragma warning restore CA1416
        return key;
    }
}
