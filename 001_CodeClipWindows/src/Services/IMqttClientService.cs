/*
 * Connects with or without a topic, can switch topics and raises MessageReceived with string
 * messages.
 */
using System;
using System.Threading.Tasks;

namespace CodeClipWindows.Services
{
    public interface IMqttClientService
    {
        event Action<string> MessageReceived;
        Task ConnectAsync();
        Task ConnectAsync(string topic);
        Task DisconnectAsync();
        Task ReconnectWithTopicAsync(string topic);
    }
}
