/*
 * Decrypts text given separate tag, nonce and associated data, and generates topic tokens and
 * keys.
 */
namespace CodeClipWindows.Services
{
    public interface ICryptoService
    {
        string Decrypt(string ciphertext, string tag, string nonce, string associatedData, byte[] key);
        string GenerateTopicToken();
        string GenerateEncryptionKey();
        byte[] KeyToBytes(string base64UrlKey);
    }
}
