/*
 * Creates a pending device pairing, renders it as a QR bitmap, and derives its MQTT topic.
 */
using System.Windows.Media.Imaging;
using CodeClipWindows.Models;

namespace CodeClipWindows.Services
{
    public interface IPairingService
    {
        string GeneratePairingId();
        PairingData CreatePendingPairing(string deviceName);
        PairingData? GetCurrentPairing();
        BitmapImage GenerateQrCode(PairingData pairingData, string appVersion);
        BitmapImage GenerateQrCode(string pairingId);  // legacy support
        /// <summary>
        /// Takes no pairing argument, so it must act on the service's current pairing.
        /// </summary>
        void MarkAsPaired();
        bool IsPaired();
        void ClearPairing();
        string GetMqttTopic(PairingData pairingData);
    }
}
