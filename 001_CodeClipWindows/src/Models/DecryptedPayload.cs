using System.Text.Json.Serialization;

namespace CodeClipWindows.Models;

/// <summary>
/// The plaintext of an MqttPayload: PAIRING_OK with a message, or CODE with the code.
/// </summary>
public class DecryptedPayload
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
