using System.Text.Json.Serialization;

namespace CodeClipWindows.Models;

/// <summary>
/// A message as the phone publishes it on the pairing's topic; the binary fields are base64.
/// </summary>
public class MqttPayload
{
    [JsonPropertyName("v")]
    public int Version { get; set; }

    [JsonPropertyName("pairing_id")]
    public string PairingId { get; set; } = string.Empty;

    [JsonPropertyName("ts")]
    public long Timestamp { get; set; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = string.Empty;

    [JsonPropertyName("ciphertext")]
    public string Ciphertext { get; set; } = string.Empty;

    [JsonPropertyName("tag")]
    public string Tag { get; set; } = string.Empty;
}
