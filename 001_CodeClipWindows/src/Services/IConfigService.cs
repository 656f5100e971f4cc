/*
 * Storage contract for settings, pairing data, broker credentials and address, an install id and a
 * metrics ingest token, each with a getter and a saver; nullable getters can report that nothing
 * is stored.
 */
using CodeClipWindows.Models;

namespace CodeClipWindows.Services
{
    public interface IConfigService
    {
        // Settings
        AppSettings GetSettings();
        void SaveSettings(AppSettings settings);

        // Pairing
        string? GetPairingId();
        /// <summary>
        /// PairingData also holds a PairingId, so this standalone id and that record can each carry
        /// one.
        /// </summary>
        void SavePairingId(string pairingId);
        PairingData? GetPairingData();
        void SavePairingData(PairingData pairingData);
        void ClearPairingData();

        // MQTT Credentials
        MqttCredentials? GetMqttCredentials();
        void SaveMqttCredentials(MqttCredentials credentials);

        // MQTT Broker
        MqttBrokerConfig? GetBrokerConfig();
        void SaveBrokerConfig(MqttBrokerConfig config);

        // v1.8.1 - 埋点 install_id
        string? GetInstallId();
        void SaveInstallId(string installId);

        // v1.8.1 - 埋点写入令牌
        string? GetMetricsIngestToken();
        void SaveMetricsIngestToken(string token);
    }
}
