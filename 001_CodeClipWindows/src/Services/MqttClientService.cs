using CodeClipWindows.Models;
using MQTTnet;

namespace CodeClipWindows.Services;

/// <summary>
/// One MQTTnet client on the broker that ConfigService names, subscribed to the pairing's topic;
/// each message's payload is raised as text. Nothing here needs the UI thread, so App.OnExit may
/// wait on DisconnectAsync there.
/// </summary>
public class MqttClientService : IMqttClientService
{
    private readonly IConfigService _configService;
    private readonly IMetricsService _metricsService;
    private readonly ILoggingService _loggingService;
    private readonly MqttClientFactory _factory = new();
    private readonly IMqttClient _client;
    private string? _topic;

    public event Action<string>? MessageReceived;

    public MqttClientService(IConfigService configService, IMetricsService metricsService, ILoggingService loggingService)
    {
        _configService = configService;
        _metricsService = metricsService;
        _loggingService = loggingService;
        _client = _factory.CreateMqttClient();
        _client.ApplicationMessageReceivedAsync += e =>
        {
            _metricsService.Emit(MetricEventNames.MsgReceiveSuccess);
            MessageReceived?.Invoke(e.ApplicationMessage.ConvertPayloadToString());
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Connects again to the last topic; does nothing before a topic was given.
    /// </summary>
    public Task ConnectAsync() => _topic == null ? Task.CompletedTask : ConnectAsync(_topic);

    public async Task ConnectAsync(string topic)
    {
        _topic = topic;
        var broker = _configService.GetBrokerConfig();
        var credentials = _configService.GetMqttCredentials();
        if (broker == null || credentials == null)
        {
            _loggingService.Log("MQTT: broker settings or credentials are missing; not connecting.");
            return;
        }

        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(broker.BrokerHost, broker.BrokerPort)
            .WithCredentials(credentials.Username, credentials.Password)
            .WithTlsOptions(tls => tls.UseTls(broker.UseTls))
            .Build();
        try
        {
            // MQTTnet 5 answers a refused connection (bad credentials, say) with a result, not an exception.
            var result = await _client.ConnectAsync(options).ConfigureAwait(false);
            if (result.ResultCode != MqttClientConnectResultCode.Success)
                throw new InvalidOperationException($"Connection refused: {result.ResultCode}");
            _metricsService.Emit(MetricEventNames.MqttConnectSuccess);
        }
        catch (Exception ex)
        {
            ReportFailure(MetricEventNames.MqttConnectFail, ex);
            return;
        }

        try
        {
            var result = await _client.SubscribeAsync(_factory.CreateSubscribeOptionsBuilder().WithTopicFilter(topic).Build())
                .ConfigureAwait(false);
            // The granted QoS levels 0 to 2 are the only result codes that mean success.
            var refused = result.Items.FirstOrDefault(item => item.ResultCode > MqttClientSubscribeResultCode.GrantedQoS2);
            if (refused != null)
                throw new InvalidOperationException($"Subscription refused: {refused.ResultCode}");
            _loggingService.Log("MQTT: subscribed to " + topic);
            _metricsService.Emit(MetricEventNames.TopicSubscribeSuccess);
        }
        catch (Exception ex)
        {
            ReportFailure(MetricEventNames.TopicSubscribeFail, ex);
        }
    }

    public async Task DisconnectAsync()
    {
        if (_client.IsConnected)
            await _client.DisconnectAsync().ConfigureAwait(false);
    }

    public async Task ReconnectWithTopicAsync(string topic)
    {
        await DisconnectAsync().ConfigureAwait(false);
        await ConnectAsync(topic).ConfigureAwait(false);
    }

    private void ReportFailure(string eventName, Exception ex)
    {
        _loggingService.Log($"MQTT: {eventName}: {ex.GetType().Name}: {ex.Message}");
        _metricsService.Emit(eventName, new MetricEventProps { Reason = ex.Message, ErrorCode = ex.GetType().Name });
    }
}
