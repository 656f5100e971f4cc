using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CodeClipWindows.Models;
using CodeClipWindows.Services;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Xunit;

namespace CodeClipWindows.Tests;

public class AppServicesTests : IAsyncLifetime
{
    private const string Username = "<MQTT_USERNAME>";
    private const string Password = "<MQTT_PASSWORD>";
    private readonly CryptoService _crypto = new();
    private readonly RecordingHandler _ingest = new();
    private readonly InMemoryConfigService _config = new() { IngestToken = "ingest-token" };
    private MqttServer _server = null!;

    // A broker on this machine that, like the real one, takes only the installer's credentials.
    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointBoundIPV6Address(IPAddress.None)
            .WithDefaultEndpointPort(port)
            .Build());
        _server.ValidatingConnectionAsync += e =>
        {
            if (e.UserName != Username || e.Password != Password)
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        await _server.StartAsync();
        _config.Broker = new MqttBrokerConfig { BrokerHost = "127.0.0.1", BrokerPort = port, UseTls = false };
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        _server.Dispose();
    }

    private MetricsService CreateMetrics() => new(_config, new FileLoggingService(_config), _ingest);

    // AES-256-GCM as the phone seals a message: the nonce, ciphertext and tag, each in base64.
    private static (string Nonce, string Ciphertext, string Tag) Encrypt(string plaintext, byte[] key, string associatedData)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plainBytes, cipherBytes, tag, Encoding.UTF8.GetBytes(associatedData));
        return (Convert.ToBase64String(nonce), Convert.ToBase64String(cipherBytes), Convert.ToBase64String(tag));
    }

    [Fact]
    public async Task CodeMessage_PublishedOnThePairingTopic_ArrivesAndDecrypts()
    {
        _config.Credentials = new MqttCredentials { Username = Username, Password = Password };
        var service = new MqttClientService(_config, CreateMetrics(), new FileLoggingService(_config));
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.MessageReceived += payload => received.TrySetResult(payload);
        var topic = "codeclip/" + _crypto.GenerateTopicToken();
        await service.ConnectAsync(topic);

        var key = _crypto.GenerateEncryptionKey();
        const string pairingId = "3f2b8c1e-pairing";
        const long ts = 1765600000;
        var (nonce, ciphertext, tag) = Encrypt(
            JsonSerializer.Serialize(new { type = "CODE", code = "482913" }), _crypto.KeyToBytes(key), $"1|{pairingId}|{ts}");
        var wireJson = JsonSerializer.Serialize(new { v = 1, pairing_id = pairingId, ts, nonce, ciphertext, tag });

        using var phone = new MqttClientFactory().CreateMqttClient();
        await phone.ConnectAsync(new MqttClientOptionsBuilder()
            .WithTcpServer("127.0.0.1", _config.Broker!.BrokerPort).WithCredentials(Username, Password).Build());
        // Published first, so it would arrive first if the service listened beyond its topic.
        await phone.PublishStringAsync("codeclip/another-pairing", "{\"v\":1}");
        await phone.PublishStringAsync(topic, wireJson);

        var payload = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(wireJson, payload);
        // Read back as App.OnMqttMessageReceived does.
        var message = JsonSerializer.Deserialize<MqttPayload>(payload)!;
        var plaintext = _crypto.Decrypt(message.Ciphertext, message.Tag, message.Nonce,
            $"{message.Version}|{message.PairingId}|{message.Timestamp}", _crypto.KeyToBytes(key));
        var decrypted = JsonSerializer.Deserialize<DecryptedPayload>(plaintext)!;
        Assert.Equal(("CODE", "482913"), (decrypted.Type, decrypted.Code));
        await service.DisconnectAsync();
    }

    [Fact]
    public async Task WrongCredentials_DoNotConnect_AndEmitConnectFail()
    {
        _config.Credentials = new MqttCredentials { Username = Username, Password = "wrong" };
        var metrics = CreateMetrics();
        var service = new MqttClientService(_config, metrics, new FileLoggingService(_config));

        await service.ConnectAsync("codeclip/topic");
        await metrics.FlushAsync();

        Assert.Empty(await _server.GetClientsAsync());
        var body = Assert.Single(_ingest.Requests).Body;
        Assert.Contains("\"mqtt_connect_fail\"", body);
        Assert.DoesNotContain("mqtt_connect_success", body);
    }

    [Fact]
    public void Decrypt_Throws_ForAnotherPairingIdInTheAad_AndForAnotherKey()
    {
        var key = _crypto.KeyToBytes(_crypto.GenerateEncryptionKey());
        var (nonce, ciphertext, tag) = Encrypt("{\"type\":\"CODE\",\"code\":\"1234\"}", key, "1|pairing-a|100");

        Assert.Equal("{\"type\":\"CODE\",\"code\":\"1234\"}", _crypto.Decrypt(ciphertext, tag, nonce, "1|pairing-a|100", key));
        Assert.ThrowsAny<CryptographicException>(() => _crypto.Decrypt(ciphertext, tag, nonce, "1|pairing-b|100", key));
        Assert.ThrowsAny<CryptographicException>(() =>
            _crypto.Decrypt(ciphertext, tag, nonce, "1|pairing-a|100", _crypto.KeyToBytes(_crypto.GenerateEncryptionKey())));
    }

    [Fact]
    public async Task Flush_SendsQueuedEventsOnceAsOnePostWithTheIngestToken()
    {
        var metrics = CreateMetrics();
        metrics.Emit(MetricEventNames.WinLaunch, new MetricEventProps { Network = "wifi" });
        metrics.Emit(MetricEventNames.ClipboardCopySuccess, new MetricEventProps { CopyMethod = "auto" });

        await metrics.FlushAsync();
        await metrics.FlushAsync();

        var (request, body) = Assert.Single(_ingest.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("Bearer ingest-token", request.Headers.Authorization!.ToString());
        Assert.Contains("\"win_launch\"", body);
        Assert.Contains("\"clipboard_copy_success\"", body);
        Assert.Contains($"\"{_config.InstallId}\"", body);
        Assert.Contains("\"copy_method\":\"auto\"", body);
        Assert.DoesNotContain("\"reason\"", body);
    }

    [Fact]
    public void Log_AppendsOnlyWhileLoggingIsEnabled()
    {
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodeClip", "codeclip.log");
        var logger = new FileLoggingService(_config);
        var marker = Guid.NewGuid().ToString();

        logger.Log("disabled " + marker);
        _config.Settings.LoggingEnabled = true;
        logger.Log("enabled " + marker);

        var log = File.ReadAllText(logPath);
        Assert.Contains("enabled " + marker, log);
        Assert.DoesNotContain("disabled " + marker, log);
    }
}
