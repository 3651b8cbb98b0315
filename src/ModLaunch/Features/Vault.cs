using System.Security.Cryptography;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>The library's protected copies: AES-GCM with a key kept in DataDir/vault.key. A copy changed on disk
/// does not open.</summary>
public static class Vault
{
    const int NonceSize = 12, TagSize = 16;

    static byte[] Key()
    {
        var file = Path.Combine(Paths.DataDir, "vault.key");
        if (File.Exists(file) && File.ReadAllBytes(file) is { Length: 32 } key) return key;
        key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllBytes(file, key);
        return key;
    }

    /// <summary>Nonce, tag, then the ciphertext.</summary>
    public static byte[] Seal(byte[] data)
    {
        var sealedData = new byte[NonceSize + TagSize + data.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, data, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize));
        return sealedData;
    }

    /// <summary>The original bytes; a CryptographicException when the copy was changed.</summary>
    public static byte[] Open(byte[] data)
    {
        if (data.Length < NonceSize + TagSize) throw new CryptographicException("too short");
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }
}
