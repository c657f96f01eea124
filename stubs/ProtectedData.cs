// STAND-IN: Windows DPAPI (System.Security.Cryptography.ProtectedData) for builds on other systems.
// Compiled only when the build OS is not Windows; Windows builds use the real package.
// Real AES-GCM encryption under a random per-user key kept in the user's profile,
// bound to the caller's entropy: a blob made with other entropy or another key does not open.
using System.IO;
using System.Text;

namespace System.Security.Cryptography;

/// <summary>The scope a blob is bound to; only the current user is used here.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
}

/// <summary>Protect and Unprotect with a per-user key; nonce | tag | ciphertext.</summary>
public static class ProtectedData
{
    static readonly object Gate = new();

    static string KeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telvinia-dpapi", "user.key");

    static byte[] Key(byte[]? entropy)
    {
        byte[] userKey;
        lock (Gate)
        {
            if (File.Exists(KeyFile)) userKey = File.ReadAllBytes(KeyFile);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
                userKey = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(KeyFile, userKey);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(KeyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        return HMACSHA256.HashData(userKey, Encoding.UTF8.GetBytes("dpapi-stand-in").Concat(entropy ?? Array.Empty<byte>()).ToArray());
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[12 + 16 + userData.Length];
        var nonce = RandomNumberGenerator.GetBytes(12);
        nonce.CopyTo(blob, 0);
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Encrypt(nonce, userData, blob.AsSpan(28), blob.AsSpan(12, 16));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("blob too short");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain);
        return plain;
    }
}
