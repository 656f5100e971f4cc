using System.Security.Cryptography;
using System.Text;

namespace CodeClipWindows.Services;

/// <summary>
/// AES-256-GCM with a 12-byte nonce and a 16-byte tag. Keys travel in the QR code as base64url
/// without padding.
/// </summary>
public class CryptoService : ICryptoService
{
    private const int TagSize = 16;

    /// <summary>
    /// Ciphertext, tag and nonce are base64 (standard or url-safe); throws when the tag does not
    /// match the key, nonce and associated data.
    /// </summary>
    public string Decrypt(string ciphertext, string tag, string nonce, string associatedData, byte[] key)
    {
        var cipherBytes = KeyToBytes(ciphertext);
        var plainBytes = new byte[cipherBytes.Length];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(KeyToBytes(nonce), cipherBytes, KeyToBytes(tag), plainBytes, Encoding.UTF8.GetBytes(associatedData));
        return Encoding.UTF8.GetString(plainBytes);
    }

    // Hex keeps the token clear of the MQTT wildcards and separators (+ # /).
    public string GenerateTopicToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public string GenerateEncryptionKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public byte[] KeyToBytes(string base64UrlKey)
    {
        var base64 = base64UrlKey.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
