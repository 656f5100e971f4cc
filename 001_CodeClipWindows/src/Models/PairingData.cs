/*
 * Pairing record whose strings default to empty, IsPaired to false and PairedAt to zero until
 * filled in.
 */
namespace CodeClipWindows.Models
{
    public class PairingData
    {
        public string PairingId { get; set; } = string.Empty;
        public string TopicToken { get; set; } = string.Empty;
        public string EncryptionKey { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public bool IsPaired { get; set; }
        public long PairedAt { get; set; }
    }
}
