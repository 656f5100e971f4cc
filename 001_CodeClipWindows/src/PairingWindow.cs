/*
 * Shows a QR code that a phone scans to pair with this machine. On construction it reuses the
 * stored pairing if one exists; otherwise it creates a pending pairing named after the machine.
 * Creating a pairing also restarts the MQTT client on that pairing's topic in the background, so
 * the phone's reply can arrive. The "generate new" button asks for confirmation, then clears the
 * stored pairing and goes through the same creation path.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CodeClipWindows.Models;
using CodeClipWindows.Services;
using MahApps.Metro.Controls;

namespace CodeClipWindows
{
    public partial class PairingWindow : MetroWindow
    {
        /// <summary>
        /// This version string is passed with the pairing data into QR generation, so it ends up in
        /// the code the phone reads.
        /// </summary>
        private const string AppVersion = "1.0.0";
        private readonly IPairingService _pairingService;
        private readonly IConfigService _configService;
        private readonly IMqttClientService _mqttClientService;
        private readonly ILoggingService _loggingService;

        public PairingWindow(
            IPairingService pairingService,
            IConfigService configService,
            IMqttClientService mqttClientService,
            ILoggingService loggingService)
        {
            InitializeComponent();
            _pairingService = pairingService;
            _configService = configService;
            _mqttClientService = mqttClientService;
            _loggingService = loggingService;

            // This must run after all four services are assigned, because loading reads the
            // pairing service and the logger.
            LoadOrCreateQrCode();
        }

        private void LoadOrCreateQrCode()
        {
            var pairingData = _pairingService.GetCurrentPairing();
            
            // Always generate a new QR if no pairing exists
            if (pairingData == null)
            {
                _loggingService.Log("No pairing data exists. Creating new pairing.");
                CreateNewPairing();
                return;
            }

            // An existing pairing is shown as-is, even when IsPaired is true, and no topic
            // reconnect happens on this path.
            _loggingService.Log($"Displaying existing pairing: {pairingData.PairingId} (IsPaired: {pairingData.IsPaired})");
            DisplayQrCode(pairingData);
        }

        private void CreateNewPairing()
        {
            var deviceName = System.Environment.MachineName;
            var pairingData = _pairingService.CreatePendingPairing(deviceName);
            
            _loggingService.Log($"Created new pending pairing: {pairingData.PairingId}");
            
            DisplayQrCode(pairingData);
            
            // Subscribe to the per-pairing topic for this new pairing
            var topic = _pairingService.GetMqttTopic(pairingData);
            _loggingService.Log($"Subscribing to pairing topic: {topic}");
            
            // Reconnect with the new pairing topic so we can receive the phone's response
            _ = Task.Run(() => _mqttClientService.ReconnectWithTopicAsync(topic));
        }

        private void DisplayQrCode(PairingData pairingData)
        {
            try
            {
                // Generation errors are logged and shown in a message box instead of propagating,
                // so the window still opens without a QR image.
                QrCodeImage.Source = _pairingService.GenerateQrCode(pairingData, AppVersion);
                
            }
            catch (Exception ex)
            {
                _loggingService.Log($"Failed to generate QR code: {ex.Message}");
                MessageBox.Show($"Failed to generate QR code: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GenerateNewQr_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Generating a new pairing will require you to rescan with your iPhone. Continue?",
                "Confirm New Pairing",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the current pairing and MQTT topic untouched.
            if (result == MessageBoxResult.Yes)
            {
                // Clearing first removes the old pairing, so the new pending one replaces it
                // instead of sitting beside it.
                _pairingService.ClearPairing();
                CreateNewPairing();
            }
        }
    }
}
