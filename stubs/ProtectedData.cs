// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into Garlalor.Core
// only when not building on Windows, where the real package throws PlatformNotSupportedException.
// It really protects: AES-GCM under a key derived from a random per-user secret kept in the user's
// home folder and from the caller's entropy. Tampered bytes or other entropy throw CryptographicException.
namespace System.Security.Cryptography;

/// <summary>The scopes TokenStore names; every scope is the current user here.</summary>
public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

/// <summary>The two calls TokenStore makes, with DPAPI's shape.</summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        // A wrong tag (tampered bytes, another entropy or another user's secret) throws
        // AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, UserSecret(), 32, entropy ?? [], "Garlalor.DataProtection"u8.ToArray());

    /// <summary>32 random bytes made once per user, readable by the owner alone.</summary>
    private static byte[] UserSecret()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".garlalor-protection.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var secret = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(path, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
        {
            stream.Write(secret);
        }
        return secret;
    }
}
