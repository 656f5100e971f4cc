/*
 * Username and password, null until assigned despite their non-nullable types.
 */
namespace CodeClipWindows.Models
{
    public class MqttCredentials
    {
        public string Username { get; set; } = null!;
        public string Password { get; set; } = null!;
    }
}
