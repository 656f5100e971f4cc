/*
 * Host, port and TLS flag for reaching the MQTT broker.
 */
namespace CodeClipWindows.Models
{
    public class MqttBrokerConfig
    {
        public string BrokerHost { get; set; } = null!;
        public int BrokerPort { get; set; }
        public bool UseTls { get; set; }
    }
}
