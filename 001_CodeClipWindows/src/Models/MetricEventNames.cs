/*
 * Fixed metric event-name strings; most come as success and fail pairs for broker connection,
 * topic subscription, decryption and clipboard copy.
 */
namespace CodeClipWindows.Models
{
    public static class MetricEventNames
    {
        /// <summary>
        /// Members are const, so their values are compiled into callers; changing a value means
        /// those callers must be rebuilt.
        /// </summary>
        public const string WinLaunch = "win_launch";
        public const string MqttConnectSuccess = "mqtt_connect_success";
        public const string MqttConnectFail = "mqtt_connect_fail";
        public const string TopicSubscribeSuccess = "topic_subscribe_success";
        public const string TopicSubscribeFail = "topic_subscribe_fail";
        public const string MsgReceiveSuccess = "msg_receive_success";
        public const string DecryptSuccess = "decrypt_success";
        public const string DecryptFail = "decrypt_fail";
        public const string ClipboardCopySuccess = "clipboard_copy_success";
        public const string ClipboardCopyFail = "clipboard_copy_fail";
    }
}
