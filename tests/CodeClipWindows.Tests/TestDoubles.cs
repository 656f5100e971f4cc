/*
 * Supplies two test doubles: a config service that keeps broker, credential, ingest token and
 * install-id values in public properties, and an HTTP handler that logs each outgoing request with
 * its body text and answers 200 OK. Tests can seed values before a call and then read back what
 * the code under test saved or sent.
 */
using System.Net.Http;
using CodeClipWindows.Models;
using CodeClipWindows.Services;

namespace CodeClipWindows.Tests;

/// <summary>
/// What the app gets from the registry, held in memory.
/// </summary>
internal class InMemoryConfigService : IConfigService
{
    public MqttBrokerConfig? Broker { get; set; }
    public MqttCredentials? Credentials { get; set; }
    public string? IngestToken { get; set; }
    public string? InstallId { get; set; }

    public AppSettings Settings { get; } = new();

    public AppSettings GetSettings() => Settings;
    /// <summary>
    /// Saving settings and every pairing member throw NotSupportedException, so a test fails if the
    /// code under test reaches them.
    /// </summary>
    public void SaveSettings(AppSettings settings) => throw new NotSupportedException();
    public string? GetPairingId() => throw new NotSupportedException();
    public void SavePairingId(string pairingId) => throw new NotSupportedException();
    public PairingData? GetPairingData() => throw new NotSupportedException();
    public void SavePairingData(PairingData pairingData) => throw new NotSupportedException();
    public void ClearPairingData() => throw new NotSupportedException();
    public MqttCredentials? GetMqttCredentials() => Credentials;
    public void SaveMqttCredentials(MqttCredentials credentials) => Credentials = credentials;
    public MqttBrokerConfig? GetBrokerConfig() => Broker;
    public void SaveBrokerConfig(MqttBrokerConfig config) => Broker = config;
    public string? GetInstallId() => InstallId;
    public void SaveInstallId(string installId) => InstallId = installId;
    public string? GetMetricsIngestToken() => IngestToken;
    public void SaveMetricsIngestToken(string token) => IngestToken = token;
}

/// <summary>
/// Records each request that MetricsService sends, with its body, and answers 200.
/// </summary>
internal class RecordingHandler : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read here, before the response is returned, so its text is kept in the list
        // next to the request that carried it.
        Requests.Add((request, await request.Content!.ReadAsStringAsync(cancellationToken)));
        return new HttpResponseMessage(System.Net.HttpStatusCode.OK);
    }
}
